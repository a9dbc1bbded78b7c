using System.Text;
using System.Text.RegularExpressions;

namespace Flashback.Core.Models;

/// <summary>
/// Normalisation and parsing for user-defined clip tags.
/// </summary>
public static partial class ClipTags
{
    /// <summary>Maximum tag length, in characters after normalisation.</summary>
    public const int MaximumLength = 32;

    /// <summary>Maximum number of tags on one clip.</summary>
    public const int MaximumCount = 10;

    /// <remarks>Bounds the pathological-input cost of <see cref="Normalize"/>.</remarks>
    private const int MaximumInputLength = 256;

    private const int MaximumRefusedShown = 3;
    private const int MaximumRefusedEntryShown = 40;

    private static readonly char[] EntrySeparators = [',', '\r', '\n'];

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex WhitespaceRun();

    /// <summary>
    /// Normalises one tag to its canonical form, or returns <c>null</c> when it can't be a tag
    /// (empty, longer than 32, or containing a disallowed character).
    /// Deliberately does not truncate: a silent truncation changes what the user asked for.
    /// </summary>
    public static string? Normalize(string? value)
    {
        // Overlong input is refused before FormKC runs, because normalisation can expand the text
        // and is costly on long strings.
        if (string.IsNullOrEmpty(value) || value.Length > MaximumInputLength)
        {
            return null;
        }

        string folded;
        try
        {
            // Fold compatibility forms first so a full-width '#' is recognised as a prefix.
            folded = value.Normalize(NormalizationForm.FormKC).Trim();
            if (folded.StartsWith('#'))
            {
                // Strip a hashtag prefix so "#Clutch" and "Clutch" are one tag.
                folded = folded[1..].TrimStart();
            }
            // Lower-casing can produce forms that need folding again.
            folded = folded.ToLowerInvariant().Normalize(NormalizationForm.FormKC).ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            // Invalid code points, such as lone surrogates.
            return null;
        }

        // Runs of whitespace become a single dash, so "clutch  play" and "clutch play" give the
        // same tag, "clutch-play".
        folded = WhitespaceRun().Replace(folded, "-");

        // The length is checked after folding and dash joining, so the 32-character cap applies to
        // the stored form and not to what was typed.
        if (folded.Length is 0 or > MaximumLength)
        {
            return null;
        }

        foreach (var rune in folded.EnumerateRunes())
        {
            if (!IsAllowed(rune))
            {
                return null;
            }
        }

        // Normalisation must be idempotent, otherwise a stored tag would drift on reload.
        if (!folded.IsNormalized(NormalizationForm.FormKC)
            || !string.Equals(folded, folded.ToLowerInvariant(), StringComparison.Ordinal))
        {
            return null;
        }

        return folded;
    }

    /// <summary>
    /// Parses comma/newline-separated user input into recognised and refused halves. The list
    /// is already de-duplicated, in first-seen order.
    /// </summary>
    public static ClipTagParseResult Parse(string? commaSeparated)
    {
        if (string.IsNullOrWhiteSpace(commaSeparated))
        {
            return ClipTagParseResult.Empty;
        }

        // Fold compatibility forms first, such as full-width commas, so they split like ASCII ones.
        var input = commaSeparated;
        // If the input cannot be normalised it is split as it stands, and Normalize then refuses
        // each bad entry separately.
        try
        {
            input = input.Normalize(NormalizationForm.FormKC);
        }
        catch (ArgumentException)
        {
        }

        // Splitting only on commas and line breaks lets one tag contain spaces, which are turned
        // into dashes later.
        return Validate(input.Split(EntrySeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// Validates already-split entries, de-duplicating the recognised tags.
    /// </summary>
    public static ClipTagParseResult Validate(IEnumerable<string>? tags)
    {
        if (tags is null)
        {
            return ClipTagParseResult.Empty;
        }

        var accepted = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var refused = new List<string>();

        foreach (var entry in tags)
        {
            if (string.IsNullOrWhiteSpace(entry))
            {
                continue;
            }

            var normalized = Normalize(entry);
            if (normalized is null)
            {
                // Report each distinct refused string once, even when it appears many times.
                var trimmed = entry.Trim();
                // Refused entries are compared after trimming but before normalisation, so " x!"
                // and "x!" count as one. The list stays short, so a linear search is fine.
                if (!refused.Contains(trimmed, StringComparer.Ordinal))
                {
                    refused.Add(trimmed);
                }

                continue;
            }

            // Tags are de-duplicated by their normalised form, so "#Clutch" and "clutch" keep only
            // the first one seen.
            if (seen.Add(normalized))
            {
                accepted.Add(normalized);
            }
        }

        // Validate itself does not cap the count. A result with too many tags is still returned,
        // and TooMany is left to flag it.
        return accepted.Count == 0 && refused.Count == 0
            ? ClipTagParseResult.Empty
            : new ClipTagParseResult(accepted.ToArray(), refused.ToArray());
    }

    /// <summary>
    /// Normalises a stored tag collection. Invalid or duplicate values are dropped silently,
    /// and at most <see cref="MaximumCount"/> tags are kept.
    /// </summary>
    public static IReadOnlyList<string>? NormalizeStored(IEnumerable<string>? tags)
    {
        if (tags is null)
        {
            return null;
        }

        var result = new List<string>(MaximumCount);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in tags)
        {
            var normalized = Normalize(entry);
            if (normalized is null || !seen.Add(normalized))
            {
                continue;
            }

            result.Add(normalized);
            // Stored data is capped quietly rather than refused, so a file with too many tags
            // still loads and keeps its first ten.
            if (result.Count == MaximumCount)
            {
                break;
            }
        }

        // An empty result becomes null rather than an empty list, so a clip with no valid tags has
        // no stored tag list.
        return result.Count == 0 ? null : result.ToArray();
    }

    /// <summary>
    /// Renders tags the way they are edited: comma separated with a space after each comma.
    /// </summary>
    public static string Format(IEnumerable<string>? tags) =>
        tags is null ? string.Empty : string.Join(", ", tags);

    /// <summary>Summarises refused entries in bounded plain language.</summary>
    internal static string DescribeRefused(IReadOnlyList<string> refused)
    {
        // At most three refused entries are listed, each cut to 40 characters with an ellipsis, so
        // huge pasted text can't flood the message.
        var named = refused.Take(MaximumRefusedShown).Select(entry =>
            entry.Length > MaximumRefusedEntryShown ? $"\"{entry[..MaximumRefusedEntryShown]}…\"" : $"\"{entry}\"");

        var list = string.Join(", ", named);
        if (refused.Count > MaximumRefusedShown)
        {
            list += $" and {refused.Count - MaximumRefusedShown} more";
        }

        var head = refused.Count == 1 ? $"{list} can't be a tag." : $"These can't be tags: {list}.";
        return $"{head} Separate tags with commas; each can use letters, numbers, - and _, up to {MaximumLength} characters.";
    }

    /// <summary>Allowed tag characters, after lower-casing.</summary>
    private static bool IsAllowed(Rune rune)
    {
        if (rune.Value is '-' or '_')
        {
            return true;
        }

        if (Rune.IsDigit(rune))
        {
            return true;
        }

        // `IsLetter` is true for both cases, so an explicit non-uppercase check is needed.
        return Rune.IsLetter(rune) && !Rune.IsUpper(rune);
    }
}

/// <summary>Outcome of <see cref="ClipTags.Parse"/>.</summary>
public sealed record ClipTagParseResult(IReadOnlyList<string> Tags, IReadOnlyList<string> Refused)
{
    public static ClipTagParseResult Empty { get; } = new([], []);

    /// <summary>Whether more tags were recognised than one clip may carry.</summary>
    public bool TooMany => Tags.Count > ClipTags.MaximumCount;

    /// <summary>Whether the input was accepted whole: nothing refused and within the count cap.</summary>
    public bool IsValid => Refused.Count == 0 && !TooMany;

    /// <summary>
    /// User-facing summary of what was refused or of exceeding the count cap, or <c>null</c>
    /// when the input was accepted.
    /// </summary>
    public string? Error =>
        Refused.Count > 0 ? ClipTags.DescribeRefused(Refused) :
        TooMany ? $"A clip can have up to {ClipTags.MaximumCount} tags." : null;
}
