/*
 * The montage view model is built with no exporter and a duration probe that returns nothing for
 * broken.mp4 and ten seconds for every other file. The first test checks how AddClips sorts a
 * mixed batch into added and skipped items, then checks export readiness after the probes finish.
 * The second test checks the static plan for handing a library selection over to a montage.
 */
using Flashback.App.ViewModels;
using Flashback.Core.Models;

namespace Flashback.Tests.App;

public class MontageTests
{
    [Fact]
    public async Task AddingKeepsVideosUpToTheCapAndSaysWhatWasLeftOut()
    {
        var probed = new TaskCompletionSource();
        using var montage = new MontageViewModel(new MontageServices
        {
            CreateExporter = () => null,
            ProbeDurationAsync = (path, _) => Task.FromResult<TimeSpan?>(path.EndsWith("broken.mp4") ? null : TimeSpan.FromSeconds(10)),
        });
        // MaxClips videos, with a screenshot placed first and an .avi and one extra .mp4 after
        // them.
        var clips = Enumerable.Range(0, MontageViewModel.MaxClips)
            .Select(index => Clip($"clip{index}.mp4"))
            .Prepend(Clip("shot.png", CaptureMediaKind.Screenshot))
            .Append(Clip("movie.avi"))
            .Append(Clip("extra.mp4"))
            .ToArray();

        var result = montage.AddClips(clips);

        // The screenshot is skipped as a screenshot, the .avi as unsupported, and extra.mp4 as
        // over the limit once 20 videos are in.
        Assert.Equal((20, 1, 1, 1), (result.Added, result.SkippedScreenshots, result.SkippedOverLimit, result.SkippedUnsupported));
        Assert.Equal("Some items were left out", montage.StatusTitle);
        Assert.False(montage.CanAddClips);
        // Duration probes finish in the background, so totals and export state are checked only
        // after idle.
        await montage.WaitForIdleAsync();
        Assert.True(montage.CanExport);
        // 20 clips of 10 s each make 200 s.
        Assert.Equal(TimeSpan.FromSeconds(200), montage.TotalDuration);

        // A clip FFmpeg can't read blocks the export until it is removed.
        montage.ReplaceClips([Clip("a.mp4"), Clip("broken.mp4")]);
        await montage.WaitForIdleAsync();
        Assert.False(montage.CanExport);
        Assert.Contains("couldn't read broken", montage.ReadinessText);
        // Removing the unreadable clip leaves one, which is below the two a montage needs.
        Assert.True(montage.Remove(montage.Clips[1]));
        Assert.Equal("Add one more clip to make a montage.", montage.ReadinessText);
    }

    [Fact]
    public void ALibraryHandOffCarriesVideosOnlyAndNeedsTwoToTwenty()
    {
        var selection = new[] { Clip("a.mp4"), Clip("shot.png", CaptureMediaKind.Screenshot), Clip("b.mp4") };

        var plan = MontageViewModel.PlanLibraryHandOff(selection);
        var single = MontageViewModel.PlanLibraryHandOff(selection.Take(2));
        // 21 videos exceed the limit of 20, so the plan carries an error.
        var many = MontageViewModel.PlanLibraryHandOff(Enumerable.Range(0, 21).Select(index => Clip($"{index}.mp4")));

        Assert.Equal((2, 1, null), (plan.Videos.Count, plan.SkippedScreenshots, plan.Error));
        Assert.Equal("Select at least two videos to make a montage.", single.Error);
        Assert.StartsWith("A montage can have up to 20 videos, and 21 are selected.", many.Error);
    }

    /// <summary>
    /// Every clip is ten seconds long and a video unless a kind is given.
    /// </summary>
    private static ClipItem Clip(string name, CaptureMediaKind kind = CaptureMediaKind.Video)
        => new(name, Path.Combine(Path.GetTempPath(), name), DateTimeOffset.Now, TimeSpan.FromSeconds(10), 100, name, MediaKind: kind);
}
