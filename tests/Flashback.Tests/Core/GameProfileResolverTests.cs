/*
 * Checks how a per-game recording profile is chosen. A fixed game context and a helper that wraps
 * profiles into recording settings both feed GameProfileResolver.Resolve. The tests then read back
 * whether the profile was applied or, if not, the status explaining why. One test covers a
 * matching profile whose overrides replace the global frame rate and clip length; the other walks
 * through four statuses that leave the global settings in place.
 */
using Flashback.Core.Models;
using Flashback.Core.Services;

namespace Flashback.Tests.Core;

public class GameProfileResolverTests
{
    /// <summary>
    /// A fixed instant keeps the game context identical on every run.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly GameContext Game = new("Valorant", "Valorant", "VALORANT-Win64-Shipping", Now);

    private static RecordingSettings WithProfiles(params GameRecordingProfile[] profiles) =>
        new() { GameProfiles = new GameProfileSet { Profiles = profiles } };

    [Fact]
    public void MatchingProfileOverridesTheGlobalSettings()
    {
        // The profile is built from the same Game context the resolver is asked about, so it is
        // the one expected to match.
        var settings = WithProfiles(GameRecordingProfile.Create(Game, new GameRecordingOverrides { FramesPerSecond = 120, ClipDurationSeconds = 60 }));

        var resolution = GameProfileResolver.Resolve(settings, settings.GameProfiles, Game);

        Assert.True(resolution.ProfileApplied);
        Assert.Equal(120, resolution.EffectiveSettings.FramesPerSecond);
        Assert.Equal(60, resolution.EffectiveSettings.ClipDurationSeconds);
    }

    [Fact]
    public void AnyDoubtKeepsTheGlobalSettings()
    {
        // Sixty frames less one is expected to make the profile invalid rather than be applied;
        // RecordingSettingsTests treats the same value as out of range.
        var invalid = WithProfiles(GameRecordingProfile.Create(Game, new GameRecordingOverrides { FramesPerSecond = 59 }));
        // Two profiles made from the same context match equally well, so neither is chosen.
        var tie = WithProfiles(GameRecordingProfile.Create(Game), GameRecordingProfile.Create(Game));
        var other = WithProfiles(GameRecordingProfile.Create(Game));

        Assert.Equal(GameProfileResolutionStatus.InvalidProfile, GameProfileResolver.Resolve(invalid, invalid.GameProfiles, Game).Status);
        Assert.Equal(GameProfileResolutionStatus.AmbiguousMatch, GameProfileResolver.Resolve(tie, tie.GameProfiles, Game).Status);
        // Only the process name differs from the profile's context, and that alone is expected to
        // give NoMatch.
        Assert.Equal(GameProfileResolutionStatus.NoMatch, GameProfileResolver.Resolve(other, other.GameProfiles, Game with { ProcessName = "cs2" }).Status);
        // The desktop context stands for no game in the foreground, which is reported apart from a
        // game that has no profile.
        Assert.Equal(GameProfileResolutionStatus.NoDetectedGame, GameProfileResolver.Resolve(other, other.GameProfiles, GameContext.Desktop(Now)).Status);
    }
}
