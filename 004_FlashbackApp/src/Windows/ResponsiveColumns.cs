/*
 * A panel that stacks its visible children in one column below TwoColumnWidth. At or above that
 * width it splits them into a left and a right column, chosen by the attached Column property.
 * Measure and arrange share IsTwoColumn and Widths, so the layout mode and the split agree between
 * passes. Within a column, children stack top to bottom with Spacing between them, and collapsed
 * children take no space.
 */
namespace Flashback.App.Windows;

public sealed class ResponsiveColumns : System.Windows.Controls.Panel
{
    /// <summary>
    /// Attached to children: only the value 1 selects the right column, and any other value means
    /// the left. AffectsParentMeasure re-measures the panel when the value changes.
    /// </summary>
    public static readonly System.Windows.DependencyProperty ColumnProperty = System.Windows.DependencyProperty.RegisterAttached("Column", typeof(int), typeof(ResponsiveColumns), new System.Windows.FrameworkPropertyMetadata(0, System.Windows.FrameworkPropertyMetadataOptions.AffectsParentMeasure));
    public static readonly System.Windows.DependencyProperty TwoColumnWidthProperty = System.Windows.DependencyProperty.Register(nameof(TwoColumnWidth), typeof(double), typeof(ResponsiveColumns), new System.Windows.FrameworkPropertyMetadata(880d, System.Windows.FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly System.Windows.DependencyProperty SpacingProperty = System.Windows.DependencyProperty.Register(nameof(Spacing), typeof(double), typeof(ResponsiveColumns), new System.Windows.FrameworkPropertyMetadata(16d, System.Windows.FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly System.Windows.DependencyProperty LeftShareProperty = System.Windows.DependencyProperty.Register(nameof(LeftShare), typeof(double), typeof(ResponsiveColumns), new System.Windows.FrameworkPropertyMetadata(.54d, System.Windows.FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static int GetColumn(System.Windows.DependencyObject element) => (int)element.GetValue(ColumnProperty);
    public static void SetColumn(System.Windows.DependencyObject element, int value) => element.SetValue(ColumnProperty, value);
    public double TwoColumnWidth { get => (double)GetValue(TwoColumnWidthProperty); set => SetValue(TwoColumnWidthProperty, value); }
    public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
    public double LeftShare { get => (double)GetValue(LeftShareProperty); set => SetValue(LeftShareProperty, value); }
    /// <summary>
    /// A non-finite width always counts as single-column.
    /// </summary>
    private bool IsTwoColumn(double width) => double.IsFinite(width) && width >= TwoColumnWidth;
    /// <summary>
    /// The left column gets LeftShare of the width minus the gap, rounded down, and the right
    /// column gets the rest: 1000 wide with spacing 16 and share .54 gives left floor(984 * .54) =
    /// 531 and right 453.
    /// </summary>
    private (double Left, double Right) Widths(double width) { var left = Math.Floor((width - Spacing) * LeftShare); return (left, Math.Max(0, width - Spacing - left)); }

    protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize)
    {
        // An unbounded width is measured as TwoColumnWidth, which takes the two-column path
        // whenever TwoColumnWidth is finite.
        var width = double.IsFinite(availableSize.Width) ? availableSize.Width : TwoColumnWidth;
        if (!IsTwoColumn(width))
        {
            var height = 0.0;
            var needsSpacing = false;
            foreach (System.Windows.UIElement child in InternalChildren)
            {
                child.Measure(new(width, double.PositiveInfinity));
                if (child.Visibility == System.Windows.Visibility.Collapsed) continue;
                // Spacing is added only between visible children, never before the first.
                height += child.DesiredSize.Height + (needsSpacing ? Spacing : 0);
                needsSpacing = true;
            }
            return new(width, height);
        }

        var (leftWidth, rightWidth) = Widths(width);
        double leftHeight = 0, rightHeight = 0;
        var leftNeedsSpacing = false;
        var rightNeedsSpacing = false;
        foreach (System.Windows.UIElement child in InternalChildren)
        {
            // Any value other than 1 is treated as the left column.
            var column = GetColumn(child) == 1 ? 1 : 0;
            // Collapsed children are still measured at their column's width before being skipped.
            child.Measure(new(column == 1 ? rightWidth : leftWidth, double.PositiveInfinity));
            if (child.Visibility == System.Windows.Visibility.Collapsed) continue;
            if (column == 1)
            {
                rightHeight += child.DesiredSize.Height + (rightNeedsSpacing ? Spacing : 0);
                rightNeedsSpacing = true;
            }
            else
            {
                leftHeight += child.DesiredSize.Height + (leftNeedsSpacing ? Spacing : 0);
                leftNeedsSpacing = true;
            }
        }
        // The panel is as tall as the taller of the two column stacks.
        return new(width, Math.Max(leftHeight, rightHeight));
    }

    protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
    {
        if (!IsTwoColumn(finalSize.Width))
        {
            double y = 0;
            foreach (System.Windows.UIElement child in InternalChildren)
            {
                if (child.Visibility == System.Windows.Visibility.Collapsed) continue;
                // Arrange adds Spacing after every child, including the last; this moves only
                // later children and does not change the measured height.
                child.Arrange(new(0, y, finalSize.Width, child.DesiredSize.Height));
                y += child.DesiredSize.Height + Spacing;
            }
            return finalSize;
        }

        var (leftWidth, rightWidth) = Widths(finalSize.Width);
        double leftY = 0, rightY = 0;
        foreach (System.Windows.UIElement child in InternalChildren)
        {
            if (child.Visibility == System.Windows.Visibility.Collapsed) continue;
            if (GetColumn(child) == 1)
            {
                // The right column starts after the left width and the gap, so with the example
                // split it begins at x 547.
                child.Arrange(new(leftWidth + Spacing, rightY, rightWidth, child.DesiredSize.Height));
                rightY += child.DesiredSize.Height + Spacing;
            }
            else
            {
                child.Arrange(new(0, leftY, leftWidth, child.DesiredSize.Height));
                leftY += child.DesiredSize.Height + Spacing;
            }
        }
        return finalSize;
    }
}
