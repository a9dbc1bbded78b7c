/*
 * Builds one log line describing how the running copy relates to an install under the legacy
 * package folder. Only executables running from a folder named current are considered. That
 * folder's parent is taken as the install root and compared with the legacy and current package
 * roots under the given local app data path. fileExists is injected so the Update.exe checks can
 * be substituted. Malformed paths return null instead of throwing.
 */
#nullable enable

using System.IO;

namespace Flashback.App.Windows;

// Flashback's package id changed to Flashback.Desktop in 0.6.58, and its
// install folder moved with it. A pre-0.6.58 install keeps running in its
// old %LocalAppData%\Rique.Flashback, where updates apply.
internal static class LegacyInstallDetector
{
    internal const string LegacyPackageId = "Lanvevel.Flashback";

    internal const string CurrentPackageId = "Flashback.Desktop";

    // Returns one descriptive line when the running copy is the legacy one, or
    // when a legacy install is present beside this one; null otherwise.
    internal static string? Describe(string? processPath, string localAppData, Func<string, bool> fileExists)
    {
        ArgumentNullException.ThrowIfNull(fileExists);
        if (string.IsNullOrWhiteSpace(processPath) || string.IsNullOrWhiteSpace(localAppData))
        {
            return null;
        }

        string current;
        string legacyRoot;
        string currentRoot;
        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(processPath));
            // Example: a process at <root>\Flashback.Desktop\current\app.exe has a directory named
            // current, so current becomes <root>\Flashback.Desktop.
            if (directory is null || !string.Equals(Path.GetFileName(directory), "current", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Velopack's per-user layout is %LocalAppData%\<PackId>\current\<exe>.
            current = Path.GetDirectoryName(directory) ?? string.Empty;
            legacyRoot = Path.GetFullPath(Path.Combine(localAppData, LegacyPackageId));
            currentRoot = Path.GetFullPath(Path.Combine(localAppData, CurrentPackageId));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }

        // A package root counts as installed when it holds Update.exe.
        var legacy = fileExists(Path.Combine(legacyRoot, "Update.exe"));
        var modern = fileExists(Path.Combine(currentRoot, "Update.exe"));

        // Running from the legacy root: the message depends on whether a current-id install also
        // exists.
        if (SamePath(current, legacyRoot))
        {
            if (!modern)
            {
                return $"This Flashback installation lives in %LocalAppData%\\{LegacyPackageId}, created before 0.6.58. " +
                    $"Updates apply here. Running the current Flashback installer moves Flashback to " +
                    $"%LocalAppData%\\{CurrentPackageId} and removes this copy, keeping clips and settings.";
            }

            return $"Two Flashback installations exist: this one in %LocalAppData%\\{LegacyPackageId} (created before 0.6.58) and another in " +
                $"%LocalAppData%\\{CurrentPackageId}. The other copy is older or incomplete, so this one keeps running. Once the other copy runs " +
                $"this version or later, it replaces this one and keeps clips and settings.";
        }

        // Running from any other root, including the current one, reports a legacy install only
        // when one is present beside it; otherwise null.
        if (legacy)
        {
            return $"An older Flashback installation from before 0.6.58 is still in %LocalAppData%\\{LegacyPackageId} beside this one. " +
                $"Flashback removes it at launch once it can; the earlier lines in this log say why it is still there.";
        }

        return null;
    }

    /// <summary>
    /// Trailing separators are trimmed and case is ignored, so roots that differ only in those
    /// still match.
    /// </summary>
    private static bool SamePath(string left, string right) =>
        string.Equals(
            left.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            right.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
}
