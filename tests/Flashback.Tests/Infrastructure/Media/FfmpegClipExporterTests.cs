using Flashback.Core.Models;
using Flashback.Infrastructure.Media;

namespace Flashback.Tests.Infrastructure.Media;

public class FfmpegClipExporterTests
{
    [Fact]
    public async Task TrimsAClipAndBurnsTheInputOverlayIn()
    {
        using var media = new SampleMedia();
        var source = media.Video("source.mov", 3, format: "mov");
        var overlay = new InputOverlayTrack
        {
            Keys = InputOverlayLayout.DefaultKeys,
            DurationMilliseconds = 3000,
            // W is already held when the trim starts at 1 s and released at 2 s.
            Events = [new InputOverlayCue("W", 800, true), new InputOverlayCue("W", 2000, false)],
        };
        var exporter = new FfmpegClipExporter("ffmpeg");

        var plain = await exporter.ExportAsync(source, media.Path("plain.mp4"), false, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2.5));
        var burned = await exporter.ExportAsync(source, media.Path("plain.mp4"), false, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2.5), overlay);

        Assert.Equal(media.Path("plain (2).mp4"), burned);
        Assert.Equal(1.5, (await exporter.ProbeVideoLengthAsync(burned, default))!.Value.TotalSeconds, 1);
        Assert.Empty(Directory.GetFiles(media.Folder, "*.partial"));
        // The cut starts on a key frame, so the plain copy keeps the source's pictures exactly.
        Assert.Equal(media.Frame(source, 1.5), media.Frame(plain, 0.5));
        Assert.NotEqual(media.Frame(plain, 0.5), media.Frame(burned, 0.5));
        var script = FfmpegClipExporter.CreateOverlaySubtitle(overlay, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1.5), 4 / 3.0);
        Assert.Contains("Dialogue: 1,0:00:00.00,0:00:01.00,Shape", script);
    }
}
