/*
 * Validates and applies filename templates built from {token} placeholders, and parses
 * per-application naming rules written one per line. FormatFileName re-runs the template checks,
 * substitutes token values, then passes the result through SanitizeFileComponent and a length cap.
 * Rule text is parsed by TryParseGameNamingRules into a case-insensitive dictionary keyed by
 * process name or "process:game". FindGameNamingRule then scores game-specific entries against a
 * reported game name before falling back to the plain process entry. The generated TokenPattern
 * regex is shared by validation, formatting, token listing and token removal.
 */
using System.Text.RegularExpressions;

namespace Flashback.Core.Models;

/// <summary>
/// GameName is set only for rules written with a colon; the parser stores FolderName already
/// sanitized.
/// </summary>
public sealed record GameNamingRule(string ProcessName, string DisplayName, string FolderName, string? GameName = null);

public static partial class ClipNaming
{
    private const int MaximumRuleGameNameLength = 100;
    public const int MaximumNameLength = 150;
    /// <summary>
    /// Lowest non-zero score, used when Java-hosted names match only after their trailing versions
    /// are removed, so an exact name match always outranks it.
    /// </summary>
    private const long JavaVersionedNameScore = 1;
    /// <summary>
    /// Adds the Windows-forbidden characters explicitly, so they are replaced even where the
    /// platform list is shorter.
    /// </summary>
    private static readonly HashSet<char> InvalidFileNameCharacters =
        Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).ToHashSet();
    /// <summary>
    /// Lookups ignore case, so {Game} and {GAME} are accepted.
    /// </summary>
    private static readonly HashSet<string> AllowedTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "game", "process", "date", "time", "timestamp", "duration"
    };

    /// <summary>
    /// Collects every problem instead of stopping at the first; only a blank pattern returns early.
    /// artifactName changes only the wording of the messages.
    /// </summary>
    public static IReadOnlyList<string> ValidateTemplate(string template, string artifactName = "clip")
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(template))
        {
            errors.Add($"Enter a {artifactName} name pattern, for example {{game}} {{date}} {{time}}.");
            return errors;
        }

        if (template.Length > 180)
        {
            errors.Add($"Keep the {artifactName} name pattern to 180 characters or fewer.");
        }

        // Removing the well-formed tokens exposes stray braces: "{game} {date" leaves " {date".
        // "{}" is never matched, because a token needs at least one character, so it is reported
        // here too.
        var placeholderResidue = TokenPattern().Replace(template, string.Empty);
        if (placeholderResidue.Contains('{') || placeholderResidue.Contains('}'))
        {
            errors.Add($"A {{ or }} in the {artifactName} name pattern is missing its partner. Pieces look like {{game}}.");
        }

        // Each occurrence is reported, so a repeated unknown token gives repeated messages.
        foreach (Match match in TokenPattern().Matches(template))
        {
            var token = match.Groups[1].Value;
            if (!AllowedTokens.Contains(token))
            {
                errors.Add($"{{{token}}} in the {artifactName} name pattern isn't a name piece. Use {{game}}, {{process}}, {{date}}, {{time}}, {{timestamp}} or {{duration}}.");
            }
        }

        return errors;
    }

    /// <summary>
    /// Returns an empty list when every line parses.
    /// </summary>
    public static IReadOnlyList<string> ValidateGameNamingRules(string? rules) =>
        TryParseGameNamingRules(rules, out _, out var errors) ? [] : errors;

    /// <summary>
    /// Null or blank text yields an empty dictionary; any bad line throws with all messages joined
    /// by newlines.
    /// </summary>
    public static IReadOnlyDictionary<string, GameNamingRule> ParseGameNamingRules(string? rules)
    {
        if (!TryParseGameNamingRules(rules, out var parsed, out var errors))
        {
            throw new ArgumentException(string.Join(Environment.NewLine, errors), nameof(rules));
        }

        return parsed;
    }

    /// <summary>
    /// Game-specific rules are tried only when gameName is non-blank; plainRuleApplies set to false
    /// suppresses the fallback to the process-only rule.
    /// </summary>
    public static GameNamingRule? FindGameNamingRule(
        IReadOnlyDictionary<string, GameNamingRule> rules,
        string? processName,
        string? gameName,
        bool plainRuleApplies = true)
    {
        ArgumentNullException.ThrowIfNull(rules);
        if (string.IsNullOrWhiteSpace(processName))
        {
            return null;
        }
        var normalizedName = NormalizeExecutableName(processName);

        // Starting at zero means a candidate scoring zero can never be chosen.
        GameNamingRule? bestRule = null;
        long bestScore = 0;
        if (!string.IsNullOrWhiteSpace(gameName))
        {
            // For a process that GameRecordingProfile does not class as generic, only an exact
            // name or the Java versioned match scores; otherwise
            // GameRecordingProfile.ScoreContainedGameName decides.
            var hasInformativeProcess = !GameRecordingProfile.IsGenericGameExecutable(normalizedName);
            var javaHost = IsJavaHost(normalizedName);
            // Holds the reported name's normalized form, filled through ??= or by ref, and reused
            // for later candidates.
            string? normalizedReported = null;
            foreach (var candidate in rules.Values)
            {
                // Skips process-only rules and rules for other processes; java and javaw are
                // treated as one host, so a javaw rule can match a java process.
                if (candidate.GameName is null
                    || (!normalizedName.Equals(candidate.ProcessName, StringComparison.OrdinalIgnoreCase)
                        && !(javaHost && IsJavaHost(candidate.ProcessName))))
                {
                    continue;
                }

                var score = string.Equals(candidate.GameName, gameName.Trim(), StringComparison.OrdinalIgnoreCase)
                    ? int.MaxValue
                    : hasInformativeProcess
                        ? javaHost && string.Equals(
                            GameRecordingProfile.WithoutTrailingVersion(candidate.GameName),
                            normalizedReported ??= GameRecordingProfile.WithoutTrailingVersion(gameName),
                            StringComparison.OrdinalIgnoreCase)
                            ? JavaVersionedNameScore
                            : 0
                        : GameRecordingProfile.ScoreContainedGameName(
                            gameName,
                            candidate.GameName,
                            ref normalizedReported);

                // Doubling and adding one for an exact process match breaks ties. On a java
                // process, a Java versioned match scores 3 for a java rule and 2 for a javaw rule.
                // The strict comparison keeps the first candidate on an equal score.
                var candidateScore = score == 0
                    ? 0 : score * 2 + (normalizedName.Equals(candidate.ProcessName, StringComparison.OrdinalIgnoreCase) ? 1 : 0);
                if (candidateScore > bestScore)
                {
                    bestRule = candidate;
                    bestScore = candidateScore;
                }
            }
        }

        if (bestRule is not null)
        {
            return bestRule;
        }

        // Game-specific rules are keyed "process:game", so only a plain rule can be found by the
        // bare process name.
        return plainRuleApplies && rules.TryGetValue(normalizedName, out var plainRule)
            ? plainRule
            : null;
    }

    private static bool IsJavaHost(string processName) =>
        processName.Equals("java", StringComparison.OrdinalIgnoreCase)
        || processName.Equals("javaw", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Takes the last path segment and strips one trailing ".exe" in any case: " games/cs2.EXE"
    /// gives "cs2".
    /// </summary>
    public static string NormalizeExecutableName(string value)
    {
        var name = Path.GetFileName(value.Trim());
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? name[..^".exe".Length]
            : name;
    }

    private static bool TryParseGameNamingRules(
        string? rules,
        out IReadOnlyDictionary<string, GameNamingRule> parsed,
        out IReadOnlyList<string> errors)
    {
        // Case-insensitive keys make "CS2" and "cs2" count as duplicates.
        var rules2 = new Dictionary<string, GameNamingRule>(StringComparer.OrdinalIgnoreCase);
        var problems = new List<string>();
        // Removing CR lets CRLF and LF text split alike; messages report index + 1 as a 1-based
        // line number.
        var lines = (rules ?? string.Empty).Replace("\r", string.Empty, StringComparison.Ordinal).Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index].Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            var equals = line.IndexOf('=');
            // The '=' must be neither the first nor the last character of the trimmed line, so
            // "=x" and "cs2 = " are rejected.
            if (equals <= 0 || equals == line.Length - 1)
            {
                problems.Add($"Custom game names, line {index + 1}: write it like cs2 = Counter-Strike 2 | CS2 Clips.");
                continue;
            }

            var appProcess = line[..equals].Trim();
            string? matchedGame = null;
            // Splits on the colon only when nothing before it contains a slash and the text after
            // it does not start with one. "C:\Games\x.exe" stays a path, while "Game.exe: Lost
            // Tale" gives process "Game.exe" and game "Lost Tale".
            var colon = appProcess.IndexOf(':');
            if (colon > 0
                && appProcess.AsSpan(0, colon).IndexOfAny('\\', '/') < 0
                && appProcess.AsSpan(colon + 1).TrimStart().IndexOfAny('\\', '/') != 0)
            {
                matchedGame = appProcess[(colon + 1)..].Trim();
                appProcess = appProcess[..colon].Trim();
                if (matchedGame.Length == 0)
                {
                    problems.Add($"Custom game names, line {index + 1} has nothing after the colon. Write it like Game.exe: Lost Tale = Lost Tale Remastered.");
                    continue;
                }
            }
            var processName = NormalizeExecutableName(appProcess);
            // Splits at the first '|' only; any later '|' stays in the folder name and is turned
            // into '-' by sanitizing.
            var target = line[(equals + 1)..].Split('|', 2, StringSplitOptions.TrimEntries);
            var displayName = target[0];
            var folderName = target.Length == 2 ? target[1] : displayName;
            // Each line reports at most one problem, checked in this order.
            if (string.IsNullOrWhiteSpace(processName) || string.IsNullOrWhiteSpace(displayName) || string.IsNullOrWhiteSpace(folderName))
            {
                problems.Add($"Custom game names, line {index + 1} is missing the app name, the name to show, or the folder name after |.");
            }
            else if (processName.Length > 120 || displayName.Length > 80 || folderName.Length > 80)
            {
                problems.Add($"Custom game names, line {index + 1} is too long. Keep each name to 80 characters or fewer.");
            }
            else if (matchedGame?.Length > MaximumRuleGameNameLength)
            {
                problems.Add($"Custom game names, line {index + 1} has a game name that is too long. Keep it to {MaximumRuleGameNameLength} characters or fewer.");
            }
            else
            {
                // A separate key form lets one app have a plain rule and any number of
                // game-specific rules.
                var key = matchedGame is null ? processName : $"{processName}:{matchedGame}";
                // On a duplicate key the first rule is kept and the later line is reported.
                if (!rules2.TryAdd(key, new GameNamingRule(
                    processName,
                    displayName.Trim(),
                    SanitizeFileComponent(folderName, "Unknown Game"),
                    matchedGame)))
                {
                    problems.Add(matchedGame is null
                        ? $"Custom game names, line {index + 1} names {processName} again. Each app can have only one custom name."
                        : $"Custom game names, line {index + 1} names {matchedGame} in {processName} again. Each game can have only one custom name.");
                }
            }
        }
        // The valid lines are returned even when other lines failed.
        parsed = rules2;
        errors = problems;
        return !problems.Any();
    }

    public static string FormatFileName(string template, GameContext game, DateTimeOffset createdAt, TimeSpan duration) =>
        FormatFileName(template, game, createdAt, duration, out _);

    /// <summary>
    /// Formats a validated clip filename.
    /// Names longer than <see cref="MaximumNameLength"/> characters are shortened by
    /// trimming trailing filesystem-unsafe characters at the new end.
    /// </summary>
    public static string FormatFileName(
        string template,
        GameContext game,
        DateTimeOffset createdAt,
        TimeSpan duration,
        out bool wasShortened)
    {
        wasShortened = false;
        // Validates again so that an unchecked template throws instead of producing a name with
        // stray braces.
        var templateErrors = ValidateTemplate(template);
        if (templateErrors.Count > 0)
        {
            throw new ArgumentException(string.Join(Environment.NewLine, templateErrors), nameof(template));
        }

        // Invariant culture keeps names the same across locales. Duration is rounded to whole
        // seconds with Math.Round's default midpoint rule: 29.6 s gives "30" and 2.5 s gives "2".
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["game"] = game.Name,
            ["process"] = game.ProcessName,
            ["date"] = createdAt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            ["time"] = createdAt.ToString("HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture),
            ["timestamp"] = createdAt.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture),
            ["duration"] = Math.Round(duration.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture)
        };

        var name = TokenPattern().Replace(
            template,
            match => values.TryGetValue(match.Groups[1].Value, out var value) ? value : string.Empty);
        // A name that sanitizes to nothing, such as "...", becomes "Flashback " followed by the
        // timestamp value.
        var sanitized = SanitizeFileComponent(name, $"Flashback {values["timestamp"]}");
        // A leading underscore stops the name from starting with a dot, which Unix-like systems
        // treat as hidden.
        if (sanitized.StartsWith('.'))
        {
            sanitized = "_" + sanitized;
        }

        if (sanitized.Length <= MaximumNameLength)
        {
            return sanitized;
        }

        wasShortened = true;
        // Cuts at 150 characters and drops a final high surrogate so a surrogate pair is not
        // split. Trailing spaces and dots are then trimmed, so the result can be shorter than 150.
        var end = MaximumNameLength;
        if (char.IsHighSurrogate(sanitized[end - 1]))
        {
            end--;
        }

        return sanitized[..end].TrimEnd(' ', '.');
    }

    /// <summary>
    /// Replaces invalid characters with '-', collapses runs of remaining whitespace to one space,
    /// and trims. Tabs are control characters, so they become '-' rather than spaces: "Half
    /// Life:\tAlyx." gives "Half Life--Alyx".
    /// </summary>
    public static string SanitizeFileComponent(string? value, string fallback = "Untitled")
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var builder = new System.Text.StringBuilder(value.Length);
        var previousWasWhitespace = false;
        foreach (var source in value.Trim())
        {
            var character = IsInvalidFileNameCharacter(source) ? '-' : source;

            if (char.IsWhiteSpace(character))
            {
                if (previousWasWhitespace)
                {
                    continue;
                }

                character = ' ';
                previousWasWhitespace = true;
            }
            else
            {
                previousWasWhitespace = false;
            }

            builder.Append(character);
        }

        // Trailing dots and spaces are removed because Windows drops them from file names.
        var result = builder.ToString().Trim().TrimEnd('.', ' ');
        if (string.IsNullOrWhiteSpace(result))
        {
            return fallback;
        }

        // Reserved device names are rejected by Windows even when a file extension
        // follows. Prefix the complete component rather than a recognized extension.
        return IsReservedDeviceName(result) ? "_" + result : result;
    }

    public static bool IsReservedDeviceName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        // Only the part before the first dot counts, with trailing spaces trimmed, so "nul.txt"
        // and "COM1 .log" are both reserved.
        var basename = name.Split('.', 2)[0].TrimEnd(' ');
        return basename.Equals("CON", StringComparison.OrdinalIgnoreCase)
            || basename.Equals("PRN", StringComparison.OrdinalIgnoreCase)
            || basename.Equals("AUX", StringComparison.OrdinalIgnoreCase)
            || basename.Equals("NUL", StringComparison.OrdinalIgnoreCase)
            || basename.Equals("CONIN$", StringComparison.OrdinalIgnoreCase)
            || basename.Equals("CONOUT$", StringComparison.OrdinalIgnoreCase)
            || ReservedDevicePattern().IsMatch(basename);
    }

    /// <summary>
    /// Control characters count as invalid in addition to the listed set.
    /// </summary>
    public static bool IsInvalidFileNameCharacter(char character) =>
        InvalidFileNameCharacters.Contains(character) || char.IsControl(character);

    /// <summary>Returns the template with {token} placeholders removed, for a live preview.</summary>
    public static string RemoveTokens(string template) =>
        TokenPattern().Replace(template, string.Empty);

    /// <summary>Returns the distinct, case-insensitive token names used by a template.</summary>
    public static IReadOnlySet<string> GetTokens(string template)
    {
        // Null or empty templates return an empty set.
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(template))
        {
            return tokens;
        }

        foreach (Match match in TokenPattern().Matches(template))
        {
            tokens.Add(match.Groups[1].Value);
        }

        return tokens;
    }

    /// <summary>
    /// Matches COM or LPT followed by a digit 1 to 9 or a superscript 1, 2 or 3.
    /// </summary>
    [GeneratedRegex(@"^(COM|LPT)[1-9¹²³]$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ReservedDevicePattern();

    /// <summary>
    /// Matches only innermost brace pairs with non-empty content: in "{{game}}" it matches "{game}"
    /// and leaves the outer braces.
    /// </summary>
    [GeneratedRegex(@"\{([^{}]+)\}", RegexOptions.CultureInvariant)]
    private static partial Regex TokenPattern();
}
