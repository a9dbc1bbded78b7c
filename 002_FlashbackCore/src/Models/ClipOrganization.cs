/*
 * Defines the built-in naming presets, folder layouts and token help for captures, turns settings
 * into capture folders, and reads game names back from those paths. GetFolderLayout and
 * GetFolderFlags convert between the two sort switches and a CaptureFolderLayout.
 * GetRelativeFolders yields the game folder and then the month folder, and GetCaptureDirectory
 * puts them under the capture root. GetGameFolderName and GetGameFolderNameFromDirectory do the
 * reverse, looking one level up when the last folder is a yyyy-MM month. DescribeTemplate and
 * DescribeFolderName turn user input into NamingIssue lists for the UI, and an error stops any
 * further checks.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Flashback.Core.Models;

/// <summary>A human-readable naming diagnostic.</summary>
public sealed record NamingIssue(NamingIssueSeverity Severity, string Message);

/// <summary>Describes capture names and folders without coupling the app to save-path internals.</summary>
public static partial class ClipOrganization
{
    /// <summary>
    /// No entry in Presets uses this id, so it marks template pairs that match no built-in preset.
    /// </summary>
    public const string CustomPresetId = "custom";
    public const string DefaultPresetId = "game-date-time";
    /// <summary>
    /// Formatted with the invariant culture so the digits and dash always match MonthFolderPattern,
    /// letting month folders be recognised later; for example, 3 October 2026 becomes "2026-10".
    /// </summary>
    public const string MonthFolderFormat = "yyyy-MM";

    /// <summary>Built-in naming presets.</summary>
    public static IReadOnlyList<ClipNamingPreset> Presets { get; } =
    [
        new(
            DefaultPresetId,
            "Game, date, time (default)",
            "The game first, then when it was saved. This is the Flashback default.",
            "{game} {date} {time}",
            "{game} screenshot {date} {time}"),
        new(
            "game-dash-date-time",
            "Game - date, time",
            "Like the default, with a dash that makes the game name stand out.",
            "{game} - {date} {time}",
            "{game} - screenshot {date} {time}"),
        new(
            "date-time-game",
            "Date, time - game",
            "When it was saved first, so sorting by name lists captures in order.",
            "{date} {time} - {game}",
            "{date} {time} - {game} screenshot"),
        new(
            "game-timestamp",
            "Game_timestamp, no spaces",
            "Short names without spaces, handy for uploading and sharing.",
            "{game}_{timestamp}",
            "{game}_screenshot_{timestamp}")
    ];

    /// <summary>Available folder layouts in display order.</summary>
    public static IReadOnlyList<CaptureFolderLayoutOption> FolderLayouts { get; } =
    [
        new(CaptureFolderLayout.ByGame, "A folder for each game", "Each game gets its own folder. Captures with no game go in the desktop folder."),
        new(CaptureFolderLayout.ByGameAndMonth, "Game, then month", "Each game gets a folder, split into one folder per month."),
        new(CaptureFolderLayout.ByMonth, "A folder for each month", "All games share one folder per month."),
        new(CaptureFolderLayout.SingleFolder, "Everything in one folder", "Every replay and screenshot goes straight into your capture folder.")
    ];

    /// <summary>Tokens shown in the UI. Resolved values vary by detection and timestamp.</summary>
    public static IReadOnlyList<NamingToken> Tokens { get; } =
    [
        new("{game}", "Game", "The game's name, or your desktop label when no game is detected."),
        new("{process}", "App name", "The program's file name, such as cs2 or RocketLeague."),
        new("{date}", "Date", "The day it was saved, as year-month-day."),
        new("{time}", "Time", "The time it was saved, as hours-minutes-seconds."),
        new("{timestamp}", "Date and time", "Date and time together without spaces, such as 20261003-211405."),
        new("{duration}", "Length", "The replay length in seconds. Screenshots use 0.")
    ];

    /// <summary>
    /// Trims both templates and treats null as empty. It returns the first preset whose clip and
    /// screenshot templates both match exactly and case-sensitively. A clip template from one
    /// preset paired with the screenshot template of another counts as custom.
    /// </summary>
    public static string FindPresetId(string? clipTemplate, string? screenshotTemplate)
    {
        var clip = clipTemplate?.Trim() ?? string.Empty;
        var screenshot = screenshotTemplate?.Trim() ?? string.Empty;

        foreach (var preset in Presets)
        {
            if (string.Equals(preset.ClipTemplate, clip, StringComparison.Ordinal) &&
                string.Equals(preset.ScreenshotTemplate, screenshot, StringComparison.Ordinal))
            {
                return preset.Id;
            }
        }

        return CustomPresetId;
    }

    /// <summary>
    /// Ordinal lookup; it returns null for unknown ids, including CustomPresetId.
    /// </summary>
    public static ClipNamingPreset? FindPreset(string id) =>
        Presets.FirstOrDefault(preset => string.Equals(preset.Id, id, StringComparison.Ordinal));

    /// <summary>Maps the two user-facing organization switches to a concrete folder layout.</summary>
    public static CaptureFolderLayout GetFolderLayout(bool sortByGame, bool sortByMonth) =>
        (sortByGame, sortByMonth) switch
        {
            (true, true) => CaptureFolderLayout.ByGameAndMonth,
            (true, false) => CaptureFolderLayout.ByGame,
            (false, true) => CaptureFolderLayout.ByMonth,
            _ => CaptureFolderLayout.SingleFolder
        };

    /// <summary>Returns the two switches represented by a layout.</summary>
    public static (bool SortByGame, bool SortByMonth) GetFolderFlags(CaptureFolderLayout layout) =>
        layout switch
        {
            CaptureFolderLayout.ByGameAndMonth => (true, true),
            CaptureFolderLayout.ByGame => (true, false),
            CaptureFolderLayout.ByMonth => (false, true),
            _ => (false, false)
        };

    /// <summary>Returns folders below the chosen capture root, in order.</summary>
    public static IReadOnlyList<string> GetRelativeFolders(
        bool sortByGame,
        bool sortByMonth,
        GameContext game,
        DateTimeOffset createdAt)
    {
        // Holds at most two folders, with the game folder before the month, so both switches give
        // root/Game/2026-10. With both off the list is empty and captures land in the root itself.
        var folders = new List<string>(2);
        if (sortByGame)
        {
            // The game's folder name goes through ClipNaming.SanitizeFileComponent, with "Desktop"
            // passed as the fallback.
            folders.Add(ClipNaming.SanitizeFileComponent(game.FolderName, "Desktop"));
        }
        if (sortByMonth)
        {
            // The month comes from createdAt in its own offset, with no conversion to local time
            // or UTC.
            folders.Add(createdAt.ToString(MonthFolderFormat, CultureInfo.InvariantCulture));
        }

        return folders;
    }

    /// <summary>Builds the folder that will contain a finished capture.</summary>
    public static string GetCaptureDirectory(
        string clipRoot,
        RecordingSettings settings,
        GameContext game,
        DateTimeOffset createdAt)
    {
        // A missing or blank root throws before any path work is done.
        ArgumentException.ThrowIfNullOrWhiteSpace(clipRoot);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(game);

        var relativeFolders = GetRelativeFolders(
            settings.SortClipsIntoGameFolders,
            settings.SortClipsIntoMonthFolders,
            game,
            createdAt);
        // The root goes first and the relative folders follow in order. For example, "D:\Clips"
        // with game "Cs2" and month 2026-10 gives D:\Clips\Cs2\2026-10. With no folders the result
        // is the root alone.
        var parts = new string[1 + relativeFolders.Count];
        parts[0] = clipRoot;
        var index = 1;
        foreach (var folder in relativeFolders)
        {
            parts[index++] = folder;
        }

        return Path.Combine(parts);
    }

    /// <summary>Whether a directory name is the exact month folder Flashback creates.</summary>
    public static bool IsMonthFolderName(string? name) =>
        !string.IsNullOrEmpty(name) && MonthFolderPattern().IsMatch(name);

    /// <summary>
    /// Extracts the game folder from a path Flashback produced. Files in a game's month
    /// subfolder count toward that game; files in the root do not.
    /// </summary>
    public static string? GetGameFolderName(string clipRoot, string capturePath)
    {
        // Both paths are made absolute, so relative inputs resolve against the current directory.
        // The root's trailing separator is trimmed so that comparisons line up.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(clipRoot));
        var directory = Path.GetDirectoryName(Path.GetFullPath(capturePath));
        // A capture saved straight into the root, or a path with no parent directory, has no game
        // folder.
        if (directory is null || IsSameDirectory(directory, root))
        {
            return null;
        }

        var name = Path.GetFileName(directory);
        // A folder that isn't a month name is returned as the game name.
        if (!IsMonthFolderName(name))
        {
            return name;
        }

        // Permit exactly game/YYYY-MM beneath the root.
        var parent = Path.GetDirectoryName(directory);
        // For root\Cs2\2026-10\a.mp4 this returns "Cs2". For root\2026-10\a.mp4 the parent is the
        // root, which is the month-only layout, so the result is null.
        return parent is not null && !IsSameDirectory(parent, root)
            ? Path.GetFileName(parent)
            : null;
    }

    /// <summary>Returns the game folder encoded by an existing directory path.</summary>
    public static string? GetGameFolderNameFromDirectory(string? directory)
    {
        // Unlike GetGameFolderName there is no root to compare with. A month folder therefore
        // yields its parent's name, whatever that folder is.
        if (string.IsNullOrWhiteSpace(directory))
        {
            return null;
        }

        // Trimming stops a trailing separator from making GetFileName return an empty string. For
        // example, "C:\Clips\Cs2\2026-10\" gives "Cs2".
        var normalized = Path.TrimEndingDirectorySeparator(directory);
        var name = Path.GetFileName(normalized);
        return IsMonthFolderName(name)
            ? Path.GetFileName(Path.GetDirectoryName(normalized) ?? string.Empty)
            : name;
    }

    /// <summary>Describes template issues and the sanitization Flashback will apply.</summary>
    public static IReadOnlyList<NamingIssue> DescribeTemplate(string? template, string artifactName = "replay")
    {
        // Messages from ClipNaming.ValidateTemplate become errors. If there are any, only they are
        // returned and the warnings below are skipped.
        var issues = ClipNaming.ValidateTemplate(template, artifactName)
            .Select(message => new NamingIssue(NamingIssueSeverity.Error, message))
            .ToList();

        // A null template also stops here, returning whatever ValidateTemplate reported for it.
        if (issues.Count > 0 || template is null)
        {
            return issues;
        }

        // The character checks run on the template after ClipNaming.RemoveTokens, so token text is
        // not scanned.
        var probe = ClipNaming.RemoveTokens(template);
        // Slashes get their own warning that points to folder layouts. They are left out of the
        // offender list below so they are not reported twice.
        if (probe.Contains('/') || probe.Contains('\\'))
        {
            issues.Add(new NamingIssue(
                NamingIssueSeverity.Warning,
                "File names can't contain / or \\, so Flashback uses a dash there. To sort captures into folders, choose a folder layout above."));
        }

        // Report each illegal character only once, even if it appears several times in the template.
        var offenders = probe
            .Where(character => character != '/' && character != '\\' && ClipNaming.IsInvalidFileNameCharacter(character))
            .Distinct()
            .Select(character => char.IsControl(character) ? "a control character" : character.ToString())
            .ToArray();
        // The offenders are joined by JoinCharacters; for example, ':', '?' and '*' read as ": ?
        // or *".
        if (offenders.Length > 0)
        {
            issues.Add(new NamingIssue(
                NamingIssueSeverity.Warning,
                $"File names can't contain {JoinCharacters(offenders)}, so Flashback uses a dash there."));
        }

        // GetTokens results are compared without braces. The message depends on whether {date} is
        // present, since a date alone still varies the name from day to day.
        if (!ClipNaming.GetTokens(template).Any(token => token is "time" or "timestamp"))
        {
            issues.Add(new NamingIssue(
                NamingIssueSeverity.Warning,
                ClipNaming.GetTokens(template).Contains("date")
                    ? $"Without {{time}}, every {artifactName} from the same day gets the same name, so Flashback adds (2), (3) and so on."
                    : $"Without {{date}} or {{time}}, every {artifactName} gets the same name, so Flashback adds (2), (3) and so on."));
        }

        // The list holds warnings only, and is empty when the template raises nothing.
        return issues;
    }

    /// <summary>Reports advisory issues for the desktop folder label.</summary>
    public static IReadOnlyList<NamingIssue> DescribeFolderName(string? folderName, string fieldName)
    {
        var issues = new List<NamingIssue>();
        // Blank input gets one error, and nothing else is checked.
        if (string.IsNullOrWhiteSpace(folderName))
        {
            issues.Add(new NamingIssue(NamingIssueSeverity.Error, $"Enter a {fieldName}."));
            return issues;
        }

        // The length is measured after trimming, so surrounding spaces don't count: 80 characters
        // pass and 81 fail.
        if (folderName.Trim().Length > 80)
        {
            issues.Add(new NamingIssue(NamingIssueSeverity.Error, $"Keep the {fieldName} to 80 characters or fewer."));
            return issues;
        }

        // Report each illegal character only once, even if it appears several times.
        var offenders = folderName
            .Where(ClipNaming.IsInvalidFileNameCharacter)
            .Distinct()
            .Select(character => char.IsControl(character) ? "a control character" : character.ToString())
            .ToArray();

        // Invalid characters only produce a warning, so the name can still be saved.
        if (offenders.Length > 0)
        {
            issues.Add(new NamingIssue(
                NamingIssueSeverity.Warning,
                $"Names can't contain {JoinCharacters(offenders)}, so Flashback uses a dash there."));
        }

        return issues;
    }

    /// <summary>
    /// Callers only pass non-empty arrays, since an empty one would throw on characters[^1]. One
    /// item is returned as is. Otherwise all but the last are joined with spaces and the last
    /// follows "or", so "&lt;", "&gt;" and "|" become "&lt; &gt; or |".
    /// </summary>
    private static string JoinCharacters(string[] characters) =>
        characters.Length == 1
            ? characters[0]
            : $"{string.Join(" ", characters[..^1])} or {characters[^1]}";

    /// <summary>
    /// Trailing separators are trimmed and case is ignored, so "C:\Clips\" and "c:\clips" count as
    /// the same directory.
    /// </summary>
    private static bool IsSameDirectory(string first, string second) =>
        string.Equals(Path.TrimEndingDirectorySeparator(first), Path.TrimEndingDirectorySeparator(second), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Anchored to exactly four digits, a dash and a month from 01 to 12. "2026-10" matches, while
    /// "2026-13", "2026-1" and "2026-10-03" do not.
    /// </summary>
    [GeneratedRegex("^[0-9]{4}-(0[1-9]|1[0-2])$", RegexOptions.CultureInvariant)]
    private static partial Regex MonthFolderPattern();
}
