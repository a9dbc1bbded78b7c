using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Flashback.Core.Models;

namespace Flashback.App.Windows;

/// <summary>
/// Shell behavior extracted from <see cref="MainWindow"/> (Core Logic Minimization): filtering and
/// control discovery are stateless functions the window wires to its search box and capture list.
/// </summary>
internal static class CaptureCardMenu
{
    /// <summary>
    /// The menu's own button. The menu is declared off the tile in XAML; opening it from the tile's
    /// right-click would hide this one, so locating it is needed wherever the card engages.
    /// </summary>
    internal static Button? FindMenuButton(ItemsControl list, DependencyObject? source)
    {
        // This only works for a source inside a ListBoxItem whose data is a ClipItem; anything
        // else gives null.
        if (source is null
            || list.ContainerFromElement(source) is not ListBoxItem { DataContext: ClipItem clip } itemContainer)
            return null;

        // Interactive children (rename, remove, the menu button) own their own right-click; only the
        // card surface engages the tile.
        for (var element = source; element is not null && element != itemContainer; element = ParentOf(element))
        {
            // Walking stops at the item container, so a context menu further up the tree never
            // blocks the tile.
            if (element is FrameworkElement { ContextMenu: not null })
                return null;
        }

        return FindMenuButtonIn(itemContainer, clip);
    }

    /// <summary>Ctrl+F focuses the capture filter (Search Shortcut Correctness, issue 3566).</summary>
    internal static bool IsSearchShortcut(Key key, ModifierKeys modifiers) =>
        key == Key.F && modifiers == ModifierKeys.Control;

    /// <summary>
    /// Escape clears a non-empty filter and re-enumerates the full list; with no filter it is a no-op
    /// so it never swallows normal key handling.
    /// </summary>
    internal static bool ShouldClearSearch(Key key, ModifierKeys modifiers, string? text) =>
        key == Key.Escape && modifiers == ModifierKeys.None && !string.IsNullOrEmpty(text);

    /// <summary>
    /// This is a depth-first search that returns the first match, and it returns null when no
    /// button in the subtree qualifies.
    /// </summary>
    private static Button? FindMenuButtonIn(DependencyObject parent, ClipItem clip)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            // The Tag must be this exact clip instance, so a button bound to another clip in a
            // nested template is never matched.
            if (child is Button { ContextMenu: not null } button && button.Tag == clip)
                return button;

            if (FindMenuButtonIn(child, clip) is { } found)
                return found;
        }

        return null;
    }

    /// <summary>
    /// Elements outside the visual tree, such as text content elements, have no visual parent, so
    /// the walk moves up through the logical tree instead.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject child) =>
        child is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(child)
            : LogicalTreeHelper.GetParent(child);
}
