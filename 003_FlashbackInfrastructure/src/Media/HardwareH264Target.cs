/*
 * Value-equal record of H.264 target size, frame rate and bitrate.
 */
namespace Flashback.Infrastructure.Media;

public sealed record HardwareH264Target(int Width, int Height, int FramesPerSecond, int BitrateMbps)
{
    /// <summary>
    /// Assembly-internal 1280x720, 30 fps, 8 Mbps preset.
    /// </summary>
    internal static HardwareH264Target Small { get; } = new(1280, 720, 30, 8);
}
