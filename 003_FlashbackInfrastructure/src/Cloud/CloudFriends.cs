using System;
using System.Collections.Generic;

namespace Flashback.Infrastructure.Cloud;

/// <summary>A friend out of <c>GET /api/friends</c> - the user and when the friendship was made.</summary>
public sealed record CloudFriend(CloudUserSummary User, DateTimeOffset Since);

/// <summary>One <c>GET /api/friends</c> page: the friendships and the cursor for the next page.</summary>
public sealed record CloudFriendsPage(IReadOnlyList<CloudFriend> Friends, string? Next);

/// <summary>An incoming friend request out of <c>GET /api/friends/requests</c>.</summary>
public sealed record CloudFriendRequest(string Id, CloudUserSummary User, DateTimeOffset CreatedAt);
