namespace Flashback.Infrastructure.Cloud;

/// <summary>One entry of the popular-tags ranking (<c>GET /tags/popular</c>): a tag and
/// how many visible clips carry it.</summary>
/// <param name="Tag">The tag, verbatim as its most recently used spelling on a clip.</param>
/// <param name="Count">How many visible clips carry the tag; always at least 1.</param>
public sealed record CloudTag(string Tag, int Count);
