/*
 * A clip file name is built from a template, a game and a time, and the capture folder is chosen
 * from the game and month settings. Invalid templates are rejected, over-long names are shortened,
 * and a blank name falls back to a timestamp.
 */
using Flashback.Core.Models;

namespace Flashback.Tests.Core;

public class ClipNamingTests
{
    private static readonly DateTimeOffset CreatedAt = new(2026, 3, 7, 21, 5, 9, TimeSpan.Zero);

    [Fact]
    public void SavedClipIsNamedFromTheTemplateAndFolderedByGameAndMonth()
    {
        // The first name contains a colon and a question mark, which cannot appear in file names;
        // the second name is the one used for the folder.
        var game = new GameContext("Half: Life?", "Half-Life", "hl2", CreatedAt);
        var settings = new RecordingSettings();

        var name = ClipNaming.FormatFileName(settings.ClipFileNameTemplate, game, CreatedAt, TimeSpan.FromSeconds(30));
        var folder = ClipOrganization.GetCaptureDirectory("/clips", settings, game, CreatedAt);

        // The colon and the question mark each become "-", and the default template appends the
        // date and time.
        Assert.Equal("Half- Life- 2026-03-07 21-05-09", name);
        // Sorting into game and month folders nests a folder for the game and a year-month folder
        // under the root.
        Assert.Equal(Path.Combine("/clips", "Half-Life", "2026-03"), folder);
        Assert.Equal("Half-Life", ClipOrganization.GetGameFolderName("/clips", Path.Combine(folder, name + ".mp4")));
        // With both sorting switches off, clips go straight into the root.
        Assert.Equal("/clips", ClipOrganization.GetCaptureDirectory(
            "/clips", settings with { SortClipsIntoGameFolders = false, SortClipsIntoMonthFolders = false }, game, CreatedAt));
    }

    [Fact]
    public void TemplatesWithUnknownOrUnmatchedPiecesAreRefused()
    {
        // Known placeholders give no errors; an unknown one or an unclosed brace gives exactly
        // one.
        Assert.Empty(ClipNaming.ValidateTemplate("{game} {duration}s"));
        Assert.Single(ClipNaming.ValidateTemplate("{game} {level}"));
        Assert.Single(ClipNaming.ValidateTemplate("{game"));
        // Formatting with an unknown placeholder throws instead of leaving it in the name.
        Assert.Throws<ArgumentException>(() =>
            ClipNaming.FormatFileName("{player}", GameContext.Desktop(CreatedAt), CreatedAt, TimeSpan.Zero));
    }

    [Fact]
    public void LongNamesAreShortenedAndEmptyOnesFallBackToATimestamp()
    {
        // A 200-character game name is longer than a name may be.
        var game = new GameContext(new string('x', 200), "x", "x", CreatedAt);

        var longName = ClipNaming.FormatFileName("{game}", game, CreatedAt, TimeSpan.Zero, out var shortened);
        var emptyName = ClipNaming.FormatFileName("{game}", game with { Name = " " }, CreatedAt, TimeSpan.Zero);

        Assert.True(shortened);
        // The name is cut to exactly MaximumNameLength, and the out flag reports the cut.
        Assert.Equal(ClipNaming.MaximumNameLength, longName.Length);
        // A name that is only whitespace falls back to "Flashback " followed by the compact
        // creation time.
        Assert.Equal("Flashback 20260307-210509", emptyName);
    }
}
