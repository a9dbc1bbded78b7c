namespace Flashback.App.Windows;

/// <summary>How a shortcut message is presented.</summary>
public enum ShortcutMessageTone
{
    /// <summary>
    /// Tones a shortcut message can use.
    /// </summary>
    Hint,
    Pending,
    Warning,
    Problem
}
