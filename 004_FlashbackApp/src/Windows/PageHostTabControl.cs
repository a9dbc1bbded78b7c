using System.Windows;
using System.Windows.Controls;

namespace Flashback.App.Windows;

/// <summary>
/// Holds the window's pages as tabs without a tab strip: the rail navigation chooses the page,
/// so each tab header is collapsed while its content still shows when selected.
/// </summary>
public sealed class PageHostTabControl : TabControl
{
    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        base.PrepareContainerForItemOverride(element, item);
        if (element is TabItem tab)
        {
            tab.Visibility = Visibility.Collapsed;
        }
    }
}
