namespace Flashback.Infrastructure.Cloud;

/// <summary>One signed-in user's pending friend-request queue, exactly as the service
/// returns it from <c>GET /social/friend-requests</c>.</summary>
public sealed record CloudFriendRequests(
    IReadOnlyList<CloudFriendRequest> Incoming,
    IReadOnlyList<CloudFriendRequest> Outgoing);
