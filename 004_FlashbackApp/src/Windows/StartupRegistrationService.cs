using System.IO;
using System.Security.Principal;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Flashback.App.Windows;

public static class StartupRegistrationService
{
    const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string StartupApprovedRunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    const string ValueName = "Flashback";
    internal const string StartupArguments = "--start-minimized --startup";

    internal static Action<bool>? SetEnabledOverride { get; set; }

    public static void SetEnabled(bool enabled)
    {
        var test = SetEnabledOverride;
        if (test is not null)
        {
            test(enabled);
            return;
        }

        var executable = Environment.ProcessPath
            ?? throw new InvalidOperationException("Flashback could not determine its startup executable.");

        var errors = new List<Exception>();

        // A lighter-weight Run value is the only registration that neither
        // requires administrator rights nor drags the schedule service into
        // ordinary startup checks. It also preserves its native
        // StartupApproved flag, so turning either mechanism off survives a
        // later update or explicit refresh.
        try
        {
            // CreateSubKey opens the key if present and creates it otherwise, so a profile with no
            // Run key still gets the value.
            using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath, true)
                ?? throw new InvalidOperationException("Windows did not allow access to the startup list.");

            if (enabled)
                runKey.SetValue(ValueName, BuildRunCommand(executable), RegistryValueKind.String);
            else
                runKey.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception exception)
        {
            // Failures are collected rather than thrown so the task step below still runs. Both
            // outcomes are reported together at the end.
            errors.Add(exception);
        }

        // Keep the earlier task model synchronized too. This repairs an
        // already-enabled task after its protocol path changes, but it is no
        // longer the only state Flashback requires. It is deliberately
        // best-effort: a privileged or user-modified task must never prevent
        // this ordinary Registry value from being removed.
        try
        {
            var userId = GetUserId();
            WithTaskFolder(folder =>
            {
                if (!enabled)
                {
                    // We own this exact name. Other software may own
                    // conventionally named tasks elsewhere, so removal must
                    // not follow a filename-shaped fallback path.
                    try
                    {
                        // Flags argument 0 is required by the COM signature. A missing task is
                        // treated as already removed.
                        folder.DeleteTask(GetTaskName(userId), 0);
                    }
                    catch (Exception missing) when (IsMissingTask(missing))
                    {
                    }

                    return true;
                }

                object? task = null;
                try
                {
                    task = RegisterStartupTask(
                        folder,
                        GetTaskName(userId),
                        BuildTaskXml(executable, userId),
                        userId,
                        executable);
                    return true;
                }
                finally
                {
                    // RegisterTask can return null on the accepted-as-is path. ReleaseCom ignores
                    // null and non-COM values.
                    ReleaseCom(task);
                }
            });
        }
        catch (Exception exception)
        {
            errors.Add(exception);
        }

        if (errors.Count > 0)
            throw new AggregateException("Not all Flashback startup registrations could be synchronized.", errors);
    }

    public static void RemoveForCurrentExecutable()
    {
        var executable = Environment.ProcessPath
            ?? throw new InvalidOperationException("Flashback could not determine its startup executable.");
        var errors = new List<Exception>();

        // Only its own placement is removed, and no StartupApproved state is
        // cleared: a managed install preserves the different choice of another
        // version, while an entirely separate writable copy can never turn off
        // the only visible startup switch for this one.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
            // A value pointing at another copy's executable is left in place. A missing key yields
            // null and no match, so the null-forgiving dereference runs only when key was opened.
            if (RunCommandTargetsExecutable(key?.GetValue(ValueName) as string, executable))
                key!.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception exception)
        {
            errors.Add(exception);
        }

        // Perform the same exact-path cleanup for anything enabled by an
        // earlier release. The helper still never touches a fallback path,
        // and never removes a task merely because of its filename.
        try
        {
            var userId = GetUserId();
            WithTaskFolder(folder =>
            {
                // Unlike SetEnabled(false), this reads the task's XML first and deletes it only if
                // its sole action launches this exact executable.
                RemoveStartupTaskIfOwned(folder, GetTaskName(userId), executable);
                return true;
            });
        }
        catch (Exception exception)
        {
            errors.Add(exception);
        }

        if (errors.Count > 0)
            throw new AggregateException("Flashback could not remove all of this installation's startup registrations.", errors);
    }

    internal static bool RunCommandTargetsExecutable(string? command, string executable)
    {
        // The argument tail is ignored, so a Run value with different switches still counts as
        // this copy's registration for removal and presence checks.
        var target = StartupCommand.GetTarget(command);
        return SameExecutable(target, executable);
    }

    internal static bool TaskTargetsExecutable(string xml, string executable)
    {
        try
        {
            var task = XElement.Parse(xml);
            XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
            var actions = task.Element(ns + "Actions");
            // ToArray captures child elements of every kind so the length check below sees
            // non-Exec actions too.
            var exec = actions?.Elements().ToArray();

            // The preceding actions host needs its container element but must
            // behave as one exact launch. Extra actions run in document order,
            // so even one added before Flashback's Exec can execute that first
            // element. Classify only the whole action model as owned.
            return exec is { Length: 1 }
                && exec[0].Name == ns + "Exec"
                && SameExecutable((string?)exec[0].Element(ns + "Command"), executable);
        }
        catch (System.Xml.XmlException)
        {
            return false;
        }
    }

    static bool SameExecutable(string? target, string executable)
    {
        // Compare only complete, canonicalized filesystem locations. The
        // platform's path semantics provide case-insensitive matching on
        // Windows; protocol arguments or Start Menu paths invoking Flashback
        // live in other registrations and cannot influence this exact key.
        // Every unsafe runtime file form is treated as no match.
        if (string.IsNullOrWhiteSpace(target) || !Path.IsPathFullyQualified(target) || !Path.IsPathFullyQualified(executable))
            return false;

        try
        {
            // Both sides are fully qualified, so GetFullPath only normalizes them, resolving ".."
            // and separators, without relying on the working directory. OrdinalIgnoreCase then
            // treats "C:\App\F.exe" and "c:\app\f.exe" as one file.
            return string.Equals(Path.GetFullPath(target), Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception)
            when (exception is ArgumentException or NotSupportedException or IOException)
        {
            return false;
        }
    }

    internal static string? ReadStartupTaskXml()
    {
        var userId = GetUserId();
        return WithTaskFolder<string?>(folder =>
        {
            object? task = null;
            try
            {
                task = folder.GetTask(GetTaskName(userId));
                // Returns null only for a missing task. Access or COM errors still propagate to
                // the caller.
                return (string)((dynamic)task).Xml;
            }
            catch (Exception exception) when (IsMissingTask(exception))
            {
                return null;
            }
            finally
            {
                ReleaseCom(task);
            }
        });
    }

    internal static void DeleteStartupTask()
    {
        var userId = GetUserId();
        WithTaskFolder(folder =>
        {
            try
            {
                folder.DeleteTask(GetTaskName(userId), 0);
            }
            catch (Exception exception) when (IsMissingTask(exception))
            {
            }

            return true;
        });
    }

    internal static void RemoveStartupTaskIfOwned(dynamic folder, string taskName, string executable)
    {
        object? task = null;
        try
        {
            task = folder.GetTask(taskName);
            var registeredXml = (string)((dynamic)task).Xml;
            // A task under our name that launches something else is left untouched.
            if (TaskTargetsExecutable(registeredXml, executable))
                folder.DeleteTask(taskName, 0);
        }
        catch (Exception exception) when (IsMissingTask(exception))
        {
        }
        finally
        {
            ReleaseCom(task);
        }
    }

    public static bool IsEnabledForCurrentExecutable()
    {
        // The key is opened before ProcessPath is checked; an absent key yields null and then
        // false.
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
        var executable = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executable) ||
            !string.Equals(runKey?.GetValue(ValueName) as string, BuildRunCommand(executable), StringComparison.OrdinalIgnoreCase))
            return false;

        var userId = GetUserId();
        return WithTaskFolder(folder =>
        {
            object? task = null;
            try
            {
                task = folder.GetTask(GetTaskName(userId));
                if (!(bool)((dynamic)task).Enabled)
                    return false;

                var xml = (string)((dynamic)task).Xml;
                return MatchesTaskXml(xml, executable, userId);
            }
            catch (Exception exception) when (IsMissingTask(exception))
            {
                return false;
            }
            finally
            {
                ReleaseCom(task);
            }
        });
    }

    internal static bool? StartsAtSignInForCurrentExecutable()
    {
        var executable = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executable))
            return null; // Startup registration is unavailable for this host.

        // Check the Run value first: an owned value settles the answer, while
        // an inaccessible registration leaves its presence unknown.
        bool? runPresent;
        try
        {
            using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
            // A missing key or value gives false, which is a definite answer; only an exception
            // gives null.
            runPresent = RunCommandTargetsExecutable(runKey?.GetValue(ValueName) as string, executable);
        }
        catch (Exception)
        {
            runPresent = null;
        }

        if (runPresent == true)
            return true;

        bool? taskPresent;
        try
        {
            var userId = GetUserId();
            taskPresent = WithTaskFolder(folder =>
            {
                object? task = null;
                try
                {
                    task = folder.GetTask(GetTaskName(userId));
                    // A disabled task counts as definitely not starting at sign-in, not as
                    // unknown.
                    if (!(bool)((dynamic)task).Enabled)
                        return false;

                    var xml = (string)((dynamic)task).Xml;
                    return TaskTargetsExecutable(xml, executable);
                }
                catch (Exception exception) when (IsMissingTask(exception))
                {
                    return false;
                }
                finally
                {
                    ReleaseCom(task);
                }
            });
        }
        catch (Exception)
        {
            taskPresent = null;
        }

        if (taskPresent == true)
            return true;

        // Answer false only when both checks completed and found nothing; if either threw,
        // presence is unknown and null is returned, so an unreadable store never reads as "off".
        return runPresent.HasValue && taskPresent.HasValue ? false : null;
    }

    /// <summary>
    /// Returns false for null or empty input, so a missing StartupApproved value counts as not
    /// turned off. Only the low bit of the first byte is examined. For example, a first byte of
    /// 0x03 is off and 0x02 is on.
    /// </summary>
    internal static bool MarksTurnedOff(byte[]? startupApprovedValue)
        // Windows stores the enabled/disabled choice in the first byte of this
        // private registry value. Its exact meaning is a system convention
        // rather than a public shell setting contract, but reusing it is
        // materially better than adding a new technology-shaped setting that
        // can disagree with the user's normal Windows startup state.
        => startupApprovedValue is { Length: > 0 } && (startupApprovedValue[0] & 0x01) == 0x01;

    public static bool IsTurnedOffInWindows()
    {
        // Test and tool runs never wrote this private approval value and must
        // not be affected by real machine state from an earlier session.
        if (SetEnabledOverride is not null)
            return false;

        using var key = Registry.CurrentUser.OpenSubKey(StartupApprovedRunKeyPath, false);
        return MarksTurnedOff(key?.GetValue(ValueName) as byte[]);
    }

    public static void ClearTurnedOffInWindows()
    {
        // Skipped under a test override, so test runs never delete machine state.
        if (SetEnabledOverride is not null)
            return;

        using var key = Registry.CurrentUser.OpenSubKey(StartupApprovedRunKeyPath, writable: true);
        // The value is deleted only when it currently marks the entry off. An "on" marker is left
        // as Windows wrote it.
        if (!MarksTurnedOff(key?.GetValue(ValueName) as byte[]))
            return;

        // Caller only invokes this for deliberate turn-on UI.
        key!.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    /// <summary>
    /// The path is quoted so a location containing spaces is not split into separate arguments. For
    /// example, C:\Apps\Flash back\F.exe becomes "C:\Apps\Flash back\F.exe" --start-minimized
    /// --startup.
    /// </summary>
    internal static string BuildRunCommand(string executable) => $"\"{executable}\" {StartupArguments}";

    /// <summary>
    /// The SID in the name keeps tasks of different users on one machine separate in the root
    /// folder.
    /// </summary>
    internal static string GetTaskName(string userId) => "Flashback Startup " + userId;

    internal static string BuildTaskXml(string executable, string userId) => $"""
        <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
          <RegistrationInfo><Description>Starts Flashback in the tray after sign-in when Start with Windows is enabled.</Description></RegistrationInfo>
          <Triggers><LogonTrigger><Enabled>true</Enabled><UserId>{System.Security.SecurityElement.Escape(userId)}</UserId><Delay>PT10S</Delay></LogonTrigger></Triggers>
          <Principals><Principal id="User"><UserId>{System.Security.SecurityElement.Escape(userId)}</UserId><LogonType>InteractiveToken</LogonType><RunLevel>LeastPrivilege</RunLevel></Principal></Principals>
          <Settings>
            <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
            <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
            <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
            <StartWhenAvailable>true</StartWhenAvailable>
            <Enabled>true</Enabled>
            <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
            <Priority>5</Priority>
            <RestartOnFailure><Interval>PT1M</Interval><Count>3</Count></RestartOnFailure>
          </Settings>
          <Actions Context="User"><Exec><Command>{System.Security.SecurityElement.Escape(executable)}</Command><Arguments>{StartupArguments}</Arguments><WorkingDirectory>{System.Security.SecurityElement.Escape(Path.GetDirectoryName(executable))}</WorkingDirectory></Exec></Actions>
        </Task>
        """;

    internal static bool MatchesTaskXml(string xml, string executable, string userId)
        => MatchesTaskXml(xml, executable, userId, ResolveAccountSid);

    // Keep account-name resolution separate so tests cover both equivalent
    // Task Scheduler principal forms without changing the machine account.
    internal static bool MatchesTaskXml(string xml, string executable, string userId, Func<string, string?> resolveAccountSid)
    {
        var task = XElement.Parse(xml);
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        var exec = task.Element(ns + "Actions")?.Element(ns + "Exec");
        var logonTrigger = task.Element(ns + "Triggers")?.Element(ns + "LogonTrigger");
        var principal = task.Element(ns + "Principals")?.Element(ns + "Principal");
        var settings = task.Element(ns + "Settings");

        // This registration has one complete owned model. Beyond the ordered
        // Exec actions host, multiple actions, triggers, or principals make it
        // user-customized rather than one of our Flashback registrations.
        var exactlyOneAction = task.Element(ns + "Actions") is { } actions
            && actions.Elements().Count() == 1;
        var exactlyOneTrigger = task.Element(ns + "Triggers") is { } triggers
            && triggers.Elements().Count() == 1;
        // Every field BuildTaskXml writes must match, except priority, which allows 4 to 6. A task
        // edited in any other way counts as not enabled, so IsEnabledForCurrentExecutable reports
        // false and the user can turn it on again.
        if (string.Equals((string?)exec?.Element(ns + "Command"), executable, StringComparison.OrdinalIgnoreCase) &&
            exactlyOneAction &&
            exactlyOneTrigger &&
            (string?)exec?.Element(ns + "Arguments") == StartupArguments &&
            MatchesUserId((string?)logonTrigger?.Element(ns + "UserId"), userId, resolveAccountSid) &&
            IsEnabledByDefault(logonTrigger?.Element(ns + "Enabled")) &&
            MatchesUserId((string?)principal?.Element(ns + "UserId"), userId, resolveAccountSid) &&
            (string?)principal?.Element(ns + "LogonType") == "InteractiveToken" &&
            (string?)principal?.Element(ns + "RunLevel") is null or "LeastPrivilege" &&
            (string?)logonTrigger?.Element(ns + "Delay") == "PT10S" &&
            (string?)settings?.Element(ns + "ExecutionTimeLimit") == "PT0S" &&
            (string?)settings?.Element(ns + "Priority") is "4" or "5" or "6" &&
            (string?)settings?.Element(ns + "DisallowStartIfOnBatteries") == "false" &&
            (string?)settings?.Element(ns + "StopIfGoingOnBatteries") == "false" &&
            (string?)settings?.Element(ns + "StartWhenAvailable") == "true" &&
            IsEnabledByDefault(settings?.Element(ns + "Enabled")) &&
            (string?)settings?.Element(ns + "MultipleInstancesPolicy") == "IgnoreNew" &&
            (string?)settings?.Element(ns + "RestartOnFailure")?.Element(ns + "Interval") == "PT1M" &&
            (string?)settings?.Element(ns + "RestartOnFailure")?.Element(ns + "Count") == "3")
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Task Scheduler treats an absent Enabled element as enabled. Only the literal "true" or "1"
    /// is accepted otherwise, so "True" fails.
    /// </summary>
    static bool IsEnabledByDefault(XElement? enabled)
        => enabled is null || (string)enabled is "true" or "1";

    static bool MatchesUserId(string? actual, string expected, Func<string, string?> resolveAccountSid)
    {
        if (string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            return true;

        // Accept Task Scheduler's human-readable principal spelling when it
        // resolves, through Windows account mapping, to the exact current SID.
        // Never infer ownership from the URI or DOMAIN\user spelling alone: if
        // an account name can be reused, an unresolvable name is not ours.
        if (string.IsNullOrWhiteSpace(actual) || actual.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
            return false;

        // resolveAccountSid returns null on any lookup failure. Null never equals the non-null
        // expected SID, so an unresolvable name is a mismatch.
        return string.Equals(resolveAccountSid(actual), expected, StringComparison.OrdinalIgnoreCase);
    }

    static string? ResolveAccountSid(string account)
    {
        try
        {
            return ((SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier))).Value;
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (SystemException)
        {
            // Other Windows account-database errors must not turn an ambiguous
            // account spelling into ownership of a startup task.
            return null;
        }
    }

    static string GetUserId()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // The SID string is used both for the task name and as the principal, so every call in a
        // session yields the same task name.
        return identity.User?.Value
            ?? throw new InvalidOperationException("Windows did not identify the startup user.");
    }

    static T WithTaskFolder<T>(Func<dynamic, T> action)
    {
        object? service = null;
        object? folder = null;
        try
        {
            // Activation resolves the scheduler by ProgID at runtime. throwOnError surfaces an
            // unregistered class as an exception instead of a null type.
            var serviceType = Type.GetTypeFromProgID("Schedule.Service", throwOnError: true)!;
            service = Activator.CreateInstance(serviceType);
            ((dynamic)service!).Connect();
            folder = ((dynamic)service).GetFolder(@"\");
            return action(folder!);
        }
        finally
        {
            ReleaseCom(folder);
            ReleaseCom(service);
        }
    }

    internal static object? RegisterStartupTask(dynamic folder, string taskName, string taskXml, string userId, string executable)
    {
        try
        {
            // Flags 6 mean create-or-update, and logon type 3 is interactive token. Together they
            // replace a same-named task in place and run it only in the signed-in user's session
            // with no stored password.
            return folder.RegisterTask(taskName, taskXml, 6, userId, null, 3, null);
        }
        catch (Exception exception) when (IsAccessDenied(exception))
        {
            // A matching task may already exist from an older version or a
            // prior explicit install. Refresh only that exact owned name:
            // never fall back or delete another vendor's task.
            try
            {
                // Delete-then-register covers a same-named task that RegisterTask refused to
                // update. Only this exact name is touched, never a lookalike.
                folder.DeleteTask(taskName, 0);
            }
            catch (Exception missing) when (IsMissingTask(missing))
            {
            }
            catch (Exception deleteException) when (IsAccessDenied(deleteException))
            {
                // Folder ACLs denied replacing the task. An enabled task that
                // already launches this exact executable for the interactive
                // current user is accepted as it stands; anything else keeps
                // the original error.
                if (ExistingTaskMatches(folder, taskName, executable, userId))
                    return null;

                throw;
            }

            // A second access-denied here is not caught, and reaches SetEnabled as a failure.
            return folder.RegisterTask(taskName, taskXml, 6, userId, null, 3, null);
        }
    }

    static bool ExistingTaskMatches(dynamic folder, string taskName, string executable, string userId)
    {
        object? task = null;
        try
        {
            task = folder.GetTask(taskName);
            // The looser TaskLaunchesCurrentExecutable check is used here, not MatchesTaskXml. A
            // task with different delay, priority or retry settings is still accepted when the
            // update cannot be written.
            return (bool)((dynamic)task).Enabled
                && TaskLaunchesCurrentExecutable((string)((dynamic)task).Xml, executable, userId);
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            ReleaseCom(task);
        }
    }

    internal static bool TaskLaunchesCurrentExecutable(string xml, string executable, string userId)
        => TaskLaunchesCurrentExecutable(xml, executable, userId, ResolveAccountSid);

    internal static bool TaskLaunchesCurrentExecutable(
        string xml,
        string executable,
        string userId,
        Func<string, string?> resolveAccountSid)
    {
        var task = XElement.Parse(xml);
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        var exec = task.Element(ns + "Actions")?.Element(ns + "Exec");
        var logonTrigger = task.Element(ns + "Triggers")?.Element(ns + "LogonTrigger");
        var principal = task.Element(ns + "Principals")?.Element(ns + "Principal");

        return string.Equals((string?)exec?.Element(ns + "Command"), executable, StringComparison.OrdinalIgnoreCase) &&
            (string?)exec?.Element(ns + "Arguments") == StartupArguments &&
            MatchesUserId((string?)logonTrigger?.Element(ns + "UserId"), userId, resolveAccountSid) &&
            IsEnabledByDefault(logonTrigger?.Element(ns + "Enabled")) &&
            MatchesUserId((string?)principal?.Element(ns + "UserId"), userId, resolveAccountSid) &&
            (string?)principal?.Element(ns + "LogonType") == "InteractiveToken";
    }

    static bool IsAccessDenied(Exception exception)
        => exception is UnauthorizedAccessException ||
           (exception is System.Runtime.InteropServices.COMException && exception.HResult == unchecked((int)0x80070005));

    static bool IsMissingTask(Exception exception)
        => exception is FileNotFoundException or DirectoryNotFoundException ||
           (exception is System.Runtime.InteropServices.COMException &&
            exception.HResult is unchecked((int)0x80070002) or unchecked((int)0x80070003));

    static void ReleaseCom(object? value)
    {
        // FinalReleaseComObject drops every runtime reference at once, so the object must not be
        // used after this call.
        if (value is not null && System.Runtime.InteropServices.Marshal.IsComObject(value))
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(value);
    }
}
