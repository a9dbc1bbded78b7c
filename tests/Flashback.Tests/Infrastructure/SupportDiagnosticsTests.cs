/*
 * Builds a support report from two log files, a crash line and a recorder state line, and checks
 * that the report keeps the log order while replacing clip names, game names, temporary folder
 * paths and email addresses, and counts each kind it replaced.
 */
using Flashback.Infrastructure.Logging;

namespace Flashback.Tests.Infrastructure;

public class SupportDiagnosticsTests
{
    [Fact]
    public void TheReportCarriesLogsCrashesAndRecorderStateWithPersonalDetailsReplaced()
    {
        using var temp = new TempFolder();
        Directory.CreateDirectory(temp.Paths.LogDirectory);
        var clip = Path.Combine(temp.Captures, "Valorant", "Ace round.mp4");
        // The older log holds a clip path under the temp root and an email address, both of which
        // must be replaced.
        File.WriteAllText(Path.Combine(temp.Paths.LogDirectory, "flashback-20261201.log"), $"older line\nSaved {clip} for bob@example.com\n");
        // Its write time is set a day back so it is ordered before the newer log.
        File.SetLastWriteTimeUtc(Path.Combine(temp.Paths.LogDirectory, "flashback-20261201.log"), DateTime.UtcNow.AddDays(-1));
        File.WriteAllText(Path.Combine(temp.Paths.LogDirectory, "flashback-20261202.log"), "newest line\n");
        // The context for the current user is given the clip and game names to replace.
        var context = DiagnosticRedactionContext.ForCurrentUser(temp.Paths, temp.Captures) with { ClipNames = ["Ace round"], GameNames = ["Valorant"] };

        // The crash line also holds the clip path, and the recorder line holds the game name.
        var report = SupportDiagnosticsCollector.Capture(temp.Paths, "2.4.1", ".NET 10", [$"Crash while reading {clip}"], ["Encoder: NVENC on Valorant"], false, context, temp.Paths.LogDirectory);

        Assert.Contains("App version: 2.4.1", report.Text);
        Assert.True(report.Text.IndexOf("older line", StringComparison.Ordinal) < report.Text.IndexOf("newest line", StringComparison.Ordinal));
        Assert.DoesNotContain("Ace round", report.Text);
        Assert.DoesNotContain("Valorant", report.Text);
        Assert.DoesNotContain(temp.Root, report.Text);
        Assert.DoesNotContain("bob@example.com", report.Text);
        // A game name becomes a numbered placeholder, so the first game reads <game 1>.
        Assert.Contains("Encoder: NVENC on <game 1>", report.Text);
        // One email and one game name are counted, and at least three folder paths.
        Assert.True(report.Summary is { EmailAddresses: 1, GameNames: 1 } && report.Summary.FolderPaths >= 3);
    }
}
