/*
 * Rates a recorded clip from timing evidence. Evaluate clamps the raw counts, derives a cadence
 * state from duplicate timestamps and long frame gaps, and derives an audio-sync state by
 * comparing each audio stream's start and end with the video timeline. Those two states and an
 * optional microphone-continuity result merge into an overall state. A 0–100 score, 100 minus a
 * cadence penalty and an audio penalty, is produced only when every timing input it needs is
 * present. Private helpers handle overflow-tolerant TimeSpan and long arithmetic, the fallback
 * from flat audio fields, stream labels and the one-line summary.
 */
namespace Flashback.Core.Models;

/// <summary>Converts copied FFprobe evidence into a conservative clip-health rating.</summary>
public static class CaptureHealthEvaluator
{
    public static CaptureHealthReport Evaluate(
        CaptureHealthEvidence evidence,
        DateTimeOffset analyzedAt)
    {
        ArgumentNullException.ThrowIfNull(evidence);

        // Negative counts become zero, so later ratios and comparisons never see them.
        var frames = Math.Max(0, evidence.InspectedVideoFrames);
        var duplicates = Math.Max(0, evidence.DuplicateTimestampCount);
        var longGaps = Math.Max(0, evidence.LongFrameGapCount);
        // A long gap counts as at least one missing frame, so the estimate never falls below the
        // gap count: 4 gaps with an estimate of 2 reports 4.
        var estimatedMissingFrames = Math.Max(longGaps, evidence.EstimatedMissingFrameCount);
        // Only a positive, finite rate of at most 1000 fps is usable. Otherwise the frame-based
        // audio tolerance and the score are withheld.
        var hasUsableFrameRate = evidence.NominalFramesPerSecond is { } framesPerSecond &&
            framesPerSecond > 0 &&
            framesPerSecond <= 1_000 &&
            double.IsFinite(framesPerSecond);

        // Any duplicate or long gap flags cadence whatever the frame rate. Healthy also needs a
        // usable rate, at least 3 frames and a complete scan; anything short of that is Unknown.
        var cadenceState = duplicates > 0 || longGaps > 0
            ? CaptureHealthState.NeedsAttention
            : hasUsableFrameRate && frames >= 3 && evidence.CompleteCadenceScan
                ? CaptureHealthState.Healthy
                : CaptureHealthState.Unknown;

        var audioStreams = GetAudioStreams(evidence);
        // Each stream is measured against the same video start and duration. A stream with
        // incomplete timing gets an all-null alignment.
        var streamAlignments = audioStreams
            .Select(stream => new AudioStreamAlignment(
                stream,
                GetTimelineAlignment(
                    evidence.VideoStartTime,
                    evidence.VideoDuration,
                    stream.StartTime,
                    stream.Duration)))
            .ToArray();
        // Counts the streams whose start and end differences could both be computed.
        var alignedStreamCount = streamAlignments.Count(item => item.Alignment.MaximumDifference is not null);
        // The stream with the largest difference drives the reported metrics and the audio
        // penalty. When no stream is measurable this is the default struct, with a null Stream and
        // all-null alignment.
        var worstStreamAlignment = streamAlignments
            .Where(item => item.Alignment.MaximumDifference is not null)
            .OrderByDescending(item => item.Alignment.MaximumDifference)
            .FirstOrDefault();
        var timelineAlignment = worstStreamAlignment.Alignment;
        TimeSpan? allowedTimelineDifference = null;

        var strictlyMisalignedAudioStreamCount = 0;
        CaptureHealthState audioState;
        // With no audio streams, alignment is NotApplicable rather than Unknown. It then neither
        // blocks the score nor lowers the overall state.
        if (audioStreams.Length == 0)
        {
            audioState = CaptureHealthState.NotApplicable;
        }
        else if (!hasUsableFrameRate)
        {
            // Without a usable frame rate there is no tolerance to judge alignment against.
            audioState = CaptureHealthState.Unknown;
        }
        else
        {
            var frameDurationSeconds = 1d / evidence.NominalFramesPerSecond!.Value;
            // Tolerance is two frame durations with a 50 ms floor. At 60 fps, two frames are about
            // 33 ms, so 50 ms applies; at 24 fps the tolerance is about 83 ms.
            var allowedDifferenceSeconds = Math.Max(0.050, frameDurationSeconds * 2d);
            allowedTimelineDifference = TimeSpan.FromSeconds(allowedDifferenceSeconds);
            strictlyMisalignedAudioStreamCount = streamAlignments
                .Count(item => item.Alignment.MaximumDifference is { } difference &&
                    difference > allowedTimelineDifference);
            // One stream outside tolerance is enough for NeedsAttention. Healthy requires every
            // stream to have complete timing, so a single unmeasurable stream leaves the state
            // Unknown.
            audioState = strictlyMisalignedAudioStreamCount > 0
                ? CaptureHealthState.NeedsAttention
                : alignedStreamCount == audioStreams.Length
                    ? CaptureHealthState.Healthy
                    : CaptureHealthState.Unknown;
        }

        // Microphone dropouts reflect the historical recording rather than the
        // clip's encoded timeline consistency, so they are independent of the
        // cadence and stream-alignment checks above.
        var audioContinuity = CaptureAudioContinuityHealth.FromClip(evidence.AudioContinuity);
        // A null continuity result counts as no microphone problem.
        var microphoneNeedsAttention = audioContinuity?.MicrophoneState == CaptureHealthState.NeedsAttention;

        // Any NeedsAttention wins, then any Unknown. Otherwise the cadence state is reported,
        // because audio can then only be Healthy or NotApplicable.
        var overall = cadenceState == CaptureHealthState.NeedsAttention || audioState == CaptureHealthState.NeedsAttention || microphoneNeedsAttention
            ? CaptureHealthState.NeedsAttention
            : cadenceState == CaptureHealthState.Unknown || audioState == CaptureHealthState.Unknown
                ? CaptureHealthState.Unknown
                : cadenceState;
        // The cadence ceiling depends on whether any audio stream exists, because audio
        // misalignment can take the remaining 15 points.
        var cadencePenalty = CalculateCadencePenalty(
            frames,
            duplicates,
            longGaps,
            estimatedMissingFrames,
            hasAudio: audioStreams.Length > 0);
        // Uses the worst stream's difference and the frame-based tolerance. The penalty is zero
        // unless audio needs attention.
        var audioPenalty = CalculateAudioPenalty(
            audioState,
            timelineAlignment.MaximumDifference,
            allowedTimelineDifference);
        // No score is given if any stream lacks complete timing, the rate is unusable, the scan
        // was partial, or either state is Unknown. A partial scan that found gaps therefore still
        // has no score, and microphone dropouts change the overall state but never the score.
        var score = (audioStreams.Length == 0 || alignedStreamCount == audioStreams.Length) &&
            hasUsableFrameRate &&
            evidence.CompleteCadenceScan &&
            cadenceState != CaptureHealthState.Unknown &&
            audioState != CaptureHealthState.Unknown
            ? Math.Clamp(100 - cadencePenalty - audioPenalty, 0, 100)
            : (int?)null;

        // Audio metrics are null when there is no audio. They are taken from the most divergent
        // measurable stream, so they are also null when no stream could be measured.
        var metrics = new CaptureHealthMetrics(
            NominalFramesPerSecond: evidence.NominalFramesPerSecond,
            InspectedVideoFrames: frames,
            CompleteCadenceScan: evidence.CompleteCadenceScan,
            DuplicateTimestampCount: duplicates,
            LongFrameGapCount: longGaps,
            EstimatedMissingFrameCount: estimatedMissingFrames,
            MaximumFrameGap: evidence.MaximumFrameGap,
            VideoDuration: evidence.VideoDuration,
            AudioDuration: audioStreams.Length == 0 ? null : worstStreamAlignment.Stream?.Duration,
            AudioVideoStartDifference: audioStreams.Length == 0 ? null : timelineAlignment.StartDifference,
            AudioVideoEndDifference: audioStreams.Length == 0 ? null : timelineAlignment.EndDifference,
            AudioVideoTimelineDifference: audioStreams.Length == 0 ? null : timelineAlignment.MaximumDifference,
            CadencePenalty: cadencePenalty,
            AudioSyncPenalty: audioPenalty,
            AudioStreamCount: audioStreams.Length,
            AudioStreamsWithCompleteTiming: alignedStreamCount,
            AudioStreamsOutsideTolerance: strictlyMisalignedAudioStreamCount,
            MostDivergentAudioStream: worstStreamAlignment.Stream is null ? null : GetStreamLabel(worstStreamAlignment.Stream));

        return new CaptureHealthReport(
            OverallState: overall,
            CadenceState: cadenceState,
            AudioSyncState: audioState,
            Score: score,
            Summary: GetSummary(overall, cadenceState, audioState, audioStreams.Length, audioContinuity),
            Metrics: metrics,
            AnalyzedAt: analyzedAt,
            AudioContinuity: audioContinuity);
    }

    /// <summary>
    /// Computes how many score points visible encoded-frame irregularities cost.
    /// With audio the cadence branch is at most 85 points; without audio the
    /// same visible timing evidence can cost the whole 100-point score.
    /// Proportionality remains continuous above the saturation point instead of
    /// flattening every moderately damaged recording to the same score.
    /// </summary>
    private static int CalculateCadencePenalty(
        long frameCount,
        long duplicateCount,
        long longGapCount,
        long estimatedMissingFrames,
        bool hasAudio)
    {
        // With no inspected frames there is no ratio to compute, so no penalty applies.
        if (frameCount <= 0)
            return 0;

        const int maximumPenalty = 85;
        const int maximumPenaltyWithoutAudio = 100;
        var cadenceMaximumPenalty = hasAudio
            ? maximumPenalty
            : maximumPenaltyWithoutAudio;
        // Duplicates are added to the larger of long gaps and estimated missing frames, saturating
        // instead of wrapping.
        var irregularFrames = SaturatingAdd(
            duplicateCount,
            Math.Max(longGapCount, estimatedMissingFrames));
        if (irregularFrames <= 0)
            return 0;

        // Saturate a bounded ratio in Double so very large frame counts do not
        // overflow, while preserving proportional damage below the maximum.
        var irregularityRatio = Math.Min(
            1.0,
            irregularFrames / (double)frameCount);
        // Any irregularity costs at least 1 point. With audio, 3 irregular frames in 600 give
        // ceil(85 × 0.005) = 1, and 120 in 600 give ceil(85 × 0.2) = 17.
        return Math.Clamp(
            (int)Math.Ceiling(cadenceMaximumPenalty * irregularityRatio),
            1,
            cadenceMaximumPenalty);
    }
    private static int CalculateAudioPenalty(
        CaptureHealthState audioState,
        TimeSpan? difference,
        TimeSpan? allowedDifference)
    {
        // Only a NeedsAttention audio state with a known, positive tolerance is penalised.
        if (audioState != CaptureHealthState.NeedsAttention ||
            difference is not { } value ||
            allowedDifference is not { } allowed ||
            allowed <= TimeSpan.Zero)
        {
            return 0;
        }

        const int maximumPenalty = 15;
        // The full 15 points are reached when the excess equals nine tolerances, that is, at ten
        // times the tolerance overall. Using decimal keeps the multiplication from overflowing
        // long.
        var maximumAudibleDifferenceTicks = allowed.Ticks * 9m;
        var audibleExcessTicks = Math.Max(0L, value.Ticks - allowed.Ticks);
        // With a 50 ms tolerance and an 80 ms difference, the 30 ms excess over 450 ms gives 15 ×
        // 30 / 450 = exactly 1 point. At 500 ms or more the penalty is 15.
        return Math.Clamp(
            maximumAudibleDifferenceTicks <= decimal.Zero
                ? maximumPenalty
                : (int)Math.Ceiling(Math.Min(
                    maximumPenalty,
                    maximumPenalty * (decimal)audibleExcessTicks / maximumAudibleDifferenceTicks)),
            1,
            maximumPenalty);
    }

    /// <summary>
    /// A null field means that difference could not be computed. The default value (all null) marks
    /// an unmeasurable stream.
    /// </summary>
    private readonly record struct TimelineAlignment(
        TimeSpan? StartDifference,
        TimeSpan? EndDifference,
        TimeSpan? MaximumDifference);

    private readonly record struct AudioStreamAlignment(
        CaptureAudioStreamEvidence Stream,
        TimelineAlignment Alignment);

    private static TimelineAlignment GetTimelineAlignment(
        TimeSpan? videoStart,
        TimeSpan? videoDuration,
        TimeSpan? audioStart,
        TimeSpan? audioDuration)
    {
        // Any missing bound, or a zero or negative duration, yields an all-null alignment.
        if (videoStart is not { } vStart ||
            videoDuration is not { } vDuration ||
            vDuration <= TimeSpan.Zero ||
            audioStart is not { } aStart ||
            audioDuration is not { } aDuration ||
            aDuration <= TimeSpan.Zero)
        {
            return default;
        }

        // Ends are start plus duration on each side. An overflowing sum leaves the end difference
        // null rather than throwing.
        var wallClockVideoEnd = TryAdd(vStart, vDuration);
        var wallClockAudioEnd = TryAdd(aStart, aDuration);
        // Differences are absolute, so audio that starts early or late counts the same.
        var startDifference = TryDifference(vStart, aStart);
        var endDifference = wallClockVideoEnd is { } videoEnd && wallClockAudioEnd is { } audioEnd
            ? TryDifference(videoEnd, audioEnd)
            : null;
        // Keeps the larger of the two gaps, and only when both exist: a 10 ms start gap with a 40
        // ms end gap gives 40 ms.
        TimeSpan? maximumDifference = startDifference is { } start && endDifference is { } end
            ? start >= end ? start : end
            : null;

        return new TimelineAlignment(startDifference, endDifference, maximumDifference);
    }

    private static TimeSpan? TryAdd(TimeSpan left, TimeSpan right)
    {
        try
        {
            // TimeSpan addition throws OverflowException outside its range; this turns that into
            // null.
            return left + right;
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    private static TimeSpan? TryDifference(TimeSpan left, TimeSpan right)
    {
        try
        {
            // Both the subtraction and Duration() on TimeSpan.MinValue can overflow, and the same
            // catch absorbs either.
            return (left - right).Duration();
        }
        catch (OverflowException)
        {
            return null;
        }
    }
    private static long SaturatingAdd(long left, long right)
    {
        // Inputs here are non-negative counts. The check caps the sum at long.MaxValue before it
        // can wrap.
        return right > long.MaxValue - left ? long.MaxValue : left + right;
    }
    private static CaptureAudioStreamEvidence[] GetAudioStreams(CaptureHealthEvidence evidence)
    {
        // An explicit stream list wins, with null entries dropped. An empty list therefore means
        // no audio even if HasAudio is set.
        if (evidence.AudioStreams is { } streams)
            return streams.Where(stream => stream is not null).ToArray();

        // Otherwise the flat audio fields become one default stream at index 0.
        return evidence.HasAudio
            ? [new CaptureAudioStreamEvidence(0, null, true, evidence.AudioStartTime, evidence.AudioDuration)]
            : [];
    }
    private static string GetStreamLabel(CaptureAudioStreamEvidence stream)
    {
        // Prefers the trimmed name, capped at 100 characters.
        var name = stream.Name?.Trim();
        if (!string.IsNullOrWhiteSpace(name))
            return name.Length > 100 ? name[..100] : name;

        // Falls back to a one-based track number, so index 0 is shown as Audio track 1.
        return stream.IsDefault
            ? $"Audio track {stream.StreamIndex + 1} (default)"
            : $"Audio track {stream.StreamIndex + 1}";
    }

    // Microphone continuity is folded in as a terminal sentence: when it is the
    // only problem, continuity.Summary (already a complete sentence) is used as is;
    // otherwise a short dropout clause is appended if it fits the summary limit.
    private static string GetSummary(
        CaptureHealthState overall,
        CaptureHealthState cadence,
        CaptureHealthState audio,
        int audioStreamCount,
        CaptureAudioContinuityHealth? continuity)
    {
        if (continuity?.MicrophoneState == CaptureHealthState.NeedsAttention)
        {
            if (cadence != CaptureHealthState.NeedsAttention &&
                audio != CaptureHealthState.NeedsAttention)
            {
                return continuity.Summary;
            }

            const string microphoneClause =
                " The microphone also dropped audio {0} {1}.";
            var microphoneSuffix = string.Format(
                microphoneClause,
                continuity.MicrophoneDropouts,
                CaptureAudioContinuityHealth.Plural(
                    continuity.MicrophoneDropouts,
                    "time",
                    "times"));
            // Recursing with a null continuity builds the cadence and audio sentence without
            // re-entering this branch.
            var baseSummary = GetSummary(
                overall,
                cadence,
                audio,
                audioStreamCount,
                continuity: null);
            // Over 500 characters, the clause is dropped rather than cut mid-sentence.
            return baseSummary.Length + microphoneSuffix.Length <= 500
                ? baseSummary + microphoneSuffix
                : baseSummary;
        }

        if (overall == CaptureHealthState.NeedsAttention)
        {
            return cadence == CaptureHealthState.NeedsAttention &&
                audio == CaptureHealthState.NeedsAttention
                    ? "Irregular encoded frame timing and stream alignment were detected."
                    : cadence == CaptureHealthState.NeedsAttention
                        ? "Irregular encoded frame timing was detected."
                        : audioStreamCount <= 1
                            ? "The audio and video stream timelines differ more than expected."
                            : "At least one audio track differs from the video timeline more than expected.";
        }

        if (overall == CaptureHealthState.Unknown)
            return "There is not enough complete timing evidence to rate this clip.";

        // Reached only when overall is Healthy, so audio here is either Healthy or NotApplicable.
        if (audio != CaptureHealthState.NotApplicable)
        {
            return audioStreamCount <= 1
                ? "Encoded frame timing and stream alignment look consistent."
                : $"Encoded frame timing and all {audioStreamCount} audio tracks look consistent.";
        }

        return "Encoded frame timing looks consistent. This clip has no audio stream.";
    }
}
