/*
 * Defines a capture health report, a cached copy of one tied to a source file, and the raw
 * evidence that reports are built from. A cache entry is usable only when its shape passes
 * validation and its recorded length and last-write ticks still match the file, so any change to
 * the file makes the entry stale. Validation also recomputes the overall state from the cadence,
 * audio sync and microphone states, and rejects entries whose stored value disagrees.
 */
using System.Text.Json.Serialization;

namespace Flashback.Core.Models;

public sealed record CaptureHealthReport(
    CaptureHealthState OverallState,
    CaptureHealthState CadenceState,
    CaptureHealthState AudioSyncState,
    int? Score,
    string Summary,
    CaptureHealthMetrics Metrics,
    DateTimeOffset AnalyzedAt,
    CaptureAudioContinuityHealth? AudioContinuity = null)
{
    /// <summary>
    /// Sets every state to Unknown, with no score and empty metrics. AudioContinuity stays null, so
    /// the cache's overall-state rule also yields Unknown and the report stays consistent.
    /// </summary>
    public static CaptureHealthReport Unknown(string summary, DateTimeOffset analyzedAt) =>
        new(
            CaptureHealthState.Unknown,
            CaptureHealthState.Unknown,
            CaptureHealthState.Unknown,
            Score: null,
            summary,
            new CaptureHealthMetrics(),
            analyzedAt);
}

public sealed partial record CaptureHealthCache(
    int SchemaVersion,
    long SourceLengthBytes,
    long SourceLastWriteUtcTicks,
    CaptureHealthReport Report)
{
    /// <summary>
    /// An entry with any other version fails HasValidShape, so raising this number makes all
    /// previously saved entries be ignored.
    /// </summary>
    public const int CurrentSchemaVersion = 4;

    /// <summary>
    /// Excluded from JSON so this derived check is never written into cached files.
    /// </summary>
    [JsonIgnore]
    public bool HasValidShape =>
        SchemaVersion == CurrentSchemaVersion &&
        SourceLengthBytes >= 0 &&
        SourceLastWriteUtcTicks > 0 &&
        IsValidReport(Report);

    /// <summary>
    /// Passing null throws. A deleted source returns false, and so does a change to either the byte
    /// length or the UTC last-write ticks.
    /// </summary>
    public bool IsCurrentFor(FileInfo source)
    {
        ArgumentNullException.ThrowIfNull(source);

        return HasValidShape &&
            source.Exists &&
            SourceLengthBytes == source.Length &&
            SourceLastWriteUtcTicks == source.LastWriteTimeUtc.Ticks;
    }

    /// <summary>
    /// A NeedsAttention in any of the three inputs wins. Otherwise an Unknown cadence or audio
    /// state gives Unknown, while a null or Unknown microphone state is ignored. In every other
    /// case the cadence state is returned as is.
    /// </summary>
    private static CaptureHealthState GetOverallState(
        CaptureHealthState cadence,
        CaptureHealthState audio,
        CaptureHealthState? microphoneContinuity)
    {
        if (cadence == CaptureHealthState.NeedsAttention ||
            audio == CaptureHealthState.NeedsAttention ||
            microphoneContinuity == CaptureHealthState.NeedsAttention)
        {
            return CaptureHealthState.NeedsAttention;
        }

        if (cadence == CaptureHealthState.Unknown || audio == CaptureHealthState.Unknown)
        {
            return CaptureHealthState.Unknown;
        }

        return cadence;
    }

    /// <summary>
    /// A score must be null or lie within 0 to 100. A maximum frame gap must be strictly positive,
    /// though durations may be zero.
    /// </summary>
    private static bool IsValidReport(CaptureHealthReport? report) =>
        report is { Summary: not null, Metrics: { } metrics } &&
        report.Score is null or (>= 0 and <= 100) &&
        report.OverallState == GetOverallState(report.CadenceState, report.AudioSyncState, report.AudioContinuity?.MicrophoneState) &&
        IsValidRate(metrics.NominalFramesPerSecond) &&
        metrics.InspectedVideoFrames >= 0 &&
        metrics.DuplicateTimestampCount >= 0 &&
        metrics.LongFrameGapCount >= 0 &&
        metrics.EstimatedMissingFrameCount >= 0 &&
        IsPositive(metrics.MaximumFrameGap) &&
        IsNonNegative(metrics.VideoDuration) &&
        IsNonNegative(metrics.AudioDuration) &&
        IsNonNegative(metrics.AudioVideoTimelineDifference);

    /// <summary>
    /// Accepts null or a finite rate above 0 and up to 1000, so 0, NaN and 1200 all fail.
    /// </summary>
    private static bool IsValidRate(double? value) =>
        value is null || (value is > 0 and <= 1_000 && double.IsFinite(value.Value));

    private static bool IsNonNegative(TimeSpan? value) =>
        value is null || value >= TimeSpan.Zero;

    private static bool IsPositive(TimeSpan? value) =>
        value is null || value > TimeSpan.Zero;
}

/// <summary>
/// Optional stream list and continuity default to null when not supplied.
/// </summary>
public sealed record CaptureHealthEvidence(
    double? NominalFramesPerSecond,
    long InspectedVideoFrames,
    bool CompleteCadenceScan,
    long DuplicateTimestampCount,
    long LongFrameGapCount,
    long EstimatedMissingFrameCount,
    TimeSpan? MaximumFrameGap,
    TimeSpan? VideoStartTime,
    TimeSpan? VideoDuration,
    bool HasAudio,
    TimeSpan? AudioStartTime,
    TimeSpan? AudioDuration,
    IReadOnlyList<CaptureAudioStreamEvidence>? AudioStreams = null,
    ClipAudioContinuity? AudioContinuity = null);
