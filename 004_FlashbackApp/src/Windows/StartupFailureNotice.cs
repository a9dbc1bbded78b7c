/*
 * Shows a native message box when startup fails before WPF has a window. It offers Yes to open a
 * repair download page, No to open a bug-report page carrying the app version, and Cancel to
 * close. ShowMessage and OpenUrl are settable delegates, so both the prompt and the page launch
 * can be replaced. Show swallows any exception either of them throws.
 */
using System.Diagnostics;
using System.Reflection;

namespace Flashback.App.Windows;

/// <summary>
/// A pre-UI startup failure must still reach the player — capture hooks and the
/// tray icon are created only after WPF hands it a window.
/// </summary>
internal static class StartupFailureNotice
{
    /// <summary>
    /// The default passes no owner window and returns the button code, which Show compares with
    /// YesResult and NoResult.
    /// </summary>
    internal static Func<string, string, int> ShowMessage { get; set; } =
        (text, caption) => MessageBoxW(
            IntPtr.Zero,
            text,
            caption,
            YesNoCancel | ErrorIcon | SetForeground | TopMost);

    /// <summary>
    /// The null-conditional disposes the returned process object if there is one and tolerates a
    /// null result.
    /// </summary>
    internal static Action<string> OpenUrl { get; set; } = url =>
        ShellLauncher.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();

    internal const string Title = "Flashback could not start";
    internal const int YesResult = 6;
    internal const int NoResult = 7;

    internal static void Show(Exception exception)
    {
        try
        {
            // Cancel, or any other result, falls through and does nothing.
            var result = ShowMessage(BuildMessage(exception), Title);
            if (result == YesResult)
            {
                OpenUrl("https://product.example/update-repair");
                return;
            }
            if (result == NoResult)
            {
                OpenUrl(BuildBugReportUrl(GetVersion()));
            }
        }
        catch (Exception)
        {
            // Startup is already unrecoverable; never turn the diagnostic into a
            // second crash.
        }
    }

    /// <summary>
    /// A null exception, null message or blank message leaves out the detail paragraph. A
    /// 450-character message keeps its first 300 characters, with trailing spaces trimmed, followed
    /// by an ellipsis.
    /// </summary>
    internal static string BuildMessage(Exception exception)
    {
        var detail = exception?.Message?.Trim();
        if (!string.IsNullOrEmpty(detail) && detail.Length > MaximumDetailLength)
        {
            detail = detail[..MaximumDetailLength].TrimEnd() + "…";
        }

        return
            "Flashback closed before it could finish starting." +
            (string.IsNullOrEmpty(detail) ? string.Empty : Environment.NewLine + Environment.NewLine + detail) +
            Environment.NewLine + Environment.NewLine +
            "Yes: Download the installer. It repairs Flashback in place, and your clips and settings stay where they are." + Environment.NewLine +
            "No: Report a bug on the Flashback website." + Environment.NewLine +
            "Cancel: Close.";
    }

    internal static string BuildBugReportUrl(string? version)
    {
        // The version is only included if it is 1 to 40 letters, digits, '.', '+' or '-'.
        // "1.4.2-beta" is appended, while "1.4 beta" is rejected because of the space and yields
        // the URL without a version.
        var validatedVersion = !string.IsNullOrEmpty(version) &&
            System.Text.RegularExpressions.Regex.IsMatch(version, "^[0-9A-Za-z.+-]{1,40}$")
                ? version
                : null;
        // Uri.EscapeDataString cannot fail here: the version has all-ASCII bounds.
        return validatedVersion is null
            ? "https://product.example/support?type=bug"
            : "https://product.example/support?type=bug&version=" +
                Uri.EscapeDataString(validatedVersion);
    }

    private static string? GetVersion()
    {
        // Returns the informational version up to the first '+', so "2.1.0+abc" gives "2.1.0". It
        // returns null when the attribute is absent.
        return typeof(StartupFailureNotice).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion
            .Split('+', 2)[0];
    }

    private const uint YesNoCancel = 0x00000003;
    private const uint ErrorIcon = 0x00000010;
    private const uint SetForeground = 0x00010000;
    private const uint TopMost = 0x00040000;
    private const int MaximumDetailLength = 300;

    [System.Runtime.InteropServices.DllImport(
        "user32.dll",
        SetLastError = false,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    [System.Runtime.InteropServices.DefaultDllImportSearchPaths(
        System.Runtime.InteropServices.DllImportSearchPath.System32)]
    private static extern int MessageBoxW(
        IntPtr owner,
        string text,
        string caption,
        uint type);
}
