namespace Flashback.Core.Models;

/// <summary>
/// Requested video codec; Auto is the default value.
/// </summary>
public enum CaptureVideoCodecPreference
{
    Auto,
    H264,
    Hevc,
    Av1
}
