/*
 * A Border that sizes itself to a width-to-height ratio, 16:9 by default. It takes the full
 * available width and shrinks both sides when the resulting height would exceed the available
 * height.
 */
namespace Flashback.App.Windows;

public sealed class AspectRatioBorder : System.Windows.Controls.Border
{
    public static readonly System.Windows.DependencyProperty AspectRatioProperty = System.Windows.DependencyProperty.Register(nameof(AspectRatio), typeof(double), typeof(AspectRatioBorder), new System.Windows.FrameworkPropertyMetadata(16d / 9d, System.Windows.FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double AspectRatio { get => (double)GetValue(AspectRatioProperty); set => SetValue(AspectRatioProperty, value); }

    protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
    {
        // A non-finite or non-positive ratio falls back to 16:9.
        var aspectRatio = double.IsFinite(AspectRatio) && AspectRatio > 0 ? AspectRatio : 16d / 9d;
        // With no width limit there is nothing to derive a height from, so the normal Border
        // measure is used.
        if (!double.IsFinite(constraint.Width)) return base.MeasureOverride(constraint);

        var width = Math.Max(0, constraint.Width);
        var height = width / aspectRatio;
        // For example, width 800 at 16:9 gives height 450; if only 300 is available, the height
        // becomes 300 and the width 533.3.
        if (double.IsFinite(constraint.Height) && height > constraint.Height)
        {
            height = Math.Max(0, constraint.Height);
            width = height * aspectRatio;
        }
        // The child is measured within the ratio box, but the returned size ignores what the child
        // asked for.
        base.MeasureOverride(new(width, height));
        return new(width, height);
    }
}
