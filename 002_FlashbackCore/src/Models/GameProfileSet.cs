/*
 * Holds the versioned list of per-game recording profiles and gives it value equality. Migrate
 * fills in a missing set, a non-positive version or a null list. Normalize runs Migrate and then
 * brings the profiles into the main settings' bounds. Validate does not change the set; it returns
 * readable error messages.
 */
namespace Flashback.Core.Models;

/// <summary>
/// Versioned collection of game-specific capture overrides.
/// </summary>
public sealed record GameProfileSet
{
    public const int CurrentSchemaVersion = 1;
    public const int MaximumProfiles = 100;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public bool Enabled { get; init; } = true;
    public IReadOnlyList<GameRecordingProfile> Profiles { get; init; } = [];

    /// <summary>
    /// Profiles are compared element by element in order, and a null list counts as empty. So two
    /// separately built sets with equal profiles are equal, and GetHashCode hashes each profile in
    /// the same order to match.
    /// </summary>
    public bool Equals(GameProfileSet? other) =>
        other is not null
        && SchemaVersion == other.SchemaVersion
        && Enabled == other.Enabled
        && (Profiles ?? []).SequenceEqual(other.Profiles ?? []);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(SchemaVersion);
        hash.Add(Enabled);
        foreach (var profile in Profiles ?? [])
        {
            hash.Add(profile);
        }
        return hash.ToHashCode();
    }

    public static GameProfileSet Migrate(GameProfileSet? stored)
    {
        if (stored is null)
            return new GameProfileSet();

        // Only a version of zero or below is replaced. A version above CurrentSchemaVersion passes
        // through unchanged, so Validate can still reject it.
        return stored with
        {
            SchemaVersion = stored.SchemaVersion <= 0 ? CurrentSchemaVersion : stored.SchemaVersion,
            Profiles = stored.Profiles ?? []
        };
    }

    /// <summary>
    /// The stored set brought inside the bounds the main settings use: missing profiles are dropped,
    /// at most MaximumProfiles are kept, and each override's replay length and bitrate are clamped.
    /// </summary>
    public static GameProfileSet Normalize(
        GameProfileSet? stored,
        IReadOnlyList<int> clipDurations,
        int maximumClipDurationSeconds,
        int minimumBitrateMbps,
        int maximumBitrateMbps)
    {
        var set = Migrate(stored);
        // The shortest configured duration is the lower clamp bound. For example, durations [15,
        // 30, 60] with a maximum of 120 turn an override of 5 into 15 and 200 into 120. Math.Clamp
        // throws if the lower bound exceeds the upper.
        var shortest = clipDurations.Count > 0 ? clipDurations.Min() : RecordingSettings.MinimumClipSeconds;
        return set with
        {
            Profiles = set.Profiles
                .Where(profile => profile is not null)
                .Take(MaximumProfiles)
                .Select(profile => profile.Overrides is not { } overrides ? profile : profile with
                {
                    Overrides = overrides with
                    {
                        ClipDurationSeconds = overrides.ClipDurationSeconds is { } seconds
                            ? Math.Clamp(seconds, shortest, maximumClipDurationSeconds)
                            : null,
                        BitrateMbps = overrides.BitrateMbps is { } bitrate
                            ? Math.Clamp(bitrate, minimumBitrateMbps, maximumBitrateMbps)
                            : null
                    }
                })
                .ToArray()
        };
    }

    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();

        // While CurrentSchemaVersion is 1, only version 1 passes.
        if (SchemaVersion is < 1 or > CurrentSchemaVersion)
            errors.Add("The game profile settings version is not supported.");

        var profiles = Profiles ?? [];
        if (profiles.Count > MaximumProfiles)
            errors.Add($"Flashback supports up to {MaximumProfiles} game profiles.");

        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var claimedProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < profiles.Count; index++)
        {
            var profile = profiles[index];
            if (profile is null)
            {
                errors.Add($"Game profile {index + 1} is missing.");
                continue;
            }

            var prefix = string.IsNullOrWhiteSpace(profile.GameName)
                ? $"Profile {index + 1}"
                : profile.GameName;
            foreach (var error in profile.Validate())
            {
                errors.Add($"{prefix}: {error}");
            }

            // Ids are compared case-insensitively, and a null Id counts as empty, so two profiles
            // without an Id are reported as duplicates.
            if (!ids.Add(profile.Id ?? string.Empty))
                errors.Add($"The game profile identifier {profile.Id} is duplicated.");

            foreach (var processName in profile.ProcessNames ?? [])
            {
                var normalized = GameRecordingProfile.NormalizeProcessName(processName);
                // A shared process is disambiguated by the game name,
                // so one executable may legitimately back several profiles.
                var claim = profile.RequireGameNameMatch
                    ? $"{normalized}|{profile.GameName?.Trim()}"
                    : $"{normalized}|*";
                // A claim pairs the process name, stripped of its .exe suffix, with either the
                // trimmed game name or "*". For example, "Game.exe" under a name-matching profile
                // "Foo" claims "Game|Foo", while a non-matching profile claims "Game|*". These
                // differ, so no error is raised, but two "*" claims on one executable collide.
                if (!claimedProcesses.Add(claim))
                {
                    errors.Add($"More than one profile targets {profile.GameName} through {processName}.");
                }
            }
        }

        return errors;
    }
}
