/*
 * Turns consecutive worker heartbeats into a frame delta and elapsed time, keeping only the last
 * accepted heartbeat as state. Heartbeats whose sequence is missing, non-positive or not newer are
 * ignored and leave the state unchanged. Any newer heartbeat becomes the baseline even when no
 * sample results.
 */
using System.Diagnostics;

namespace Flashback.Infrastructure.Media;

/// <summary>Normalizes cumulative worker sequences and encoder counters into instantaneous frame-rate evidence.</summary>
internal sealed class CaptureWorkerFrameRateSampler
{
    private CaptureWorkerHeartbeat? _previous;

    public bool TrySample(CaptureWorkerHeartbeat heartbeat, out long frames, out TimeSpan elapsed)
    {
        frames = 0;
        elapsed = TimeSpan.Zero;

        if (heartbeat is null
            || heartbeat.Sequence <= 0
            || _previous is not null && heartbeat.Sequence <= _previous.Sequence)
        {
            return false;
        }

        var prior = _previous;
        _previous = heartbeat;
        // A sample needs both heartbeats recording, strictly rising timestamps and non-decreasing
        // frame numbers; for example, frames 100 then 160 over 2 s yield 60 frames.
        if (prior is null
            || prior.Status != ScreenRecorderReplayService.RecorderSessionStatus.Recording
            || heartbeat.Status != ScreenRecorderReplayService.RecorderSessionStatus.Recording
            || prior.FrameSampleTimestamp <= 0
            || heartbeat.FrameSampleTimestamp <= prior.FrameSampleTimestamp
            || prior.CurrentFrameNumber < 0
            || heartbeat.CurrentFrameNumber < prior.CurrentFrameNumber)
        {
            return false;
        }

        elapsed = Stopwatch.GetElapsedTime(prior.FrameSampleTimestamp, heartbeat.FrameSampleTimestamp);
        frames = (long)heartbeat.CurrentFrameNumber - prior.CurrentFrameNumber;
        return elapsed > TimeSpan.Zero;
    }
}
