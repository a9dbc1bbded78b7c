using System.Diagnostics;
using Flashback.Core.Models;

namespace Flashback.Infrastructure.Windows;

/// <summary>
/// The programs a game profile can be made for: those with a window open now, or a program file
/// the user picks.
/// </summary>
public static class RunningApplicationCatalog
{
    /// <summary>
    /// One entry for each program with a titled main window, Flashback itself and the desktop's
    /// own programs left out, ordered by name.
    /// </summary>
    public static IReadOnlyList<RunningApplication> GetWindowedApplications()
    {
        var applications = new Dictionary<string, RunningApplication>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    var name = GameRecordingProfile.NormalizeProcessName(process.ProcessName);
                    if (process.Id == Environment.ProcessId
                        || process.MainWindowHandle == IntPtr.Zero
                        || string.IsNullOrWhiteSpace(process.MainWindowTitle)
                        || name.Length == 0
                        || GameRecordingProfile.IsReservedExecutable(name)
                        || applications.ContainsKey(name))
                    {
                        continue;
                    }

                    applications[name] = new RunningApplication(
                        name,
                        ForegroundGameDetector.SuggestProfileName(name, ForegroundGameDetector.ProcessPath(process)));
                }
                catch (InvalidOperationException)
                {
                    // The process ended while it was being read.
                }
            }
        }

        return applications.Values
            .OrderBy(application => application.SuggestedName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The entry for a program file. Throws ArgumentException for a path that names no .exe file.
    /// </summary>
    public static RunningApplication DescribeExecutable(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = Path.GetFullPath(path.Trim().Trim('"'));
        if (!fullPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Choose a program file (.exe).", nameof(path));
        var name = GameRecordingProfile.NormalizeProcessName(Path.GetFileName(fullPath));
        return new RunningApplication(name, ForegroundGameDetector.SuggestProfileName(name, fullPath));
    }
}
