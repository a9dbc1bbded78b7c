/*
 * Checks that the frame index reads each frame time and sync frame of a generated clip, returns
 * null for a layout it does not read, and still reads a movie duration.
 */
using Flashback.Infrastructure.Media;

namespace Flashback.Tests.Infrastructure.Media;

public class Mp4VideoIndexTests
{
    [Fact]
    public void IndexesFramesAndKeyFramesOfAShortClip()
    {
        using var media = new SampleMedia();
        // The helper writes 30 fps with no B-frames and a keyframe every 15 frames, so two seconds
        // give 60 frames with sync frames 0, 15, 30 and 45, which are 0.0, 0.5, 1.0 and 1.5 s.
        var clip = media.Video("clip.mov", 2, format: "mov", keyframeInterval: 15);

        var index = Mp4VideoIndex.TryRead(clip);

        Assert.NotNull(index);
        Assert.Equal(2.0, index.VideoDuration.TotalSeconds, 2);
        Assert.Equal(60, index.Frames.Count);
        Assert.True(index.StartsAtZero);
        Assert.Equal([0.0, 0.5, 1.0, 1.5], index.Frames.Where(frame => frame.Sync).Select(frame => Math.Round(frame.Time.TotalSeconds, 3)));
        // Frame n is expected at n/30 s rounded to three places, so frame 1 is 0.033 and frame 59
        // is 1.967.
        Assert.Equal(Enumerable.Range(0, 60).Select(frame => Math.Round(frame / 30.0, 3)),
            index.Frames.Select(frame => Math.Round(frame.Time.TotalSeconds, 3)));
        // A movie with a user-data box is a layout the index does not read.
        Assert.Null(Mp4VideoIndex.TryRead(media.Video("tagged.mp4", 1)));
        // other.mp4 is made the same way as tagged.mp4, so the movie duration is still read from a
        // file the full index turns down.
        Assert.Equal(1.0, Mp4VideoIndex.TryReadMovieDuration(media.Video("other.mp4", 1))!.Value.TotalSeconds, 2);
    }
}
