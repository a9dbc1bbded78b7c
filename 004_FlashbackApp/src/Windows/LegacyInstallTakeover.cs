using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Flashback.App.Windows;

/// <summary>
/// Handles Flashback versions before 0.6.58, which installed to
/// <c>%LocalAppData%\Rique.Flashback</c> (package id <c>Lanvevel.Flashback</c>).
///
/// Newer installs use <c>%LocalAppData%\Flashback.Desktop</c> (id
/// <c>Flashback.Desktop</c>). This object never closes the process that called it.
/// Nothing is shown to the user here; everything is written to a log the caller drains.
/// </summary>
internal sealed class LegacyInstallTakeover
{
    /// <summary>Package id of 0.6.57 and older installs.</summary>
    internal const string LegacyPackageId = "Lanvevel.Flashback";

    /// <summary>Package id of this installer.</summary>
    internal const string CurrentPackageId = "Flashback.Desktop";

    internal const string ExecutableName = "Flashback.exe";

    internal const string ReplacedNoticeTitle = "Flashback replaced an older copy";

    internal const string ReplacedNoticeMessage =
        "Flashback replaced an older copy installed before 0.6.58. " +
        "Your clips and settings are kept.";

    internal const string BlockedNoticeMessage =
        "An older copy of Flashback is still running and could not be closed. " +
        "Restart Windows, then open Flashback again. Your clips and settings are kept.";

    internal const int MaximumCloseRounds = 10;
    internal const int MaximumDeleteAttempts = 4;

    internal static readonly TimeSpan QuitGracePeriod = TimeSpan.FromMilliseconds(1500);
    internal static readonly TimeSpan CloseBudget = TimeSpan.FromSeconds(8);
    internal static readonly TimeSpan LockWaitAfterClose = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan ProcessExitWait = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>"Lanvevel.Flashback.&lt;16 chars&gt;.remove" as left by the move-aside in <see cref="RemoveLegacyInstall"/>.</summary>
    private static readonly Regex LeftoverName = new(
        @"^Lanvevel\.Flashback\.[0-9a-z]{16}\.remove$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly LegacyTakeoverSystem _system;

    private readonly string? _runningExecutable;

    private readonly string? _localAppData;
    private readonly string? _currentRoot;
    private readonly string? _legacyRoot;

    private InstallManifest? _currentManifest;
    private bool _currentManifestRead;
    private InstallManifest? _legacyManifest;
    private bool _legacyManifestRead;

    /// <summary>
    /// <c>Known</c> is false for a root that does not exist or whose real location could
    /// not be read. When the directory exists but is not a link, <c>Path</c> is null and
    /// the only form is the configured path.
    /// </summary>
    private sealed record ResolvedRoot(bool Known, string? Path);

    private sealed record RunningInstance(RunningProcess Process, InstanceKind Kind, PackageVersion? Version)
    {
        public bool IsClosable => Kind is InstanceKind.Legacy or InstanceKind.OtherOlder;

        public string Describe()
        {
            var text = Version is null ? "unknown version" : $"version {Version}";
            return Kind == InstanceKind.Legacy
                ? text + ", in %LocalAppData%\\Lanvevel.Flashback"
                : text + ", in another folder";
        }
    }

    private enum InstanceKind
    {
        SameInstall,
        Legacy,
        OtherOlder,
        Protected,
        Unrelated,
    }

    private ResolvedRoot? _currentResolved;
    private ResolvedRoot? _legacyResolved;
    private ResolvedRoot? _runningResolved;
    private ResolvedRoot? _localResolved;

    private readonly object _logLock = new();
    private readonly List<LegacyTakeoverLogEntry> _log = new();

    internal LegacyInstallTakeover(string? processPath, string localAppData, LegacyTakeoverSystem system)
    {
        ArgumentNullException.ThrowIfNull(system);

        _system = system;
        _runningExecutable = InstallPaths.Normalize(processPath);
        _localAppData = InstallPaths.Normalize(localAppData);

        if (_localAppData is not null)
        {
            _legacyRoot = Path.Combine(_localAppData, LegacyPackageId);
            // A Velopack install elsewhere is used as this copy's root, otherwise
            // localappdata\Flashback.Desktop.
            _currentRoot = FindCustomInstallRoot() ?? Path.Combine(_localAppData, CurrentPackageId);
        }
    }

    /// <summary>The install this copy belongs to.</summary>
    internal string? CurrentRoot => _currentRoot;

    internal string? LegacyRoot => _legacyRoot;

    internal string? CurrentExecutable => _currentRoot is null
        ? null
        : Path.Combine(_currentRoot, "current", ExecutableName);

    internal string? LegacyExecutable => _legacyRoot is null
        ? null
        : Path.Combine(_legacyRoot, "current", ExecutableName);

    /// <summary>
    /// True when this copy really is a Velopack install: it runs as the install's own
    /// executable, the manifest names this package id and a version, Update.exe exists
    /// and the install is not portable.
    /// </summary>
    internal bool IsCurrentInstall =>
        _runningExecutable is not null
        && _currentRoot is not null
        && (InstallPaths.SamePath(_runningExecutable, CurrentExecutable)
            || InstallPaths.SamePath(RunningResolved, ResolvedCurrentExecutable))
        && CurrentManifest is { Id: CurrentPackageId, Version: not null }
        && SafeFileExists(Path.Combine(_currentRoot, "Update.exe"))
        && !SafeFileExists(Path.Combine(_currentRoot, ".portable"));

    /// <summary>True when this copy runs from the old per-user folder.</summary>
    internal bool IsRunningFromLegacyRoot =>
        _runningExecutable is not null && InstallPaths.SamePath(_runningExecutable, LegacyExecutable);

    // --- Access ------------------------------------------------------------------

    private string? ResolvedCurrentRoot => (_currentResolved ??= Resolve(_currentRoot)).Path;

    private string? ResolvedLegacyRoot => (_legacyResolved ??= Resolve(_legacyRoot)).Path;

    /// <summary>
    /// The legacy folder via the final path of its parent, which only exists when the
    /// parent is itself a directory link. Catches a parent that resolves somewhere else
    /// while the folder keeps its configured location.
    /// </summary>
    private string? LegacyRootViaResolvedParent
    {
        get
        {
            var local = (_localResolved ??= Resolve(_localAppData)).Path;
            return local is null ? null : Path.Combine(local, LegacyPackageId);
        }
    }

    private string? RunningResolved =>
        _runningExecutable is null ? null : (_runningResolved ??= ResolveFile(_runningExecutable)).Path;

    private string? ResolvedCurrentExecutable
    {
        get
        {
            var root = ResolvedCurrentRoot;
            return root is null ? null : Path.Combine(root, "current", ExecutableName);
        }
    }

    private bool IsUnderCurrent(string? path) =>
        InstallPaths.IsUnder(path, _currentRoot) || InstallPaths.IsUnder(path, ResolvedCurrentRoot);

    private bool IsUnderLegacy(string? path) =>
        InstallPaths.IsUnder(path, _legacyRoot)
        || InstallPaths.IsUnder(path, ResolvedLegacyRoot)
        || InstallPaths.IsUnder(path, LegacyRootViaResolvedParent);

    /// <summary>
    /// The install root when the running executable sits in the <c>current</c> folder of
    /// a Velopack install somewhere other than <c>%LocalAppData%\Flashback.Desktop</c>.
    /// The root must hold a manifest for this package id, so a random folder that
    /// happens to hold a copy never qualifies.
    /// </summary>
    private string? FindCustomInstallRoot()
    {
        if (_runningExecutable is null
            || !string.Equals(Path.GetFileName(_runningExecutable), ExecutableName, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var pathDirectory = Path.GetDirectoryName(_runningExecutable);
        if (!string.Equals(Path.GetFileName(pathDirectory), "current", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var candidate = Path.GetDirectoryName(pathDirectory);

        if (candidate is null || candidate.Length == 0)
        {
            return null;
        }

        var drive = Path.GetPathRoot(candidate);

        // Never the drive root, never the stock folder, and never a folder that overlaps
        // the old install folder (a copy living inside it would be deleted with it).
        if ((drive is not null && InstallPaths.SamePath(candidate, drive))
            || InstallPaths.SamePath(candidate, Path.Combine(_localAppData!, CurrentPackageId))
            || Overlaps(candidate, Resolve(candidate).Path, _legacyRoot, ResolvedLegacyRoot)
            || InstallPaths.IsUnder(_localAppData, candidate)
            // A leftover folder from the move-aside is not our install.
            || LeftoverName.IsMatch(Path.GetFileName(candidate)))
        {
            return null;
        }

        return ReadManifest(candidate) is { Id: CurrentPackageId } ? candidate : null;
    }

    /// <summary>True when either form of <paramref name="a"/> and either form of <paramref name="b"/> contain one another.</summary>
    private static bool Overlaps(string? a, string? resolvedA, string? b, string? resolvedB)
    {
        foreach (var x in new[] { a, resolvedA })
        {
            foreach (var y in new[] { b, resolvedB })
            {
                if (InstallPaths.IsUnder(x, y) || InstallPaths.IsUnder(y, x))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private ResolvedRoot Resolve(string? directory)
    {
        if (directory is null)
        {
            return new ResolvedRoot(false, null);
        }

        try
        {
            if (!_system.Files.DirectoryExists(directory))
            {
                return new ResolvedRoot(false, null);
            }

            var finalPath = InstallPaths.Normalize(_system.Files.ResolveFinalPath(directory));
            return finalPath is null
                ? new ResolvedRoot(false, null)
                // When nothing is a link the only form of this root is the configured path.
                : new ResolvedRoot(true, InstallPaths.SamePath(finalPath, directory) ? null : finalPath);
        }
        catch (Exception)
        {
            return new ResolvedRoot(false, null);
        }
    }

    /// <summary>The real location of a file, via its folder. Known is false when the folder cannot be read.</summary>
    private ResolvedRoot ResolveFile(string file)
    {
        var resolvedFolder = Resolve(Path.GetDirectoryName(file)).Path;
        return new ResolvedRoot(
            resolvedFolder is not null,
            resolvedFolder is null ? null : Path.Combine(resolvedFolder, Path.GetFileName(file)));
    }

    private InstallManifest? CurrentManifest
    {
        get
        {
            if (!_currentManifestRead)
            {
                _currentManifest = _currentRoot is null ? null : ReadManifest(_currentRoot);
                _currentManifestRead = true;
            }

            return _currentManifest;
        }
    }

    private InstallManifest? LegacyManifest
    {
        get
        {
            if (!_legacyManifestRead)
            {
                _legacyManifest = _legacyRoot is null ? null : ReadManifest(_legacyRoot);
                _legacyManifestRead = true;
            }

            return _legacyManifest;
        }
    }

    // --- Caller API ----------------------------------------------------------------

    /// <summary>
    /// Entries logged since the last call, in order. Logging never shows anything.
    /// </summary>
    internal IReadOnlyList<LegacyTakeoverLogEntry> DrainLog()
    {
        lock (_logLock)
        {
            var entries = _log.ToArray();
            _log.Clear();
            return entries;
        }
    }

    /// <summary>
    /// Whether this process is a pre-0.6.58 copy even though the newer install already
    /// holds that version or a later one. Returns the new install's executable to
    /// relaunch, or null to run normally.
    /// </summary>
    internal string? FindRedirectTarget()
    {
        try
        {
            if (!IsRunningFromLegacyRoot || _currentRoot is null)
            {
                return null;
            }

            var current = CurrentManifest;
            var legacy = LegacyManifest;

            // Only a complete install with a real version and update flow gets deferred
            // to. Anything incomplete, unknowable, or an older version keeps running.
            if (current is not { Id: CurrentPackageId, Version: { } currentVersion }
                || legacy?.Version is not { } legacyVersion
                || !SafeFileExists(Path.Combine(_currentRoot, "Update.exe"))
                || !SafeFileExists(CurrentExecutable)
                || SafeFileExists(Path.Combine(_currentRoot, ".portable"))
                || currentVersion < legacyVersion)
            {
                return null;
            }

            Log("INFO",
                $"This copy runs from %LocalAppData%\\{LegacyPackageId}, created before " +
                $"0.6.58. Starting the installed copy in %LocalAppData%\\{CurrentPackageId} " +
                $"({current.VersionText}) instead; it replaces this one.");
            return CurrentExecutable;
        }
        catch (Exception exception)
        {
            Log("WARN", "Flashback could not check for a newer installed copy; this copy will keep starting.", exception);
            return null;
        }
    }

    /// <summary>
    /// The single instance gate for this copy. Other Flashback windows belonging to this
    /// install are answered with a handoff; a pre-0.6.58 copy or another installation of
    /// a stale build is closed so this copy can start.
    /// </summary>
    internal SingleInstanceOutcome AcquireSingleInstance(ISingleInstanceLock singleInstance)
    {
        ArgumentNullException.ThrowIfNull(singleInstance);

        if (singleInstance.TryAcquire(TimeSpan.Zero))
        {
            return SingleInstanceOutcome.Owned;
        }

        try
        {
            return ResolveContention(singleInstance);
        }
        catch (Exception exception)
        {
            // Lock scanning or opening can fail (a path or handle vanishing mid-scan).
            // Preserve the original single-instance behavior: never start a second copy.
            Log("WARN", "Flashback could not identify the copy that is already running; handing off to it.", exception);
            return SingleInstanceOutcome.HandOff;
        }
    }

    private SingleInstanceOutcome ResolveContention(ISingleInstanceLock singleInstance)
    {
        if (!IsCurrentInstall)
        {
            // A dev build or a copy in the wrong folder must not close anything.
            return SingleInstanceOutcome.HandOff;
        }

        var instances = ClassifyRunningInstances();
        var closable = instances.Where(instance => instance.IsClosable).ToArray();

        if (LegitimateHolderMayRun(instances, afterClosing: false))
        {
            return SingleInstanceOutcome.HandOff;
        }

        foreach (var instance in closable)
        {
            Log("INFO", "An older Flashback (" + instance.Describe() + ") holds the single-instance lock. Closing it so this copy can start.");
        }

        if (singleInstance.TryAcquire(QuitGracePeriod))
        {
            Log("INFO", "The older Flashback quit on its own.");
            return SingleInstanceOutcome.Owned;
        }

        var deadline = Now() + CloseBudget;
        if (closable.Any(instance => instance.Kind == InstanceKind.Legacy))
        {
            _ = CloseProcessesUnder(new[] { _legacyRoot! }, deadline);
        }

        foreach (var instance in closable.Where(instance => instance.Kind == InstanceKind.OtherOlder))
        {
            if (Remaining(deadline) <= TimeSpan.Zero)
            {
                break;
            }

            TerminateLogged(instance.Process, Remaining(deadline));
        }

        if (singleInstance.TryAcquire(LockWaitAfterClose))
        {
            Log("INFO", "Closed the older Flashback; this copy is starting.");
            return SingleInstanceOutcome.Owned;
        }

        if (LegitimateHolderMayRun(ClassifyRunningInstances(), afterClosing: true))
        {
            // Another copy started (or was already alive) and owns the lock now.
            return SingleInstanceOutcome.HandOff;
        }

        Log("WARN", "The older Flashback could not be closed, so this copy cannot start. Restarting Windows closes it.");
        return SingleInstanceOutcome.Blocked;
    }

    /// <summary>
    /// True when a Flashback that may legitimately hold the lock is running: a copy of
    /// this install or any copy we cannot be sure about. Only a provably pre-0.6.58
    /// legacy copy or another installation of a stale build may be told to close.
    /// <para>
    /// While a closable copy remains, a surviving same-install copy may still be the
    /// legitimate holder, so it counts only when it started before every remaining
    /// closable copy. After closing, the closable copies are gone and any same-install
    /// copy that is left is the holder.
    /// </para>
    /// </summary>
    private static bool LegitimateHolderMayRun(List<RunningInstance> instances, bool afterClosing)
    {
        if (instances.Any(instance => instance.Kind == InstanceKind.Protected))
        {
            return true;
        }

        var closable = instances.Where(instance => instance.IsClosable).ToArray();
        var current = instances.Where(instance => instance.Kind == InstanceKind.SameInstall).ToArray();

        if (closable.Length == 0)
        {
            return !afterClosing || current.Length > 0;
        }

        if (current.Length == 0)
        {
            return false;
        }

        if (current.Concat(closable).Any(instance => instance.Process.StartTime is null))
        {
            // Start time unknown on either side: never close the one we cannot disprove.
            return true;
        }

        return current.Min(instance => instance.Process.StartTime!.Value)
            < closable.Min(instance => instance.Process.StartTime!.Value);
    }

    /// <summary>
    /// Every other running Flashback.exe, classified by the folder it runs from and the
    /// version it holds.
    /// </summary>
    private List<RunningInstance> ClassifyRunningInstances()
    {
        var self = _system.Processes.CurrentProcessId;
        var currentVersion = CurrentManifest?.Version;
        var result = new List<RunningInstance>();

        foreach (var process in _system.Processes.Snapshot())
        {
            if (process.Id == self
                || !string.Equals(
                    Path.GetFileName(process.ImagePath),
                    ExecutableName,
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (IsUnderCurrent(process.ImagePath))
            {
                result.Add(new RunningInstance(process, InstanceKind.SameInstall, null));
                continue;
            }

            if (IsUnderLegacy(process.ImagePath))
            {
                // Pre-0.6.58 copies always hold an older version than this install;
                // the check stays so a collision with an unrelated folder closes nothing.
                var legacyVersion = LegacyManifest?.Version ?? InstallManifest.ParseVersion(GetExecutableInfo(process.ImagePath)?.FileVersion);
                var closable = legacyVersion is not null && currentVersion is not null && legacyVersion <= currentVersion;
                result.Add(new RunningInstance(process, closable ? InstanceKind.Legacy : InstanceKind.Protected, legacyVersion));
                continue;
            }

            var info = GetExecutableInfo(process.ImagePath);
            if (info is null)
            {
                // Unknown is not proof of "not Flashback": a file we cannot read keeps running.
                result.Add(new RunningInstance(process, InstanceKind.Protected, null));
                continue;
            }

            if (!string.Equals(info.ProductName, "Flashback", StringComparison.Ordinal))
            {
                result.Add(new RunningInstance(process, InstanceKind.Unrelated, null));
                continue;
            }

            var version = InstallManifest.ParseVersion(info.FileVersion);
            var olderBuild = version is not null && currentVersion is not null && version < currentVersion;
            result.Add(new RunningInstance(process, olderBuild ? InstanceKind.OtherOlder : InstanceKind.Protected, version));
        }

        return result;
    }

    /// <summary>Injected clock when the system provides one, otherwise real time.</summary>
    private TimeSpan Now() => _system.Clock?.Invoke() ?? TimeSpan.FromMilliseconds(Environment.TickCount64);

    private TimeSpan Remaining(TimeSpan deadline) => deadline - Now();

    private ExecutableInfo? GetExecutableInfo(string imagePath)
    {
        try
        {
            return _system.Processes.GetExecutableInfo(imagePath);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Removes the pre-0.6.58 folder and the folders left from earlier removals.
    /// Every failure degrades to retrying at a later launch with a logged reason; this
    /// method never throws.
    /// </summary>
    internal LegacyCleanupResult CleanUp()
    {
        try
        {
            return CleanUpCore();
        }
        catch (Exception exception)
        {
            Log("WARN", "Removing the older Flashback installation stopped after an unexpected error. Flashback will try again at the next launch.", exception);
            return LegacyCleanupResult.Incomplete;
        }
    }

    private LegacyCleanupResult CleanUpCore()
    {
        // Nothing, not even the leftovers, is removed outside an exact current install.
        if (!IsCurrentInstall)
        {
            return LegacyCleanupResult.NothingToDo;
        }

        var leftovers = FindLeftovers();
        var hasLegacyRoot = SafeDirectoryExists(_legacyRoot!);
        if (!hasLegacyRoot && leftovers.Count == 0)
        {
            return LegacyCleanupResult.NothingToDo;
        }

        var outcome = LegacyCleanupResult.NothingToDo;

        if (hasLegacyRoot)
        {
            outcome = RemoveLegacyInstall();
        }

        foreach (var leftover in leftovers)
        {
            // Once the legacy folder is gone, processes still recorded under its path
            // are closed together with the leftover's.
            var stillRunning = SafeDirectoryExists(_legacyRoot!)
                ? new[] { leftover }
                : new[] { leftover, _legacyRoot! };

            if (!CloseProcessesUnder(stillRunning, Now() + CloseBudget))
            {
                Log("WARN",
                    "Part of the older copy still runs from " +
                    $@"%LocalAppData%\{Path.GetFileName(leftover)}, so that folder was left for now. " +
                    "Flashback will try again at the next launch.");
                if (outcome == LegacyCleanupResult.NothingToDo)
                {
                    outcome = LegacyCleanupResult.Incomplete;
                }
            }
            else if (!TryDeleteDirectory(leftover))
            {
                Log("WARN",
                    $@"A folder left from removing the older copy (%LocalAppData%\{Path.GetFileName(leftover)}) could not be deleted yet. " +
                    "Flashback will try again at the next launch.");
                if (outcome == LegacyCleanupResult.NothingToDo)
                {
                    outcome = LegacyCleanupResult.Incomplete;
                }
            }
        }

        return outcome;
    }

    private LegacyCleanupResult RemoveLegacyInstall()
    {
        var refusal = CheckLegacyInstall();
        if (refusal is not null)
        {
            Log("WARN", "An older Flashback folder exists in %LocalAppData%\\" + LegacyPackageId + " but was left in place: " + refusal);
            return LegacyCleanupResult.Refused;
        }

        Log("INFO", $"Replacing the older Flashback {LegacyManifest!.VersionText} in %LocalAppData%\\{LegacyPackageId}, installed before 0.6.58. Settings and clips are kept.");

        var complete = true;

        // Nothing may start the legacy copy once the folder is going.
        complete &= RemoveLegacyStartupEntries();

        // Every step waits on a bounded deadline: a stop that is still running at the end
        // of its deadline fails this step instead of hanging the caller.
        var closed = CloseProcessesUnder(new[] { _legacyRoot! }, Now() + CloseBudget);

        complete &= RepointShortcuts();
        complete &= RepairUninstallEntries();

        if (!closed)
        {
            // Moving the folder aside is never tried while a copy still runs from it.
            Log("WARN", "The older copy is still running, so its folder was left for now. Flashback will try again at the next launch.");
            return LegacyCleanupResult.Incomplete;
        }

        var staging = _legacyRoot! + "." + RandomSuffix() + ".remove";
        try
        {
            _system.Files.MoveDirectory(_legacyRoot!, staging);
        }
        catch (Exception exception)
        {
            Log("WARN", "The older copy's folder is still in use, so it was left for now. Flashback will try again at the next launch.", exception);
            return LegacyCleanupResult.Incomplete;
        }

        // A copy that started during the move is closed under either name before the
        // files are deleted.
        if (!CloseProcessesUnder(new[] { _legacyRoot!, staging }, Now() + CloseBudget))
        {
            Log("WARN", "Part of the older copy started again while it was being removed, so its files were left for now. " +
                        "Flashback will finish at the next launch.");
            complete = false;
        }
        else if (!TryDeleteDirectory(staging))
        {
            Log("WARN", $@"The older copy was removed from %LocalAppData%\{LegacyPackageId}, but some of its files could not be deleted yet. Flashback will finish at the next launch.");
            complete = false;
        }

        Log(complete ? "INFO" : "WARN",
            complete
                ? "The older Flashback installation was removed."
                : "The older Flashback installation was removed; the steps above that could not finish are listed in this log.");
        return LegacyCleanupResult.Replaced;
    }

    /// <summary>
    /// Null when it is safe to remove the folder; otherwise the reason it must stay.
    /// Removal only happens for a legacy root that is completely separate from the
    /// current install, is not a link, and holds a complete legacy installation that is
    /// not newer than this copy.
    /// </summary>
    private string? CheckLegacyInstall()
    {
        var legacy = _legacyRoot!;

        if (IsUnderLegacy(_runningExecutable) || IsUnderLegacy(RunningResolved))
        {
            return "this copy runs from it.";
        }

        if (IsReparsePointSafe(legacy) || IsReparsePointSafe(Path.Combine(legacy, "current")))
        {
            return "it is a link to another location.";
        }

        if (!(_legacyResolved ??= Resolve(_legacyRoot)).Known)
        {
            return "its real location could not be read.";
        }

        if (Overlaps(_currentRoot, ResolvedCurrentRoot, _legacyRoot, ResolvedLegacyRoot))
        {
            return "it overlaps this install.";
        }

        if (!SafeFileExists(Path.Combine(legacy, "Update.exe"))
            || !SafeFileExists(Path.Combine(legacy, "current", ExecutableName)))
        {
            return "it is not a complete Flashback installation.";
        }

        if (LegacyManifest is not { } manifest
            || manifest.Id is not (LegacyPackageId or CurrentPackageId)
            || manifest.Version is null)
        {
            return "its package information could not be read.";
        }

        if (CurrentManifest?.Version is not { } currentVersion || manifest.Version > currentVersion)
        {
            return "it holds Flashback " + manifest.VersionText + ", which is newer than this copy.";
        }

        return null;
    }

    private bool RemoveLegacyStartupEntries()
    {
        var complete = true;

        try
        {
            var command = _system.Startup.ReadRunCommand();
            if (IsUnderLegacy(StartupCommand.GetTarget(command)))
            {
                _system.Startup.DeleteRunValue(command);
                Log("INFO", "Removed the older copy's Start with Windows entry.");
            }
        }
        catch (Exception exception)
        {
            complete = false;
            Log("WARN", "The older copy's Start with Windows entry could not be removed.", exception);
        }

        try
        {
            var taskXml = _system.Startup.ReadTaskXml();
            if (IsUnderLegacy(StartupCommand.GetTaskTarget(taskXml)))
            {
                _system.Startup.DeleteTask();
                Log("INFO", "Removed the older copy's startup task.");
            }
        }
        catch (Exception exception)
        {
            complete = false;
            Log("WARN", "The older copy's startup task could not be removed.", exception);
        }

        return complete;
    }

    /// <summary>
    /// Terminates every process whose recorded image is under any of the given roots
    /// except this process and any process in the current install, waiting up to the
    /// close budget. Drains the whole set in rounds, so a child started mid-close is
    /// caught by the next round too.
    /// </summary>
    internal bool CloseProcessesUnder(string root) =>
        CloseProcessesUnder(new[] { root }, Now() + CloseBudget);

    private bool CloseProcessesUnder(IReadOnlyList<string> roots, TimeSpan deadline)
    {
        // The legacy root is matched in all its forms, any other root by its configured
        // and resolved paths.
        var forms = roots.SelectMany(root => InstallPaths.SamePath(root, _legacyRoot)
            ? new[] { root!, ResolvedLegacyRoot!, LegacyRootViaResolvedParent! }
            : new[] { root!, Resolve(root).Path! })
            .Where(form => form is not null).ToArray();

        for (var round = 0; round < MaximumCloseRounds; round++)
        {
            var running = ProcessesUnder(forms);
            if (running.Count == 0)
            {
                return true;
            }

            foreach (var process in running)
            {
                if (Remaining(deadline) <= TimeSpan.Zero)
                {
                    break;
                }

                TerminateLogged(process, Remaining(deadline));
            }

            if (ProcessesUnder(forms).Count == 0)
            {
                return true;
            }

            if (Remaining(deadline) <= TimeSpan.Zero)
            {
                return false;
            }

            _system.Sleep(RetryDelay);
        }

        return ProcessesUnder(forms).Count == 0;
    }

    private List<RunningProcess> ProcessesUnder(string[] roots)
    {
        var self = _system.Processes.CurrentProcessId;
        return _system.Processes.Snapshot()
            .Where(process => process.Id != self
                && roots.Any(root => InstallPaths.IsUnder(process.ImagePath, root))
                && !IsUnderCurrent(process.ImagePath))
            .ToList();
    }

    private void TerminateLogged(RunningProcess process, TimeSpan timeLeft)
    {
        if (process.Id == _system.Processes.CurrentProcessId || IsUnderCurrent(process.ImagePath))
        {
            return;
        }

        var wait = timeLeft < ProcessExitWait ? timeLeft : ProcessExitWait;
        if (wait < TimeSpan.Zero)
        {
            wait = TimeSpan.Zero;
        }

        try
        {
            if (!_system.Processes.Terminate(process.Id, process.ImagePath, wait))
            {
                Log("WARN", $"Flashback could not close {Path.GetFileName(process.ImagePath)} (process {process.Id}).");
            }
        }
        catch (Exception exception)
        {
            Log("WARN", $"Flashback could not close {Path.GetFileName(process.ImagePath)} (process {process.Id}).", exception);
        }
    }

    /// <summary>
    /// Retargets every shortcut that points under the legacy install to the executable of
    /// this install, and removes a legacy Start menu shortcut when one to this install
    /// already exists.
    /// </summary>
    private bool RepointShortcuts()
    {
        IReadOnlyList<ShortcutEntry> shortcuts;
        try
        {
            shortcuts = _system.Shortcuts.FindAll();
        }
        catch (Exception exception)
        {
            Log("WARN", "The older copy's shortcuts could not be listed.", exception);
            return false;
        }

        // The same shortcut can be reported by more than one enumeration path.
        shortcuts = shortcuts
            .DistinctBy(shortcut => InstallPaths.Normalize(shortcut.Path) ?? shortcut.Path, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var complete = true;
        var currentExecutable = CurrentExecutable!;
        var currentDirectory = Path.GetDirectoryName(currentExecutable)!;
        var startMenuKept = shortcuts.Any(shortcut =>
            shortcut.Location == ShortcutLocation.StartMenu
            && (InstallPaths.SamePath(shortcut.Target, currentExecutable)
                || InstallPaths.SamePath(shortcut.Target, ResolvedCurrentExecutable)));
        var retargeted = 0;
        var removed = 0;

        foreach (var shortcut in shortcuts)
        {
            var points = IsUnderLegacy(shortcut.Target)
                || (string.IsNullOrWhiteSpace(shortcut.Target) && IsUnderLegacy(shortcut.WorkingDirectory));
            if (!points)
            {
                continue;
            }

            try
            {
                if (shortcut.Location == ShortcutLocation.StartMenu && startMenuKept)
                {
                    _system.Shortcuts.Delete(shortcut, _system.Shortcuts.StartMenuProgramsFolder);
                    removed++;
                    continue;
                }

                var icon = IsUnderLegacy(shortcut.IconPath) ? currentExecutable : null;
                _system.Shortcuts.Retarget(shortcut, currentExecutable, currentDirectory, icon, "velopack.Flashback.Desktop");
                retargeted++;
                startMenuKept |= shortcut.Location == ShortcutLocation.StartMenu;
            }
            catch (Exception exception)
            {
                complete = false;
                Log("WARN", "A " + DescribeLocation(shortcut.Location) + " shortcut to the older copy could not be updated.", exception);
            }
        }

        if (retargeted + removed > 0)
        {
            Log("INFO", $"Pointed {retargeted} shortcut(s) at this install and removed {removed} duplicate Start menu shortcut(s).");
        }

        // Without any Start menu shortcut to this install, one is created.
        if (!startMenuKept)
        {
            var programs = _system.Shortcuts.StartMenuProgramsFolder;
            if (programs is not null)
            {
                var link = Path.Combine(programs, "Flashback.lnk");
                try
                {
                    if (!_system.Shortcuts.Exists(link))
                    {
                        _system.Shortcuts.Create(link, currentExecutable, currentDirectory, "velopack.Flashback.Desktop");
                        Log("INFO", "Restored the Flashback Start menu shortcut.");
                    }
                }
                catch (Exception exception)
                {
                    complete = false;
                    Log("WARN", "The Flashback Start menu shortcut could not be restored. Running the installer again restores it.", exception);
                }
            }
        }

        return complete;
    }

    private static string DescribeLocation(ShortcutLocation location) => location switch
    {
        ShortcutLocation.Desktop => "desktop",
        ShortcutLocation.Startup => "Startup folder",
        ShortcutLocation.StartMenu => "Start menu",
        ShortcutLocation.Pinned => "pinned",
        _ => "",
    };

    /// <summary>Points both visible "Installed apps" entries at the install that now exists.</summary>
    private bool RepairUninstallEntries()
    {
        var complete = true;

        try
        {
            var legacy = _system.Uninstall.Read(LegacyPackageId);
            if (legacy is not null && PointsUnderLegacy(legacy))
            {
                _system.Uninstall.Delete(LegacyPackageId);
                Log("INFO", "Removed the older copy's Installed apps entry.");
            }
        }
        catch (Exception exception)
        {
            complete = false;
            Log("WARN", "The older copy's Installed apps entry could not be removed.", exception);
        }

        try
        {
            var current = _system.Uninstall.Read(CurrentPackageId);
            if (current is null || PointsUnderLegacy(current))
            {
                _system.Uninstall.Write(CurrentPackageId, BuildUninstallEntry());
                Log("INFO", "Pointed the Flashback Installed apps entry at this install.");
            }
        }
        catch (Exception exception)
        {
            complete = false;
            Log("WARN", "The Flashback Installed apps entry could not be updated. Running the installer again repairs it.", exception);
        }

        return complete;
    }

    private bool PointsUnderLegacy(UninstallEntry entry) =>
        IsUnderLegacy(entry.InstallLocation) || IsUnderLegacy(StartupCommand.GetTarget(entry.UninstallString));

    private UninstallEntry BuildUninstallEntry()
    {
        var manifest = CurrentManifest!;
        var update = Path.Combine(_currentRoot!, "Update.exe");
        long? sizeKb = null;
        try
        {
            sizeKb = _system.Files.GetDirectorySize(Path.Combine(_currentRoot!, "current")) / 1024;
        }
        catch (Exception)
        {
        }

        return new UninstallEntry(
            _currentRoot!,
            "\"" + update + "\" --uninstall",
            "\"" + update + "\" --uninstall --silent",
            CurrentExecutable!,
            string.IsNullOrWhiteSpace(manifest.Title) ? "Flashback" : manifest.Title!,
            manifest.VersionText,
            string.IsNullOrWhiteSpace(manifest.Authors) ? "Lanvevel" : manifest.Authors,
            _system.Today().ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            sizeKb);
    }

    private List<string> FindLeftovers()
    {
        try
        {
            return _system.Files.EnumerateDirectories(_localAppData!, "Lanvevel.Flashback.*.remove")
                .Where(path => LeftoverName.IsMatch(Path.GetFileName(path))
                    // Only folders directly in %LocalAppData% that are not links.
                    && InstallPaths.SamePath(Path.GetDirectoryName(path), _localAppData)
                    && !IsReparsePointSafe(path))
                .ToList();
        }
        catch (Exception exception)
        {
            Log("WARN", "Flashback could not look for folders left from removing an older copy.", exception);
            return new List<string>();
        }
    }

    private bool TryDeleteDirectory(string path)
    {
        for (var attempt = 1; attempt <= MaximumDeleteAttempts; attempt++)
        {
            try
            {
                if (!_system.Files.DirectoryExists(path))
                {
                    return true;
                }

                _system.Files.DeleteDirectory(path);
                return true;
            }
            catch (Exception) when (attempt < MaximumDeleteAttempts)
            {
                // Files can stay locked for a moment after a process exits.
                _system.Sleep(RetryDelay);
            }
            catch (Exception exception)
            {
                Log("WARN", "Some files of the older copy are still in use.", exception);
            }
        }

        return false;
    }

    private InstallManifest? ReadManifest(string root)
    {
        try
        {
            var path = Path.Combine(root, "current", "sq.version");
            return _system.Files.FileExists(path)
                ? InstallManifest.Parse(_system.Files.ReadAllText(path))
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private bool SafeFileExists(string? path)
    {
        try
        {
            return _system.Files.FileExists(path);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private bool SafeDirectoryExists(string path)
    {
        try
        {
            return _system.Files.DirectoryExists(path);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private bool IsReparsePointSafe(string path)
    {
        try
        {
            return _system.Files.IsReparsePoint(path);
        }
        catch (Exception)
        {
            return true; // unknowable: treat as unsafe rather than risk following a link
        }
    }

    private static string RandomSuffix()
    {
        return RandomNumberGenerator.GetString("0123456789abcdefghijklmnopqrstuvwxyz", 16);
    }

    // --- internals -----------------------------------------------------------------

    // Synchronized: DrainLog may run while another thread is still logging.
    private void Log(string level, string message, Exception? exception = null)
    {
        lock (_logLock)
        {
            _log.Add(new LegacyTakeoverLogEntry(level, message, exception));
        }
    }
}
