using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Flashback.Infrastructure.Cloud;

/// <summary>
/// The account's subscription lifecycle state: status, how far it is paid,
/// any payment grace window, a hold, and whether it ends at the period's close.
/// </summary>
public sealed record CloudSubscription(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("paidThrough")] DateTimeOffset? PaidThrough,
    [property: JsonPropertyName("graceUntil")] DateTimeOffset? GraceUntil,
    [property: JsonPropertyName("hold")] string? Hold = null,
    [property: JsonPropertyName("cancelAtPeriodEnd")] bool? CancelAtPeriodEnd = null,
    [property: JsonPropertyName("endsAt")] DateTimeOffset? EndsAt = null)
{
    /// <summary>
    /// Whether the subscription still exists on the billing side, including
    /// states that need payment attention.
    /// </summary>
    public bool IsLive => Status is "active"
        or "trialing"
        or "past_due"
        or "incomplete"
        or "unpaid"
        or "paused";
}

/// <summary>A plan granted to the account, with its optional expiry and kind.</summary>
public sealed record CloudGrant(
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("kind")] string? Kind = null)
{
    /// <summary>Whether the grant is of the "owner" kind.</summary>
    public bool IsOwner => string.Equals(Kind, "owner", StringComparison.Ordinal);
}

/// <summary>The outcome of a plan change: its direction, the old and new plan, and the updated account.</summary>
public sealed record CloudPlanChange(
    [property: JsonPropertyName("change")] string Change,
    [property: JsonPropertyName("from")] string From,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("account")] CloudAccount Account)
{
    /// <summary>Whether the change moved the account to a higher plan.</summary>
    public bool IsUpgrade => string.Equals(Change, "upgrade", StringComparison.Ordinal);
}

/// <summary>
/// The signed-in account: id, display name, avatar hash, plan, cloud storage,
/// subscription, billing rights, legal acceptance, and optional grant, profile,
/// age band, pending friend requests, and notices. Agreement status is taken
/// from the server as-is, never inferred.
/// </summary>
public sealed record CloudAccount(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("avatarHash")] string? AvatarHash,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("storage")] CloudStorage Storage,
    [property: JsonPropertyName("subscription")] CloudSubscription Subscription,
    [property: JsonPropertyName("canManageBilling")] bool CanManageBilling,
    [property: JsonPropertyName("legal")] CloudLegalPolicy Legal,
    [property: JsonPropertyName("grant")] CloudGrant? Grant = null,
    [property: JsonPropertyName("profile")] CloudProfile? Profile = null,
    [property: JsonPropertyName("ageBand")] string? AgeBand = null,
    [property: JsonPropertyName("pendingFriendRequests")] int PendingFriendRequests = 0,
    [property: JsonPropertyName("notices")] IReadOnlyList<CloudModerationNotice>? Notices = null);
