/*
 * Per-stream audio timing that the health evaluator compares against video.
 */
namespace Flashback.Core.Models;

public sealed record CaptureAudioStreamEvidence(
    int StreamIndex,
    string? Name,
    bool IsDefault,
    TimeSpan? StartTime,
    TimeSpan? Duration);
