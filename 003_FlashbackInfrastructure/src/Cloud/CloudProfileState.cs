/*
 * Two immutable records: a public user summary, and an owner's profile state that bundles the
 * profile with extra context.
 */
namespace Flashback.Infrastructure.Cloud;

/// <summary>Public-safe user-summary projection. Excludes email, PII, restriction detail.</summary>
public sealed record CloudUserSummary(string UserId, string Username, string DisplayName, string? AvatarUrl, string Badge, bool Limited);

/// <summary>
/// Extends a CloudProfile with a nullable display-name suggestion, an age band and read-only
/// visibility choices.
/// </summary>
public sealed record CloudProfileState(
    CloudProfile Profile,
    string? SuggestedDisplayName,
    bool ProviderPictureAvailable,
    string AgeBand,
    IReadOnlyList<string> VisibilityChoices);
