/*
 * Holds one clip's measured video frame cadence and audio/video timing differences, together with
 * the penalty scores drawn from them and counts of audio streams by timing completeness.
 */
namespace Flashback.Core.Models;

/// <summary>
/// Every parameter has a default, so callers name only the measurements they actually took.
/// </summary>
public sealed record CaptureHealthMetrics(
    double? NominalFramesPerSecond = default,
    long InspectedVideoFrames = default,
    bool CompleteCadenceScan = default,
    long DuplicateTimestampCount = default,
    long LongFrameGapCount = default,
    long EstimatedMissingFrameCount = default,
    TimeSpan? MaximumFrameGap = default,
    TimeSpan? VideoDuration = default,
    TimeSpan? AudioDuration = default,
    TimeSpan? AudioVideoStartDifference = default,
    TimeSpan? AudioVideoEndDifference = default,
    TimeSpan? AudioVideoTimelineDifference = default,
    int CadencePenalty = default,
    int AudioSyncPenalty = default,
    int AudioStreamCount = 0,
    int AudioStreamsWithCompleteTiming = 0,
    int AudioStreamsOutsideTolerance = 0,
    string? MostDivergentAudioStream = null);
