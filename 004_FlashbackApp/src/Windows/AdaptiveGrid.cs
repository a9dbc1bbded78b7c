/*
 * A panel that lays out its visible children in a uniform grid whose column count grows with the
 * available width, up to MaxColumns. Measure and arrange both call ColumnsFor, so they agree on
 * the column count for a given width. Each row is as tall as its tallest child, and Spacing
 * separates both rows and columns. Collapsed children are skipped in both passes, so they take no
 * slot.
 */
namespace Flashback.App.Windows;

public sealed class AdaptiveGrid : System.Windows.Controls.Panel
{
    public static readonly System.Windows.DependencyProperty MinItemWidthProperty = System.Windows.DependencyProperty.Register(nameof(MinItemWidth), typeof(double), typeof(AdaptiveGrid), new System.Windows.FrameworkPropertyMetadata(260d, System.Windows.FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly System.Windows.DependencyProperty SpacingProperty = System.Windows.DependencyProperty.Register(nameof(Spacing), typeof(double), typeof(AdaptiveGrid), new System.Windows.FrameworkPropertyMetadata(16d, System.Windows.FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly System.Windows.DependencyProperty MaxColumnsProperty = System.Windows.DependencyProperty.Register(nameof(MaxColumns), typeof(int), typeof(AdaptiveGrid), new System.Windows.FrameworkPropertyMetadata(6, System.Windows.FrameworkPropertyMetadataOptions.AffectsMeasure));
    public double MinItemWidth { get => (double)GetValue(MinItemWidthProperty); set => SetValue(MinItemWidthProperty, value); }
    public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
    public int MaxColumns { get => (int)GetValue(MaxColumnsProperty); set => SetValue(MaxColumnsProperty, value); }

    /// <summary>
    /// Fits as many columns of at least minItemWidth as the width allows, with spacing counted only
    /// between columns: width 800, min 260 and spacing 16 give floor(816 / 276) = 2. A non-finite
    /// or non-positive width gives one column, and the result is clamped to 1..maxColumns.
    /// </summary>
    internal static int ColumnsFor(double width, double minItemWidth, double spacing, int maxColumns)
        => double.IsFinite(width) && width > 0 ? Math.Clamp((int)Math.Floor((width + spacing) / (Math.Max(1, minItemWidth) + spacing)), 1, Math.Max(1, maxColumns)) : 1;

    protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize)
    {
        // With unbounded width, the grid is measured as if exactly three minimum-width columns
        // fit.
        var width = double.IsFinite(availableSize.Width) ? availableSize.Width : MinItemWidth * 3 + Spacing * 2;
        var columns = ColumnsFor(width, MinItemWidth, Spacing, MaxColumns);
        // Cell width is the width left after the gaps, shared evenly: 800 wide with two columns
        // and spacing 16 gives (800 - 16) / 2 = 392.
        var cellWidth = Math.Max(0, (width - Spacing * (columns - 1)) / columns);
        double height = 0, rowHeight = 0;
        var measuredCount = 0;
        foreach (System.Windows.UIElement child in InternalChildren)
        {
            child.Measure(new(cellWidth, double.PositiveInfinity));
            // Only visible children consume grid slots.
            // Matches ArrangeOverride, which also skips Visibility.Collapsed children.
            if (child.Visibility == System.Windows.Visibility.Collapsed)
            {
                continue;
            }
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            // Each full row adds its height plus the spacing before the next row.
            if (++measuredCount % columns != 0) continue;
            height += rowHeight + Spacing;
            rowHeight = 0;
        }
        // A partial last row still adds its height; if the last row was full, the spacing added
        // after it is taken back off.
        if (measuredCount % columns != 0) height += rowHeight;
        else if (measuredCount > 0) height -= Spacing;
        return new(width, Math.Max(0, height));
    }

    protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
    {
        var columns = ColumnsFor(finalSize.Width, MinItemWidth, Spacing, MaxColumns);
        var cellWidth = Math.Max(0, (finalSize.Width - Spacing * (columns - 1)) / columns);
        // Columns are recomputed from the final width, which can differ from the width measure
        // used when that width was unbounded.
        var visibleChildren = InternalChildren.Cast<System.Windows.UIElement>().Where(child => child.Visibility != System.Windows.Visibility.Collapsed).ToList();
        double y = 0;
        for (var rowStart = 0; rowStart < visibleChildren.Count; rowStart += columns)
        {
            var row = visibleChildren.Skip(rowStart).Take(columns).ToList();
            // Each row's height is its tallest child's desired height, as in measure.
            var rowHeight = row.Max(child => child.DesiredSize.Height);
            // Items are placed left to right at steps of cellWidth + Spacing.
            for (var i = 0; i < row.Count; i++) row[i].Arrange(new(i * (cellWidth + Spacing), y, cellWidth, rowHeight));
            y += rowHeight + Spacing;
        }
        return finalSize;
    }
}
