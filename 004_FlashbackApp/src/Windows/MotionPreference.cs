using System.Windows;

namespace Flashback.App.Windows;

/// <summary>
/// Follows the Windows setting "Show animations in Windows": with it off, the app does not animate.
/// </summary>
public static class MotionPreference
{
    public static bool IsEnabled => SystemParameters.ClientAreaAnimation;

    /// <summary>
    /// An animation's length; nothing when animations are off.
    /// </summary>
    public static Duration Scaled(int milliseconds) =>
        new(IsEnabled ? TimeSpan.FromMilliseconds(milliseconds) : TimeSpan.Zero);
}
