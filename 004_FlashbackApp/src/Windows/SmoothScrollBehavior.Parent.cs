using System.Windows;
using System.Windows.Media;

namespace Flashback.App.Windows;

public static partial class SmoothScroll
{
    /// <summary>
    /// The element a wheel or click travels out to: the visual parent where there is one, else the
    /// logical parent, so text runs and content inside templates still reach their viewer.
    /// </summary>
    internal static DependencyObject? GetParent(DependencyObject element) =>
        element is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element)
            : LogicalTreeHelper.GetParent(element);
}
