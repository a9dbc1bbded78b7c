namespace Flashback.Core.Models;

/// <summary>Automatic file-size preparation required before a video upload.</summary>
public enum CloudUploadCompression
{
    /// <summary>Compress only when doing so is worthwhile.</summary>
    Automatic = 0,

    /// <summary>Compress worthwhile videos automatically.</summary>
    AlwaysCompress = 1,

    /// <summary>Upload the saved file unchanged.</summary>
    AlwaysFullQuality = 2,
}

/// <summary>Whether a prepared upload should use its smaller encoding.</summary>
public enum CloudUploadCompressionDecision
{
    /// <summary>Upload the validated local file unchanged.</summary>
    FullQuality,

    /// <summary>Prepare the smaller encoding before upload.</summary>
    Compress,

    /// <summary>
    /// Decision for a manual upload under the automatic setting. Automatic
    /// uploads use <see cref="FullQuality"/> instead.
    /// </summary>
    FullQualityFallback
}

/// <summary>Shared, testable rules for FlashbackCloud upload preparation.</summary>
public static class CloudUploadCompressionRules
{
    /// <summary>Maximum encoded video size for either orientation.</summary>
    public const int MaximumLongSide = 1920, MaximumShortSide = 1080;

    /// <summary>Frame rate at which the full bitrate ceiling applies.</summary>
    public const double MaximumFramesPerSecond = 60;

    /// <summary>Bitrate reserved for audio.</summary>
    public const long AudioBitsPerSecond = 128_000;
    public const long MinimumVideoBitsPerSecond = 1_000_000;

    public const long MinimumWorthwhileBytes = 8_388_608;
    public const long MinimumWorthwhileBitsPerSecond = 4_000_000;
    public const double MinimumExpectedSavings = .20;
    public const double MinimumActualSavings = .10;
    /// <summary>Share of the source video bitrate kept when compressing.</summary>
    public const double SourceBitrateShare = .70;

    /// <summary>
    /// A video that isn't worth compressing always goes at full quality, whatever the setting.
    /// Under Automatic, a manual upload gets its own fallback result so it can be told apart from
    /// an automatic one.
    /// </summary>
    public static CloudUploadCompressionDecision Decide(
        CloudUploadCompression setting,
        bool manualUpload,
        bool worthCompressing)
        => worthCompressing ? setting switch
        {
            CloudUploadCompression.AlwaysCompress => CloudUploadCompressionDecision.Compress,
            CloudUploadCompression.AlwaysFullQuality => CloudUploadCompressionDecision.FullQuality,
            _ => manualUpload
                ? CloudUploadCompressionDecision.FullQualityFallback
                : CloudUploadCompressionDecision.FullQuality,
        } : CloudUploadCompressionDecision.FullQuality;

    /// <summary>
    /// Portrait video, taller than wide, swaps the limits to 1080×1920. Square video uses the
    /// landscape limits.
    /// </summary>
    public static (int MaximumWidth, int MaximumHeight) Bounds(int width, int height)
    {
        return height > width
            ? (MaximumShortSide, MaximumLongSide)
            : (MaximumLongSide, MaximumShortSide);
    }

    public static long VideoBitrateCeiling(
        int width,
        int height,
        double framesPerSecond)
    {
        // Dimensions below 1 count as 1, and the long cast keeps the product from overflowing int.
        var pixels = (long)Math.Max(1, width) * Math.Max(1, height);
        var sizeCap = pixels >= 1920L * 1080 ? 8_000_000L
            : pixels >= 1280L * 720 ? 5_000_000L
            : 3_000_000L;
        // A frame rate that is missing, infinite or not positive is treated as 60.
        var frames = double.IsFinite(framesPerSecond) && framesPerSecond > 0
            ? framesPerSecond
            : MaximumFramesPerSecond;
        // The cap scales with frame rate but never below half. For example, 1080p at 30 fps gives
        // 4,000,000, and the same at 15 fps still gives 4,000,000.
        return (long)(sizeCap * Math.Clamp(frames / MaximumFramesPerSecond, .5, 1));
    }

    /// <summary>
    /// Video bitrate derived from the saved file's bitrate, limited by the
    /// ceiling for the output size.
    /// </summary>
    public static long TargetVideoBitrate(
        long sourceBytes,
        TimeSpan duration,
        int outputWidth,
        int outputHeight,
        double outputFramesPerSecond,
        bool hasAudio)
    {
        var ceiling = VideoBitrateCeiling(
            outputWidth,
            outputHeight,
            outputFramesPerSecond);
        var seconds = duration.TotalSeconds;
        // Without a usable size or duration, the ceiling is used as is.
        if (sourceBytes <= 0 || !double.IsFinite(seconds) || seconds <= 0)
        {
            return ceiling;
        }

        // Takes 70% of the source's video bitrate, estimated as total bitrate minus audio.
        // Example: 60 MB over 60 s is 8,000,000 bps, minus 128,000, times 0.7 gives 5,510,400.
        var sourceAllocation = (long)(
            (sourceBytes * 8d / seconds - (hasAudio ? AudioBitsPerSecond : 0))
            * SourceBitrateShare);
        // The result stays between 1,000,000 bps and the ceiling, even if this exceeds the source
        // rate.
        return Math.Max(
            MinimumVideoBitsPerSecond,
            Math.Min(ceiling, sourceAllocation));
    }

    /// <summary>
    /// Predicted compressed size, including 2% container overhead, never
    /// larger than the source.
    /// </summary>
    public static long? EstimateCompressedBytes(long sourceBytes, TimeSpan duration)
    {
        var seconds = duration.TotalSeconds;
        if (sourceBytes <= 0 || !double.IsFinite(seconds) || seconds <= 0)
        {
            return null;
        }

        // The estimate always assumes 1920×1080 at 60 fps with audio, whatever the real output
        // will be.
        var bitrate = TargetVideoBitrate(
            sourceBytes,
            duration,
            MaximumLongSide,
            MaximumShortSide,
            MaximumFramesPerSecond,
            hasAudio: true);
        var expected = (long)((bitrate + AudioBitsPerSecond)
            * seconds / 8d * 1.02);
        // The result is at least one byte and is capped at the source size.
        return Math.Min(sourceBytes, Math.Max(1, expected));
    }

    /// <summary>
    /// Requires at least 8 MiB, a finite positive duration, at least 4 Mbps, and a predicted saving
    /// of at least 20%.
    /// </summary>
    public static bool IsWorthCompressing(long sourceBytes, TimeSpan duration)
        => sourceBytes >= MinimumWorthwhileBytes
            && duration.TotalSeconds is > 0 and < double.PositiveInfinity
            && sourceBytes * 8d / duration.TotalSeconds >= MinimumWorthwhileBitsPerSecond
            && EstimateCompressedBytes(sourceBytes, duration) is { } expected
            && expected <= sourceBytes * (1 - MinimumExpectedSavings);
    /// <summary>
    /// Compares the actual encode after the fact and needs at least a 10% saving. Non-positive
    /// sizes always fail.
    /// </summary>
    public static bool IsMeaningfullySmaller(long sourceBytes, long compressedBytes)
        => sourceBytes > 0
            && compressedBytes > 0
            && compressedBytes <= sourceBytes * (1 - MinimumActualSavings);
}
