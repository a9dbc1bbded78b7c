/*
 * Checks Discord export at the Free tier: a whole 3-second clip is copied without re-encoding,
 * while the 1 to 2.5 s part is re-encoded as 320x240 H.264 under the tier's byte target and comes
 * out about 1.5 seconds long.
 */
using Flashback.Core.Models;
using Flashback.Infrastructure.Media;

namespace Flashback.Tests.Infrastructure.Media;

public class DiscordCopyTests
{
    [Fact]
    public async Task AWholeSmallClipIsCopiedAndATrimIsEncodedUnderTheLimit()
    {
        using var media = new SampleMedia();
        var clip = media.Video("clip.mp4", 3);
        // FfmpegLocator.Find() is expected to find an ffmpeg executable.
        var exporter = new FfmpegClipExporter(FfmpegLocator.Find()!);
        var free = DiscordUploadTarget.Get(DiscordUploadTier.Free);

        var copied = await exporter.CompressForDiscordAsync(clip, media.Path("whole.mp4"), false, TimeSpan.Zero, TimeSpan.FromSeconds(3), free, DiscordCompressionCodec.Compatible);
        var trimmed = await exporter.CompressForDiscordAsync(clip, media.Path("part.mp4"), false, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2.5), free, DiscordCompressionCodec.Efficient);

        Assert.True(copied.CopiedWithoutReencoding);
        Assert.Equal(new FileInfo(clip).Length, copied.SizeBytes);
        Assert.False(trimmed.CopiedWithoutReencoding);
        Assert.Equal(("H.264", 320, 240), (trimmed.CodecName, trimmed.Width, trimmed.Height));
        Assert.InRange(trimmed.SizeBytes, 1, free.TargetBytes);
        var written = await EditorPlaybackMedia.InspectAsync(FfmpegLocator.Find()!, trimmed.OutputPath, CancellationToken.None);
        // The duration is compared at one decimal place.
        Assert.Equal(1.5, written.Duration.TotalSeconds, 1);
    }
}
