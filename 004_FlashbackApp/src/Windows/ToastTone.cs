namespace Flashback.App.Windows;

/// <summary>How a toast is presented.</summary>
public enum ToastTone
{
    /// <summary>
    /// Tones a toast can use.
    /// </summary>
    Success,
    Info,
    Danger
}
