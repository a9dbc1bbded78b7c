using Flashback.Core.Models;

namespace Flashback.Core.Services;

/// <summary>
/// Resolved recording settings for the foreground game. The caller supplies an already-detected
/// game and the profiles, and gets back the effective settings to hand to the recorder.
/// </summary>
public sealed record GameProfileResolution(
    RecordingSettings EffectiveSettings,
    GameRecordingProfile? Profile,
    GameProfileResolutionStatus Status,
    string Message)
{
    /// <summary>True when a matching profile's settings are in use.</summary>
    public bool ProfileApplied => Status == GameProfileResolutionStatus.Applied;
}

/// <summary>
/// Pure resolution of per-game recording profiles. Any doubt — profiles off, no detected game,
/// no match, an ambiguous tie, a corrupt profile, or an override list that fails global
/// validation — resolves to the global settings, never a guess.
/// </summary>
public static class GameProfileResolver
{
    public static GameProfileResolution Resolve(
        RecordingSettings globalSettings,
        GameProfileSet? profileSet,
        GameContext? detectedGame)
    {
        // Every fallback returns globalSettings, so it must be non-null.
        ArgumentNullException.ThrowIfNull(globalSettings);

        if (profileSet is null)
            return Global(globalSettings, GameProfileResolutionStatus.GlobalSettings, "Using global recording settings.");
        // Only schema version 1 is applied; any other value is unknown and never guessed through.
        if (profileSet.SchemaVersion is < 1 or > 1)
            return Global(globalSettings, GameProfileResolutionStatus.InvalidProfile, "Game profiles use an unsupported settings version.");
        if (!profileSet.Enabled)
            return Global(globalSettings, GameProfileResolutionStatus.ProfilesDisabled, "Game profiles are turned off.");
        // A "desktop" process name counts as no game, so the desktop never picks up a profile.
        if (detectedGame is null || string.Equals(detectedGame.ProcessName, "desktop", StringComparison.OrdinalIgnoreCase))
            return Global(globalSettings, GameProfileResolutionStatus.NoDetectedGame, "No game is active, so global settings remain in use.");

        // A null profile list or null entries are skipped rather than failing; only positive match
        // strengths are candidates.
        var candidates = (profileSet.Profiles ?? [])
            .Where(profile => profile is not null)
            .Select(profile => (Profile: profile, Strength: profile.GetMatchStrength(detectedGame)))
            .Where(candidate => candidate.Strength > 0)
            .ToArray();
        if (candidates.Length == 0)
            return Global(globalSettings, GameProfileResolutionStatus.NoMatch, "This game does not have a profile.");
        var strongest = candidates.Max(candidate => candidate.Strength);
        // Taking two is enough to detect a tie at the top strength; a tie never picks a profile by
        // list order.
        var bestMatches = candidates.Where(candidate => candidate.Strength == strongest).Select(candidate => candidate.Profile).Take(2).ToArray();
        if (bestMatches.Length > 1)
            return Global(globalSettings, GameProfileResolutionStatus.AmbiguousMatch, "More than one profile matches this game, so Flashback kept the global settings.");

        var profile = bestMatches[0];
        // The profile is still reported alongside global settings, so the UI can name which
        // profile was rejected.
        if (profile.Validate().Count > 0)
            return new GameProfileResolution(globalSettings, profile, GameProfileResolutionStatus.InvalidProfile, "This game profile is invalid, so Flashback kept the global settings.");
        var effective = profile.Overrides.ApplyTo(globalSettings);
        // Overrides may be individually valid yet produce an invalid combination with the global
        // settings, so the merged result is validated again.
        if (effective.Validate().Count > 0)
            return new GameProfileResolution(globalSettings, profile, GameProfileResolutionStatus.InvalidProfile, "This game profile conflicts with the global settings, so Flashback kept the global settings.");

        return new GameProfileResolution(effective, profile, GameProfileResolutionStatus.Applied, $"Using the {profile.GameName} profile.");
    }

    /// <summary>
    /// The effective settings of every enabled profile: the global settings with that profile's
    /// overrides applied. A profile that doesn't validate, or whose applied settings don't
    /// validate, is skipped. Empty when profiles are off or there are none.
    /// </summary>
    public static IReadOnlyList<RecordingSettings> ResolveProfileSettings(RecordingSettings globalSettings)
    {
        ArgumentNullException.ThrowIfNull(globalSettings);
        var profileSet = globalSettings.GameProfiles;
        // Mirrors the schema and enabled checks in Resolve, so a set Resolve refuses yields no
        // settings here.
        if (profileSet is null || !profileSet.Enabled || profileSet.SchemaVersion is < 1 or > 1)
            return [];

        var result = new List<RecordingSettings>();
        foreach (var profile in profileSet.Profiles ?? [])
        {
            // Unlike Resolve, this also skips profiles whose own Enabled flag is off.
            if (profile is null || !profile.Enabled || profile.Validate().Count > 0)
                continue;
            var effective = profile.Overrides.ApplyTo(globalSettings);
            if (effective.Validate().Count == 0)
                result.Add(effective);
        }
        return result;
    }

    private static GameProfileResolution Global(RecordingSettings settings, GameProfileResolutionStatus status, string message)
        => new(settings, null, status, message);
}
