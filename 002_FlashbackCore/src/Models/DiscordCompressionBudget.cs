/*
 * Splits a total bitrate into audio, video and container shares, then maps the video share to a
 * cap on height and frame rate. GetPlannedMaximumHeight chains these steps. Audio is picked from
 * the total, video gets the remainder but never less than 80 kbps, and that rate is multiplied by
 * the codec efficiency before a height is chosen.
 */
namespace Flashback.Core.Models;

/// <summary>
/// Shared bit allocation for minimum-quality compressed replays.
/// </summary>
public static class DiscordCompressionBudget
{
    public const long MinimumVideoBitsPerSecond = 80_000;
    public const long MinimumAudioBitsPerSecond = 32_000;
    public const long ContainerBitsPerSecond = 24_000;
    public const double H264Efficiency = 1;
    public const double HevcEfficiency = 1.25;
    public const double Av1Efficiency = 1.45;

    public static long GetMinimumBitsPerSecond(bool hasAudio)
        => MinimumVideoBitsPerSecond + ContainerBitsPerSecond + (hasAudio ? MinimumAudioBitsPerSecond : 0);

    /// <summary>
    /// Only the total decides the audio rate: 100,000 gives 32,000, 300,000 gives 48,000, 1,000,000
    /// gives 64,000 and 2,000,000 gives 96,000.
    /// </summary>
    public static long GetAudioBitsPerSecond(long totalBitsPerSecond) => totalBitsPerSecond switch
    {
        < 1_200_000 and < 152_000 => MinimumAudioBitsPerSecond,
        < 1_200_000 and < 500_000 => 48_000,
        < 1_200_000 => 64_000,
        < 3_000_000 => 96_000,
        _ => 128_000,
    };

    /// <summary>
    /// 1,000,000 total with 64,000 audio leaves 912,000; 100,000 total leaves 44,000, which is
    /// raised to 80,000.
    /// </summary>
    public static long GetVideoBitsPerSecond(long totalBitsPerSecond, long audioBitsPerSecond)
        => Math.Max(MinimumVideoBitsPerSecond, totalBitsPerSecond - audioBitsPerSecond - ContainerBitsPerSecond);

    public static int GetMaximumHeight(double effectiveVideoBitsPerSecond) => effectiveVideoBitsPerSecond switch
    {
        < 450_000 => 360,
        < 850_000 => 480,
        < 2_000_000 => 720,
        < 4_800_000 => 1080,
        < 10_000_000 => 1440,
        _ => 2160,
    };

    public static double GetMaximumFramesPerSecond(double effectiveVideoBitsPerSecond)
        => effectiveVideoBitsPerSecond < 1_200_000 ? 30 : 60;

    /// <summary>
    /// An 800,000 total leaves 712,000 video, which gives 480 under H.264 (1.0) but 720 under HEVC
    /// (1.25 × 712,000 = 890,000).
    /// </summary>
    public static int GetPlannedMaximumHeight(long totalBitsPerSecond, double efficiency)
        => GetMaximumHeight(GetVideoBitsPerSecond(
            totalBitsPerSecond,
            GetAudioBitsPerSecond(totalBitsPerSecond)) * efficiency);
}
