using Flashback.Core.Services;
using Flashback.Infrastructure.Media;

namespace Flashback.Tests.Infrastructure.Media;

public class MontageExportTests
{
    [Fact]
    public async Task TrimmedClipsAreJoinedWithACrossfadeAndMusicIntoOneVideo()
    {
        using var media = new SampleMedia();
        var ffmpeg = FfmpegLocator.Find()!;
        var first = media.Video("first.mp4", 3);
        var second = media.Video("second.mkv", 2, "matroska");
        var song = media.Sound("song.wav", 1);
        var request = new MontageRequest(
            [new MontageInput(first, Start: TimeSpan.FromSeconds(0.5)), new MontageInput(second, Muted: true)],
            media.Path(Path.Combine("Montages", "montage.mp4")), 0, 0, 30)
        {
            Crossfade = TimeSpan.FromSeconds(0.5),
            FadeIn = TimeSpan.FromSeconds(0.3),
            Music = new MontageMusic(song) { Volume = 0.5, Loop = true },
        };
        var reported = new List<double>();

        var result = await new FfmpegMontageExporter(ffmpeg).ExportAsync(request, new Inline(reported.Add), CancellationToken.None);

        // 2.5 s of the first clip and 2 s of the second overlap by 0.5 s, at the first clip's size,
        // with the looped song as the only sound.
        Assert.Equal(4.0, result.Duration.TotalSeconds, 2);
        var written = await EditorPlaybackMedia.InspectAsync(ffmpeg, result.OutputPath, CancellationToken.None);
        Assert.Equal(4.0, written.Duration.TotalSeconds, 0);
        Assert.Equal((320, 240, 1), (written.Width, written.Height, written.AudioStreams));
        Assert.Equal(1, reported[^1]);

        // A second export to the same name keeps the first file and takes the next free name.
        var again = await new FfmpegMontageExporter(ffmpeg).ExportAsync(request with { Music = null }, new Inline(_ => { }), CancellationToken.None);
        Assert.Equal("montage (2).mp4", Path.GetFileName(again.OutputPath));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(result.OutputPath)!, "*.partial"));
    }

    private sealed class Inline(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
