using System;
using System.Collections.Generic;

namespace Flashback.Infrastructure.Cloud;

/// <summary>
/// A clip as the cloud returns it inside lists - the Discover feed, the friends feed,
/// a game's page, the creator's Shared library.
/// </summary>
public sealed record CloudClipCard(
    string Id,
    string Title,
    string MediaType,
    string MimeType,
    string Audience,
    long DurationMs,
    int Width,
    int Height,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? SharedAt,
    CloudGameRef? Game,
    IReadOnlyList<string> Tags,
    string PageUrl,
    string PosterUrl,
    string MediaUrl,
    DateTimeOffset? MediaExpiresAt,
    long? Views,
    CloudReactionCounts Reactions,
    IReadOnlyList<string> MyReactions,
    bool? ReactionsEnabled,
    CloudUserSummary Owner,
    string? ShareUrl = null)
{
    /// <summary>The feed groups clips by what they're of: a game, or Other.</summary>
    public string GameName => string.IsNullOrWhiteSpace(Game?.Name) ? "Other" : Game!.Name!;

    /// <summary>
    /// Compared ordinally and case-sensitively, so only the exact lowercase "image" counts; "Image"
    /// or a null MediaType gives false and the clip is treated as non-image.
    /// </summary>
    public bool IsImage => string.Equals(MediaType, "image", StringComparison.Ordinal);
}
