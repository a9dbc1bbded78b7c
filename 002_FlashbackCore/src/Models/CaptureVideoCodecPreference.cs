namespace Flashback.Core.Models;

/// <summary>
/// Requested video codec; Automatic is the default value.
/// </summary>
public enum CaptureVideoCodecPreference
{
    Automatic,
    H264,
    Hevc,
    Av1
}
