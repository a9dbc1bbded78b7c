/*
 * Evidence describes a 60 fps, ten-second capture with one system audio stream that lines up with
 * the video. The defaults rate as fully healthy, and the two parameters add duplicate timestamps
 * or shift the audio start. The last test feeds running microphone totals into
 * AudioContinuityHistory and checks the last-minute warning and what a clip summary takes.
 */
using Flashback.Core.Models;

namespace Flashback.Tests.Core;

public class CaptureHealthTests
{
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    private static CaptureHealthEvidence Evidence(long duplicates = 0, TimeSpan? audioStart = null) => new(
        NominalFramesPerSecond: 60,
        InspectedVideoFrames: 600,
        CompleteCadenceScan: true,
        DuplicateTimestampCount: duplicates,
        LongFrameGapCount: 0,
        EstimatedMissingFrameCount: 0,
        MaximumFrameGap: TimeSpan.FromMilliseconds(17),
        VideoStartTime: TimeSpan.Zero,
        VideoDuration: TimeSpan.FromSeconds(10),
        HasAudio: true,
        AudioStartTime: null,
        AudioDuration: null,
        AudioStreams: [new CaptureAudioStreamEvidence(1, "System", true, audioStart ?? TimeSpan.Zero, TimeSpan.FromSeconds(10))]);

    [Fact]
    public void CleanCaptureIsHealthyWithFullScoreAndACacheThatValidates()
    {
        var report = CaptureHealthEvaluator.Evaluate(Evidence(), Now);

        Assert.Equal(CaptureHealthState.Healthy, report.OverallState);
        Assert.Equal(100, report.Score);
        // A healthy report in a cache with the current schema validates; the same report with an
        // Unknown overall state does not.
        Assert.True(new CaptureHealthCache(CaptureHealthCache.CurrentSchemaVersion, 10, 1, report).HasValidShape);
        Assert.False(new CaptureHealthCache(CaptureHealthCache.CurrentSchemaVersion, 10, 1, report with { OverallState = CaptureHealthState.Unknown }).HasValidShape);
    }

    [Fact]
    public void DuplicateFramesAndDriftingAudioNeedAttentionAndCostPoints()
    {
        // Three duplicate timestamps put cadence in NeedsAttention and cost one point, giving 99.
        var cadence = CaptureHealthEvaluator.Evaluate(Evidence(duplicates: 3), Now);
        // Audio starting 275 ms after video costs 8 points and counts one stream outside
        // tolerance.
        var audio = CaptureHealthEvaluator.Evaluate(Evidence(audioStart: TimeSpan.FromMilliseconds(275)), Now);

        Assert.Equal(CaptureHealthState.NeedsAttention, cadence.CadenceState);
        Assert.Equal(99, cadence.Score);
        Assert.Equal(CaptureHealthState.NeedsAttention, audio.AudioSyncState);
        Assert.Equal(8, audio.Metrics.AudioSyncPenalty);
        Assert.Equal(1, audio.Metrics.AudioStreamsOutsideTolerance);
    }

    [Fact]
    public void MicrophoneDropoutsWarnWhileInTheLastMinuteAndCountInTheClipTheyFellIn()
    {
        // The worker reports running totals; the history keeps what each report added.
        var history = new AudioContinuityHistory(TimeSpan.FromMinutes(5));
        AudioContinuityCounters Microphone(long packets, long dropouts) => new(Packets: packets, DeviceDropouts: dropouts);

        Assert.False(history.Observe(Now, Microphone(100, 0), null).IsDroppingAudio);
        // Two dropouts within the minute do not warn yet; the next report brings the total to
        // three, and the warning turns on.
        Assert.False(history.Observe(Now.AddSeconds(2), Microphone(200, 2), null).IsDroppingAudio);
        var warning = history.Observe(Now.AddSeconds(4), Microphone(300, 3), null);
        Assert.Equal((3, true), (warning.DropoutsInLastMinute, warning.IsDroppingAudio));
        // Once on, the warning stays while the minute holds any dropout.
        Assert.True(history.Observe(Now.AddSeconds(63), Microphone(400, 3), null).IsDroppingAudio);
        Assert.False(history.Observe(Now.AddSeconds(65), Microphone(500, 3), null).IsDroppingAudio);

        // A clip of the first three seconds takes the dropouts reported up to three seconds after it.
        var clip = history.Summarize(Now.AddSeconds(1), Now.AddSeconds(3));
        Assert.Equal((200, 3), (clip!.Microphone.Packets, clip.Microphone.DeviceDropouts));
        Assert.Equal(CaptureHealthState.NeedsAttention, CaptureAudioContinuityHealth.FromClip(clip)!.MicrophoneState);
    }
}
