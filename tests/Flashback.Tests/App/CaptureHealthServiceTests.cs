/*
 * Makes two two-second clips with ffmpeg, one with steady frames and one with a run of frames
 * dropped, and checks what CaptureHealthService reports for each. ffmpeg is started by name, so it
 * has to be found on the path.
 */
using System.Diagnostics;
using Flashback.App.Services;
using Flashback.Core.Models;
using Flashback.Tests.Infrastructure;

namespace Flashback.Tests.App;

/// <summary>Capture health read from a real clip by ffprobe: steady frames rate healthy, missing frames need attention.</summary>
public sealed class CaptureHealthServiceTests
{
    [Fact]
    public async Task SteadyFramesAreHealthyAndAGapInTheFramesNeedsAttention()
    {
        using var folder = new TempFolder();
        var steady = await MakeClipAsync(folder, "steady.mp4", "null");
        // between(n,20,40) drops frames 20 through 40, 21 of the 60. Passthrough keeps the
        // remaining timestamps, which leaves one long gap the service should count as 21 missing
        // frames.
        var gapped = await MakeClipAsync(folder, "gapped.mp4", "select='not(between(n\\,20\\,40))'");
        var service = new CaptureHealthService();

        var good = await service.AnalyzeAsync(Clip(steady));
        var bad = await service.AnalyzeAsync(Clip(gapped));

        Assert.Equal((CaptureHealthState.Healthy, CaptureHealthState.Healthy), (good.CadenceState, good.AudioSyncState));
        // 30 fps for 2 seconds gives the 60 frames the steady clip should yield.
        Assert.Equal(60, good.Metrics.InspectedVideoFrames);
        Assert.NotNull(good.Score);
        Assert.Equal(CaptureHealthState.NeedsAttention, bad.OverallState);
        Assert.Equal(1, bad.Metrics.LongFrameGapCount);
        Assert.Equal(21, bad.Metrics.EstimatedMissingFrameCount);
    }

    private static ClipItem Clip(string path) =>
        new(Path.GetFileNameWithoutExtension(path), path, DateTimeOffset.Now, TimeSpan.FromSeconds(2), new FileInfo(path).Length, "clip");

    /// <summary>
    /// The test fails if ffmpeg exits non-zero; -t 2 limits both inputs and -shortest ends the file
    /// with the shorter stream.
    /// </summary>
    private static async Task<string> MakeClipAsync(TempFolder folder, string name, string filter)
    {
        var path = Path.Combine(folder.Captures, name);
        using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg",
            ["-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=30",
             "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=48000", "-t", "2", "-vf", filter, "-fps_mode", "passthrough",
             "-c:v", "libx264", "-bf", "0", "-c:a", "aac", "-shortest", path]))!;
        await ffmpeg.WaitForExitAsync();
        Assert.Equal(0, ffmpeg.ExitCode);
        return path;
    }
}
