/*
 * Drives ClipEditorViewModel with delegates in place of real media work. Inspection reports a clip
 * of the given length at 1920×1080 and 60 fps. Export and Discord compression only append their
 * requests to _exports and return at once. The tests check how the editor clamps a trim, names its
 * copies, shifts the input overlay to the copy's own time and decides whether a Discord copy can
 * fit.
 */
using Flashback.App.ViewModels;
using Flashback.Core.Models;
using Flashback.Infrastructure.Media;
using Flashback.Tests.Infrastructure;

namespace Flashback.Tests.App;

public class ClipEditorTests
{
    /// <summary>
    /// Each export or compression call appends its request here; the Discord target is null for
    /// plain exports.
    /// </summary>
    private readonly List<(EditorExportRequest Request, DiscordUploadTarget? Target)> _exports = [];

    [Fact]
    public async Task ATrimIsKeptInsideTheClipSavedAsANewCopyAndNoLongerUnsaved()
    {
        using var temp = new TempFolder();
        var editor = CreateEditor(TimeSpan.FromSeconds(30), hasAudio: true);
        // The press at 2 s falls before the trim start of 8 s, so only the press at 9 s survives
        // into the copy.
        var track = new InputOverlayTrack { Keys = "W,A,S,D", DurationMilliseconds = 30_000, Events = [new("W", 9_000, true), new("W", 2_000, true)] };
        await editor.LoadAsync(temp.WriteCapture("clip.mp4", 10), track);

        editor.StartSeconds = 8;
        // An end before the start is moved to just after it: with a start of 8, the end becomes
        // 8.1.
        editor.EndSeconds = 5;
        Assert.Equal((8, 8.1), (editor.StartSeconds, editor.EndSeconds));
        // An end past the 30-second clip is clamped to 30.
        editor.EndSeconds = 50;
        Assert.Equal(30, editor.EndSeconds);
        Assert.True(editor.HasUnsavedTrim);

        editor.IncludeInputOverlay = false;
        // With replaceExisting false, the suggested path adds " trim" to the name instead of
        // reusing clip.mp4.
        var saved = await editor.ExportAsync(editor.CreateSuggestedOutputPath(temp.Captures), replaceExisting: false);

        var request = Assert.Single(_exports).Request;
        // With the overlay switched off, the request carries no overlay track even though one was
        // loaded.
        Assert.Equal((TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(30), null), (request.Start, request.End, request.InputOverlay));
        Assert.Equal("clip trim.mp4", Path.GetFileName(saved));
        Assert.False(editor.HasUnsavedTrim);
        // 30 − 8 = 22 seconds kept.
        Assert.Equal(TimeSpan.FromSeconds(22), editor.LastExportDuration);
        // The copy keeps the recorded input, moved to its own time: the press at 9 s is at 1 s.
        Assert.Equal(1_000, Assert.Single(editor.LastExportOverlayTrack!.Events!).Milliseconds);
    }

    /// <summary>
    /// A 20-minute clip is too long for Discord Free, fits Nitro Basic, and fits Free again once
    /// trimmed to its first 600 seconds.
    /// </summary>
    [Fact]
    public async Task ADiscordCopyIsOfferedOnlyForASelectionTheLimitCanHold()
    {
        using var temp = new TempFolder();
        var editor = CreateEditor(TimeSpan.FromMinutes(20), hasAudio: true);
        await editor.LoadAsync(temp.WriteCapture("long.mkv", 10));

        // Discord Free holds about 18 minutes with sound at the lowest quality Flashback encodes.
        Assert.False(editor.CanCompress);
        Assert.Contains("Trim", editor.DiscordFitText);
        // While the selection cannot fit, compressing throws instead of producing a file.
        await Assert.ThrowsAsync<InvalidOperationException>(() => editor.CompressForDiscordAsync(Path.Combine(temp.Captures, "x.mp4"), false));

        editor.SelectedDiscordTarget = DiscordUploadTarget.Get(DiscordUploadTier.NitroBasic);
        Assert.True(editor.CanCompress);
        editor.SelectedDiscordTarget = DiscordUploadTarget.Get(DiscordUploadTier.Free);
        editor.EndSeconds = 600;
        Assert.True(editor.CanCompress);

        await editor.CompressForDiscordAsync(editor.CreateSuggestedDiscordOutputPath(temp.Captures), false);

        var (request, target) = Assert.Single(_exports);
        Assert.Equal((DiscordUploadTier.Free, TimeSpan.FromSeconds(600)), (target!.Id, request.End));
        // The summary comes from the returned result: 19,600,000 bytes shows as 19.6 MB, followed
        // by the size, frame rate and codec name.
        Assert.Equal("19.6 MB · 1280×720 · 30 FPS · H.264", editor.LastCompressionSummary);
    }

    /// <summary>
    /// hasAudio becomes an audio stream count of one or zero in the inspection the editor loads.
    /// </summary>
    private ClipEditorViewModel CreateEditor(TimeSpan duration, bool hasAudio)
    {
        var services = new EditorOpenServices
        {
            FindFfmpeg = () => "ffmpeg",
            InspectAsync = (_, path, _) => Task.FromResult(new EditorClipInspection(path, duration, "h264", 1920, 1080, 60, hasAudio ? 1 : 0)),
            PrepareAsync = (_, inspection, _) => Task.FromResult(new EditorPlaybackMedia(inspection.Path, 0, inspection)),
            ExtractStoryboardAsync = (_, _, _, _) => Task.FromResult<byte[]?>(null),
            ExportAsync = (_, request, _) =>
            {
                _exports.Add((request, null));
                return Task.FromResult(request.Destination);
            },
            CompressForDiscordAsync = (_, request, target, _, _) =>
            {
                _exports.Add((request, target));
                return Task.FromResult(new DiscordCompressionResult(request.Destination, 19_600_000, "H.264", "libx264", 1280, 720, 30, false));
            },
        };
        // The montage delegates give no exporter and no duration.
        return new ClipEditorViewModel(services, new MontageServices
        {
            CreateExporter = () => null,
            ProbeDurationAsync = (_, _) => Task.FromResult<TimeSpan?>(null),
        });
    }
}
