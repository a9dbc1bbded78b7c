namespace Flashback.App.Windows;

/// <summary>How a surface should present its request, so tone and messages travel together.</summary>
public enum FlashbackDialogTone
{
    /// <summary>
    /// Tones a dialog can use.
    /// </summary>
    Neutral,
    Danger,
    Warning,
    Success,
    Error
}
