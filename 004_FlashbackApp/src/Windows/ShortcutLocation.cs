namespace Flashback.App.Windows;

/// <summary>Where a shortcut to the app can live.</summary>
internal enum ShortcutLocation
{
    /// <summary>
    /// Places a shortcut can be created.
    /// </summary>
    Desktop,
    Startup,
    StartMenu,
    Pinned
}
