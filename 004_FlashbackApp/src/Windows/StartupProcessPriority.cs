using System.ComponentModel;
using System.Diagnostics;

namespace Flashback.App.Windows;

/// <summary>
/// Keeps cold-start helpers idle without letting launch lineage bias the long-lived
/// recorder. On Windows, BelowNormal/Idle CPU priority can also delay its D3D11 GPU
/// packets behind foreground game work, which directly lowers the recording FPS.
/// </summary>
internal static class StartupProcessPriority
{
    internal static ProcessPriorityClass SelectLaunchPriority(
        ProcessPriorityClass current)
    {
        // Only Idle and BelowNormal are raised to Normal; higher classes stay unchanged, so the
        // process is never lowered.
        return current is ProcessPriorityClass.Idle or ProcessPriorityClass.BelowNormal
            ? ProcessPriorityClass.Normal
            : current;
    }

    internal static void RestoreInheritedBackgroundPriority()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            var before = process.PriorityClass;
            var after = SelectLaunchPriority(before);
            // Nothing is written or logged when no change is needed.
            if (after == before) return;
            process.PriorityClass = after;
            EarlyStartupLog.Write(
                $"Restored normal recording priority after a {before} launch.");
        }
        catch (Exception exception) when (
            exception is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            EarlyStartupLog.Write(
                "Normal recording priority could not be restored; startup will continue.",
                exception);
        }
    }
}
