/*
 * Draws a scaled preview of an input overlay layout as a WPF element. Each dependency property is
 * registered with AffectsRender, so changing any of them reruns OnRender. OnRender takes the key
 * rectangles for the chosen preset from InputOverlayLayout, fits them uniformly into the element's
 * actual size, and paints each key. When SchematicBrush is set, keys are flat shapes that stay
 * dimmed unless pressed. Otherwise InputOverlayLook supplies fill, border, label and shadow paints
 * for the pressed and released states.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Flashback.Core.Models;

namespace Flashback.App.Windows;

// A WPF drawing of the input overlay layout for the Input Overlay settings
// pane. Geometry comes from the InputOverlayLayout table; appearance comes
// from InputOverlayLook.
public sealed class InputOverlayLayoutDiagram : FrameworkElement
{
    /// <summary>
    /// Opacity for unpressed keys in schematic mode; pressed keys are drawn at full opacity, so
    /// they stand out against the dimmed rest.
    /// </summary>
    internal const double SchematicReleasedOpacity = 0.2;

    public static readonly DependencyProperty LayoutProperty = DependencyProperty.Register(
        nameof(Layout), typeof(InputOverlayPreset), typeof(InputOverlayLayoutDiagram), new FrameworkPropertyMetadata(
            InputOverlayPreset.Fps, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty OverlayStyleProperty = DependencyProperty.Register(
        nameof(OverlayStyle), typeof(InputOverlayStyle), typeof(InputOverlayLayoutDiagram), new FrameworkPropertyMetadata(
            InputOverlayStyle.Pulse, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Passed as a string straight into InputOverlayLook.For, which builds the pressed-state paints
    /// from it.
    /// </summary>
    public static readonly DependencyProperty PressedColorProperty = DependencyProperty.Register(
        nameof(PressedColor), typeof(string), typeof(InputOverlayLayoutDiagram), new FrameworkPropertyMetadata(
            "#FFFFFF", FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ActiveKeysProperty = DependencyProperty.Register(
        nameof(ActiveKeys), typeof(string), typeof(InputOverlayLayoutDiagram), new FrameworkPropertyMetadata(
            "W,M1,Shift", FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Left at its null default, OnRender takes the styled path driven by InputOverlayLook instead
    /// of the schematic path.
    /// </summary>
    public static readonly DependencyProperty SchematicBrushProperty = DependencyProperty.Register(
        nameof(SchematicBrush), typeof(Brush), typeof(InputOverlayLayoutDiagram), new FrameworkPropertyMetadata(
            null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowLabelsProperty = DependencyProperty.Register(
        nameof(ShowLabels), typeof(bool), typeof(InputOverlayLayoutDiagram), new FrameworkPropertyMetadata(
            false, FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly Typeface LabelTypeface = new(
        new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    public InputOverlayPreset Layout
    {
        get => (InputOverlayPreset)GetValue(LayoutProperty);
        set => SetValue(LayoutProperty, value);
    }

    public InputOverlayStyle OverlayStyle
    {
        get => (InputOverlayStyle)GetValue(OverlayStyleProperty);
        set => SetValue(OverlayStyleProperty, value);
    }

    public string PressedColor
    {
        get => (string)GetValue(PressedColorProperty);
        set => SetValue(PressedColorProperty, value);
    }

    // Comma-separated ids to draw pressed; the defaults illustrate W + M1 + Shift.
    public string ActiveKeys
    {
        get => (string)GetValue(ActiveKeysProperty);
        set => SetValue(ActiveKeysProperty, value);
    }

    public Brush? SchematicBrush
    {
        get => (Brush?)GetValue(SchematicBrushProperty);
        set => SetValue(SchematicBrushProperty, value);
    }

    public bool ShowLabels
    {
        get => (bool)GetValue(ShowLabelsProperty);
        set => SetValue(ShowLabelsProperty, value);
    }

    /// <summary>
    /// Asks for no space of its own, so the diagram's size comes entirely from what the parent
    /// arranges, and ActualWidth and ActualHeight drive the scaling.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(0, 0);

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        var keys = InputOverlayLayout.For(Layout, null);
        var (unitsWide, unitsTall) = InputOverlayLayout.Measure(keys);
        // Stops before any drawing when the preset has no keys or the element has not been given a
        // size yet.
        if (keys.Count == 0 || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        // Uses one scale for both axes so keys keep their proportions, then centres the result.
        // Example: a 300 by 100 area and a layout 10 by 5 units give min(30, 20) = 20. That is 200
        // by 100 pixels, with originX = (300 - 200) / 2 = 50 and originY = 0.
        var scale = Math.Min(ActualWidth / unitsWide, ActualHeight / unitsTall);
        var originX = (ActualWidth - unitsWide * scale) / 2;
        var originY = (ActualHeight - unitsTall * scale) / 2;
        var look = InputOverlayLook.For(OverlayStyle, 100, PressedColor);
        var active = InputOverlayLayout.ParseKeys(ActiveKeys);
        // FormattedText needs the pixels-per-DIP value to lay out label glyphs for the current
        // monitor.
        var dpiScale = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // Schematic diagram: every key drawn in the schematic brush, with
        // only pressed keys fully opaque.
        if (SchematicBrush is { } schematic)
        {
            foreach (var key in keys)
            {
                var isPressed = active.Contains(key.Id);
                var rect = new Rect(originX + key.X * scale, originY + key.Y * scale, key.Width * scale, key.Height * scale);
                // Caps the corner radius at 3 pixels or a quarter of the key height, so small keys
                // are not rounded into pills. A key 8 pixels tall gets radius 2.
                var radius = Math.Min(3, rect.Height / 4);
                // Each PushOpacity is paired with the Pop below, so the dimming applies to this
                // key only.
                drawingContext.PushOpacity(isPressed ? 1 : SchematicReleasedOpacity);
                drawingContext.DrawRoundedRectangle(schematic, null, rect, radius, radius);
                drawingContext.Pop();
            }

            return;
        }

        foreach (var key in keys)
        {
            var keyLook = active.Contains(key.Id) ? look.Pressed : look.Released;
            var rect = new Rect(originX + key.X * scale, originY + key.Y * scale, key.Width * scale, key.Height * scale);
            // The look's corner radius is in layout units, so it scales with the keys.
            var corner = look.CornerRadius * scale;

            if (keyLook.Fill is { IsVisible: true } fill)
            {
                drawingContext.DrawRoundedRectangle(ToBrush(fill), null, rect, corner, corner);
            }

            if (keyLook.Border is { IsVisible: true } border && keyLook.BorderWidth > 0)
            {
                // WPF centres a stroke on the shape's edge, so the rectangle is shrunk by half the
                // thickness to keep the border inside the key. The thickness never drops below 1
                // pixel.
                var thickness = Math.Max(1, keyLook.BorderWidth * scale);
                var half = thickness / 2;
                var stroke = rect;
                stroke.Inflate(-half, -half);
                var pen = new Pen(ToBrush(border), thickness);
                pen.Freeze();
                drawingContext.DrawRoundedRectangle(null, pen, stroke, corner, corner);
            }

            // A space bar gets a centred bar a third of the key's width instead of text. The
            // continue skips both the label and the dot fallback.
            if (key.Kind == InputOverlayKeyKind.SpaceBar)
            {
                var barWidth = rect.Width / 3;
                var barHeight = Math.Max(1, 3 * scale);
                drawingContext.DrawRectangle(
                    ToBrush(keyLook.Label),
                    null,
                    new Rect(rect.Left + (rect.Width - barWidth) / 2, rect.Top + (rect.Height - barHeight) / 2, barWidth, barHeight));
                continue;
            }

            var fontSize = InputOverlayGeometry.LabelFontSize(key) * scale;
            // Labels that would be smaller than 5 pixels are skipped, since they would be
            // unreadable at this scale.
            if (ShowLabels && fontSize >= 5)
            {
                var text = new FormattedText(key.Label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, LabelTypeface, fontSize, ToBrush(keyLook.Label), dpiScale);
                var origin = new Point(rect.Left + (rect.Width - text.Width) / 2, rect.Top + (rect.Height - text.Height) / 2);
                // The shadow is drawn first, offset 1.5 units down and right. The brush is then
                // restored so the main text lands on top in the label colour.
                if (keyLook.Shadow is { IsVisible: true } shadow)
                {
                    text.SetForegroundBrush(ToBrush(shadow));
                    drawingContext.DrawText(text, origin + new Vector(scale * 1.5, scale * 1.5));
                    text.SetForegroundBrush(ToBrush(keyLook.Label));
                }

                drawingContext.DrawText(text, origin);
            }
            else if (!ShowLabels && keyLook.Fill is null && keyLook.Border is null)
            {
                // with labels hidden, a key without fill or border falls back to a dot
                var dot = Math.Max(2, 8 * scale);
                drawingContext.DrawEllipse(ToBrush(keyLook.Label), null, new Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2), dot, dot);
            }
        }
    }

    /// <summary>
    /// Builds the brush from the paint's own Alpha plus the RGB channels of its Color, so any alpha
    /// in Color is ignored. The brush is frozen before being returned.
    /// </summary>
    private static SolidColorBrush ToBrush(InputOverlayPaint paint)
    {
        var brush = new SolidColorBrush(Color.FromArgb(paint.Alpha, paint.Color.R, paint.Color.G, paint.Color.B));
        brush.Freeze();
        return brush;
    }
}
