/*
 * Holds the values that must be redacted from a packaged diagnostic log. ForCurrentUser fills the
 * profile directory, data root, clip folders, user names and machine name from the environment and
 * ApplicationPaths, and leaves the clip, game and device name lists empty; list properties default
 * to empty arrays, so readers need no null checks.
 */
namespace Flashback.Infrastructure.Logging;

/// <summary>
/// The exact local paths, account names, and clip, game, and device names that
/// must not be exposed in a packaged diagnostic log.
/// </summary>
public sealed record DiagnosticRedactionContext
{
    public string? UserProfileDirectory { get; init; }
    public string? LocalDataRoot { get; init; }
    public IReadOnlyList<string> ClipDirectories { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> UserNames { get; init; } = Array.Empty<string>();
    public string? ComputerName { get; init; }
    public IReadOnlyList<string> ClipNames { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> GameNames { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> DeviceNames { get; init; } = Array.Empty<string>();

    public static DiagnosticRedactionContext ForCurrentUser(
        ApplicationPaths paths,
        string? clipDirectory)
    {
        ArgumentNullException.ThrowIfNull(paths);

        string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return new DiagnosticRedactionContext
        {
            UserProfileDirectory = userProfile,
            LocalDataRoot = paths.LocalDataRoot,
            ClipDirectories = string.IsNullOrWhiteSpace(clipDirectory)
                ? [paths.DefaultClipDirectory]
                : [clipDirectory, paths.DefaultClipDirectory],
            UserNames = [Environment.UserName, Path.GetFileName(Path.TrimEndingDirectorySeparator(userProfile))],
            ComputerName = Environment.MachineName
        };
    }
}
