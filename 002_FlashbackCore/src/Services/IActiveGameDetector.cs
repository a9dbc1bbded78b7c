using Flashback.Core.Models;

namespace Flashback.Core.Services;

/// <summary>
/// Identifies the foreground game, reporting uncertainty instead of guessing.
/// </summary>
public interface IActiveGameDetector
{
    /// <summary>
    /// Identifies the game whose fullscreen window is on <paramref name="displayDeviceName"/>
    /// (a device name as returned by <see cref="ICaptureDeviceCatalog.GetDisplays"/>; absent, the
    /// primary display).
    /// </summary>
    GameContext? DetectActiveGame(string? displayDeviceName = null);

    /// <summary>
    /// Identifies the game whose fullscreen window fills any display, together with the
    /// display's device name. Null when no foreground window fills a display.
    /// </summary>
    ActiveGameDisplay? DetectActiveGameOnAnyDisplay() => null;

    /// <summary>
    /// Identifies the game using the given detection hints, such as those from
    /// <see cref="GameDetectionHint.FromProfiles"/>.
    /// </summary>
    GameContext? DetectActiveGame(string? displayDeviceName, IReadOnlyList<GameDetectionHint> hints)
        => DetectActiveGame(displayDeviceName);

    /// <summary>
    /// Identifies the game using the given detection hints, and tells which display the
    /// window fills.
    /// </summary>
    ActiveGameDisplay? DetectActiveGameOnAnyDisplay(IReadOnlyList<GameDetectionHint> hints)
        => DetectActiveGameOnAnyDisplay();
}

/// <summary>
/// A detected fullscreen game together with the display device name of the monitor its window
/// fills.
/// </summary>
public sealed record ActiveGameDisplay(GameContext Game, string DisplayDeviceName);

/// <summary>
/// An app-to-game mapping, flattened to what detection matches on: the executable's normalized
/// name, the game's display name, and whether the window title must also name the game.
/// </summary>
public sealed record GameDetectionHint(string ProcessName, string GameName, bool RequireTitleMatch)
{
    /// <summary>
    /// Detection hints from the enabled, valid profiles' process names; reserved executables
    /// are skipped.
    /// </summary>
    public static IReadOnlyList<GameDetectionHint> FromProfiles(GameProfileSet? profiles)
    {
        // SchemaVersion must be exactly 1, matching the resolver's check.
        if (profiles is null || !profiles.Enabled || profiles.SchemaVersion != 1)
            return [];
        var result = new List<GameDetectionHint>();
        foreach (var profile in profiles.Profiles ?? [])
        {
            if (profile is null || !profile.Enabled || profile.Validate().Count > 0)
                continue;
            // Game names are trimmed so title matching ignores stray surrounding spaces.
            var gameName = profile.GameName.Trim();
            foreach (var entry in profile.ProcessNames)
            {
                // Each process name is normalized before use, so hints compare against normalized
                // window executables; entries that normalize to empty are dropped.
                var processName = GameRecordingProfile.NormalizeProcessName(entry);
                if (processName.Length > 0 && !GameRecordingProfile.IsReservedExecutable(processName))
                    result.Add(new GameDetectionHint(processName, gameName, profile.RequireGameNameMatch));
            }
        }
        return result;
    }

    /// <summary>
    /// The hint a foreground window belongs to, preferring a hint whose process name matches
    /// the window's executable name exactly over one that only shares its match key. A hint
    /// that requires a title match only counts when its game name appears in the window title.
    /// </summary>
    public static GameDetectionHint? FindMatch(IReadOnlyList<GameDetectionHint>? hints, string? processName, string? windowTitle)
    {
        // Reserved executables never match, even if a hint names them.
        if (hints is null or { Count: 0 } || GameRecordingProfile.IsReservedExecutable(processName))
            return null;
        var normalized = GameRecordingProfile.NormalizeProcessName(processName);
        if (normalized.Length == 0)
            return null;
        var matchKey = GameRecordingProfile.GetExecutableMatchKey(normalized);
        // Generic executables are scored on how the game name is contained in the window title.
        var generic = GameRecordingProfile.IsGenericGameExecutable(normalized);
        // Shared scratch state passed by ref to ScoreContainedGameName across hints.
        string? contained = null;
        GameDetectionHint? exact = null;
        var exactScore = -1;
        GameDetectionHint? fallback = null;
        foreach (var hint in hints)
        {
            var titleLength = 0;
            // A title-requiring hint with no title, no game name, or no title match is skipped
            // entirely, even as a fallback.
            if (hint.RequireTitleMatch)
            {
                if (string.IsNullOrWhiteSpace(windowTitle) || string.IsNullOrWhiteSpace(hint.GameName))
                    continue;
                if (generic)
                    titleLength = GameRecordingProfile.ScoreContainedGameName(windowTitle, hint.GameName, ref contained);
                else if (windowTitle.Contains(hint.GameName, StringComparison.OrdinalIgnoreCase))
                    titleLength = hint.GameName.Trim().Length;
                if (titleLength == 0)
                    continue;
            }
            if (string.Equals(hint.ProcessName, normalized, StringComparison.OrdinalIgnoreCase))
            {
                // Among the exact-name hints the longest title evidence wins, not profile order.
                if (titleLength > exactScore)
                {
                    exact = hint;
                    exactScore = titleLength;
                }
            }
            else if (fallback is null && string.Equals(GameRecordingProfile.GetExecutableMatchKey(hint.ProcessName), matchKey, StringComparison.OrdinalIgnoreCase))
            {
                fallback = hint;
            }
        }
        return exact ?? fallback;
    }
}
