/*
 * Adds eased mouse-wheel scrolling to any ScrollViewer whose IsEnabled attached property is true.
 * A preview wheel event starts at the event source and walks up toward the root, looking for the
 * first enabled viewer that can actually move. Shift asks for horizontal movement. Otherwise the
 * viewer tries vertical first, then horizontal if its vertical scroll bar is disabled, then the
 * ForwardWheelTo target. The chosen delta goes to a per-viewer ScrollAnimationState, which is kept
 * in a private attached property. That state steps the offset toward its target on every
 * CompositionTarget.Rendering frame, except for item-scrolled lists, which jump whole items. A
 * mouse-down, a key press, unloading or disabling the property stops the state and discards it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WpfKeyboard = System.Windows.Input.Keyboard;

namespace Flashback.App.Windows;

/// <summary>
/// Smooths mouse-wheel scrolling without changing the content host's coordinates.
/// The viewer remains source-of-truth; rendering only eases the gap toward target.
/// </summary>
public static partial class SmoothScroll
{
    internal enum ScrollAxis
    {
        Vertical,
        Horizontal
    }

    /// <summary>
    /// Distances at or below 0.1 count as no movement, both when testing whether a viewer can move
    /// and when AnimateBy decides it has nothing to do.
    /// </summary>
    private const double OffsetTolerance = 0.1;

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(SmoothScroll),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Created lazily by GetOrCreateState and cleared by StopAnimation, so the first wheel event
    /// after a stop starts again from the viewer's real offset with no stale target or item
    /// remainder.
    /// </summary>
    private static readonly DependencyProperty AnimationStateProperty =
        DependencyProperty.RegisterAttached(
            "AnimationState",
            typeof(ScrollAnimationState),
            typeof(SmoothScroll));

    /// <summary>
    /// Names another viewer that receives a vertical wheel movement once this
    /// viewer can no longer move in that direction.
    /// </summary>
    public static readonly DependencyProperty ForwardWheelToProperty =
        DependencyProperty.RegisterAttached(
            "ForwardWheelTo",
            typeof(UIElement),
            typeof(SmoothScroll));

    public static UIElement? GetForwardWheelTo(DependencyObject element)
    {
        return (UIElement?)element.GetValue(ForwardWheelToProperty);
    }

    public static void SetForwardWheelTo(DependencyObject element, UIElement? value)
    {
        element.SetValue(ForwardWheelToProperty, value);
    }

    public static void SetIsEnabled(DependencyObject element, bool value)
    {
        element.SetValue(IsEnabledProperty, value);
    }

    public static bool GetIsEnabled(DependencyObject element)
    {
        return (bool)element.GetValue(IsEnabledProperty);
    }

    /// <summary>
    /// Returns a pixel offset change whose sign is opposite to the wheel delta. With a 600px
    /// viewport and 3 lines, 600*0.14=84 is inside 72..120, so 84*3/3=84px per notch, and a +120
    /// delta gives -84. With a 1000px viewport, 140 clamps to 120, and -240 gives +240. A negative
    /// line count moves 88% of the viewport per notch.
    /// </summary>
    internal static double CalculateWheelOffsetDelta(
        int wheelDelta,
        double viewportSize,
        int wheelLines)
    {
        // Zero, non-positive or non-finite inputs yield 0, and CanMove rejects a zero delta, so
        // such a wheel event is left unhandled.
        if (wheelDelta == 0 || wheelLines == 0 ||
            viewportSize <= 0 || !double.IsFinite(viewportSize))
        {
            return 0;
        }

        var pixelsPerNotch = wheelLines < 0
            ? viewportSize * 0.88
            : Math.Clamp(viewportSize * 0.14, 72, 120) * Math.Max(1, wheelLines) / 3;

        // A positive WheelDelta means scrolling up, so content offset decreases.
        return -(wheelDelta / 120.0) * pixelsPerNotch;
    }

    /// <summary>
    /// Converts the same velocity-aware pixel delta into the ScrollViewer's active unit.
    /// Continuous per-item displacement keeps fast flicks fluid; ordinary notches still
    /// move at least one complete row.
    /// </summary>
    internal static double CalculateWheelItemDelta(
        int wheelDelta,
        double viewportPixels,
        double viewportItems,
        int wheelLines)
    {
        // The pixel distance is turned into items using the average pixels per item. With 600px
        // and 10 items (60px each) and 3 lines, a 120 notch is -84px, and itemsPerPixel becomes
        // 84/60=1.4, which rounds to -1 item. A 40 delta is -28px, or -0.467 items, and AnimateBy
        // accumulates it.
        var pixelDelta = CalculateWheelOffsetDelta(
            wheelDelta, viewportPixels, wheelLines);
        if (pixelDelta == 0) return 0;

        // If the item count is not positive or not finite, the fallback is one item per 120 of
        // wheel delta.
        var itemsPerPixel = viewportItems > 0 && double.IsFinite(viewportItems)
            ? Math.Abs(pixelDelta) / (viewportPixels / viewportItems)
            : Math.Abs(wheelDelta) / 120.0;
        return Math.Sign(pixelDelta) * (Math.Abs(wheelDelta) >= 120
            ? Math.Max(1, Math.Round(itemsPerPixel))
            : itemsPerPixel);
    }

    /// <summary>
    /// True only when the templated parent ItemsControl scrolls by whole items. In that mode
    /// VerticalOffset, ViewportHeight and ScrollableHeight are counted in items, not pixels.
    /// </summary>
    internal static bool ScrollsByItem(ScrollViewer viewer)
    {
        return viewer.CanContentScroll && viewer.TemplatedParent is ItemsControl owner
               && VirtualizingPanel.GetScrollUnit(owner) == ScrollUnit.Item;
    }

    /// <summary>
    /// In item mode ViewportHeight is an item count, so ActualHeight supplies the pixel height
    /// instead.
    /// </summary>
    internal static double ViewportPixelHeight(ScrollViewer viewer)
    {
        return ScrollsByItem(viewer) ? viewer.ActualHeight : viewer.ViewportHeight;
    }

    /// <summary>
    /// The result is in the same unit as VerticalOffset: items in item mode, pixels otherwise.
    /// </summary>
    private static double VerticalWheelDelta(ScrollViewer viewer, int wheelDelta)
    {
        return ScrollsByItem(viewer)
            ? CalculateWheelItemDelta(
                wheelDelta,
                viewer.ActualHeight,
                viewer.ViewportHeight,
                SystemParameters.WheelScrollLines)
            : CalculateWheelOffsetDelta(
                wheelDelta,
                viewer.ViewportHeight,
                SystemParameters.WheelScrollLines);
    }

    /// <summary>
    /// Math.Max(0, maximum) keeps the range valid when there is nothing to scroll, because
    /// Math.Clamp throws if its minimum exceeds its maximum. For example, base 950 plus 84 with
    /// maximum 1000 gives 1000.
    /// </summary>
    internal static double CalculateTarget(
        double baseOffset,
        double offsetDelta,
        double maximum)
    {
        return Math.Clamp(baseOffset + offsetDelta, 0, Math.Max(0, maximum));
    }

    /// <summary>
    /// Snaps smooth animation frames to the active display's device-pixel lattice.
    /// Logical offsets such as 0.1px remain valid, but rendering them can blend a
    /// stable row into its neighbor; the settled target is already exact.
    /// </summary>
    internal static double SnapOffsetToDevicePixel(double offset, double dpiScale)
    {
        // Non-finite offsets and non-positive or non-finite scales are passed through unchanged.
        if (!double.IsFinite(offset) || !double.IsFinite(dpiScale) || dpiScale <= 0)
        {
            return offset;
        }

        // At 150% scaling, 10.3 becomes 15.45 device pixels, rounds to 15, and returns 10.0.
        return Math.Round(offset * dpiScale, MidpointRounding.AwayFromZero) / dpiScale;
    }

    internal static bool CanMove(
        double baseOffset,
        double maximum,
        double offsetDelta)
    {
        // Backward movement needs room above 0, forward movement needs room below the maximum, and
        // any delta within ±0.1, including 0, counts as no movement.
        if (offsetDelta < -OffsetTolerance)
        {
            return baseOffset > OffsetTolerance;
        }

        return offsetDelta > OffsetTolerance &&
               baseOffset < maximum - OffsetTolerance;
    }

    /// <summary>
    /// Computes 1-(1-p)^3 after clamping p to 0..1. At p=0.5 it gives 0.875, so most of the
    /// distance is covered early in the animation.
    /// </summary>
    internal static double EaseOutCubic(double progress)
    {
        var clamped = Math.Clamp(progress, 0, 1);
        var inverse = 1 - clamped;
        return 1 - inverse * inverse * inverse;
    }

    private static void OnIsEnabledChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        // The property is accepted on any element but only acts on a ScrollViewer.
        if (sender is not ScrollViewer viewer)
        {
            return;
        }

        if ((bool)args.NewValue)
        {
            viewer.PreviewMouseWheel += OnPreviewMouseWheel;
            viewer.PreviewMouseDown += OnPreviewMouseDown;
            viewer.PreviewKeyDown += OnPreviewKeyDown;
            viewer.Unloaded += OnUnloaded;
        }
        else
        {
            viewer.PreviewMouseWheel -= OnPreviewMouseWheel;
            viewer.PreviewMouseDown -= OnPreviewMouseDown;
            viewer.PreviewKeyDown -= OnPreviewKeyDown;
            viewer.Unloaded -= OnUnloaded;
            // Disabling also ends any running animation, so no Rendering handler outlives the
            // behavior.
            StopAnimation(viewer);
        }
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs args)
    {
        // Wheel events that are already handled, and any wheel with Control held, are left to
        // other handlers untouched.
        if (args.Handled ||
            WpfKeyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            return;
        }

        var horizontalRequested = WpfKeyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        var target = FindScrollTarget(
            args.OriginalSource as DependencyObject,
            args.Delta,
            horizontalRequested);
        if (target is null)
        {
            return;
        }

        var (viewer, axis, offsetDelta) = target.Value;
        var state = GetOrCreateState(viewer);
        // The event is marked handled only when AnimateBy accepted the movement. Otherwise the
        // ScrollViewer's default wheel handling still runs.
        if (state.AnimateBy(axis, offsetDelta))
        {
            args.Handled = true;
        }
    }

    private static void OnPreviewMouseDown(object sender, MouseButtonEventArgs args)
    {
        // Pressing a mouse button or key inside stops every animated viewer from the source up to
        // the root. The content stays where the last frame put it, and the next input starts from
        // there.
        StopAnimationsAlongPath(args.OriginalSource as DependencyObject);
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs args)
    {
        StopAnimationsAlongPath(args.OriginalSource as DependencyObject);
    }

    private static void OnUnloaded(object sender, RoutedEventArgs args)
    {
        if (sender is ScrollViewer viewer)
        {
            // Stopping here detaches the static Rendering subscription, which would otherwise keep
            // the state and viewer referenced.
            StopAnimation(viewer);
        }
    }

    /// <summary>
    /// Returns the innermost enabled viewer on the parent chain that can move, with its axis and a
    /// delta in that viewer's unit, or null if none can.
    /// </summary>
    private static (ScrollViewer Viewer, ScrollAxis Axis, double OffsetDelta)? FindScrollTarget(
        DependencyObject? origin,
        int wheelDelta,
        bool horizontalRequested)
    {
        for (var current = origin; current is not null; current = GetParent(current))
        {
            if (current is not ScrollViewer viewer || !GetIsEnabled(viewer))
            {
                continue;
            }

            // An explicit horizontal gesture must not be swallowed by this viewer
            // merely because its vertical scroll range is already exhausted.
            if (horizontalRequested)
            {
                // Horizontal movement always uses pixel deltas against ViewportWidth. Item mode
                // applies only to the vertical axis.
                var requestedOffsetDelta = CalculateWheelOffsetDelta(
                    wheelDelta,
                    viewer.ViewportWidth,
                    SystemParameters.WheelScrollLines);
                if (CanViewerMove(viewer, ScrollAxis.Horizontal, requestedOffsetDelta))
                {
                    return (viewer, ScrollAxis.Horizontal, requestedOffsetDelta);
                }
                continue;
            }

            var offsetDelta = VerticalWheelDelta(viewer, wheelDelta);
            if (CanViewerMove(viewer, ScrollAxis.Vertical, offsetDelta))
            {
                return (viewer, ScrollAxis.Vertical, offsetDelta);
            }

            // A viewer without vertical scrolling turns the plain wheel into
            // horizontal movement.
            if (viewer.VerticalScrollBarVisibility == ScrollBarVisibility.Disabled)
            {
                var horizontalOffsetDelta = CalculateWheelOffsetDelta(
                    wheelDelta,
                    viewer.ViewportWidth,
                    SystemParameters.WheelScrollLines);
                if (CanViewerMove(viewer, ScrollAxis.Horizontal, horizontalOffsetDelta))
                {
                    return (viewer, ScrollAxis.Horizontal, horizontalOffsetDelta);
                }
            }

            // A viewer may name exactly one other viewer to forward to; targets on
            // the current path are rejected, which prevents cycles.
            var forwardTarget = FindForwardTarget(viewer, origin);
            if (forwardTarget is not null)
            {
                // The delta is recomputed from the forward target's own viewport and unit instead
                // of reusing the source viewer's value.
                var forwardedOffsetDelta = VerticalWheelDelta(forwardTarget, wheelDelta);
                if (CanViewerMove(forwardTarget, ScrollAxis.Vertical, forwardedOffsetDelta))
                {
                    return (forwardTarget, ScrollAxis.Vertical, forwardedOffsetDelta);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The route must be visible. It may itself be a ScrollViewer or contain one, and the viewer
    /// found must have IsEnabled set.
    /// </summary>
    private static ScrollViewer? FindForwardTarget(
        ScrollViewer page,
        DependencyObject? origin)
    {
        if (GetForwardWheelTo(page) is not UIElement route || !route.IsVisible)
        {
            return null;
        }

        var target = route as ScrollViewer ?? FindDescendantScrollViewer(route);
        if (target is null || !GetIsEnabled(target))
        {
            return null;
        }

        // Do not forward upward into the current viewer or any of its ancestors.
        for (var current = origin; current is not null; current = GetParent(current))
        {
            if (ReferenceEquals(current, target))
            {
                return null;
            }
        }

        return target;
    }

    /// <summary>
    /// Searches depth-first in child order and returns the first viewer met, without looking inside
    /// it for nested viewers. Returns null if there is none.
    /// </summary>
    private static ScrollViewer? FindDescendantScrollViewer(DependencyObject parent)
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var currentIndex = 0; currentIndex < count; currentIndex++)
        {
            var child = VisualTreeHelper.GetChild(parent, currentIndex);
            if (child is ScrollViewer viewer)
            {
                return viewer;
            }

            if (FindDescendantScrollViewer(child) is { } nestedViewer)
            {
                return nestedViewer;
            }
        }

        return null;
    }

    private static bool CanViewerMove(
        ScrollViewer viewer,
        ScrollAxis axis,
        double offsetDelta)
    {
        // Half an item is the tolerance in item mode, in place of the 0.1px used for pixel
        // offsets.
        if (axis == ScrollAxis.Vertical && ScrollsByItem(viewer))
        {
            // `ScrollInfo.VerticalOffset` of an item-virtualized viewer is the item
            // index; comparing it to pixels silently disables reversal at the top.
            return offsetDelta < 0
                ? viewer.VerticalOffset > 0.5
                : offsetDelta > 0 &&
                  viewer.VerticalOffset < viewer.ScrollableHeight - 0.5;
        }

        // A target remains authoritative while the animation is still catching up;
        // this allows a fast burst of notches to accumulate instead of no-op at the
        // current interpolated offset. A settled target immediately permits reversal.
        var state = viewer.GetValue(AnimationStateProperty) as ScrollAnimationState;
        // While the same axis is animating, the running target is the base. This matches how
        // AnimateBy chains notches.
        var baseOffset = state?.GetTarget(axis) ?? GetOffset(viewer, axis);
        return CanMove(baseOffset, GetMaximum(viewer, axis), offsetDelta);
    }

    private static void StopAnimationsAlongPath(DependencyObject? origin)
    {
        for (var current = origin; current is not null; current = GetParent(current))
        {
            if (current is ScrollViewer viewer)
            {
                StopAnimation(viewer);
            }
        }
    }

    private static ScrollAnimationState GetOrCreateState(ScrollViewer viewer)
    {
        // The state is created once per viewer and reused until StopAnimation clears it.
        if (viewer.GetValue(AnimationStateProperty) is ScrollAnimationState state)
        {
            return state;
        }

        state = new ScrollAnimationState(viewer);
        viewer.SetValue(AnimationStateProperty, state);
        return state;
    }

    private static void StopAnimation(ScrollViewer viewer)
    {
        if (viewer.GetValue(AnimationStateProperty) is not ScrollAnimationState state)
        {
            return;
        }

        state.Stop();
        // Clearing drops the target and any leftover item fraction along with the subscription.
        viewer.ClearValue(AnimationStateProperty);
    }

    private static double GetOffset(ScrollViewer viewer, ScrollAxis axis)
    {
        return axis == ScrollAxis.Vertical ? viewer.VerticalOffset : viewer.HorizontalOffset;
    }

    private static double GetMaximum(ScrollViewer viewer, ScrollAxis axis)
    {
        return axis == ScrollAxis.Vertical ? viewer.ScrollableHeight : viewer.ScrollableWidth;
    }

    /// <summary>
    /// Owned by exactly one viewer. The fields describe the current animation segment: the start
    /// time, the duration, the start offset and the axis. _itemRemainder carries a fraction of an
    /// item between wheel events in item mode.
    /// </summary>
    private sealed class ScrollAnimationState
    {
        private readonly ScrollViewer _viewer;
        private long _startedAt;
        private double _durationSeconds;
        private double _startOffset;
        private ScrollAxis _axis;
        private bool _isRunning;
        private double _itemRemainder;

        public ScrollAnimationState(ScrollViewer viewer)
        {
            _viewer = viewer;
        }

        public double TargetOffset { get; private set; }

        public bool AnimateBy(ScrollAxis axis, double offsetDelta)
        {
            var currentOffset = GetOffset(_viewer, axis);
            var maximum = GetMaximum(_viewer, axis);
            // While the same axis is running, the new delta is added to the pending target, not to
            // the current offset. If a run is heading to 300px, another 84px notch aims for 384.
            var baseOffset = _isRunning && _axis == axis ? TargetOffset : currentOffset;

            if (axis == ScrollAxis.Vertical && ScrollsByItem(_viewer))
            {
                // ItemsPresenter offsets are item indices, so the animation is deliberately
                // bypassed here: a non-integral pixel frame would jump another full row. Keep
                // fractional pixel wheels accumulated until one real item boundary has passed;
                // the virtualizer then loads, measures, and allocates that row once.
                Stop();
                // A change of direction discards the leftover fraction so it cannot cancel the new
                // movement. Math.Sign(0) is 0, so the first delta after a reset also takes this
                // branch harmlessly.
                if (Math.Sign(offsetDelta) != Math.Sign(_itemRemainder))
                {
                    _itemRemainder = 0;
                }

                _itemRemainder += offsetDelta;
                // Fractions add up until one whole item is crossed. For example, 0.47+0.47=0.94
                // does not move, and another 0.47 makes 1.41, which moves one item and keeps 0.41.
                // Truncate rounds toward zero, so negative values behave the same way.
                var itemDelta = Math.Truncate(_itemRemainder);
                if (itemDelta != 0)
                {
                    _itemRemainder -= itemDelta;
                    // The jump is applied from the current item offset and rounded, so the offset
                    // stays a whole item index.
                    _viewer.ScrollToVerticalOffset(Math.Round(
                        CalculateTarget(currentOffset, itemDelta, maximum)));
                }
                // The wheel event counts as consumed even when no item boundary has been crossed
                // yet.
                return true;
            }

            var target = CalculateTarget(baseOffset, offsetDelta, maximum);
            if (Math.Abs(target - currentOffset) <= OffsetTolerance)
            {
                // Returning false lets the wheel event reach the default handling when the clamped
                // target equals the current position.
                return false;
            }

            if (_isRunning && _axis != axis)
            {
                // Switching axis ends the old run. The subscription below then attaches again,
                // because _isRunning is now false.
                Stop();
            }

            _axis = axis;
            // Each accepted notch restarts the curve from the content's present position and at
            // the current time, so movement continues smoothly without jumping back.
            _startOffset = currentOffset;
            TargetOffset = target;
            // The duration grows with distance. 84px gives 0.13+84/1800≈0.177s, 240px would give
            // 0.263s and is clamped to 0.22s, and very short moves get 0.14s.
            _durationSeconds = Math.Clamp(
                0.13 + Math.Abs(TargetOffset - _startOffset) / 1800.0,
                0.14,
                0.22);
            _startedAt = System.Diagnostics.Stopwatch.GetTimestamp();

            // Subscribing only on the first start stops repeated notches from adding duplicate
            // frame handlers.
            if (!_isRunning)
            {
                CompositionTarget.Rendering += OnRendering;
                _isRunning = true;
            }

            return true;
        }

        public double? GetTarget(ScrollAxis axis)
        {
            // Returns null when idle or animating the other axis, so callers fall back to the
            // viewer's live offset.
            return _isRunning && _axis == axis ? TargetOffset : null;
        }

        public void Stop()
        {
            // Safe to call repeatedly. It does not move the viewer.
            if (!_isRunning)
            {
                return;
            }

            CompositionTarget.Rendering -= OnRendering;
            _isRunning = false;
        }

        private void OnRendering(object? sender, EventArgs args)
        {
            // A viewer that left the tree stops animating on the next frame.
            if (!_viewer.IsLoaded)
            {
                Stop();
                return;
            }

            // The elapsed time is a fraction of the duration. Once it reaches 1, the last frame
            // writes the target itself.
            var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(_startedAt).TotalSeconds / _durationSeconds;
            if (elapsed >= 1)
            {
                ScrollTo(TargetOffset);
                Stop();
                return;
            }

            // Hiding a viewer can clamp its offset without running a mouse event. Keep
            // interpolation inside the current content so notches always add correctly.
            var maximum = GetMaximum(_viewer, _axis);
            // The target is clamped again on every frame and kept, so later notches build on an
            // offset that still exists.
            TargetOffset = Math.Clamp(TargetOffset, 0, Math.Max(0, maximum));

            var offset = _startOffset + (TargetOffset - _startOffset) * EaseOutCubic(elapsed);
            ScrollTo(offset);
        }

        private void ScrollTo(double offset)
        {
            // The snap uses the DPI scale for the axis being animated.
            var dpi = VisualTreeHelper.GetDpi(_viewer);
            var dpiScale = _axis == ScrollAxis.Vertical ? dpi.DpiScaleY : dpi.DpiScaleX;
            offset = SnapOffsetToDevicePixel(offset, dpiScale);
            if (_axis == ScrollAxis.Vertical)
            {
                _viewer.ScrollToVerticalOffset(offset);
            }
            else
            {
                _viewer.ScrollToHorizontalOffset(offset);
            }
        }
    }
}
