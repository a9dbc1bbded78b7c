namespace Flashback.App.ViewModels;

/// <summary>
/// The main sidebar's sections, in the order its buttons stack.
/// </summary>
public enum CloudSocialSection
{
    /// <summary>
    /// The signed-in user's own uploads.
    /// </summary>
    MyClips,

    /// <summary>
    /// Uploads shown in the feed.
    /// </summary>
    Feed,

    /// <summary>Friends, incoming and outgoing requests, and blocked people.</summary>
    Friends,

    /// <summary>Signing out and deleting this account.</summary>
    Account
}
