using System.Text.RegularExpressions;

namespace Flashback.Core.Models;

/// <summary>
/// Replaces global recording settings while a particular source process is active.
/// </summary>
public sealed partial record GameRecordingProfile
{
    private static readonly HashSet<string> SharedHostProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "dotnet",
        "electron",
        "java",
        "javaw",
        "mono",
        "node",
        "nw",
        "python",
        "pythonw",
        "wine"
    };

    private static readonly HashSet<string> ReservedExecutables = new(StringComparer.OrdinalIgnoreCase)
    {
        "Flashback",
        "desktop",
        "explorer",
        "dwm",
        "ApplicationFrameHost",
        "ShellExperienceHost",
        "SearchHost",
        "SearchApp",
        "StartMenuExperienceHost",
        "TextInputHost",
        "LockApp",
        "ShellHost",
        "csrss",
        "winlogon",
        "LogonUI",
        "consent"
    };

    private static readonly HashSet<string> GenericGameExecutables = new(StringComparer.OrdinalIgnoreCase)
    {
        "Game",
        "RPG_RT"
    };

    private const int ExactExecutableScore = 102;
    private const int SameGameNameScore = 101;
    private const int ContainedGameNameScoreLimit = 100;

    /// <summary>
    /// Stable identifier used by repositories and diagnostics.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// Human-readable game name shown in the settings interface.
    /// </summary>
    public string GameName { get; init; } = string.Empty;

    /// <summary>
    /// Process names, without additional paths, attached to the profile.
    /// </summary>
    public IReadOnlyList<string> ProcessNames { get; init; } = [];

    /// <summary>
    /// Requires the detected executable to match the configured game name.
    /// This is needed for engines and players that can run other games.
    /// </summary>
    public bool RequireGameNameMatch { get; init; }

    /// <summary>
    /// Disabled profiles remain saved but never match an active process.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// Per-game overrides that are applied over the global recording settings.
    /// </summary>
    public GameRecordingOverrides Overrides { get; init; } = new();

    public static GameRecordingProfile Create(
        GameContext game,
        GameRecordingOverrides? overrides = null) =>
        new()
        {
            Id = Guid.NewGuid().ToString("N"),
            GameName = game.Name.Trim(),
            ProcessNames = [NormalizeProcessName(game.ProcessName)],
            RequireGameNameMatch = IsSharedHostProcess(game.ProcessName)
                || IsGenericGameExecutable(game.ProcessName),
            Overrides = overrides ?? new GameRecordingOverrides()
        };

    public bool Matches(GameContext game) => GetMatchStrength(game) > 0;

    /// <summary>
    /// Scores how closely this profile matches the active game.
    /// </summary>
    public int GetMatchStrength(GameContext game)
    {
        // Disabled profiles and a missing game never match.
        if (!Enabled || game is null)
            return 0;

        var detectedProcess = NormalizeProcessName(game.ProcessName);
        if (string.IsNullOrEmpty(detectedProcess))
            return 0;

        var names = ProcessNames ?? [];
        var exactMatch = names.Any(processName =>
            string.Equals(NormalizeProcessName(processName), detectedProcess, StringComparison.OrdinalIgnoreCase));
        if (!exactMatch)
        {
            // Only reached when no exact name matched. Versioned FiveM builds collapse to one key
            // here, so a profile saved against one build still matches later builds, but without
            // the exact-executable bonus.
            var detectedKey = GetExecutableMatchKey(detectedProcess);
            var versionedMatch = names.Any(processName =>
                string.Equals(GetExecutableMatchKey(processName), detectedKey, StringComparison.OrdinalIgnoreCase));
            if (!versionedMatch)
                return 0;
        }

        var nameScore = 0;
        if (RequireGameNameMatch)
        {
            // Generic executables get the looser contained-name scoring.
            var genericExecutable = IsGenericGameExecutable(detectedProcess);
            // Both the raw detected name and the recognized name are tried, and the better score
            // wins.
            nameScore = Math.Max(
                ScoreGameName(game.Name, genericExecutable),
                ScoreGameName(game.RecognizedName, genericExecutable));
            // When the name check is required, a matching executable alone is not enough.
            if (nameScore == 0)
                return 0;
        }

        // Scores stack so a stronger match always outranks a weaker one: an exact executable adds
        // 102, a same-name match adds 101 and a contained name adds at most 100. The leading 1
        // keeps any accepted match above zero, even with no name score.
        return 1 + (exactMatch ? ExactExecutableScore : 0) + nameScore;
    }

    private int ScoreGameName(string? detectedName, bool genericExecutable)
    {
        if (string.Equals(GameName?.Trim(), detectedName?.Trim(), StringComparison.OrdinalIgnoreCase))
            return SameGameNameScore;

        // The contained-name fallback applies only to generic engine executables, where the
        // detected title may add words around the stored name. Shared hosts need an exact name.
        return genericExecutable
            ? ScoreContainedGameName(detectedName, GameName)
            : 0;
    }

    /// <summary>
    /// Scores a detected executable or window title against a stored game name.
    /// Matching is case-insensitive and honors ASCII word boundaries.
    /// </summary>
    public static int ScoreContainedGameName(string? text, string? gameName)
    {
        string? textWithoutVersion = null;
        return ScoreContainedGameName(text, gameName, ref textWithoutVersion);
    }

    internal static int ScoreContainedGameName(
        string? text,
        string? gameName,
        ref string? textWithoutVersion)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(gameName))
            return 0;

        var wordsWithoutVersion = WithoutTrailingVersion(gameName);
        if (!ContainsWords(text, wordsWithoutVersion))
            return 0;

        // The version-stripped text is cached through the ref parameter so callers that score one
        // text against many game names strip it only once. It is computed only after the words are
        // found.
        textWithoutVersion ??= WithoutTrailingVersion(text);
        // A contained name scores by its length, capped below SameGameNameScore. For example
        // "Zelda" inside "Zelda Remake" scores 5, and an equal text after version stripping scores
        // 101.
        return string.Equals(textWithoutVersion, wordsWithoutVersion, StringComparison.OrdinalIgnoreCase)
            ? SameGameNameScore
            : Math.Min(wordsWithoutVersion.Length, ContainedGameNameScoreLimit);
    }

    /// <summary>
    /// Checks whether a detected executable or window title contains a stored
    /// game name as complete ASCII words.
    /// </summary>
    public static bool ContainsGameName(string? text, string? gameName) =>
        !string.IsNullOrWhiteSpace(text)
        && !string.IsNullOrWhiteSpace(gameName)
        && ContainsWords(text, WithoutTrailingVersion(gameName));

    private static bool ContainsWords(string text, string words)
    {
        var gameWords = words.AsSpan();
        var value = text.AsSpan();
        var offset = 0;

        // Stops once the remaining text is shorter than the name. This also returns false at once
        // for names longer than the text.
        while (offset <= value.Length - gameWords.Length)
        {
            var relativeIndex = value[offset..].IndexOf(gameWords, StringComparison.OrdinalIgnoreCase);
            if (relativeIndex < 0)
                return false;

            var index = offset + relativeIndex;
            var end = index + gameWords.Length;
            // A side counts as a boundary when the game name itself starts or ends with a
            // non-alphanumeric character. Such a name may then abut letters or digits, so "Game!"
            // still matches inside "Game!2".
            var startsAtBoundary = index == 0
                || !char.IsAsciiLetterOrDigit(value[index - 1])
                || !char.IsAsciiLetterOrDigit(gameWords[0]);
            var endsAtBoundary = end == value.Length
                || !char.IsAsciiLetterOrDigit(value[end])
                || !char.IsAsciiLetterOrDigit(gameWords[^1]);

            if (startsAtBoundary && endsAtBoundary)
                return true;

            // Advances by one instead of past the hit, so overlapping candidates are still tried.
            // "ab" in "xab ab" fails at index 1, then succeeds at index 4.
            offset = index + 1;
        }

        return false;
    }

    /// <summary>
    /// Removes a trailing ASCII release version from a game name while
    /// preserving names that merely contain numbers.
    /// </summary>
    public static string WithoutTrailingVersion(string name)
    {
        var trimmed = name.Trim();
        var match = TrailingVersionPattern().Match(trimmed);
        return match.Success ? match.Groups["name"].Value : trimmed;
    }

    /// <summary>
    /// Strips only a marked version: a "v", "ver" or "version" prefix before digits, or a dotted
    /// number such as 1.2. A separator or bracket must come first, so "Portal 2" keeps its number
    /// and "Foo v1.2" becomes "Foo". The lazy name group must end on a non-space character.
    /// </summary>
    [GeneratedRegex(
        @"^(?<name>.*?\S)(?:[\s_\-]*[\(\[]\s*|[\s_\-]+)(?:(?:v|ver\.?|version)\s*\d+(?:\.\d+)*[a-z]?|\d+(?:\.\d+)+[a-z]?)\s*[\)\]]?$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex TrailingVersionPattern();

    /// <summary>
    /// Replaces record equality, which would compare the ProcessNames list by reference. Names are
    /// compared by content in order and case-sensitively, and GetHashCode hashes the same members
    /// the same way.
    /// </summary>
    public bool Equals(GameRecordingProfile? other) =>
        other is not null
        && string.Equals(Id, other.Id, StringComparison.Ordinal)
        && string.Equals(GameName, other.GameName, StringComparison.Ordinal)
        && (ProcessNames ?? []).SequenceEqual(other.ProcessNames ?? [], StringComparer.Ordinal)
        && RequireGameNameMatch == other.RequireGameNameMatch
        && Enabled == other.Enabled
        && Equals(Overrides, other.Overrides);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Id, StringComparer.Ordinal);
        hash.Add(GameName, StringComparer.Ordinal);
        foreach (var processName in ProcessNames ?? [])
        {
            hash.Add(processName, StringComparer.Ordinal);
        }
        hash.Add(RequireGameNameMatch);
        hash.Add(Enabled);
        hash.Add(Overrides);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Collapses versioned FiveM executable names, such as FiveM_b2802_GTAProcess,
    /// to a stable family name so profiles survive game updates.
    /// </summary>
    public static string GetExecutableMatchKey(string processName)
    {
        var normalized = NormalizeProcessName(processName);
        return IsVersionedFiveMProcess(normalized) ? "FiveM_GTAProcess" : normalized;
    }

    /// <summary>
    /// Returns true for executable names that must not be used as game profile keys.
    /// </summary>
    public static bool IsReservedExecutable(string processName) =>
        ReservedExecutables.Contains(NormalizeProcessName(processName));

    private static bool IsVersionedFiveMProcess(string processName)
    {
        const string prefix = "FiveM_b";
        const string suffix = "_GTAProcess";
        // The build part must be non-empty and all ASCII digits. "FiveM_b_GTAProcess" is rejected
        // by the length check.
        if (processName.Length <= prefix.Length + suffix.Length
            || !processName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            || !processName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var version = processName.AsSpan(prefix.Length, processName.Length - prefix.Length - suffix.Length);
        foreach (var character in version)
        {
            if (!char.IsAsciiDigit(character))
                return false;
        }

        return true;
    }

    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(Id)
            || Id.Length > 80
            || Id.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_'))
        {
            errors.Add("A game profile needs a short identifier containing only letters, numbers, dashes, or underscores.");
        }

        if (string.IsNullOrWhiteSpace(GameName) || GameName.Length > 100 || GameName.Any(char.IsControl))
            errors.Add("A game profile name must be between 1 and 100 characters.");

        var names = ProcessNames ?? [];
        if (names.Count is < 1 or > 12)
            errors.Add("A game profile must contain between 1 and 12 executable names.");

        var normalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var processName in names)
        {
            var value = NormalizeProcessName(processName);
            if (string.IsNullOrWhiteSpace(processName)
                || processName.Length > ContainedGameNameScoreLimit
                || string.IsNullOrEmpty(value)
                || processName.IndexOfAny(['\\', '/', '*', '?']) >= 0
                || processName.Any(char.IsControl))
            {
                errors.Add("Game profile executable names must be plain file names without paths or wildcards.");
                // A malformed name skips the remaining checks, so it gives one error and is never
                // added to the duplicate set.
                continue;
            }

            if (value.Equals("desktop", StringComparison.OrdinalIgnoreCase))
                errors.Add("Desktop capture cannot be used as a game profile executable.");

            if (IsSharedHostProcess(value) && !RequireGameNameMatch)
                errors.Add($"The shared executable {value} must also match the detected game name.");

            // Duplicates are detected after normalization and ignoring case, so "Game.exe" and
            // "game" collide.
            if (!normalized.Add(value))
                errors.Add($"The executable {value} appears more than once in this game profile.");
        }

        if (Overrides is null)
        {
            errors.Add("The game profile recording overrides are missing.");
        }
        else
        {
            errors.AddRange(Overrides.Validate());
        }

        return errors;
    }

    /// <summary>
    /// Removes surrounding whitespace and an executable suffix while preserving
    /// the remainder of the observed process name.
    /// </summary>
    public static string NormalizeProcessName(string? processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
            return string.Empty;

        var value = processName.Trim();
        // Strips only one trailing ".exe". Other extensions are kept as part of the name.
        return value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? value[..^4]
            : value;
    }

    /// <summary>
    /// Returns true for generic application hosts whose executable name alone
    /// is not enough to identify a single game.
    /// </summary>
    public static bool IsSharedHostProcess(string? processName) =>
        SharedHostProcesses.Contains(NormalizeProcessName(processName));

    /// <summary>
    /// Returns true for generic engine executables that can host different
    /// concrete games and therefore require the detected game name too.
    /// </summary>
    public static bool IsGenericGameExecutable(string? processName) =>
        GenericGameExecutables.Contains(NormalizeProcessName(processName));
}
