/*
 * Checks the numeric rules behind Discord compression budgets and cloud upload compression
 * decisions, each called with fixed arguments and compared to an expected value.
 */
using Flashback.Core.Models;

namespace Flashback.Tests.Core;

public class UploadAndCompressionRulesTests
{
    [Fact]
    public void DiscordBudgetSplitsBitsBetweenAudioAndVideoAndSizesTheFrame()
    {
        // With audio, the minimum total is 136000 bps; at a 1 Mbps total, audio gets 64000 bps.
        Assert.Equal(136_000, DiscordCompressionBudget.GetMinimumBitsPerSecond(hasAudio: true));
        Assert.Equal(64_000, DiscordCompressionBudget.GetAudioBitsPerSecond(1_000_000));
        // A 100000 bps total minus 32000 bps of audio would fall below the video floor, so video
        // is raised to that floor.
        Assert.Equal(DiscordCompressionBudget.MinimumVideoBitsPerSecond, DiscordCompressionBudget.GetVideoBitsPerSecond(100_000, 32_000));
        // The same 900 kbps plans 480p with H.264 but 720p with HEVC, because the higher
        // efficiency factor allows a taller frame.
        Assert.Equal(480, DiscordCompressionBudget.GetPlannedMaximumHeight(900_000, DiscordCompressionBudget.H264Efficiency));
        Assert.Equal(720, DiscordCompressionBudget.GetPlannedMaximumHeight(900_000, DiscordCompressionBudget.HevcEfficiency));
    }

    [Fact]
    public void CloudUploadCompressesOnlyWorthwhileVideosAndKeepsManualFallbackApart()
    {
        var large = 120L * 1024 * 1024;
        var oneMinute = TimeSpan.FromMinutes(1);

        Assert.True(CloudUploadCompressionRules.IsWorthCompressing(large, oneMinute));
        // At one minute, 120 MiB is worth compressing and 4 MiB is not.
        Assert.False(CloudUploadCompressionRules.IsWorthCompressing(4L * 1024 * 1024, oneMinute));
        Assert.Equal(CloudUploadCompressionDecision.Compress, CloudUploadCompressionRules.Decide(CloudUploadCompression.AlwaysCompress, false, true));
        Assert.Equal(CloudUploadCompressionDecision.FullQualityFallback, CloudUploadCompressionRules.Decide(CloudUploadCompression.Automatic, true, true));
        Assert.Equal(CloudUploadCompressionDecision.FullQuality, CloudUploadCompressionRules.Decide(CloudUploadCompression.Automatic, false, true));
        // With the third argument false, even AlwaysCompress gives FullQuality.
        Assert.Equal(CloudUploadCompressionDecision.FullQuality, CloudUploadCompressionRules.Decide(CloudUploadCompression.AlwaysCompress, false, false));
        // Bounds is expected to map 720x1280 to 1080x1920, not to the input's own size.
        Assert.Equal((1080, 1920), CloudUploadCompressionRules.Bounds(720, 1280));
    }
}
