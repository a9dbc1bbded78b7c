namespace Flashback.Infrastructure.Cloud;

/// <summary>
/// The friend service's answer to <c>POST /social/friend-requests</c>.
/// <para>Sending a request is not guaranteed to open a request: <c>"friends"</c> means
/// the person already asked the signed-in user — the reverse request has become a
/// mutual friendship instruction from the service — and <c>"already"</c> means there
/// is nothing left to do. The caller must branch on <see cref="Status"/>.</para>
/// </summary>
/// <param name="Status"><c>"sent"</c>, <c>"friends"</c> or <c>"already"</c>.</param>
/// <param name="User">The other person, or null when the request did not target one.</param>
/// <param name="Request">The newly opened request on <c>"sent"</c>, otherwise null.</param>
public sealed record CloudFriendRequestResult(
    string Status,
    CloudUserSummary? User = null,
    CloudFriendRequest? Request = null)
{
    /// <summary>True when the send completed an existing reverse request and the two
    /// users are now friends — there is no outgoing request to show anyone.</summary>
    public bool BecameFriends => string.Equals(Status, "friends", StringComparison.Ordinal);
}
