namespace Flashback.Infrastructure.Media;

/// <summary>Result of trying to start optional AAC/Opus companion capture.</summary>
public sealed record SeparateAudioCaptureStartResult(
    SeparateAudioSegmentCapture? Capture,
    string? UserMessage,
    string? TechnicalDetail,
    string? FailureCode)
{
    /// <summary>Indicates that return failure should try a lighter mic/system fallback.</summary>
    public bool IsTransientDeviceRefusal { get; init; }

    /// <summary>True when the ffmpeg track processes started.</summary>
    public bool Success => Capture is not null;

    /// <summary>Creates a started-capture result.</summary>
    public static SeparateAudioCaptureStartResult Started(
        SeparateAudioSegmentCapture capture,
        string? warning = null,
        string? technicalDetail = null) => new(capture, warning, technicalDetail, null);

    /// <summary>Creates a blocked result with safe detail.</summary>
    public static SeparateAudioCaptureStartResult Failed(
        string message,
        string? detail = null,
        string? failureCode = null) => new(null, message, detail, failureCode);
}
