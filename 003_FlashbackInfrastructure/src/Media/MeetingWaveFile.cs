/*
 * Immutable records for a wave source's path, start time and optional skipped spans, and for
 * silenced-versus-total frame counts.
 */
using NAudio.Wave;

namespace Flashback.Infrastructure.Media;

internal readonly record struct TimedWaveSource(
    string Path,
    DateTimeOffset StartedAt,
    IReadOnlyList<AudioExclusionUnsafeSpan>? SkippedSpans = null);

internal readonly record struct PcmWaveSubtractionResult(long SilencedFrames, long TotalFrames);
