namespace Flashback.Infrastructure.Cloud;

/// <summary>The cloud's current legal documents and what the signed-in account's
/// acceptance record says about them.</summary>
/// <param name="TermsVersion">The version the service currently serves as its Terms.</param>
/// <param name="PrivacyVersion">The version the service currently serves as its Privacy
/// Policy.</param>
/// <param name="Current">True when the account's accepted record includes both of those
/// exact versions; false forces the client's accept-first gate regardless of what it
/// locally knows.</param>
/// <param name="AcceptedAt">When the account last accepted those exact versions, in
/// UTC — <c>null</c> when it never has.</param>
public sealed record CloudLegalState(
    string TermsVersion,
    string PrivacyVersion,
    bool Current,
    DateTimeOffset? AcceptedAt,
    string? Version = null,
    string? PrivacyContentHash = null,
    string? TermsContentHash = null,
    int AgeMinimum = 0);
