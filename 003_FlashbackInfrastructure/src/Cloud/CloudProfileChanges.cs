/*
 * Defines a sealed record whose parameters all default to null, so a caller sets only the fields
 * it names, with string constants kept beside them.
 */
namespace Flashback.Infrastructure.Cloud;

/// <summary>Changes to a cloud profile. A null property leaves that field unchanged.</summary>
public sealed record CloudProfileChanges(
    string? Username = null,
    string? DisplayName = null,
    string? Bio = null,
    string? Avatar = null,
    string? Visibility = null,
    bool? ShowOnLinkClips = null,
    bool? ReactionsEnabled = null,
    DateOnly? BirthDate = null
)
{
    /// <summary>
    /// The record itself does not limit Avatar or Visibility to these constants.
    /// </summary>
    public const string ProviderAvatar = "provider";
    public const string NoAvatar = "none";
    public const string FriendsVisibility = "friends";
    public const string SignedInVisibility = "signed_in";
    public const string EveryoneVisibility = "everyone";
}
