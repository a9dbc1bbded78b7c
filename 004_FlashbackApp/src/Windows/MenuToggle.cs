using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Flashback.App.Windows;

/// <summary>Opens a button's or a card's context menu from code.</summary>
internal static class MenuToggle
{
    /// <summary>A second press on the same button closes the menu it opened.</summary>
    internal static void Toggle(ContextMenu menu, FrameworkElement target, Action<ContextMenu> place)
    {
        if (menu.IsOpen)
        {
            menu.IsOpen = false;
            return;
        }

        menu.PlacementTarget = target;
        menu.Placement = PlacementMode.Bottom;
        place(menu);
        menu.IsOpen = true;
    }

    internal static void OpenAtPointer(ContextMenu menu, FrameworkElement source)
    {
        menu.PlacementTarget = source;
        menu.Placement = PlacementMode.MousePoint;
        menu.HorizontalOffset = 0;
        menu.IsOpen = true;
    }
}
