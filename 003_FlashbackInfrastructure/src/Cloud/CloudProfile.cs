namespace Flashback.Infrastructure.Cloud;

/// <summary>The user's own (owner-faced) profile. Never includes email, tokens, or PII restricted detail.</summary>
public sealed record CloudProfile(
    string UserId,
    string Username,
    string DisplayName,
    string? Bio,
    string? AvatarUrl,
    string AvatarKind,
    string Badge,
    string Visibility,
    bool ShowOnLinkClips,
    bool ReactionsEnabled,
    bool Hidden,
    DateTimeOffset? LockedUntil,
    bool AvatarLocked,
    DateTimeOffset? UsernameChangeAvailableAt);
