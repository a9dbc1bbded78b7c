/*
 * Clips a FrameworkElement to a rounded rectangle through attached properties. Enabling IsEnabled
 * hooks Loaded and SizeChanged and calls UpdateClip. UpdateClip chooses a radius, from Radius or
 * else the largest Border corner, and limits it to half the smaller side. It widens the bounds by
 * half a device pixel on each side, then sets a frozen Clip: a per-corner path when CornerRadius
 * has any positive corner, otherwise a uniform RectangleGeometry. For a Border it also clips the
 * Child to the inside edge of BorderThickness, remembering that child in ClippedChildProperty and
 * recomputing when the child resizes. ReleaseChild undoes the child clip when the feature is
 * disabled or the child changes.
 */
using System.Windows;
using System.Windows.Media;
using WpfBorder = System.Windows.Controls.Border;

namespace Flashback.App.Windows;

public static class RoundedClip
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(RoundedClip),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// A value of 0 or less makes UpdateClip fall back to the largest corner of a Border's
    /// CornerRadius.
    /// </summary>
    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.RegisterAttached(
            "Radius",
            typeof(double),
            typeof(RoundedClip),
            new PropertyMetadata(0d, OnRadiusChanged));

    /// <summary>
    /// Takes precedence over Radius whenever any corner is positive.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.RegisterAttached(
            "CornerRadius",
            typeof(CornerRadius),
            typeof(RoundedClip),
            new PropertyMetadata(new CornerRadius(0), OnCornerRadiusChanged));

    /// <summary>
    /// The Border child whose Clip this class set, kept so its handler and clip can be removed
    /// later.
    /// </summary>
    private static readonly DependencyProperty ClippedChildProperty =
        DependencyProperty.RegisterAttached(
            "ClippedChild",
            typeof(FrameworkElement),
            typeof(RoundedClip));

    public static bool GetIsEnabled(DependencyObject element) =>
        (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject element, bool value) =>
        element.SetValue(IsEnabledProperty, value);

    public static double GetRadius(DependencyObject element) =>
        (double)element.GetValue(RadiusProperty);

    public static void SetRadius(DependencyObject element, double value) =>
        element.SetValue(RadiusProperty, value);

    public static CornerRadius GetCornerRadius(DependencyObject element) =>
        (CornerRadius)element.GetValue(CornerRadiusProperty);

    public static void SetCornerRadius(DependencyObject element, CornerRadius value) =>
        element.SetValue(CornerRadiusProperty, value);

    private static void OnIsEnabledChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs args)
    {
        if (dependencyObject is not FrameworkElement element)
        {
            return;
        }

        // Handlers are removed before being added, so toggling IsEnabled repeatedly never
        // subscribes twice.
        element.Loaded -= OnElementLoaded;
        element.SizeChanged -= OnElementSizeChanged;

        if ((bool)args.NewValue)
        {
            element.Loaded += OnElementLoaded;
            element.SizeChanged += OnElementSizeChanged;
            UpdateClip(element);
        }
        else
        {
            // Disabling removes the element's local Clip value and any clip placed on the Border
            // child.
            element.ClearValue(UIElement.ClipProperty);
            ReleaseChild(element);
        }
    }

    private static void OnRadiusChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs args)
    {
        if (dependencyObject is FrameworkElement element && GetIsEnabled(element))
        {
            UpdateClip(element);
        }
    }

    private static void OnCornerRadiusChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs args)
    {
        if (dependencyObject is FrameworkElement element && GetIsEnabled(element))
        {
            UpdateClip(element);
        }
    }

    private static void OnElementLoaded(
        object sender,
        RoutedEventArgs args)
    {
        if (sender is FrameworkElement element)
        {
            UpdateClip(element);
        }
    }

    private static void OnElementSizeChanged(
        object sender,
        SizeChangedEventArgs args)
    {
        if (sender is FrameworkElement element)
        {
            UpdateClip(element);
        }
    }

    private static void UpdateClip(FrameworkElement element)
    {
        // Before layout the size is zero, so nothing is computed. Loaded or SizeChanged calls this
        // again once a size exists.
        if (element.ActualWidth <= 0 || element.ActualHeight <= 0)
        {
            return;
        }

        var radius = GetRadius(element);
        // For example, Border corners 4, 8, 0, 0 give a radius of 8.
        if (radius <= 0 && element is WpfBorder border)
        {
            var borderCorners = border.CornerRadius;
            radius = Math.Max(
                Math.Max(borderCorners.TopLeft, borderCorners.TopRight),
                Math.Max(borderCorners.BottomRight, borderCorners.BottomLeft));
        }

        // A 100 by 40 element with a radius of 30 gets a radius of 20, so opposite arcs never
        // overlap.
        radius = Math.Clamp(radius, 0, Math.Min(element.ActualWidth, element.ActualHeight) / 2);
        var dpi = VisualTreeHelper.GetDpi(element);
        // Widens the clip by half a device pixel on each side so antialiased edges are not cut. At
        // a DPI scale of 1.5 each side grows by 1/3 DIP.
        var bounds = CalculateClipBounds(
            element.ActualWidth,
            element.ActualHeight,
            dpi.DpiScaleX,
            dpi.DpiScaleY);
        var clipCorners = GetCornerRadius(element);
        if (clipCorners.TopLeft > 0
            || clipCorners.TopRight > 0
            || clipCorners.BottomRight > 0
            || clipCorners.BottomLeft > 0)
        {
            // The larger negative offset is added to every corner, so the arcs stay concentric
            // with the widened rectangle.
            element.Clip = BuildCornerClip(
                bounds,
                clipCorners,
                Math.Max(-bounds.X, -bounds.Y));
        }
        else
        {
            var symmetricClip = new RectangleGeometry(
                bounds,
                radius + Math.Max(-bounds.X, -bounds.Y),
                radius + Math.Max(-bounds.X, -bounds.Y));
            symmetricClip.Freeze();
            element.Clip = symmetricClip;
            // The child clip then uses the same uniform outer radius as the clip applied here.
            clipCorners = new CornerRadius(radius);
        }

        if (element is WpfBorder clippedBorder)
        {
            UpdateChildClip(clippedBorder, clipCorners);
        }
    }

    /// <summary>
    /// Adopts the Border's current child only if that child has RoundedClip disabled and no local
    /// Clip of its own. A child that changes is released first, and the same child is reused on
    /// later calls.
    /// </summary>
    private static void UpdateChildClip(WpfBorder border, CornerRadius outer)
    {
        var retainedChild = border.GetValue(ClippedChildProperty) as FrameworkElement;
        var child = border.Child as FrameworkElement;
        if (!ReferenceEquals(retainedChild, child))
        {
            ReleaseChild(border);
            if (child is null
                || GetIsEnabled(child)
                || child.ReadLocalValue(UIElement.ClipProperty) != DependencyProperty.UnsetValue)
            {
                return;
            }

            border.SetValue(ClippedChildProperty, child);
            child.SizeChanged += OnChildSizeChanged;
        }

        if (child is null || child.ActualWidth <= 0 || child.ActualHeight <= 0)
        {
            return;
        }

        // With no border thickness the outer clip already rounds the content, so the child's clip
        // is removed.
        var thickness = border.BorderThickness;
        if (thickness.Left <= 0
            && thickness.Top <= 0
            && thickness.Right <= 0
            && thickness.Bottom <= 0)
        {
            child.ClearValue(UIElement.ClipProperty);
            return;
        }

        var inner = CalculateInnerClip(
            border.ActualWidth,
            border.ActualHeight,
            thickness,
            outer,
            VisualTreeHelper.GetOffset(child));
        if (inner is null)
        {
            child.ClearValue(UIElement.ClipProperty);
            return;
        }

        var (bounds, innerCorners) = inner.Value;
        if (innerCorners.TopLeft <= 0
            && innerCorners.TopRight <= 0
            && innerCorners.BottomRight <= 0
            && innerCorners.BottomLeft <= 0)
        {
            child.ClearValue(UIElement.ClipProperty);
            return;
        }

        // No inflation here, because the child edge sits inside the border stroke.
        child.Clip = BuildCornerClip(bounds, innerCorners, 0);
    }

    /// <summary>
    /// The inner rectangle is the border box minus its thickness, moved into the child's
    /// coordinates by subtracting the child's offset. Each inner corner is the outer radius minus
    /// the larger of its two adjacent thicknesses, floored at 0. Example: a 100 by 50 box with
    /// thickness 2, outer radius 10 and offset (2,2) gives bounds (0,0,96,46) and corners of 8. A
    /// non-finite or non-positive inner size returns null.
    /// </summary>
    internal static (Rect Bounds, CornerRadius Radius)? CalculateInnerClip(
        double width,
        double height,
        Thickness thickness,
        CornerRadius outer,
        Vector childOffset)
    {
        var innerWidth = width - thickness.Left - thickness.Right;
        var innerHeight = height - thickness.Top - thickness.Bottom;
        if (!double.IsFinite(innerWidth)
            || !double.IsFinite(innerHeight)
            || innerWidth <= 0
            || innerHeight <= 0)
        {
            return null;
        }

        var bounds = new Rect(
            thickness.Left - childOffset.X,
            thickness.Top - childOffset.Y,
            innerWidth,
            innerHeight);
        var radius = new CornerRadius(
            Math.Max(0, outer.TopLeft - Math.Max(thickness.Left, thickness.Top)),
            Math.Max(0, outer.TopRight - Math.Max(thickness.Right, thickness.Top)),
            Math.Max(0, outer.BottomRight - Math.Max(thickness.Right, thickness.Bottom)),
            Math.Max(0, outer.BottomLeft - Math.Max(thickness.Left, thickness.Bottom)));
        return (bounds, radius);
    }

    private static void ReleaseChild(DependencyObject element)
    {
        if (element.GetValue(ClippedChildProperty) is not FrameworkElement child)
        {
            return;
        }

        child.SizeChanged -= OnChildSizeChanged;
        child.ClearValue(UIElement.ClipProperty);
        element.ClearValue(ClippedChildProperty);
    }

    private static void OnChildSizeChanged(
        object sender,
        SizeChangedEventArgs args)
    {
        // Recomputes through the parent Border only while that Border still has RoundedClip
        // enabled.
        if (sender is FrameworkElement child
            && VisualTreeHelper.GetParent(child) is WpfBorder border
            && GetIsEnabled(border))
        {
            UpdateClip(border);
        }
    }

    /// <summary>
    /// Draws a closed clockwise path starting after the top-left corner. An arc is added only for a
    /// corner with a positive radius, so a zero corner stays square. Each radius plus the inflation
    /// is limited to 0 to half the smaller side; for example, a 40 by 20 rectangle limits 15 to 10.
    /// </summary>
    private static PathGeometry BuildCornerClip(
        Rect bounds,
        CornerRadius corners,
        double inflate)
    {
        var maximum = Math.Min(bounds.Width, bounds.Height) / 2;
        var topLeft = Math.Clamp(corners.TopLeft + inflate, 0, maximum);
        var topRight = Math.Clamp(corners.TopRight + inflate, 0, maximum);
        var bottomRight = Math.Clamp(corners.BottomRight + inflate, 0, maximum);
        var bottomLeft = Math.Clamp(corners.BottomLeft + inflate, 0, maximum);
        var left = bounds.Left;
        var top = bounds.Top;
        var right = bounds.Right;
        var bottom = bounds.Bottom;

        var figure = new PathFigure
        {
            StartPoint = new Point(left + topLeft, top),
            IsClosed = true,
            IsFilled = true
        };

        var segments = figure.Segments;
        segments.Add(new LineSegment(new Point(right - topRight, top), true));
        if (topRight > 0)
        {
            segments.Add(new ArcSegment(
                new Point(right, top + topRight),
                new Size(topRight, topRight),
                0,
                false,
                SweepDirection.Clockwise,
                true));
        }

        segments.Add(new LineSegment(new Point(right, bottom - bottomRight), true));
        if (bottomRight > 0)
        {
            segments.Add(new ArcSegment(
                new Point(right - bottomRight, bottom),
                new Size(bottomRight, bottomRight),
                0,
                false,
                SweepDirection.Clockwise,
                true));
        }

        segments.Add(new LineSegment(new Point(left + bottomLeft, bottom), true));
        if (bottomLeft > 0)
        {
            segments.Add(new ArcSegment(
                new Point(left, bottom - bottomLeft),
                new Size(bottomLeft, bottomLeft),
                0,
                false,
                SweepDirection.Clockwise,
                true));
        }

        segments.Add(new LineSegment(new Point(left, top + topLeft), true));
        if (topLeft > 0)
        {
            segments.Add(new ArcSegment(
                new Point(left + topLeft, top),
                new Size(topLeft, topLeft),
                0,
                false,
                SweepDirection.Clockwise,
                true));
        }

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        // Freezing makes the geometry immutable, so it can be shared and changes cannot be made to
        // it.
        geometry.Freeze();
        return geometry;
    }

    internal static Rect CalculateClipBounds(
        double width,
        double height,
        double dpiScaleX,
        double dpiScaleY)
    {
        // A non-finite or non-positive DPI scale is treated as 1.
        var scaleX = double.IsFinite(dpiScaleX) && dpiScaleX > 0 ? dpiScaleX : 1;
        var scaleY = double.IsFinite(dpiScaleY) && dpiScaleY > 0 ? dpiScaleY : 1;
        var inflateX = 0.5 / scaleX;
        var inflateY = 0.5 / scaleY;

        return new Rect(
            -inflateX,
            -inflateY,
            width + 2 * inflateX,
            height + 2 * inflateY);
    }

}
