using System.ComponentModel;
using System.Diagnostics;

namespace Flashback.App.Windows;

/// <summary>Shows a file selected in its folder in File Explorer.</summary>
internal static class FileExplorerLauncher
{
    /// <returns>False when the file is gone or Explorer could not be started.</returns>
    internal static bool TryRevealFile(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            using var explorer = ShellLauncher.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{Path.GetFullPath(path)}\"")
            {
                UseShellExecute = false
            });
            return explorer is not null;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException
            or ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
