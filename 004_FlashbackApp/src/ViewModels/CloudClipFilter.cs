using Flashback.Infrastructure.Cloud;

namespace Flashback.App.ViewModels;

/// <summary>
/// The search box of My clips, parsed once: every word must match the clip's title or game, and a
/// word written as "#tag" must be one of the clip's tags.
/// </summary>
public sealed class CloudClipFilter
{
    private static readonly CloudClipFilter Empty = new([], []);

    private readonly IReadOnlyList<string> _words;
    private readonly IReadOnlyList<string> _tags;

    private CloudClipFilter(IReadOnlyList<string> words, IReadOnlyList<string> tags)
    {
        _words = words;
        _tags = tags;
    }

    /// <summary>True when the text holds nothing to match, so every clip is kept.</summary>
    public bool IsEmpty => _words.Count == 0 && _tags.Count == 0;

    /// <summary>Splits the text on spaces and commas; a lone "#" is ignored.</summary>
    public static CloudClipFilter Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Empty;
        }

        var words = new List<string>();
        var tags = new List<string>();
        foreach (var part in text.Split([' ', ',', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.StartsWith('#'))
            {
                var tag = part.TrimStart('#');
                if (tag.Length > 0)
                {
                    tags.Add(tag);
                }
            }
            else
            {
                words.Add(part);
            }
        }

        return words.Count == 0 && tags.Count == 0 ? Empty : new CloudClipFilter(words, tags);
    }

    /// <summary>Case-insensitive: words are found inside the title or game name, tags must match whole.</summary>
    public bool Matches(CloudClip clip)
    {
        ArgumentNullException.ThrowIfNull(clip);
        var clipTags = clip.Tags ?? [];
        return _words.All(word =>
                (clip.Title ?? string.Empty).Contains(word, StringComparison.CurrentCultureIgnoreCase)
                || (clip.Game?.Name ?? string.Empty).Contains(word, StringComparison.CurrentCultureIgnoreCase))
            && _tags.All(tag => clipTags.Any(clipTag => string.Equals(clipTag, tag, StringComparison.OrdinalIgnoreCase)));
    }
}
