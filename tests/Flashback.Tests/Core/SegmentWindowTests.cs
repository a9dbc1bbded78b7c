/*
 * Tests SegmentWindow's two ways of picking recorded segments. The Segment helper makes segment i
 * cover seconds 10i to 10i+10 after a fixed start, tagged with a recorder generation and with
 * whether it recorded separate editable audio tracks.
 */
using Flashback.Core.Models;
using Flashback.Core.Services;

namespace Flashback.Tests.Core;

public class SegmentWindowTests
{
    private static readonly DateTimeOffset Start = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    private static RecordingSegment Segment(int index, long generation = 0, bool separateAudio = false) =>
        new($"s{index}.mp4", Start.AddSeconds(index * 10), Start.AddSeconds(index * 10 + 10), 1, null, generation)
        {
            VideoFormat = new SegmentVideoFormat("h264", "x", false, 1920, 1080),
            RecordedEditableTracks = separateAudio
        };

    [Fact]
    public void ReplayTakesTheNewestSegmentsCoveringTheRequestedLength()
    {
        // The input is out of order. Covering 15 s takes two 10 s segments, so the two newest are
        // picked and come back oldest first.
        var selected = SegmentWindow.SelectForReplay([Segment(0), Segment(3), Segment(1), Segment(2)], TimeSpan.FromSeconds(15));

        Assert.Equal(["s2.mp4", "s3.mp4"], selected.Select(segment => segment.Path));
    }

    [Fact]
    public void HistoryJoinsOlderRecorderRunsOnlyWhileTheirAudioShapeMatches()
    {
        // Generations run 1, 2, 3, 3, and only s0 recorded separate audio. The history is
        // therefore expected to stop just before s0.
        var history = SegmentWindow.SelectJoinableHistory(
            [Segment(0, 1, separateAudio: true), Segment(1, 2), Segment(2, 3), Segment(3, 3)]);

        Assert.Equal(["s1.mp4", "s2.mp4", "s3.mp4"], history.Select(segment => segment.Path));
    }
}
