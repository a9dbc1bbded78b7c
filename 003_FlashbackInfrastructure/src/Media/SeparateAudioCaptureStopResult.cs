using Flashback.Core.Models;

namespace Flashback.Infrastructure.Media;

/// <summary>Result of discovering finalized AAC/Opus tracks after their ffmpeg processes exit.</summary>
public sealed record SeparateAudioCaptureStopResult(
    SeparateAudioSegmentTracks? Tracks,
    string? UserMessage,
    string? TechnicalDetail,
    string? FailureCode)
{
    /// <summary>True when usable finalized AAC/Opus pair was discovered.</summary>
    public bool Success => Tracks is not null;

    /// <summary>Creates a finalized-track stop result.</summary>
    public static SeparateAudioCaptureStopResult Stopped(SeparateAudioSegmentTracks tracks) => new(tracks, null, null, null);

    /// <summary>Creates a stop result whose tracks remain partial or unusable.</summary>
    public static SeparateAudioCaptureStopResult Failed(
        string message,
        string? detail = null,
        string? failureCode = null) => new(null, message, detail, failureCode);
}
