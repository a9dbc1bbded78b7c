namespace Flashback.Infrastructure.Cloud;

/// <summary>
/// One page of the home feed (<c>GET /feed</c>): the visible clips of the people the
/// signed-in user follows, newest first.
/// <para><see cref="Next"/> is an opaque keyset cursor — the last clip's
/// <c>createdAt#id</c> — and null when the list is exhausted. Pass it back unchanged via
/// the <c>cursor</c> query parameter to load the next page; never parse it.</para>
/// </summary>
/// <param name="Clips">The page's clips, in feed order. Empty — never null — when the
/// signed-in user follows nobody, or follows people who posted nothing visible.</param>
/// <param name="Next">Opaque cursor for the following page, or null at the end.</param>
public sealed record CloudFeedPage(IReadOnlyList<CloudClipCard> Clips, string? Next);
