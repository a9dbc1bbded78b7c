namespace Flashback.App.Windows;

/// <summary>The two key-label sizes a shortcut indicator offers.</summary>
public enum ShortcutKeysSize
{
    /// <summary>
    /// Key labels shown at the smaller size.
    /// </summary>
    Small,
    Regular
}
