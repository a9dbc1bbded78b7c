/*
 * Removes personal details from diagnostic log text. The constructor turns the context's folders
 * into root patterns, longest first, and its names into categorised terms compiled into one or two
 * alternation regexes. Redact splits text into lines, and RedactLine runs a fixed sequence of
 * replacements: links, tokens, known roots, quoted and then unquoted paths, email-like names,
 * emails, other names, network addresses and account IDs. Each replacement bumps a counter that
 * Summary reports, and names get numbered placeholders cached per instance, so one instance maps
 * each name to the same placeholder across calls; this state is mutated without locking.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Flashback.Infrastructure.Logging;

public sealed class DiagnosticRedactor
{
    /// <summary>
    /// Shorter names are skipped by AddTerms, so a two-letter name like "Al" is never replaced.
    /// </summary>
    internal const int MinimumTermLength = 3;
    /// <summary>
    /// Caps newly added terms per AddTerms call; later values in that category are ignored.
    /// </summary>
    public const int MaximumTermsPerCategory = 4000;
    private const string ClipFolderPlaceholder = "<clip folder>";
    private const string UserProfilePlaceholder = "%USERPROFILE%";
    private const string AppDataPlaceholder = @"%LOCALAPPDATA%\Flashback";
    private const string RedactedName = "<redacted>";
    private const RegexOptions Options = RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Names equal to these words, in any case, are never added as terms, so ordinary log words are
    /// not replaced.
    /// </summary>
    private static readonly HashSet<string> CommonWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "account","address","admin","administrator","audio","capture","captures","clip","clips",
        "computer","default","default microphone","desktop","device","display","email","file","flashback",
        "folder","game","gamer","games","generic","guest","headphones","headset","home","line","line in",
        "microphone","monitor","owner","pictures","public","recordings","redacted","screenshot","screenshots",
        "selected microphone","speaker","speakers","stereo mix","system","test","unknown","user","users","videos","windows"
    };
    /// <summary>
    /// Matches a single- or double-quoted path starting with a drive, a UNC prefix or an existing
    /// placeholder. Inside single quotes, a quote followed by a letter or digit counts as an
    /// apostrophe, as in "Player's", so it does not end the match.
    /// </summary>
    private static readonly Regex QuotedPathPattern = new(@"(?:(?<quote>')(?<path>(?:[A-Z]:[\\/]|\\\\|//|<clip folder>|%USERPROFILE%)(?:[^'\r\n]|'(?=[\p{L}\p{N}])){0,1024}?)'(?![\p{L}\p{N}])|(?<quote>"")(?<path>(?:[A-Z]:[\\/]|\\\\|//|<clip folder>|%USERPROFILE%)[^""\r\n]{0,1024})"")", Options, MatchTimeout);
    private static readonly Regex UnquotedPathPattern = new(@"(?<path>(?:(?:<clip folder>|%USERPROFILE%|(?<![\p{L}\p{N}_])[A-Z]:)[\\/]|(?<![\p{L}\p{N}_:/\\])(?:\\\\|//))(?:[^\r\n'""<>|]|'(?=[\p{L}\p{N}])){0,260}?\.(?:mp4|mkv|mov|webm|avi|png|jpe?g|webp|bmp|gif|heic|m4a|wav|mp3|aac|flac|ogg|json|txt|log|tmp|part|partial|exe|dll))(?![\p{L}\p{N}_])", Options, MatchTimeout);
    /// <summary>
    /// Paths under these system folders are returned unchanged by RedactPath.
    /// </summary>
    private static readonly Regex SystemPathPattern = new(@"^[A-Z]:[\\/](?:Windows|Program Files|Program Files \(x86\)|ProgramData)(?:[\\/]|$)", Options, MatchTimeout);
    private static readonly Regex EmailPattern = new(@"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}", Options, MatchTimeout);
    private static readonly Regex NetworkAddressPattern = new(@"(?<![\d.])(?:\d{1,3}\.){3}\d{1,3}:\d{1,5}(?!\d)", Options, MatchTimeout);
    /// <summary>
    /// Cloud share links keep their prefix up to the c/m/u segment. Other URLs keep everything
    /// before the first ? or #. A plain URL with neither character does not match.
    /// </summary>
    private static readonly Regex LinkPattern = new(@"(?<cloud>https?://(?:[A-Z0-9\-]+\.)*flashbk\.gg/(?:c|m|u)/)(?:[^\s'""<>]*[^\s'""<>.,;:!?)\]])?|(?<url>https?://[^\s'""<>?#]+)(?<rest>[?#])[^\s'""<>]*", Options | RegexOptions.NonBacktracking, MatchTimeout);
    /// <summary>
    /// Covers a Bearer value containing a digit, a three-part JWT-like token, and refresh/access/id
    /// token key-value pairs with 16 or more characters. Each alternative keeps its prefix and
    /// replaces only the secret.
    /// </summary>
    private static readonly Regex TokenPattern = new(@"(?<![A-Z0-9_])(?<bearer>Bearer\s+)(?=[A-Z._~+/=\-]*[0-9])[A-Z0-9._~+/=\-]{8,}|(?<![A-Z0-9_\-])eyJ[A-Z0-9_\-]{6,}\.[A-Z0-9_\-]{6,}\.[A-Z0-9_\-]*|(?<key>(?<![A-Z0-9_])(?:refresh|access|id)[_\-]?token[""']?[ \t]{0,4}[:=][ \t]{0,4}[""']?)[A-Z0-9._~+/=\-]{16,}", Options, MatchTimeout);
    private static readonly Regex AccountIdPattern = new(@"S-1-5-21(?:-\d+){1,5}", Options, MatchTimeout);
    /// <summary>
    /// Distinct placeholders issued per category; this is the ordinal source for GetPlaceholder and
    /// the count source for Summary.
    /// </summary>
    private readonly Dictionary<TermCategory, int> _distinctCounts = new();
    private readonly Dictionary<string, string> _placeholders = new(StringComparer.OrdinalIgnoreCase);
    private readonly Regex? _terms;
    /// <summary>
    /// Kept separate so known email-shaped names are replaced before EmailPattern would turn them
    /// into a generic &lt;email&gt;.
    /// </summary>
    private readonly Regex? _termsWithAddress;
    private readonly Dictionary<string, TermCategory> _termCategories = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ordered longest path first, so a clip folder inside the user profile is replaced before the
    /// profile itself.
    /// </summary>
    private readonly List<(Regex Pattern, string Replacement)> _roots = [];
    private int _accountIds;
    private int _emailAddresses;
    private int _fileNames;
    private int _folderPaths;
    private int _links;
    private int _networkAddresses;

    public DiagnosticRedactor(DiagnosticRedactionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        List<(string Path, string Replacement)> roots = [];
        foreach (var clipDirectory in context.ClipDirectories) roots.Add((clipDirectory, ClipFolderPlaceholder));
        // A missing root becomes empty and is then dropped by the length filter.
        roots.Add((context.LocalDataRoot ?? string.Empty, AppDataPlaceholder));
        roots.Add((context.UserProfileDirectory ?? string.Empty, UserProfilePlaceholder));
        // The length filter drops a bare drive root such as C:\, which is only 3 characters.
        foreach (var root in roots
                     .Select(root => (Path: NormalizeRoot(root.Path), root.Replacement))
                     .Where(root => root.Path.Length >= 4)
                     .DistinctBy(root => root.Path, StringComparer.OrdinalIgnoreCase)
                     .OrderByDescending(root => root.Path.Length))
        {
            _roots.Add((CreateRootPattern(root.Path), root.Replacement));
        }

        // Computer terms are added first, so a name that also appears in a later category keeps
        // the Computer category.
        AddTerms(context.ComputerName is null ? [] : [context.ComputerName], TermCategory.Computer);
        AddTerms(context.UserNames, TermCategory.User);
        AddTerms(context.DeviceNames, TermCategory.Device);
        AddTerms(context.GameNames, TermCategory.Game);
        AddTerms(context.ClipNames, TermCategory.Clip);
        // Splits terms by whether they contain an email-shaped substring; RedactLine applies the
        // two patterns at different steps.
        _termsWithAddress = CreateTermsPattern(_termCategories.Keys.Where(term => EmailPattern.IsMatch(term)));
        _terms = CreateTermsPattern(_termCategories.Keys.Where(term => !EmailPattern.IsMatch(term)));
    }

    /// <summary>
    /// User and computer are reported only as present or absent, not as counts.
    /// </summary>
    public DiagnosticRedactionSummary Summary => new(
        Count(TermCategory.Clip),
        Count(TermCategory.Game),
        Count(TermCategory.Device),
        _folderPaths,
        _fileNames,
        _emailAddresses,
        _networkAddresses,
        _accountIds,
        Count(TermCategory.User) > 0,
        Count(TermCategory.Computer) > 0,
        _links);

    /// <summary>
    /// Splits on \n and strips a preceding \r from the text passed to RedactLine, but copies the
    /// original terminator back. For example, "a\r\nb" yields RedactLine("a"), then "\r\n", then
    /// RedactLine("b"). A trailing newline produces a final empty line.
    /// </summary>
    public string Redact(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length == 0) return text;
        var lines = new StringBuilder(text.Length);
        var start = 0;
        while (start <= text.Length)
        {
            var lineFeed = text.IndexOf('\n', start);
            if (lineFeed < 0)
            {
                lines.Append(RedactLine(text[start..]));
                break;
            }

            // The lineFeed > start check keeps an empty line from reaching back into the previous
            // line's characters.
            var lineEnd = lineFeed > start && text[lineFeed - 1] == '\r' ? lineFeed - 1 : lineFeed;
            lines.Append(RedactLine(text[start..lineEnd]));
            lines.Append(text, lineEnd, lineFeed + 1 - lineEnd);
            start = lineFeed + 1;
        }

        return lines.ToString();
    }

    private string RedactLine(string line)
    {
        if (line.Length == 0) return line;
        try
        {
            // Links and tokens are replaced before the path and name patterns run on the line.
            line = LinkPattern.Replace(line, match =>
            {
                _links++;
                return match.Groups["cloud"].Success
                    ? match.Groups["cloud"].Value + RedactedName
                    : match.Groups["url"].Value + match.Groups["rest"].Value + RedactedName;
            });
            line = TokenPattern.Replace(line, match =>
            {
                _links++;
                return match.Groups["bearer"].Success ? match.Groups["bearer"].Value + "<token>" : match.Groups["key"].Success ? match.Groups["key"].Value + "<token>" : "<token>";
            });
            // Roots are replaced before the path patterns, whose prefixes and RedactPath recognise
            // the resulting placeholders.
            foreach (var (pattern, replacement) in _roots)
                line = pattern.Replace(line, _ =>
                {
                    _folderPaths++;
                    return replacement;
                });
            line = QuotedPathPattern.Replace(line, match =>
            {
                var original = match.Groups["path"].Value;
                var redacted = RedactPath(original);
                // Only paths RedactPath actually changed are counted.
                if (!string.Equals(redacted, original, StringComparison.Ordinal)) _fileNames++;
                return match.Groups["quote"].Value + redacted + match.Groups["quote"].Value;
            });
            line = UnquotedPathPattern.Replace(line, match =>
            {
                var original = match.Groups["path"].Value;
                var redacted = RedactPath(original);
                if (!string.Equals(redacted, original, StringComparison.Ordinal)) _fileNames++;
                return redacted;
            });
            if (_termsWithAddress is not null) line = _termsWithAddress.Replace(line, match => GetPlaceholder(match.Value));
            line = EmailPattern.Replace(line, _ =>
            {
                _emailAddresses++;
                return "<email>";
            });
            if (_terms is not null) line = _terms.Replace(line, match => GetPlaceholder(match.Value));
            line = NetworkAddressPattern.Replace(line, _ =>
            {
                _networkAddresses++;
                return "<address>";
            });
            return AccountIdPattern.Replace(line, _ =>
            {
                _accountIds++;
                return "<account id>";
            });
        }
        catch (RegexMatchTimeoutException exception)
        {
            // Any regex exceeding its one-second timeout aborts the whole Redact call.
            throw new DiagnosticRedactionException("A log line could not be checked for personal details in time.", exception);
        }
    }

    /// <summary>
    /// Keeps the prefix and extension and hides everything between. For example, "&lt;clip
    /// folder&gt;\Games\match.mp4" becomes "&lt;clip folder&gt;\&lt;redacted&gt;.mp4", "D:\x\y.log"
    /// becomes "D:\&lt;redacted&gt;.log", and "\\server\share\a.txt" becomes
    /// "\\&lt;redacted&gt;.txt".
    /// </summary>
    private static string RedactPath(string path)
    {
        if (SystemPathPattern.IsMatch(path)) return path;
        string prefix;
        if (path.StartsWith(ClipFolderPlaceholder, StringComparison.OrdinalIgnoreCase)) prefix = ClipFolderPlaceholder;
        else if (path.StartsWith(UserProfilePlaceholder, StringComparison.OrdinalIgnoreCase)) prefix = UserProfilePlaceholder;
        else if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal)) prefix = @"\\";
        else prefix = path[..2];
        var relative = path[prefix.Length..].Trim('\\', '/', ' ');
        // A bare prefix or an already redacted path is returned unchanged, so it is not counted
        // again.
        if (relative.Length == 0 || relative == RedactedName) return path;
        var fileName = relative[(relative.LastIndexOfAny(['\\', '/']) + 1)..];
        var extension = Path.GetExtension(fileName);
        // An extension is kept only if it has 1 to 5 ASCII letters or digits after the dot.
        if (extension.Length is < 2 or > 6 || !extension.Skip(1).All(char.IsAsciiLetterOrDigit)) extension = string.Empty;
        return prefix == @"\\" ? @"\\<redacted>" + extension : prefix + @"\<redacted>" + extension;
    }

    /// <summary>
    /// The first device seen becomes "&lt;audio device 1&gt;" and the next distinct one "&lt;audio
    /// device 2&gt;". A repeat of either, in any case, returns the cached text. User and computer
    /// placeholders carry no number, but they still increment the category count.
    /// </summary>
    private string GetPlaceholder(string value)
    {
        if (_placeholders.TryGetValue(value, out var cached)) return cached;
        if (!_termCategories.TryGetValue(value, out var category)) return RedactedName;
        var ordinal = _distinctCounts.GetValueOrDefault(category) + 1;
        _distinctCounts[category] = ordinal;
        var placeholder = category switch
        {
            TermCategory.User => "<user>",
            TermCategory.Computer => "<computer>",
            TermCategory.Device => string.Create(CultureInfo.InvariantCulture, $"<audio device {ordinal}>"),
            TermCategory.Game => string.Create(CultureInfo.InvariantCulture, $"<game {ordinal}>"),
            _ => string.Create(CultureInfo.InvariantCulture, $"<capture {ordinal}>")
        };
        _placeholders[value] = placeholder;
        return placeholder;
    }

    private int Count(TermCategory category) => _distinctCounts.GetValueOrDefault(category);

    /// <summary>
    /// Values are trimmed, and short values, common words and values without a letter are skipped.
    /// A term already held under any category is not re-added or counted.
    /// </summary>
    private void AddTerms(IEnumerable<string> values, TermCategory category)
    {
        var added = 0;
        foreach (var value in values)
        {
            var term = value?.Trim();
            if (added >= MaximumTermsPerCategory || term is null || term.Length < MinimumTermLength || CommonWords.Contains(term) || !term.Any(char.IsLetter)) continue;
            if (_termCategories.TryAdd(term, category)) added++;
        }
    }

    /// <summary>
    /// Unusable or invalid paths become empty, so the constructor drops them.
    /// </summary>
    private static string NormalizeRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim())); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return string.Empty; }
    }

    private static Regex? CreateTermsPattern(IEnumerable<string> terms)
    {
        // Longer terms come first so that "Alex Smith" wins over "Alex" in the alternation. The
        // lookarounds stop a match inside a longer word.
        var alternatives = string.Join("|", terms.OrderByDescending(term => term.Length).ThenBy(term => term, StringComparer.OrdinalIgnoreCase).Select(Regex.Escape));
        return alternatives.Length == 0 ? null : new Regex(@"(?<![\p{L}\p{N}_])(?:" + alternatives + @")(?![\p{L}\p{N}_])", Options, MatchTimeout);
    }

    private static Regex CreateRootPattern(string path)
    {
        var segments = path.Split('\\', '/').Select(Regex.Escape);
        // Separators match either slash. The lookahead keeps "C:\Users\Al" from matching inside
        // "C:\Users\Alex".
        return new Regex(string.Join(@"[\\/]", segments) + @"(?![\p{L}\p{N}_\-])", Options, MatchTimeout);
    }

    private enum TermCategory { Clip, Game, Device, User, Computer }
}
