/*
 * Tests a library of captures built over a temporary captures folder and a separate metadata
 * folder. The tests cover listing with stored or inferred metadata, renaming with the metadata
 * following the file, and deletion plans that are checked again when applied. They also cover
 * moving captures to a recycle bin, a storage limit that spares protected captures, and finding
 * duplicates. Each test writes real files through TempFolder and then queries the library.
 */
using Flashback.Core.Models;
using Flashback.Infrastructure.Persistence;

namespace Flashback.Tests.Infrastructure;

public sealed class LocalClipLibraryTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly LocalClipLibrary _library;

    public LocalClipLibraryTests()
    {
        // The captures folder is passed as a function that returns its path.
        _library = new LocalClipLibrary(_folder.Paths, () => _folder.Captures);
    }

    public void Dispose()
    {
        _library.Dispose();
        _folder.Dispose();
    }

    /// <summary>
    /// The id begins with a timestamp and ends with a new GUID, so every call gives a distinct id.
    /// The size comes from the real file so it matches what the listing reports.
    /// </summary>
    private static ClipItem Replay(string path, string displayName, params string[] tags) => new(
        "20260102-100000-000-" + Guid.NewGuid().ToString("N"),
        path,
        new DateTimeOffset(2026, 1, 2, 10, 0, 0, TimeSpan.Zero),
        TimeSpan.FromSeconds(30),
        new FileInfo(path).Length,
        displayName,
        "Valorant",
        CaptureMediaKind.Video,
        Tags: tags.Length == 0 ? null : tags);

    [Fact]
    public async Task ListsClipsAndScreenshotsOfTheFolderWithTheirMetadata()
    {
        string video = _folder.WriteCapture(Path.Combine("Valorant", "Valorant 2026-01-02 10-00-00.mp4"), 4096);
        string screenshot = _folder.WriteCapture(Path.Combine("Valorant", "2026-01", "shot.png"), 512);
        string plain = _folder.WriteCapture("Desktop 2026-01-03 09-00-00.mp4", 100);
        // Neither the text file nor the dot-prefixed video is listed, which leaves three captures.
        _folder.WriteCapture("notes.txt", 10);
        _folder.WriteCapture(".hidden.mp4", 10);
        await _library.WriteMetadataAsync(Replay(video, "Ace round", "ace"));

        var clips = await _library.GetClipsAsync();

        Assert.Equal(3, clips.Count);
        var replay = Assert.Single(clips, clip => clip.FilePath == video);
        Assert.Equal(("Ace round", "Valorant", TimeSpan.FromSeconds(30), 4096L, CaptureMediaKind.Video),
            (replay.DisplayName, replay.GameName, replay.Duration, replay.SizeBytes, replay.MediaKind));
        Assert.Equal(["ace"], replay.Tags!);
        var shot = Assert.Single(clips, clip => clip.FilePath == screenshot);
        // The screenshot still gets "Valorant" as its game from the top folder, even though it
        // sits in a month subfolder. Its name is the file name without extension.
        Assert.Equal((CaptureMediaKind.Screenshot, "Valorant", "shot"), (shot.MediaKind, shot.GameName, shot.DisplayName));
        var unknown = Assert.Single(clips, clip => clip.FilePath == plain);
        // A capture with no metadata gets its file name as display name, the word before the date
        // as game, and zero duration.
        Assert.Equal(("Desktop 2026-01-03 09-00-00", "Desktop", TimeSpan.Zero), (unknown.DisplayName, unknown.GameName, unknown.Duration));
        Assert.Equal(video, (await _library.FindAsync(replay.Id))?.FilePath);
        // 4096 + 512 + 100 = 4708 bytes; the excluded files do not count.
        Assert.Equal(4096L + 512 + 100, await _library.GetTotalSizeAsync());
    }

    [Fact]
    public async Task RenameMovesTheCaptureWithItsMetadataAndRefusesABadName()
    {
        string video = _folder.WriteCapture("Valorant 2026-01-02 10-00-00.mp4", 2048);
        _folder.WriteCapture("Taken.mp4", 10);
        await _library.WriteMetadataAsync(Replay(video, "Ace round", "ace"));
        var clip = (await _library.GetClipsAsync()).Single(item => item.FilePath == video);
        CaptureRenamedEventArgs? renamedEvent = null;
        _library.CaptureRenamed += (_, args) => renamedEvent = args;

        // An invalid character fails with ArgumentException and a name clash fails with
        // IOException. "Taken" without an extension collides with Taken.mp4.
        await Assert.ThrowsAsync<ArgumentException>(() => _library.RenameAsync(clip, "bad:name"));
        await Assert.ThrowsAsync<IOException>(() => _library.RenameAsync(clip, "Taken"));
        Assert.NotNull(LocalClipLibrary.GetRenameValidationError("Taken", video, File.Exists));
        // Both refused renames leave the original file in place.
        Assert.True(File.Exists(video));

        // A name that already ends in .mp4 gives Clutch.mp4, not a doubled extension.
        var renamed = await _library.RenameAsync(clip, "Clutch.mp4");

        string expectedPath = Path.Combine(_folder.Captures, "Clutch.mp4");
        Assert.Equal((expectedPath, "Clutch", true), (renamed!.FilePath, renamed.DisplayName, renamed.RenamedByUser));
        Assert.False(File.Exists(video));
        Assert.Equal((video, expectedPath), (renamedEvent!.OldPath, renamedEvent.NewPath));
        var listed = (await _library.GetClipsAsync()).Single(item => item.FilePath == expectedPath);
        // After the rename the metadata still supplies the game and tags, and the user-rename flag
        // is set.
        Assert.Equal(("Clutch", "Valorant", true), (listed.DisplayName, listed.GameName, listed.RenamedByUser));
        Assert.Equal(["ace"], listed.Tags!);
    }

    [Fact]
    public async Task ADeletionPlanIsAppliedAndRefusedForAFileChangedSinceThePlan()
    {
        string kept = _folder.WriteCapture("first.mp4", 1000);
        string changed = _folder.WriteCapture("second.mp4", 1000);
        await _library.WriteMetadataAsync(Replay(kept, "First"));
        var clips = await _library.GetClipsAsync();

        // The plan covers both files: 1000 + 1000 = 2000 bytes.
        var plan = await _library.CreateDeletionPlanAsync(clips);
        Assert.Equal((2, 2000L), (plan.Count, plan.TotalBytes));
        // Changing a file after the plan makes the deletion refuse it as changed since
        // confirmation, while the unchanged file is still deleted.
        File.AppendAllText(changed, "edited after the review");
        var result = await _library.DeleteManyAsync(plan);

        Assert.Equal((1, 1), (result.DeletedCount, result.FailureCount));
        Assert.Equal(CaptureDeletionOutcomeKind.ChangedSinceConfirmation, Assert.Single(result.Failures).Kind);
        Assert.False(File.Exists(kept));
        Assert.True(File.Exists(changed));
        // Deleting the first capture also removes its metadata file, so no JSON remains.
        Assert.Empty(Directory.GetFiles(_folder.Paths.ClipMetadataDirectory, "*.json"));
        Assert.Equal([changed], (await _library.GetClipsAsync()).Select(clip => clip.FilePath));
    }

    /// <summary>A Recycle Bin the test keeps: a folder the captures are moved into, refusing one file.</summary>
    private sealed class FolderRecycleBin(string bin, string refused) : ICaptureRecycleBin
    {
        public bool CanRecycle(string folder) => true;
        /// <summary>
        /// Every existing file can be recycled except the one given as refused.
        /// </summary>
        public bool CanRecycleFile(string path) => File.Exists(path) && path != refused;
        public void Recycle(string path) => File.Move(path, Path.Combine(bin, Path.GetFileName(path)));
    }

    [Fact]
    public async Task AReviewedDeletionMovesCapturesToTheRecycleBinWhereTheFolderHasOne()
    {
        string bin = Directory.CreateDirectory(Path.Combine(_folder.Root, "Recycle Bin")).FullName;
        _folder.WriteCapture("first.mp4", 1000);
        string refused = _folder.WriteCapture("second.mp4", 1000);
        // The recycle bin is set through an object initializer on a second library over the same
        // folder.
        using var library = new LocalClipLibrary(_folder.Paths, () => _folder.Captures) { RecycleBin = new FolderRecycleBin(bin, refused) };

        var plan = await library.CreateDeletionPlanAsync(await library.GetClipsAsync());
        var result = await library.DeleteManyAsync(plan);

        // The plan reports moving to the recycle bin because CanRecycle accepts the folder.
        Assert.True(plan.MovesToRecycleBin);
        Assert.Equal((1, 1), (result.DeletedCount, result.FailureCount));
        Assert.True(File.Exists(Path.Combine(bin, "first.mp4")));
        // The refused file is left in place and counted as a failure.
        Assert.True(File.Exists(refused));
    }

    [Fact]
    public async Task TheStorageLimitRemovesTheOldestCapturesFirstAndSparesProtectedOnes()
    {
        var paths = new Dictionary<string, string>();
        // Captures are written in age order, oldest first, and marked as Flashback's own. The 30
        // ms pause gives each one a distinct time.
        foreach (string name in new[] { "leased", "tagged", "oldest", "older", "recent", "newest" })
        {
            paths[name] = _folder.WriteCapture(name + ".mp4", 1000);
            await _library.MarkCapturedByFlashbackAsync(paths[name]);
            await Task.Delay(30);
        }

        // This file is never marked, so it counts as other media and is never removed.
        string foreign = _folder.WriteCapture("other app.mp4", 5000);
        var tagged = (await _library.GetClipsAsync()).Single(clip => clip.FilePath == paths["tagged"]);
        await _library.SetTagsAsync(tagged, ["keep"]);
        using var lease = _library.ProtectFromAutomaticCleanup(paths["leased"]);

        // The six Flashback captures total 6000 bytes. "leased" and "tagged" are protected, so
        // removing "oldest" and "older" leaves 4000, which is under 4500. Removing only one would
        // leave 5000. The foreign 5000 bytes are not counted against the limit.
        var preview = await _library.PreviewStorageLimitAsync(4500, null);
        Assert.Equal((2, 2000L), (preview.CaptureCount, preview.Bytes));
        // A preview removes nothing.
        Assert.All(paths.Values, path => Assert.True(File.Exists(path)));

        await _library.EnforceStorageLimitAsync(4500);

        var remaining = paths.Where(pair => File.Exists(pair.Value)).Select(pair => pair.Key).ToArray();
        Assert.Equal(["leased", "tagged", "recent", "newest"], remaining);
        Assert.True(File.Exists(foreign));
        var summary = _library.LastStorageCleanup!;
        Assert.Equal((2, 4000L, 1, 5000L, 1, false), (summary.RemovedCount, summary.FlashbackBytes, summary.OtherMediaCount, summary.OtherMediaBytes, summary.KeptCount, summary.LimitReached));
    }

    [Fact]
    public async Task StorageInsightFindsDuplicateCaptures()
    {
        // The original and the copy have the same size and fill byte in different folders. The
        // third file has the same size but a different fill, so it is not a duplicate.
        string original = _folder.WriteCapture("round.mp4", 200_000, fill: 7);
        string copy = _folder.WriteCapture(Path.Combine("Copies", "round copy.mp4"), 200_000, fill: 7);
        _folder.WriteCapture("other.mp4", 200_000, fill: 8);
        var insight = new StorageIntelligenceService(_library);

        var report = await insight.ScanAsync(new StorageIntelligenceOptions { FindExactDuplicates = true });

        Assert.Equal(3, report.FilesConsidered);
        var group = Assert.Single(report.ExactDuplicateGroups);
        // Both lists are sorted, so the order inside the group does not matter.
        Assert.Equal(new[] { copy, original }.Order(), group.Items.Select(item => item.Clip.FilePath).Order());
        // Keeping one of the two files saves the size of one copy.
        Assert.Equal(200_000, report.EstimatedExactDuplicateSavingsBytes);
    }
}
