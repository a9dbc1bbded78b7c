/*
 * Covers montage planning and clip tag parsing. PlanJoins returns three things: the crossfade
 * length in frames, each clip's frame count and the montage's total duration. The remaining
 * MontageLimits calls and the ClipTags checks are single-value rules.
 */
using Flashback.Core.Models;
using Flashback.Core.Services;

namespace Flashback.Tests.Core;

public class MontageAndTagsTests
{
    [Fact]
    public void MontageJoinsShortenTheCrossfadeForShortClipsAndScaleToTheFirstClip()
    {
        // At 30 fps, each 3 s clip is 90 frames and a 0.25 s fade (7.5 frames) becomes 8. Two
        // joins overlap 16 frames of the 270, leaving 254 frames, which is 254/30 s.
        var (fade, frames, duration) = MontageLimits.PlanJoins(
            [TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3)], 30, TimeSpan.FromSeconds(0.25));
        // A 0.1 s clip is only 3 frames, too short for a 1 s fade. The fade drops to zero, and the
        // durations simply add up to 3.1 s.
        var (shortFade, _, shortDuration) = MontageLimits.PlanJoins(
            [TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(0.1)], 30, TimeSpan.FromSeconds(1));

        Assert.Equal(8, fade);
        Assert.Equal([90, 90, 90], frames);
        Assert.Equal(254d / 30, duration.TotalSeconds, 6);
        Assert.Equal(0, shortFade);
        Assert.Equal(TimeSpan.FromSeconds(3.1), shortDuration);
        // A 3840x2160 first clip is expected to set the montage size to 2560x1440.
        Assert.Equal((2560, 1440), MontageLimits.MatchFirstClip(3840, 2160));
        Assert.False(MontageLimits.IsSupportedSize(1279, 720));
        Assert.True(MontageLimits.IsSupportedMusic("song.MP3"));
    }

    [Fact]
    public void ClipTagsAreNormalizedDeduplicatedAndBadOnesRefused()
    {
        // The input mixes a leading '#', mixed case, a full-width comma, a newline, a space inside
        // a tag and a '!'. "#Clutch" and "clutch" collapse into one tag, the space becomes a
        // hyphen, and only the tag with '!' is refused.
        var result = ClipTags.Parse("#Clutch, clutch，Ace Round\nbad!tag");

        Assert.Equal(["clutch", "ace-round"], result.Tags);
        Assert.Equal(["bad!tag"], result.Refused);
        Assert.Null(ClipTags.Normalize(new string('a', ClipTags.MaximumLength + 1)));
    }
}
