/*
 * Selects and orders recording segments for playback history, replay windows and retention
 * cleanup, using only the segment timestamps, continuity generations, audio-layout flags and
 * optional age anchors. Each selector takes a segment sequence and returns a filtered copy,
 * usually sorted by StartedAt, or by EndedAt for expiry, and keeps no state between calls.
 * Retention can be judged by wall-clock time alone, or by an age anchor advanced with a monotonic
 * millisecond counter so that wall-clock steps do not change a segment's age. CreateAgeAnchor
 * builds those anchors, and MeasureClockJump reports how far wall time drifted from the monotonic
 * clock between two samples.
 */
using Flashback.Core.Models;

namespace Flashback.Core.Services;

public static class SegmentWindow
{
    public static IReadOnlyList<RecordingSegment> SelectLatestContinuityGeneration(
        IEnumerable<RecordingSegment> segments)
    {
        // The input is materialized once because it is read twice, by Max and again by Where.
        RecordingSegment[] all = segments.ToArray();
        if (all.Length == 0)
        {
            return [];
        }

        // Only segments of the highest generation survive; for generations 3, 5, 5 the two
        // generation-5 segments are returned in start order.
        long generation = all.Max(segment => segment.ContinuityGeneration);
        return all.Where(segment => segment.ContinuityGeneration == generation)
            .OrderBy(segment => segment.StartedAt)
            .ToArray();
    }

    /// <summary>
    /// Newer generations are joined only while their audio shape matches the newest one; the
    /// default lower bound admits every generation.
    /// </summary>
    public static IReadOnlyList<RecordingSegment> SelectJoinableHistory(
        IEnumerable<RecordingSegment> segments,
        long firstJoinableGeneration = long.MinValue)
    {
        ArgumentNullException.ThrowIfNull(segments);
        IGrouping<long, RecordingSegment>[] generations = segments
            .Where(segment => segment.ContinuityGeneration >= firstJoinableGeneration)
            .GroupBy(segment => segment.ContinuityGeneration)
            .OrderByDescending(generation => generation.Key)
            .ToArray();
        if (generations.Length == 0)
        {
            return [];
        }

        // Generations are sorted newest first, so index 0 sets the audio shape that older
        // generations must match.
        int audioShape = GetAudioShape(generations[0]);
        List<RecordingSegment> joinable = [.. generations[0]];

        foreach (IGrouping<long, RecordingSegment> generation in generations.Skip(1))
        {
            // The walk stops at the first mismatch rather than skipping it: with generations 5 and
            // 4 of shape 1, 3 of shape 0 and 2 of shape 1, only 5 and 4 are kept.
            if (GetAudioShape(generation) != audioShape)
            {
                break;
            }

            joinable.AddRange(generation);
        }

        return joinable
            .OrderBy(segment => segment.StartedAt)
            .ToArray();
    }

    /// <summary>
    /// A generation counts as shape 1 if any one of its segments has separate audio or editable
    /// tracks.
    /// </summary>
    private static int GetAudioShape(IEnumerable<RecordingSegment> generation)
        => generation.Max(GetAudioShape);

    private static int GetAudioShape(RecordingSegment segment)
        => segment.SeparateAudio is not null || segment.RecordedEditableTracks ? 1 : 0;

    public static IEnumerable<RecordingSegment> SelectEndingBy(
        IEnumerable<RecordingSegment> segments,
        DateTimeOffset? boundaryEnd)
    {
        ArgumentNullException.ThrowIfNull(segments);
        // With no boundary the input sequence is returned as is; otherwise the filter is lazy and
        // inclusive, so a segment ending exactly at the boundary is kept.
        if (boundaryEnd is not { } end)
        {
            return segments;
        }
        return segments.Where(segment => segment.EndedAt <= end);
    }

    public static IReadOnlyList<RecordingSegment> SelectForReplay(
        IEnumerable<RecordingSegment> segments,
        TimeSpan desiredDuration,
        DateTimeOffset? now = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(desiredDuration, TimeSpan.Zero);

        // Zero-length and reversed segments are dropped before ordering, so they can neither
        // anchor nor join the window.
        RecordingSegment[] ordered = segments
            .Where(segment => segment.EndedAt > segment.StartedAt)
            .OrderByDescending(segment => segment.EndedAt)
            .ToArray();
        if (ordered.Length == 0)
        {
            return [];
        }

        // Without a caller time the newest EndedAt anchors the window: with ends at 10:05, 10:03
        // and 09:58 and five minutes desired, the cutoff is 10:00 and only the first two are kept,
        // each whole.
        DateTimeOffset anchor = now ?? ordered[0].EndedAt;
        DateTimeOffset cutoff = anchor - desiredDuration;
        return ordered
            .Where(segment => segment.EndedAt > cutoff)
            .OrderBy(segment => segment.StartedAt)
            .ToArray();
    }

    public static IReadOnlyList<RecordingSegment> SelectRecoveredReplay(
        IEnumerable<RecordingSegment> continuousSegments,
        TimeSpan desiredDuration,
        DateTimeOffset requestedAt,
        TimeSpan requestedDuration)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(desiredDuration, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(requestedDuration, TimeSpan.Zero);
        RecordingSegment[] ordered = continuousSegments
            .Where(segment => segment.EndedAt > segment.StartedAt)
            .ToArray();
        if (ordered.Length == 0)
        {
            return [];
        }

        // Nothing recorded after the start of the requested span: the request cannot be covered.
        if (ordered.Max(segment => segment.ClockEndedAt)
            <= requestedAt - requestedDuration)
        {
            return [];
        }
        // The replay window is anchored at the latest recorded EndedAt, not at requestedAt, so it
        // reaches back from the last segment actually written.
        return SelectForReplay(ordered, desiredDuration, ordered.Max(segment => segment.EndedAt));
    }

    public static IReadOnlyList<RecordingSegment> SelectExpired(
        IEnumerable<RecordingSegment> segments,
        TimeSpan retention,
        DateTimeOffset now)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(retention, TimeSpan.Zero);
        // A segment expires once it ended at or before now minus retention; equal to the cutoff
        // counts as expired.
        DateTimeOffset cutoff = now - retention;
        return segments
            .Where(segment => segment.EndedAt <= cutoff)
            .OrderBy(segment => segment.EndedAt)
            .ToArray();
    }

    /// <summary>
    /// Records the segment's wall-clock age at this moment together with the current monotonic
    /// reading, so GetAge can later advance that age without trusting wall time again.
    /// </summary>
    public static SegmentAgeAnchor CreateAgeAnchor(
        DateTimeOffset endedAt,
        DateTimeOffset now,
        long monotonicMilliseconds)
        => new(monotonicMilliseconds, now - endedAt);

    public static IReadOnlyList<RecordingSegment> SelectExpired(
        IEnumerable<RecordingSegment> segments,
        TimeSpan retention,
        DateTimeOffset now,
        long monotonicMilliseconds,
        TimeSpan holdBack)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(retention, TimeSpan.Zero);
        // A negative hold-back is clamped to zero, so it can only delay expiry, never hasten it.
        if (holdBack < TimeSpan.Zero)
        {
            holdBack = TimeSpan.Zero;
        }
        return segments
            .Where(segment => GetAge(segment, now, monotonicMilliseconds) - holdBack >= retention)
            .OrderBy(segment => segment.EndedAt)
            .ToArray();
    }

    private static TimeSpan GetAge(
        RecordingSegment segment,
        DateTimeOffset now,
        long monotonicMilliseconds)
    {
        // Anchored segments age by monotonic elapsed time: an anchor age of 2 minutes taken at
        // 1000 ms, read at 61000 ms, gives 3 minutes; a counter below the anchor adds nothing
        // rather than making the age smaller.
        return segment.AgeAnchor is not { } anchor
            ? now - segment.EndedAt
            : anchor.AgeAtAnchor + TimeSpan.FromMilliseconds(Math.Max(
                0,
                monotonicMilliseconds - anchor.MonotonicMilliseconds));
    }

    /// <summary>
    /// Positive: this sample's walltime leads the monotonic clock, so walltime was stepped
    /// forward by that much. Callers feed consecutive samples of one timeline.
    /// </summary>
    public static TimeSpan MeasureClockJump(
        DateTimeOffset previousNow,
        long previousMonotonicMilliseconds,
        DateTimeOffset now,
        long monotonicMilliseconds)
        => (now - previousNow)
            - TimeSpan.FromMilliseconds(monotonicMilliseconds - previousMonotonicMilliseconds);
}
