// Stand-in for ScreenRecorderLib (the native screen recorder and encoder library, which no
// registry serves): the options, encoders, adapter facts and event arguments Flashback passes to
// and reads from the recorder. Only the members Flashback calls.
namespace ScreenRecorderLib;

/// <summary>What one recording captures and how it encodes it.</summary>
public sealed class RecorderOptions
{
    /// <summary>The display to capture, as <see cref="RecordableDisplay.DeviceName"/>; null is the main display.</summary>
    public string? DisplayDeviceName { get; set; }

    /// <summary>Size of the encoded picture; zero keeps the display's own size.</summary>
    public int OutputWidth { get; set; }

    public int OutputHeight { get; set; }

    public int Framerate { get; set; } = 60;

    /// <summary>Target bitrate in bits per second.</summary>
    public int Bitrate { get; set; } = 20_000_000;

    public VideoEncoder Encoder { get; set; } = new H264VideoEncoder();

    public bool IsHardwareEncodingEnabled { get; set; } = true;

    public bool IsMousePointerEnabled { get; set; } = true;

    /// <summary>Frames between key frames; zero gives one a second.</summary>
    public int KeyframeInterval { get; set; }

    /// <summary>The file the recorder appends its diagnostic lines to; null keeps none.</summary>
    public string? LogFilePath { get; set; }
}

/// <summary>The encoder a recording uses; like a screen recorder's low-latency encoders, none uses B-frames.</summary>
public abstract class VideoEncoder
{
    internal abstract string[] FfmpegArguments(RecorderOptions options);
}

public sealed class H264VideoEncoder : VideoEncoder
{
    internal override string[] FfmpegArguments(RecorderOptions options) =>
        ["-c:v", "libx264", "-preset", "veryfast", "-bf", "0", "-b:v", options.Bitrate.ToString(), "-pix_fmt", "yuv420p"];
}

public sealed class H265VideoEncoder : VideoEncoder
{
    internal override string[] FfmpegArguments(RecorderOptions options) =>
        ["-c:v", "libx265", "-preset", "veryfast", "-bf", "0", "-b:v", options.Bitrate.ToString(), "-pix_fmt", "yuv420p", "-tag:v", "hvc1"];
}

/// <summary>AV1 with a constant quantizer no finer than <see cref="MinimumQp"/>, capped at <see cref="PeakBitrate"/>.</summary>
public sealed class AV1VideoEncoder : VideoEncoder
{
    public AV1BitrateControlMode BitrateMode { get; set; } = AV1BitrateControlMode.CQP;

    /// <summary>Peak bitrate in bits per second.</summary>
    public uint PeakBitrate { get; set; }

    public uint MinimumQp { get; set; }

    internal override string[] FfmpegArguments(RecorderOptions options) =>
        BitrateMode == AV1BitrateControlMode.CQP
            ? ["-c:v", "libsvtav1", "-crf", "32", "-qmin", MinimumQp.ToString(), "-pix_fmt", "yuv420p"]
            : ["-c:v", "libsvtav1", "-b:v", (PeakBitrate == 0 ? options.Bitrate : (long)PeakBitrate).ToString(), "-pix_fmt", "yuv420p"];
}

public enum AV1BitrateControlMode
{
    CQP,
    VBR
}

public enum VideoEncoderFormat
{
    H264,
    HEVC
}

/// <summary>The graphics adapter the recorder encodes on.</summary>
public sealed class EncodeAdapterInfo
{
    public bool IsSoftware { get; init; }
    public long Luid { get; init; }
    public int VendorId { get; init; }
    public int DeviceId { get; init; }
    public long DriverVersion { get; init; }
    public string? Description { get; init; }
}

/// <summary>A display the recorder can capture.</summary>
public sealed record RecordableDisplay(string DeviceName, int Width, int Height, bool IsPrimary);

public sealed class RecordingCompleteEventArgs(long frameCount) : EventArgs
{
    public long FrameCount { get; } = frameCount;
}

public sealed class RecordingFailedEventArgs(string error) : EventArgs
{
    public string Error { get; } = error;
}
