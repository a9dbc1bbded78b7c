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

    [Fact]
    public void TheBurnedOverlayCountsClicksPerSecondFromTheSecondBeforeThePart()
    {
        var overlay = new InputOverlayTrack
        {
            Keys = "W,M1,M2",
            ShowClicksPerSecond = true,
            DurationMilliseconds = 5000,
            // Two clicks before the part, which starts at 2 s, and one inside it.
            Events = [new("M1", 1400, true), new("M1", 1450, false), new("M1", 1800, true), new("M1", 1850, false), new("M1", 2100, true), new("M1", 2150, false)],
        };

        var script = FfmpegClipExporter.CreateOverlaySubtitle(overlay, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2), 16 / 9.0);

        // 1.4 s and 1.8 s are still within the second at the start; 2.1 s joins them, then each leaves.
        Assert.Matches(@"0:00:00\.00,0:00:00\.10,KeyLabel,[^\n]*\}2 CPS", script);
        Assert.Matches(@"0:00:00\.10,0:00:00\.40,KeyLabel,[^\n]*\}3 CPS", script);
        Assert.Matches(@"0:00:01\.10,0:00:02\.00,KeyLabel,[^\n]*\}0 CPS", script);
        // M2 was never pressed; without the setting no count is drawn.
        Assert.Matches(@"0:00:00\.00,0:00:02\.00,KeyLabel,[^\n]*\}0 CPS", script);
        Assert.DoesNotContain("CPS", FfmpegClipExporter.CreateOverlaySubtitle(overlay with { ShowClicksPerSecond = false }, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2), 16 / 9.0));
    }
}
