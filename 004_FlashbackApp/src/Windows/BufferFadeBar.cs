/*
 * Draws a horizontal progress bar as a rounded track with a gradient fill up to the current
 * position, plus a glowing white head while running. Each render is computed entirely in OnRender
 * from the four dependency properties; all of them use AffectsRender, so any change redraws the
 * bar. Progress is a percentage that is clamped before use, and IsRunning switches between the
 * accent colour with a head and a grey fill without one.
 */
using System.Windows;
using System.Windows.Media;

namespace Flashback.App.Windows;

/// <summary>
/// Replay seek bar: a progress fill that fades from a clear tail into a warm bright head with a
/// glow — a timeline, not a volume meter (issue 3569).
/// </summary>
public sealed class BufferFadeBar : FrameworkElement
{
    /// <summary>
    /// The track is drawn centred inside the taller HeadHeight band, so the head sticks out above
    /// and below it.
    /// </summary>
    private const double TrackHeight = 10;
    private const double HeadWidth = 4;
    private const double HeadHeight = 18;

    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(nameof(Progress), typeof(double), typeof(BufferFadeBar),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty IsRunningProperty =
        DependencyProperty.Register(nameof(IsRunning), typeof(bool), typeof(BufferFadeBar),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FillBrushProperty =
        DependencyProperty.Register(nameof(FillBrush), typeof(Brush), typeof(BufferFadeBar),
            new FrameworkPropertyMetadata(
                new SolidColorBrush(Color.FromRgb(0xFF, 0x5A, 0x28)),
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackBrushProperty =
        DependencyProperty.Register(nameof(TrackBrush), typeof(Brush), typeof(BufferFadeBar),
            new FrameworkPropertyMetadata(
                new SolidColorBrush(Color.FromArgb(0x38, 0xFF, 0xFF, 0xFF)),
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// FillBrush follows the AccentBrush resource until a value is set locally.
    /// </summary>
    public BufferFadeBar() =>
        SetResourceReference(FillBrushProperty, "AccentBrush");

    /// <summary>Replay progress in percent (0–100).</summary>
    public double Progress
    {
        get => (double)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public bool IsRunning
    {
        get => (bool)GetValue(IsRunningProperty);
        set => SetValue(IsRunningProperty, value);
    }

    public Brush FillBrush
    {
        get => (Brush)GetValue(FillBrushProperty);
        set => SetValue(FillBrushProperty, value);
    }

    public Brush TrackBrush
    {
        get => (Brush)GetValue(TrackBrushProperty);
        set => SetValue(TrackBrushProperty, value);
    }

    /// <summary>
    /// The height is fixed at HeadHeight, and under unbounded width the bar asks for zero width
    /// instead of infinity.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width, HeadHeight);

    protected override void OnRender(DrawingContext drawingContext)
    {
        var width = ActualWidth;
        if (width <= 0) return;

        // With an 18-unit band and a 10-unit track, the track starts at y = 4.
        var y = (HeadHeight - TrackHeight) / 2;
        var track = new Rect(0, y, width, TrackHeight);
        drawingContext.DrawRoundedRectangle(TrackBrush, null, track, TrackHeight / 2, TrackHeight / 2);

        // NaN or infinity draws as empty, and values outside 0 to 100 are clamped: Progress 150 on
        // a 300-wide bar gives head 300.
        var progress = double.IsFinite(Progress) ? Math.Clamp(Progress, 0, 100) / 100 : 0;
        var head = width * progress;
        if (head < 1) return;

        // The gradient needs one colour, so a non-solid fill falls back to the default orange.
        var accent = FillBrush is SolidColorBrush accentBrush
            ? accentBrush.Color
            : Color.FromRgb(0xFF, 0x5A, 0x28);
        var hot = IsRunning ? accent : Color.FromRgb(0x6A, 0x69, 0x65);

        // Transparent tail → bright head: "time already left the buffer" reads correctly.
        var stops = new GradientStopCollection
        {
            new GradientStop(Color.FromArgb(IsRunning ? (byte)0 : (byte)0x1A, hot.R, hot.G, hot.B), 0),
            new GradientStop(hot, 1),
        };
        // The horizontal gradient spans the fill's own width, so the faded tail always sits at its
        // left end.
        var fillBrush = new LinearGradientBrush(stops, new Point(0, 0), new Point(1, 0));
        fillBrush.Freeze();
        drawingContext.DrawRoundedRectangle(fillBrush, null, new Rect(0, y, head, TrackHeight),
            TrackHeight / 2, TrackHeight / 2);

        if (!IsRunning) return;

        // Keeps the 4-wide head inside the bar: at head 300 of width 300, left is 296.
        var left = Math.Clamp(head - HeadWidth / 2, 0, width - HeadWidth);
        var halo = new RadialGradientBrush(
            Color.FromArgb(0xB0, hot.R, hot.G, hot.B),
            Color.FromArgb(0x00, hot.R, hot.G, hot.B));
        halo.Freeze();
        // The halo is centred on the head, and its radius of 12 reaches past the 18-unit band.
        drawingContext.DrawEllipse(halo, null, new Point(left + 2, HeadHeight / 2), 12, 12);

        drawingContext.DrawRoundedRectangle(Brushes.White, null,
            new Rect(left, 0, HeadWidth, HeadHeight), HeadWidth / 2, HeadWidth / 2);
    }
}
