namespace Flashback.Core.Models;

/// <summary>
/// Frame-timing and audio-sync figures for one clip. The nullable durations and frame rate stay
/// null when they could not be measured. The audio stream fields default to zero or null.
/// </summary>
public sealed record CaptureHealthMetrics(
    double? NominalFramesPerSecond,
    long InspectedVideoFrames,
    bool CompleteCadenceScan,
    long DuplicateTimestampCount,
    long LongFrameGapCount,
    long EstimatedMissingFrameCount,
    TimeSpan? MaximumFrameGap,
    TimeSpan? VideoDuration,
    TimeSpan? AudioDuration,
    TimeSpan? AudioVideoStartDifference,
    TimeSpan? AudioVideoEndDifference,
    TimeSpan? AudioVideoTimelineDifference,
    int CadencePenalty,
    int AudioSyncPenalty,
    int AudioStreamCount = 0,
    int AudioStreamsWithCompleteTiming = 0,
    int AudioStreamsOutsideTolerance = 0,
    string? MostDivergentAudioStream = null);
