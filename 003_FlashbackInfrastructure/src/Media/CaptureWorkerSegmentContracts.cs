/*
 * Immutable result records returned when a capture worker rotates to a new segment or stops,
 * carrying the finished segment, any separate audio tracks, and optional failure, notice and
 * timing details.
 */
using Flashback.Core.Models;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Only Completion and the two audio track slots are required; the other fields default to null, or
/// to a zero overlap when not supplied.
/// </summary>
internal sealed record CaptureWorkerRotationResult(
    ScreenRecorderReplayService.RecorderSegmentCompletion Completion,
    SeparateAudioSegmentTracks? SeparateAudio,
    SeparateAudioSegmentTracks? StoppedActiveSeparateAudio,
    TimeSpan SeparateAudioPreAcceptanceOverlap = default,
    string? SeparateAudioFailureCode = null,
    string? SeparateAudioFailureMessage = null,
    DateTimeOffset? OutputStartedAtUtc = null,
    DateTimeOffset? CaptureStoppedAt = null,
    string? SeparateAudioNotice = null,
    SegmentVideoFormat? NextVideoFormat = null);

/// <summary>
/// Path is nullable, so callers must check it before use.
/// </summary>
internal sealed record CaptureWorkerStopResult(
    string? Path,
    SeparateAudioSegmentTracks? SeparateAudio,
    DateTimeOffset? CaptureStoppedAt = null,
    string? DiscardedSeparateAudio = null,
    string? SeparateAudioNotice = null);
