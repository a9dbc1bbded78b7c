namespace Flashback.App.Windows;

/// <summary>
/// Path comparisons for install folders and queued captures: full paths without a trailing
/// separator, compared without regard to case as Windows does.
/// </summary>
internal static class InstallPaths
{
    /// <summary>The full form of a path, or null for a blank or malformed one.</summary>
    internal static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            var full = Path.GetFullPath(path.Trim().Trim('"'));
            var root = Path.GetPathRoot(full);
            return full.Length > (root?.Length ?? 0)
                ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                : full;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    internal static bool SamePath(string? left, string? right) =>
        Normalize(left) is { } a && Normalize(right) is { } b && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when <paramref name="path"/> is <paramref name="root"/> or lies inside it.</summary>
    internal static bool IsUnder(string? path, string? root)
    {
        if (Normalize(path) is not { } child || Normalize(root) is not { } parent)
        {
            return false;
        }

        return string.Equals(child, parent, StringComparison.OrdinalIgnoreCase)
            || child.StartsWith(Path.EndsInDirectorySeparator(parent) ? parent : parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when <paramref name="folder"/> lies inside the install the running executable belongs to,
    /// where an update would replace or remove it.
    /// </summary>
    internal static bool IsInsideRunningInstall(string folder, string? processPath, Func<string, bool> fileExists) =>
        ShortcutIconRefresher.FindInstallRoot(processPath!, fileExists) is { } installRoot && IsUnder(folder, installRoot);
}
