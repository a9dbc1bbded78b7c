/*
 * Checks cloud-clip logic on hand-built clips measured against a fixed now. It covers the query's
 * text, audience, type, date, game and sort filters, and how a game group picks its server key. It
 * also covers how downloads into a folder choose file names that don't collide, and when an
 * account may upload a capture. Clip fills every field a test does not vary with constants, so
 * each case changes only what it is about.
 */
using Flashback.App.Cloud;
using Flashback.App.ViewModels;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;
using Flashback.Tests.Infrastructure;

namespace Flashback.Tests.App;

/// <summary>My clips: what a search and the filters keep, how games group, where downloads go, and which uploads an account can take.</summary>
public sealed class CloudClipsTests
{
    private static readonly DateTimeOffset Now = new(2025, 6, 15, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// daysOld is subtracted from Now to give the creation time that the date filter and the age
    /// sorts read. A game is attached only when a name is given, with gameKey as its server key.
    /// </summary>
    private static CloudClip Clip(string id, string title, string? game = null, string? gameKey = null,
        int daysOld = 0, string audience = "private", IReadOnlyList<string>? tags = null, bool image = false, long size = 100) =>
        new(id, title, "ready", "private", size, 30_000, 1920, 1080, 60, Now.AddDays(-daysOld), Now, string.Empty,
            MediaType: image ? "image" : "video", Audience: audience, Tags: tags,
            Game: game is null ? null : new CloudGameRef(gameKey, game));

    [Fact]
    public void SearchFiltersAndSortKeepTheRightClipsInOrder()
    {
        CloudClip[] clips =
        [
            Clip("1", "Clip 10", "Valorant", daysOld: 1, audience: "friends", tags: ["ace"]),
            Clip("2", "Clip 2", "Valorant", daysOld: 3, tags: ["ace", "clutch"]),
            Clip("3", "Sunset", "Minecraft", daysOld: 40, audience: "public", image: true),
            Clip("4", "Ace round", daysOld: 2),
        ];

        // Words match the title or the game, "#" words must be tags; every part must match.
        Assert.Equal(["1", "2"], new CloudClipQuery("#ace val").Apply(clips, Now).Select(clip => clip.Id));
        // Plain "ace" matches only clip 4's title. Clips 1 and 2 have ace only as a tag, which a
        // plain word does not search.
        Assert.Equal(["4"], new CloudClipQuery("ace").Apply(clips, Now).Select(clip => clip.Id));
        // Spaces, commas and a bare "#" leave no terms, so the parsed filter is empty.
        Assert.True(CloudClipFilter.Parse("  # , ").IsEmpty);

        Assert.Equal(["1"], new CloudClipQuery(Audience: CloudClipAudience.Friends).Apply(clips, Now).Select(clip => clip.Id));
        Assert.Equal(["3"], new CloudClipQuery(Type: CloudClipTypeFilter.Screenshots).Apply(clips, Now).Select(clip => clip.Id));
        // Clip 3, at 40 days old, is left out. The rest come newest first: 1, 2 and 3 days old.
        Assert.Equal(["1", "4", "2"], new CloudClipQuery(Date: CloudClipDateFilter.Last7Days).Apply(clips, Now).Select(clip => clip.Id));
        // The game name matches regardless of case, and the name sort orders numbers by value,
        // putting "Clip 2" before "Clip 10".
        Assert.Equal(["2", "1"], new CloudClipQuery(Game: "valorant", Sort: CloudClipSort.Name).Apply(clips, Now).Select(clip => clip.Id));
        // Oldest first puts the 40-day-old screenshot at the front.
        Assert.Equal("3", new CloudClipQuery(Sort: CloudClipSort.Oldest).Apply(clips, Now).First().Id);
    }

    [Fact]
    public void AGameGroupKeepsOneServerKeyAndClipsWithoutAGameAreOther()
    {
        // Audience controls are on, which is what lets a group with one game key set visibility.
        var abilities = new CloudClipRowAbilities(AudienceControls: true, Tags: true, Reactions: false, Pins: false, Watch: false);
        CloudClipRow Row(CloudClip clip) => new(clip, abilities, false, null);

        var valorant = new CloudClipGroup("Valorant",
            [Row(Clip("1", "a", "Valorant", "val")), Row(Clip("2", "b", "Valorant", "val"))], abilities, true);
        // Both rows share the key val, so the group has a single key to act on.
        Assert.Equal("val", valorant.GameKey);
        Assert.False(valorant.IsOther);
        Assert.True(valorant.CanSetVisibility);

        // Two keys under one name can't be changed as one game, and clips without a game never can.
        Assert.Null(new CloudClipGroup("Valorant",
            [Row(Clip("1", "a", "Valorant", "val")), Row(Clip("2", "b", "Valorant", "val-beta"))], abilities, false).GameKey);
        var other = new CloudClipGroup("Other", [Row(Clip("3", "c"))], abilities, false);
        Assert.True(other.IsOther);
        Assert.Null(other.GameKey);
        // With default abilities, which include no audience controls, visibility cannot be set.
        Assert.False(new CloudClipGroup("Other", [Row(Clip("3", "c"))], default, false).CanSetVisibility);
    }

    [Fact]
    public void DownloadsIntoAFolderNeverOverwriteAFileOrEachOther()
    {
        using var folder = new TempFolder();
        // A file already has the first clip's cleaned name, "/" becoming "_", so numbering for
        // that name starts at (2).
        File.WriteAllText(Path.Combine(folder.Captures, "Ace_ round.mp4"), "kept");
        CloudClip[] clips = [Clip("1", "Ace/ round"), Clip("2", "Ace/ round"), Clip("3", "Sunset", image: true) with { MimeType = "image/jpeg" }];

        var plan = CloudClipDownloads.PlanFolder(folder.Captures, clips);

        // The two clips with the same title take (2) and (3), and the image gets .jpg from its
        // image/jpeg MIME type.
        Assert.Equal(["Ace_ round (2).mp4", "Ace_ round (3).mp4", "Sunset.jpg"], plan.Select(download => Path.GetFileName(download.Path)));
        Assert.All(plan, download => Assert.False(download.Overwrite));
    }

    [Fact]
    public void UploadsNeedAPlanAndRoomForTheCapture()
    {
        // Only "plus" and "none" exist as plans, so an account on any other plan has no limits to
        // check.
        var policy = new CloudPolicy("1", new CloudLegalPolicy("t", "p", 13), null!,
            [new CloudPlan("plus", "Plus", 299, 100L << 20, 1L << 30, 1L << 30, 2), new CloudPlan("none", "None", 0, 0, 0, 0, 0)], false);
        // Each account has 100 MiB of storage (100 << 20) with the given amount used.
        CloudAccount Account(string plan, long used) => new("a", "Sam", null, plan, new CloudStorage(used, 0, 100L << 20),
            new CloudSubscription("active", null, null), false, new CloudLegalPolicy("t", "p", 13, true));
        var video = new ClipItem("v", "v.mp4", Now, TimeSpan.FromSeconds(30), 50L << 20, "Ace");
        var screenshot = video with { MediaKind = CaptureMediaKind.Screenshot, SizeBytes = 5L << 20 };

        // Plus with nothing used takes the 50 MiB video.
        Assert.Null(CloudUploadEligibility.Check(Account("plus", 0), policy, video));
        // "gold" names no plan in the policy, so its limits cannot be found.
        Assert.Equal(CloudUploadRefusalKind.LimitsUnavailable, CloudUploadEligibility.Check(Account("gold", 0), policy, video)!.Kind);
        Assert.Equal(CloudUploadRefusalKind.NoPlan, CloudUploadEligibility.Check(Account("none", 0), policy, video)!.Kind);
        // A video needs more than 4 MiB free; a screenshot needs its own size.
        Assert.Equal(CloudUploadRefusalKind.NotEnoughSpace, CloudUploadEligibility.Check(Account("plus", 96L << 20), policy, video)!.Kind);
        // 95 MiB used leaves 5 MiB, exactly the screenshot's size, which is enough. 96 MiB used
        // leaves 4 MiB, which is refused for the screenshot and, as the comment above says, for a
        // video.
        Assert.Null(CloudUploadEligibility.Check(Account("plus", 95L << 20), policy, screenshot));
        Assert.Equal(CloudUploadRefusalKind.NotEnoughSpace, CloudUploadEligibility.Check(Account("plus", 96L << 20), policy, screenshot)!.Kind);
        // A count of 2 checked against the Plus plan is refused with ClipLimit.
        Assert.Equal(CloudUploadRefusalKind.ClipLimit, CloudUploadEligibility.CheckClipCount(policy.Plans[0], 2, video)!.Kind);
    }
}
