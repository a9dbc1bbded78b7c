/*
 * Turns overlay settings into sizes and positions on a canvas 1080 units tall whose width follows
 * the aspect ratio. Arrange turns a corner arrangement into keyboard and mouse centres stored in
 * thousandths of the canvas. Layout takes a key list and such a centre, measures the group through
 * InputOverlayLayout.Measure, scales it, and offsets each key from the clamped group origin. The
 * resulting InputOverlayFrameLayout keeps the scale, so renderers get corner radius, fonts and
 * shadow by multiplying base values by it. CenterForOrigin reverses CalculateOrigin when a group
 * is dragged.
 */
namespace Flashback.Core.Models;

public readonly record struct InputOverlayRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;

    public double Bottom => Y + Height;

    public double CenterX => X + Width / 2;

    public double CenterY => Y + Height / 2;
}

public sealed record InputOverlayKeyPlacement(InputOverlayLayoutKey Key, InputOverlayRect Bounds);

/// <summary>
/// Layout returns Bounds as null and Keys as empty when it gets no keys; every size derived here is
/// a base value times Scale.
/// </summary>
public sealed record InputOverlayFrameLayout(
    double CanvasWidth,
    double CanvasHeight,
    double Scale,
    InputOverlayRect? Bounds,
    IReadOnlyList<InputOverlayKeyPlacement> Keys)
{
    public double CornerRadius(InputOverlayLook look) => look.CornerRadius * Scale;

    public double LabelFontSize(InputOverlayKeyPlacement placement) =>
        InputOverlayGeometry.LabelFontSize(placement.Key) * Scale;

    public double ClicksFontSize => InputOverlayGeometry.ClicksFontSize * Scale;

    // When the click counter shares the cell the glyph moves up a little.
    public static double LabelCenterY(
        InputOverlayKeyPlacement placement,
        bool showClicksPerSecond) => placement.Key.Kind == InputOverlayKeyKind.Mouse && showClicksPerSecond
        ? placement.Bounds.Y + placement.Bounds.Height * 0.39
        : placement.Bounds.CenterY;

    /// <summary>
    /// The click counter sits three quarters down the cell, below a mouse glyph that LabelCenterY
    /// raises to 0.39.
    /// </summary>
    public static double ClicksCenterY(InputOverlayKeyPlacement placement) =>
        placement.Bounds.Y + placement.Bounds.Height * 0.75;

    public InputOverlayRect SpaceBarLine(InputOverlayKeyPlacement placement)
    {
        var bounds = placement.Bounds;
        // The bar is a third of the key's width but at least 12 scaled units, and 3 scaled units
        // tall but never under 2; with Scale 1, a key at X 100 and width 90 gives a 30 by 3 bar at
        // X round(145 - 15) = 130.
        var lineWidth = Math.Round(Math.Max(12 * Scale, bounds.Width / 3));
        var lineHeight = Math.Max(2, Math.Round(3 * Scale));
        return new InputOverlayRect(
            Math.Round(bounds.CenterX - lineWidth / 2),
            Math.Round(bounds.CenterY - lineHeight / 2),
            lineWidth,
            lineHeight);
    }

    public double ShadowOffset => 2 * Scale;
}

public static class InputOverlayGeometry
{
    public const double CanvasHeight = 1080;
    public const double ReferenceAspectRatio = 16d / 9;
    public const double HorizontalMargin = 32;
    public const double VerticalMargin = 28;
    public const double CharacterFontSize = 20;
    public const double WordFontSize = 14;
    public const double MouseFontSize = 16;
    public const double ClicksFontSize = 12;
    public const int MinimumScalePercent = 60;
    public const int MaximumScalePercent = 180;
    public const double CornerInsetX = 48;
    public const double CornerInsetY = 40;

    private const double PreviousMouseWidth = 124;
    private const double PreviousMouseHeight = 176;
    private const double PreviousDeviceGap = 37;

    /// <summary>
    /// A ratio of 16/9 gives 1080 * 1.777… rounded to 1920.
    /// </summary>
    public static double CanvasWidthFor(double aspectRatio) => Math.Round(CanvasHeight * NormalizeAspectRatio(aspectRatio));

    /// <summary>
    /// Ratios outside 0.25 to 8 are clamped, while NaN, infinity, zero or negative values fall back
    /// to 16/9.
    /// </summary>
    public static double NormalizeAspectRatio(double aspectRatio) =>
        double.IsFinite(aspectRatio) && aspectRatio > 0
            ? Math.Clamp(aspectRatio, 0.25, 8)
            : ReferenceAspectRatio;

    public static double AspectRatioFor(int width, int height) =>
        width <= 0 || height <= 0 ? ReferenceAspectRatio : width / (double)height;

    /// <summary>
    /// Percent is clamped to 60..180 before division, so 200 becomes 1.8 and 10 becomes 0.6.
    /// </summary>
    public static double NormalizeScale(int percent) =>
        Math.Clamp(percent, MinimumScalePercent, MaximumScalePercent) / 100d;

    // Calculates the left or top offset for one rendered input overlay group.
    // The center fraction is stored in whole-thousandths, so the incoming value
    // is clamped before it becomes a fraction. The group is then centered there
    // and finally nudged back into the canvas padding. In tiny canvases where
    // padding cannot fit, the final clamp keeps Math.Clamp's minimum ≤ maximum
    // invariant by capping only the right/bottom bound at the requested padding.
    public static double CalculateOrigin(int centerPermille, double groupSize, double canvasSize, double margin)
    {
        // With centre 500, group 400, canvas 1920 and margin 32, the centre is 960 and the origin
        // 760, well under the maximum 1488.
        var center = InputOverlayPlacement.Clamp(centerPermille) / 1000d * canvasSize;
        var maximumOrigin = Math.Max(margin, canvasSize - margin - groupSize);
        return Math.Clamp(center - groupSize / 2, margin, maximumOrigin);
    }

    public static int BorderPixels(InputOverlayKeyLook look, double scale) =>
        !(look.BorderWidth > 0)
            ? 0
            : Math.Max(1, (int)Math.Round(look.BorderWidth * scale));

    // The low endpoint is rounded up and the high endpoint rounded down so
    // keyboard input cannot escape the visible padding through decimal rounding.
    public static (int Minimum, int Maximum) ReachableCenter(double groupSize, double canvasSize, double margin)
    {
        // Group 400, canvas 1920 and margin 32 give ceil(120.8) = 121 and floor(879.2) = 879.
        var minimum = InputOverlayPlacement.Clamp((int)Math.Ceiling((margin + groupSize / 2) / canvasSize * 1000));
        var maximumNumerator = Math.Floor((canvasSize - margin - groupSize / 2) / canvasSize * 1000);
        var maximum = InputOverlayPlacement.Clamp((int)maximumNumerator);
        // A group too large for the padding yields a maximum below the minimum, so the range
        // collapses to the single minimum value.
        return (minimum, Math.Max(minimum, maximum));
    }

    // The inverse of CalculateOrigin, for a group dragged so its left or top edge is at origin:
    // the centre in whole-thousandths, kept where the whole group stays inside the padding.
    public static int CenterForOrigin(double origin, double groupSize, double canvasSize, double margin)
    {
        var (minimum, maximum) = ReachableCenter(groupSize, canvasSize, margin);
        // Origin 760 with group 400 on 1920 gives (960 / 1920) * 1000 = 500, matching the
        // CalculateOrigin example.
        var center = (int)Math.Round((origin + groupSize / 2) / canvasSize * 1000, MidpointRounding.AwayFromZero);
        return Math.Clamp(center, minimum, maximum);
    }

    /// <summary>
    /// Mouse buttons use 16, labels of more than one character 14, and single characters 20.
    /// </summary>
    public static double LabelFontSize(InputOverlayLayoutKey key) =>
        key.Kind == InputOverlayKeyKind.Mouse
            ? MouseFontSize
            : key.Label.Length > 1 ? WordFontSize : CharacterFontSize;

    /// <summary>
    /// Computes on a fixed 1920 by 1080 reference canvas and stores centres in thousandths, so the
    /// result carries over to other widths; the mouse uses a fixed 124 by 176 base scaled only by
    /// mouseScalePercent.
    /// </summary>
    public static InputOverlayPlacement Arrange(
        InputOverlayArrangement arrangement,
        InputOverlayPreset? preset,
        string? selectedKeys,
        int scalePercent,
        int mouseScalePercent = 100)
    {
        var overlayScale = NormalizeScale(scalePercent);
        var mouseScale = NormalizeScale(mouseScalePercent);
        var measured = InputOverlayLayout.Measure(InputOverlayLayout.For(preset, selectedKeys));
        var keyboardWidth = Math.Ceiling(measured.Width * overlayScale);
        var keyboardHeight = Math.Ceiling(measured.Height * overlayScale);
        var mouseWidth = PreviousMouseWidth * mouseScale;
        var mouseHeight = PreviousMouseHeight * mouseScale;
        var width = CanvasWidthFor(ReferenceAspectRatio);

        // Upper arrangements put the top edge at inset 40; every other arrangement puts the bottom
        // edge at 1080 - 40, and the value kept is the centre.
        var keyboardY = arrangement is InputOverlayArrangement.UpperLeft or InputOverlayArrangement.UpperRight
            ? CornerInsetY + keyboardHeight / 2
            : 1080 - CornerInsetY - keyboardHeight / 2;
        var mouseY = arrangement is InputOverlayArrangement.UpperLeft or InputOverlayArrangement.UpperRight
            ? CornerInsetY + mouseHeight / 2
            : 1080 - CornerInsetY - mouseHeight / 2;
        double keyboardX;
        double mouseX;
        switch (arrangement)
        {
            // Right-hand arrangements place the keyboard flush against the right inset, with the
            // mouse 37 units to its left.
            case InputOverlayArrangement.UpperRight:
            case InputOverlayArrangement.LowerRight:
                keyboardX = width - CornerInsetX - keyboardWidth;
                mouseX = keyboardX - PreviousDeviceGap - mouseWidth;
                break;
            // The keyboard is centred and the mouse follows 37 units to its right.
            case InputOverlayArrangement.LowerCenter:
                keyboardX = (width - keyboardWidth) / 2;
                mouseX = keyboardX + keyboardWidth + PreviousDeviceGap;
                break;
            // Any other arrangement starts the keyboard at the left inset, with the mouse to its
            // right.
            default:
                keyboardX = CornerInsetX;
                mouseX = keyboardX + keyboardWidth + PreviousDeviceGap;
                break;
        }

        // Half widths are added because the stored values are centres; any position past the
        // canvas goes through InputOverlayPlacement.Clamp in ToPermille.
        return new InputOverlayPlacement(
            ToPermille(keyboardX + keyboardWidth / 2, width),
            ToPermille(keyboardY, CanvasHeight),
            ToPermille(mouseX + mouseWidth / 2, width),
            ToPermille(mouseY, CanvasHeight));
    }

    private static int ToPermille(double value, double size) => InputOverlayPlacement.Clamp(
        (int)Math.Round(value / size * 1000, MidpointRounding.AwayFromZero));

    public static InputOverlayFrameLayout Layout(
        InputOverlayPreset? preset,
        string? selectedKeys,
        int scalePercent,
        int centerX,
        int centerY,
        double aspectRatio) => Layout(
        InputOverlayLayout.For(preset, selectedKeys),
        scalePercent,
        centerX,
        centerY,
        aspectRatio);

    public static InputOverlayFrameLayout Layout(
        IReadOnlyList<InputOverlayLayoutKey> layoutKeys,
        int scalePercent,
        int centerX,
        int centerY,
        double aspectRatio)
    {
        var width = CanvasWidthFor(aspectRatio);
        var scale = NormalizeScale(scalePercent);
        // With no keys, canvas size and scale are still returned, with no bounds and no
        // placements.
        if (layoutKeys.Count == 0)
        {
            return new InputOverlayFrameLayout(width, CanvasHeight, scale, null, Array.Empty<InputOverlayKeyPlacement>());
        }

        var measured = InputOverlayLayout.Measure(layoutKeys);
        // The group size is rounded up so its bounds cover the fractional scaled size, such as 201
        // * 1.5 = 301.5 becoming 302, while key rectangles stay unrounded.
        var groupWidth = Math.Ceiling(measured.Width * scale);
        var groupHeight = Math.Ceiling(measured.Height * scale);
        var originX = CalculateOrigin(centerX, groupWidth, width, HorizontalMargin);
        var originY = CalculateOrigin(centerY, groupHeight, CanvasHeight, VerticalMargin);
        var placements = new List<InputOverlayKeyPlacement>(layoutKeys.Count);
        foreach (var key in layoutKeys)
        {
            // Measured key coordinates are relative to the group, so each is scaled and then
            // offset by the clamped origin.
            placements.Add(new InputOverlayKeyPlacement(
                key,
                new InputOverlayRect(
                    originX + key.X * scale,
                    originY + key.Y * scale,
                    key.Width * scale,
                    key.Height * scale)));
        }

        return new InputOverlayFrameLayout(
            width,
            CanvasHeight,
            scale,
            new InputOverlayRect(originX, originY, groupWidth, groupHeight),
            placements);
    }
}
