using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.Services;

/// <summary>
/// The local copy of a cloud story, with the game it is filed under.
/// </summary>
/// <remarks>
/// <see cref="GameName"/> rides along so the caller can show the copy under the game it
/// was recorded with.
/// </remarks>
public sealed record CloudLocalCopy(ClipItem Clip, string? GameName);

/// <summary>
/// Matches the loaded cloud stories to their copies in the on-disk library.
/// </summary>
/// <remarks>
/// <para>
/// A <i>linked</i> story carries its cloud id in the copy's own
/// <see cref="ClipItem.CloudCopy"/>, so the match survives a rename and storing a copy again
/// stays idempotent; a copy kept before linking shipped matches by name, which names the same
/// recording only when exactly one fits.
/// </para>
/// <para>
/// The index is built once per library snapshot and then asked once per clip, so the grid's
/// own scans stay in-memory instead of re-reading the library per story. Keyed on reference
/// equality, because the library's <see cref="ClipItem"/> records compare by value — a revert
/// can return a snapshot's item as an equal value, and the caller's selection has to keep
/// naming the same clip.
/// </para>
/// </remarks>
public sealed class CloudLocalCopyIndex
{
    // Two readings of the same recording's length differ only by fractions of a second,
    // while different recordings are seconds apart: the tolerance sits in that gap.
    internal static readonly TimeSpan DurationTolerance = TimeSpan.FromMilliseconds(1500);

    // How much later than the upload a local copy may be stamped and still be its source.
    internal static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

    readonly Func<ClipItem, string?> _gameOf;
    /// <summary>
    /// Duplicate cloud ids keep the first copy seen; TryAdd skips the rest.
    /// </summary>
    readonly Dictionary<string, ClipItem> _linked = new(StringComparer.Ordinal);
    /// <summary>
    /// Names are trimmed and compared ignoring case, matching the lookup in FindClip.
    /// </summary>
    readonly Dictionary<string, List<ClipItem>> _unlinkedByName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Caches one CloudLocalCopy per item instance; records that are equal by value still get their
    /// own entries.
    /// </summary>
    readonly Dictionary<ClipItem, CloudLocalCopy> _copies = new(ReferenceEqualityComparer.Instance);

    /// <summary>Indexes <paramref name="library"/>, asking <paramref name="gameOf"/> which game a copy's name sits under.</summary>
    public CloudLocalCopyIndex(IEnumerable<ClipItem> library, Func<ClipItem, string?> gameOf)
    {
        ArgumentNullException.ThrowIfNull(library);
        _gameOf = gameOf ?? throw new ArgumentNullException(nameof(gameOf));

        foreach (var clip in library)
        {
            // A linked copy is never entered by name, so it cannot also match some other story
            // with the same title.
            if (clip.CloudCopy is { } link)
            {
                _linked.TryAdd(link.ClipId, clip);
                continue;
            }

            // Copies with blank names are not indexed and can only be found through a link.
            var name = clip.DisplayName?.Trim();
            if (!string.IsNullOrEmpty(name))
            {
                if (!_unlinkedByName.TryGetValue(name, out var group))
                {
                    _unlinkedByName[name] = group = [];
                }

                group.Add(clip);
            }
        }
    }

    /// <summary>The local copy of a cloud story, or <c>null</c> when there is none.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="cloud"/> is null.</exception>
    public CloudLocalCopy? Find(CloudClip cloud)
    {
        ArgumentNullException.ThrowIfNull(cloud);

        var clip = FindClip(cloud);
        if (clip is null)
        {
            return null;
        }

        // Built once per clip: the view's badge getter re-runs on every notification, and a
        // fresh record each time would change its value though the clip had not.
        if (!_copies.TryGetValue(clip, out var copy))
        {
            // The game is asked for once per clip and trimmed, with blank turned into null.
            _copies[clip] = copy = new(clip, Normalize(_gameOf(clip)));
        }

        return copy;
    }

    ClipItem? FindClip(CloudClip cloud)
    {
        // A linked copy is this story's copy: the id is kept across a rename.
        if (_linked.TryGetValue(cloud.Id, out var linked))
        {
            return linked;
        }

        var name = cloud.Title?.Trim();
        // An untitled story has no fallback and stays unmatched.
        if (string.IsNullOrEmpty(name) || !_unlinkedByName.TryGetValue(name, out var group))
        {
            return null;
        }

        // An unlinked copy only says what the recording was named, and two local ones can
        // share that name, so the facts decide: the server's figures against the copy's own.
        // Only a single fitting clip is a match; two or more leave the story unmatched.
        ClipItem? found = null;
        foreach (var clip in group)
        {
            if (!Fits(clip, cloud))
            {
                continue;
            }

            // A second fit makes the match ambiguous, so the story is left unmatched rather than
            // choosing one.
            if (found is not null)
            {
                return null;
            }

            found = clip;
        }

        return found;
    }

    static bool Fits(ClipItem local, CloudClip cloud)
    {
        if (local.IsScreenshot != cloud.IsImage)
        {
            return false;
        }

        // The local file can predate the upload by any amount but be stamped at most five minutes
        // later; for an upload at 12:00, a copy at 12:04 fits and one at 12:06 does not.
        if (local.CreatedAt > cloud.CreatedAt + ClockSkew)
        {
            return false;
        }

        // Screenshots have no length to compare, so type, name and time decide.
        if (cloud.IsImage)
        {
            return true;
        }

        // A story with no server duration never matches by name. Otherwise 30.0 s against 31.2 s
        // fits, and 30.0 s against 32.0 s does not.
        return cloud.DurationMs > 0
               && (local.Duration - TimeSpan.FromMilliseconds(cloud.DurationMs)).Duration() <= DurationTolerance;
    }

    static string? Normalize(string? game)
    {
        var trimmed = game?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }
}
