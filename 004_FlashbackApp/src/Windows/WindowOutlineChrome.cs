/*
 * Draws a window's outline band and sets the matching DWM frame attributes. WindowEdgeOutline
 * fills an even-odd ring from WindowFrame.OutlineGeometry, with the inset snapped to whole device
 * pixels. WindowFrame.Apply first sets the DWM border colour, blended over the opaque edge colour.
 * Only if that succeeds does it ask for rounded corners; otherwise it asks for square ones. It
 * then returns an Outcome saying whether to show the drawn outline, whether the frame has rounded
 * corners, and which colour to paint.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using Color = System.Windows.Media.Color;

namespace Flashback.App.Windows;

/// <summary>
/// Paints the outline band along the edge of a borderless shell window,
/// optionally with rounded corners.
/// </summary>
public sealed class WindowEdgeOutline : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes any change of brush or rounding redraw the element.
    /// </summary>
    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(
            nameof(Fill),
            typeof(Brush),
            typeof(WindowEdgeOutline),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty IsRoundedProperty =
        DependencyProperty.Register(
            nameof(IsRounded),
            typeof(bool),
            typeof(WindowEdgeOutline),
            new FrameworkPropertyMetadata(
                false,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush? Fill
    {
        get => (Brush?)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public bool IsRounded
    {
        get => (bool)GetValue(IsRoundedProperty);
        set => SetValue(IsRoundedProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        ArgumentNullException.ThrowIfNull(drawingContext);

        var size = RenderSize;
        var fill = Fill;
        // Nothing is drawn without a brush or when the element has no area.
        if (fill is null || size.Width <= 0 || size.Height <= 0)
        {
            return;
        }

        drawingContext.DrawGeometry(
            fill,
            null,
            WindowFrame.OutlineGeometry(
                size,
                IsRounded,
                VisualTreeHelper.GetDpi(this).DpiScaleX));
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // The band width is snapped to device pixels, so a DPI change needs a redraw.
        InvalidateVisual();
    }
}

/// <summary>
/// The DWM half of the outline: border colour and corner shape.
/// </summary>
internal static class WindowFrame
{
    /// <summary>
    /// Attribute identifiers passed to DwmSetWindowAttribute, followed by the two corner preference
    /// values used.
    /// </summary>
    internal const int CornerPreferenceAttribute = 33;
    internal const int BorderColorAttribute = 34;

    internal const int DoNotRound = 1;
    internal const int Round = 2;

    /// <summary>DWMWA_COLOR_DEFAULT: the system's accent border.</summary>
    internal const uint DefaultBorderColor = 0xFFFFFFFF;

    /// <summary>DWMWA_COLOR_NONE: hide the border.</summary>
    internal const uint NoBorderColor = 0xFFFFFFFE;

    /// <summary>
    /// Both in device-independent units; the inner corner radius is derived from them.
    /// </summary>
    internal const double OutlineThickness = 2;
    internal const double RoundedCornerRadius = 8;

    internal static Outcome Apply(
        IntPtr windowHandle,
        WindowState state,
        bool outlineEnabled,
        string outlineColor,
        Color edgeColor)
    {
        // Without a window handle no DWM call is made, and the default Outcome shows no outline.
        if (windowHandle == IntPtr.Zero)
        {
            return default;
        }

        var framed = TryApplyBorderColor(
            windowHandle,
            BorderColorFor(outlineEnabled, state, outlineColor, edgeColor));
        // If the border colour call failed, the frame gets square corners and the Outcome reports
        // it as not rounded.
        TryApplyCornerPreference(
            windowHandle,
            framed ? CornerPreferenceFor(state) : DoNotRound);
        return OutlineFor(framed, state, outlineEnabled, outlineColor, edgeColor);
    }

    // Maximized windows keep square corners; all other states round them.
    internal static int CornerPreferenceFor(WindowState state) =>
        state == WindowState.Maximized ? DoNotRound : Round;

    internal static uint BorderColorFor(
        bool outlineEnabled,
        WindowState state,
        string outlineColor,
        Color edgeColor)
    {
        // A disabled outline restores the system accent border; a maximized window hides the
        // border. An unparsable colour also falls back to the accent border.
        if (!outlineEnabled)
        {
            return DefaultBorderColor;
        }

        if (state == WindowState.Maximized)
        {
            return NoBorderColor;
        }

        return TryParseOutlineColor(outlineColor, out var outline)
            ? ToColorRef(BlendOver(outline, edgeColor))
            : DefaultBorderColor;
    }

    internal static Outcome OutlineFor(
        bool systemFrame,
        WindowState state,
        bool outlineEnabled,
        string outlineColor,
        Color edgeColor)
    {
        // Disabled or unparsable: no outline. Without a working system frame, or when maximized,
        // the outline shows square in its raw colour. Otherwise it shows rounded in the colour
        // blended over the edge.
        if (!outlineEnabled || !TryParseOutlineColor(outlineColor, out var outline))
        {
            return default;
        }

        if (!systemFrame || state == WindowState.Maximized)
        {
            return new Outcome(true, false, outline);
        }

        return new Outcome(true, true, BlendOver(outline, edgeColor));
    }

    /// <summary>The fixed 2 DIP stroke, rounded to whole device pixels.</summary>
    internal static double OutlinePixels(double dpiScale)
    {
        // Banker's rounding: scale 1.25 gives 2.5, which becomes 2; scale 1.75 gives 3.5, which
        // becomes 4. Scale 0.25 gives 0.5, which rounds to 0 and is raised to 1.
        return Math.Max(
            1,
            Math.Round(OutlineThickness * dpiScale, MidpointRounding.ToEven));
    }

    /// <summary>
    /// The outline band of an element of the given size: its edge ring with
    /// rounded corners whose radius tracks the DWM frame's 8 DIP.
    /// </summary>
    internal static Geometry OutlineGeometry(Size size, bool rounded, double dpiScale)
    {
        // A zero, negative or non-finite scale falls back to 1. The inset is back in DIPs, so at
        // scale 1.5 it is 3 / 1.5 = 2.
        var scale = dpiScale > 0 && double.IsFinite(dpiScale) ? dpiScale : 1;
        var inset = OutlinePixels(scale) / scale;
        var frame = new RectangleGeometry(new Rect(size));
        Geometry path = frame;
        // An element no wider or taller than two insets has no interior, so the whole rectangle is
        // filled.
        if (size.Width > 2 * inset && size.Height > 2 * inset)
        {
            // Shrinking the radius by the inset keeps the inner curve concentric with the frame's
            // 8-unit corner.
            var corner = rounded ? Math.Max(0, RoundedCornerRadius - inset) : 0;
            var interior = new Rect(
                inset,
                inset,
                size.Width - 2 * inset,
                size.Height - 2 * inset);
            // EvenOdd cuts the interior out of the outer rectangle, leaving only the band.
            var ring = new GeometryGroup { FillRule = FillRule.EvenOdd };
            ring.Children.Add(frame);
            ring.Children.Add(new RectangleGeometry(interior, corner, corner));
            path = ring;
        }

        // Freezing makes the geometry unmodifiable, so it can be cached and shared by the
        // renderer.
        path.Freeze();
        return path;
    }

    /// <summary>
    /// <paramref name="outline"/> composited at its alpha over the opaque
    /// <paramref name="edge"/> the host seats behind it.
    /// </summary>
    internal static Color BlendOver(Color outline, Color edge) => Color.FromRgb(
        Mix(outline.R, edge.R, outline.A),
        Mix(outline.G, edge.G, outline.A),
        Mix(outline.B, edge.B, outline.A));

    /// <summary>A COLORREF: <c>0x00BBGGRR</c> for DwmSetWindowAttribute.</summary>
    internal static uint ToColorRef(Color color) =>
        (uint)color.R | ((uint)color.G << 8) | ((uint)color.B << 16);

    internal static bool TryParseOutlineColor(string? value, out Color color)
    {
        color = default;
        // Accepts only "#RRGGBB" or "#AARRGGBB" with hex digits; anything else leaves color at its
        // default and returns false.
        if (string.IsNullOrEmpty(value) ||
            value[0] != '#' ||
            value.Length is not (7 or 9) ||
            !uint.TryParse(
                value.AsSpan(1),
                NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture,
                out var argb))
        {
            return false;
        }

        if (value.Length == 7)
        {
            // #RRGGBB is fully opaque.
            argb |= 0xFF000000;
        }

        // Example: "#80336699" gives A 128, R 0x33, G 0x66, B 0x99.
        color = Color.FromArgb(
            (byte)(argb >> 24),
            (byte)(argb >> 16),
            (byte)(argb >> 8),
            (byte)argb);
        return true;
    }

    /// <summary>
    /// Two overloads let each attribute pass a 4-byte value of its own type by reference. The DLL
    /// is looked up in System32.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(
        nint windowHandle,
        int attribute,
        ref int value,
        int size);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(
        nint windowHandle,
        int attribute,
        ref uint value,
        int size);

    internal static bool TryApplyCornerPreference(nint windowHandle, int preference)
    {
        // A zero handle fails without calling DWM; a non-negative HRESULT counts as success.
        return windowHandle != IntPtr.Zero &&
            DwmSetWindowAttribute(
                windowHandle,
                CornerPreferenceAttribute,
                ref preference,
                sizeof(int)) >= 0;
    }

    internal static bool TryApplyBorderColor(nint windowHandle, uint color)
    {
        return windowHandle != IntPtr.Zero &&
            DwmSetWindowAttribute(
                windowHandle,
                BorderColorAttribute,
                ref color,
                sizeof(uint)) >= 0;
    }

    // A == 255 returns the outline channel and A == 0 the edge channel exactly.
    private static byte Mix(byte top, byte bottom, byte alpha) =>
        (byte)Math.Round(
            bottom + ((top - bottom) * alpha) / 255d,
            MidpointRounding.AwayFromZero);

    /// <summary>
    /// The outline presentation for a host: whether the strip shows at all,
    /// whether the window frame owns cleanly rounded corners, and the exact
    /// colour of the hairline.
    /// </summary>
    internal readonly record struct Outcome(
        bool ShowsOutline,
        bool Rounded,
        Color OutlineColor);
}
