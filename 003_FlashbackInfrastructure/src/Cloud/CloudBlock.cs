namespace Flashback.Infrastructure.Cloud;

/// <summary>One entry of the signed-in user's block list (<c>GET /social/blocks</c>):
/// the blocked person and when the block was placed.</summary>
/// <param name="BlockId">The <c>blocks.id</c> row id; what <c>DELETE</c> addresses.</param>
/// <param name="Username">The blocked person's lowercase username.</param>
/// <param name="Since">When the block was created, on the service clock.</param>
public sealed record CloudBlock(string BlockId, string Username, DateTimeOffset Since);
