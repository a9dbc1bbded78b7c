using System.Linq;
using Flashback.Core.Models;

namespace Flashback.Infrastructure.Cloud;

/// <summary>
/// Wire record for one cloud library item. Optional fields default so older payloads without them
/// still bind; ShareUrl may be blank, and the texts below treat that as having no link.
/// </summary>
public sealed record CloudClip(
    string Id,
    string Title,
    string Status,
    string Visibility,
    long SizeBytes,
    long DurationMs,
    int Width,
    int Height,
    double Fps,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ReadyAt,
    string ShareUrl,
    string? MediaType = null,
    string? MimeType = null,
    string? Audience = null,
    IReadOnlyList<string>? Tags = null,
    CloudGameRef? Game = null,
    string? PageUrl = null,
    long? Views = null,
    CloudReactionCounts? Reactions = null,
    bool Pinned = false,
    bool MediaPending = false,
    bool Restricted = false,
    bool ReactionsEnabled = true,
    string? PosterUrl = null)
{
    public bool IsImage => string.Equals(MediaType, "image", StringComparison.Ordinal);
    public string SizeText => FormatBytes(SizeBytes);
    public string DetailText => IsImage
        ? $"Screenshot · {Width}×{Height} · {SizeText}"
        : $"{Width}×{Height} · {DurationMs / 1000.0:0.#}s · {SizeText}";
    public bool HasShareUrl => !string.IsNullOrWhiteSpace(ShareUrl);
    /// <summary>
    /// A missing or blank game name groups the clip under "Other" instead of an empty heading.
    /// </summary>
    public string GameName => string.IsNullOrWhiteSpace(Game?.Name) ? "Other" : Game!.Name;

    /// <summary>The list value for this clip. It is null only for an unrecognised value,
    /// which the page must show verbatim rather than guess.</summary>
    public CloudClipAudience? AudienceValue =>
        CloudAudience.TryParse(Audience, out var parsed) ? parsed : (CloudClipAudience?)null;

    /// <summary>The state shown beside the title, in the icon/title style: who can see
    /// the clip, or what is happening to it instead. "Under review" appears only on a
    /// clip that is actually ready — a clip still uploading reports "Finishing upload…"
    /// regardless of its stored value.</summary>
    public string StateText => AudienceValue is { } value
        ? Status switch
        {
            "ready" when Restricted => "Under review",
            "ready" => CloudAudience.DisplayName(value),
            // The file is already in the cloud and playable on its own page; the row only
            // waits on the backend to mark it complete. The word alone read as a failure.
            "uploading" => "Finishing upload…",
            "deleting" => "Removing…",
            _ => "Unavailable",
        }
        : Status switch
        {
            "ready" => Visibility == "private"
                ? "Private"
                : HasShareUrl ? "Anyone with the link" : "No link yet",
            "uploading" => "Finishing upload…",
            "deleting" => "Removing…",
            _ => "Unavailable",
        };

    /// <summary>Why there is no link to share, phrased for what has actually happened.
    /// A clip that is only waiting on the backend's confirmation is not "private" — it
    /// gets promoted on the next library refresh — so the two cases must not read alike.</summary>
    public string? LinkUnavailableText
    {
        get
        {
            // A usable link makes any reason text moot, whatever the status or audience.
            if (HasShareUrl)
            {
                return null;
            }

            // Arms are tried in order: the review case must precede the audience cases, and the
            // Visibility check only runs when no recognised audience matched.
            return Status switch
            {
                "ready" when Restricted && AudienceValue is not null =>
                    $"This {Noun} is under review and can't be shared right now.",
                "ready" when AudienceValue == CloudClipAudience.Private =>
                    $"Only you can see this {Noun}, so it has no share link.",
                "ready" when AudienceValue == CloudClipAudience.Friends =>
                    $"Only your friends can open this {Noun}. It has no share link.",
                "ready" when Visibility == "private" => $"Private {Noun}s have no share link.",
                "uploading" => "The link appears when the upload finishes.",
                "deleting" => $"This {Noun} is being removed.",
                "blocked" => $"This {Noun} is no longer available to share.",
                _ => $"This {Noun} has no share link yet. Refresh to check again.",
            };
        }
    }

    private string Noun => IsImage ? "screenshot" : "clip";

    /// <summary>Formats in 1024-byte steps (B · KB · MB · GB), the unit Windows Explorer
    /// itself reports — a clip shows the size the file manager shows.</summary>
    public static string FormatBytes(long bytes)
    {
        // Negative sizes are shown as 0 B rather than with a minus sign.
        var size = (double)Math.Max(0L, bytes);
        string[] units = ["B", "KB", "MB", "GB"];
        var index = 0;
        // The index cap keeps terabyte files in GB, e.g. 2 TB reads "2048 GB" instead of indexing
        // past the table.
        while (size >= 1024 && index < units.Length - 1)
        {
            size /= 1024;
            index++;
        }

        // One optional decimal: 1536 bytes gives "1.5 KB", 1048576 gives "1 MB".
        return $"{size:0.#} {units[index]}";
    }
}
