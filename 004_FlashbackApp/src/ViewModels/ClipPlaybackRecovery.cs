namespace Flashback.App.ViewModels;

/// <summary>How the player should recover from an error.</summary>
public enum ClipPlaybackRecovery
{
    /// <summary>
    /// The player does nothing to recover.
    /// </summary>
    None,
    Retry,
    /// <summary>
    /// Sends the viewer to the web player.
    /// </summary>
    OpenOnWeb,
    ShowError
}
