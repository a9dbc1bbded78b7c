/*
 * Attached behaviour that keeps a read-only IsScrolled latch for an element whose inner
 * ScrollViewer has moved down. Setting Watch to true subscribes the element to bubbling
 * ScrollChanged and to tunneling wheel and key input. Scroll changes update the latch through
 * Next, and upward input at the top clears it through UnfoldsAtTop. The private Viewer and Watcher
 * properties link the element and the last viewer that scrolled in both directions. When that
 * viewer is hidden or shown, the latch is reset or derived again from its offset.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Flashback.App.Windows;

public static class ScrollState
{
    public static readonly DependencyProperty WatchProperty = DependencyProperty.RegisterAttached(
        "Watch", typeof(bool), typeof(ScrollState), new PropertyMetadata(false, OnWatchChanged));

    private static readonly DependencyPropertyKey IsScrolledPropertyKey = DependencyProperty.RegisterAttachedReadOnly(
        "IsScrolled", typeof(bool), typeof(ScrollState), new PropertyMetadata(false));

    public static readonly DependencyProperty IsScrolledProperty = IsScrolledPropertyKey.DependencyProperty;

    private static readonly DependencyProperty ViewerProperty = DependencyProperty.RegisterAttached(
        "Viewer", typeof(ScrollViewer), typeof(ScrollState));

    private static readonly DependencyProperty WatcherProperty = DependencyProperty.RegisterAttached(
        "Watcher", typeof(UIElement), typeof(ScrollState));

    /// <summary>
    /// Offset in pixels past which the latch is set regardless of its current state.
    /// </summary>
    internal const double CollapseAfter = 4;

    // 0.5 pixels absorbs fractional offsets while still returning at the top.
    internal const double ExpandAt = 0.5;

    public static bool GetWatch(DependencyObject element) => (bool)element.GetValue(WatchProperty);

    public static void SetWatch(DependencyObject element, bool value) => element.SetValue(WatchProperty, value);

    public static bool GetIsScrolled(DependencyObject element) => (bool)element.GetValue(IsScrolledProperty);

    internal static void SetIsScrolled(DependencyObject element, bool value) => element.SetValue(IsScrolledPropertyKey, value);

    /// <summary>
    /// Offset 3 with latch off stays off; 5 turns it on. With latch on, offset 2 keeps it on;
    /// offset 0.3 clears it when there is scrollable height, but keeps it when the scrollable
    /// height is 0.5 or less.
    /// </summary>
    internal static bool Next(bool current, double offset, double scrollable) =>
        offset > CollapseAfter || current && (offset > ExpandAt || scrollable <= ExpandAt);

    // Only a dedicated upward-input decision may clear the latch at the top.
    internal static bool UnfoldsAtTop(bool current, double offset) => current && offset <= ExpandAt;

    private static void OnWatchChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is not UIElement element)
            return;

        // Handlers are always removed first, so setting Watch to true twice does not subscribe
        // twice.
        element.RemoveHandler(ScrollViewer.ScrollChangedEvent, (ScrollChangedEventHandler)OnScrollChanged);
        element.PreviewMouseWheel -= OnPreviewMouseWheel;
        element.PreviewKeyDown -= OnPreviewKeyDown;

        if ((bool)args.NewValue)
        {
            element.AddHandler(ScrollViewer.ScrollChangedEvent, (ScrollChangedEventHandler)OnScrollChanged);
            element.PreviewMouseWheel += OnPreviewMouseWheel;
            element.PreviewKeyDown += OnPreviewKeyDown;
        }
        else
        {
            // Turning Watch off also unlinks the followed viewer and clears the latch.
            Forget(element);
            SetIsScrolled(element, false);
        }
    }

    private static void OnScrollChanged(object? sender, ScrollChangedEventArgs args)
    {
        // Horizontal-only changes are ignored; OriginalSource is the viewer that actually
        // scrolled, which may be nested inside the element.
        if (sender is not UIElement element || args.VerticalChange == 0 || args.OriginalSource is not ScrollViewer viewer)
            return;

        Follow(element, viewer);
        var current = GetIsScrolled(element);
        var next = Next(current, viewer.VerticalOffset, viewer.ScrollableHeight);
        SetIsScrolled(element, next);
    }

    // PreviewMouseWheel and PreviewKeyDown (tunneling) catch input before any
    // inner control observes it, so probe the attached viewer instead of
    // relying on event.OriginalSource.
    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs args)
    {
        // Positive wheel rotation means upward input. Downward input must not
        // clear the collapsed-header latch, even if the viewer is already at top.
        if (args.Delta <= 0)
            return;

        UnfoldAtTop(sender);
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs args)
    {
        // Arrow-right is excluded: it is a sideways input and must never clear
        // the collapsed-header state.
        if (args.Key is not (Key.Up or Key.PageUp or Key.Home))
            return;

        UnfoldAtTop(sender);
    }

    private static void UnfoldAtTop(object sender)
    {
        // Nothing to clear unless the latch is set.
        if (sender is not UIElement element || !GetIsScrolled(element))
            return;

        var viewer = element.GetValue(ViewerProperty) as ScrollViewer;
        // A missing or hidden viewer counts as offset 0, so upward input then clears the latch.
        var offset = viewer is { IsVisible: true } ? viewer.VerticalOffset : 0;
        if (UnfoldsAtTop(current: true, offset))
            SetIsScrolled(element, false);
    }

    /// <summary>
    /// Records the viewer on the element and the element on the viewer; IsVisibleChanged is hooked
    /// only when the viewer has no watcher yet, avoiding duplicate handlers.
    /// </summary>
    private static void Follow(UIElement element, ScrollViewer viewer)
    {
        if (ReferenceEquals(element.GetValue(ViewerProperty), viewer))
            return;

        element.SetValue(ViewerProperty, viewer);
        if (viewer.GetValue(WatcherProperty) is null)
            viewer.IsVisibleChanged += OnViewerVisibleChanged;
        viewer.SetValue(WatcherProperty, element);
    }

    /// <summary>
    /// Unhooks the followed viewer and removes both links.
    /// </summary>
    private static void Forget(UIElement element)
    {
        if (element.GetValue(ViewerProperty) is ScrollViewer viewer)
        {
            viewer.IsVisibleChanged -= OnViewerVisibleChanged;
            viewer.ClearValue(WatcherProperty);
        }

        element.ClearValue(ViewerProperty);
    }

    private static void OnViewerVisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
        // Rest while hidden, then re-derive from the attached viewer's actual offset.
        if (sender is not ScrollViewer viewer || viewer.GetValue(WatcherProperty) is not UIElement element || !GetWatch(element))
            return;

        // On showing, the state is recomputed as if unlatched, so only an offset above 4 latches;
        // offset 2 gives false.
        if ((bool)args.NewValue)
        {
            element.SetValue(ViewerProperty, viewer);
            SetIsScrolled(element, Next(false, viewer.VerticalOffset, viewer.ScrollableHeight));
        }
        else if (ReferenceEquals(element.GetValue(ViewerProperty), viewer))
        {
            SetIsScrolled(element, false);
        }
    }
}
