namespace Flashback.Infrastructure.Cloud;

/// <summary>
/// One page of discovery search (<c>GET /search</c>): clips whose title, description or
/// tags match the query — name and captioned clips only, never Quick Capture.
/// <para><see cref="Next"/> is an opaque keyset cursor — the last clip's
/// <c>createdAt#id</c> — and null when the list is exhausted. Never parse it; pass it
/// back unchanged via the <c>cursor</c> query parameter (with the same query).</para>
/// </summary>
/// <param name="Clips">The page's clips, in search order. Empty — never null — when
/// nothing matched.</param>
/// <param name="Next">Opaque cursor for the following page, or null at the end.</param>
public sealed record CloudSearchPage(IReadOnlyList<CloudClipCard> Clips, string? Next);
