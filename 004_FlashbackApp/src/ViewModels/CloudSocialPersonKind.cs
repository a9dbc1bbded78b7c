namespace Flashback.App.ViewModels;

/// <summary>Which of FlashbackCloud's relationship collections a person row came from.</summary>
public enum CloudSocialPersonKind
{
    /// <summary>
    /// The person is in the friends list.
    /// </summary>
    Friend,
    Incoming,
    Outgoing,
    Blocked
}
