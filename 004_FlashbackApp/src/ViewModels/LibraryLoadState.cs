namespace Flashback.App.ViewModels;

/// <summary>How the cloud library's load is going, which decides what the window shows.</summary>
public enum LibraryLoadState
{
    /// <summary>Asking FlashbackCloud; the pane shows a loading hint rather than an empty state.</summary>
    Loading,

    /// <summary>Loaded and genuinely empty; the pane says the account has no uploads.</summary>
    ReadyEmpty,

    /// <summary>Loaded with at least one clip; the full library view is up.</summary>
    Ready,

    /// <summary>The load failed.</summary>
    Error
}
