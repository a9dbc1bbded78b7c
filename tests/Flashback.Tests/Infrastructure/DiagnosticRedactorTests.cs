/*
 * Gives DiagnosticRedactor a context of user-specific folders, names and a computer name, then
 * checks that a report mentioning them comes back without them and that Summary counts what was
 * replaced.
 */
using Flashback.Infrastructure.Logging;

namespace Flashback.Tests.Infrastructure;

public class DiagnosticRedactorTests
{
    [Fact]
    public void ADiagnosticReportRedactsUserPathsAndNames()
    {
        string profile = Path.Combine(Path.GetTempPath(), "Users", "alice");
        string appData = Path.Combine(profile, "AppData", "Local", "Flashback");
        string clips = Path.Combine(Path.GetTempPath(), "Clips");
        var redactor = new DiagnosticRedactor(new DiagnosticRedactionContext
        {
            UserProfileDirectory = profile,
            LocalDataRoot = appData,
            ClipDirectories = [clips],
            UserNames = ["alice"],
            ComputerName = "ALICE-DESKTOP"
        });

        // The report mixes CRLF and LF line ends and places one path under each configured root:
        // the clip folder, the local data root and the profile.
        string report = redactor.Redact(
            $"Saved {Path.Combine(clips, "Valorant", "Ace round.mp4")}\r\n"
            + $"Settings read from {Path.Combine(appData, "settings.json")} on ALICE-DESKTOP\n"
            + $"Exported {Path.Combine(profile, "Videos", "raw.mp4")}");

        Assert.DoesNotContain("alice", report, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("Ace round", report);
        Assert.Contains("Saved <clip folder>", report);
        // The data root lies inside the profile, yet it is expected to become
        // %LOCALAPPDATA%\Flashback, so the more specific root wins.
        Assert.Contains(@"%LOCALAPPDATA%\Flashback", report);
        Assert.Contains("Exported %USERPROFILE%", report);
        Assert.True(redactor.Summary is { ComputerName: true, FolderPaths: 3, FileNames: 2 });
    }
}
