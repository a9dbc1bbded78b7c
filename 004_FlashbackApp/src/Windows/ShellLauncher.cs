using System.Diagnostics;

namespace Flashback.App.Windows;

/// <summary>
/// Single seam through which the app launches external processes (browser,
/// help, source folder). Tests may substitute <see cref="StartOverride"/>.
/// </summary>
internal static class ShellLauncher
{
    internal static Func<ProcessStartInfo, Process?>? StartOverride { get; set; }

    internal static Process? Start(ProcessStartInfo startInfo)
    {
        // Falls back to Process.Start when no override is set.
        var start = StartOverride ?? Process.Start;
        return start(startInfo);
    }
}
