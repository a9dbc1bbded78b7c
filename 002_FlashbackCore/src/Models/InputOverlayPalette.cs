/*
 * Maps each InputOverlayStyle to one of four fixed palettes of seven colors, a key corner radius
 * and a border width. For picks the palette. The private static instances are built once through
 * Create, which passes each string to InputOverlayColor.FromHex.
 */
namespace Flashback.Core.Models;

/// <summary>
/// Positional record, so Create's argument order decides which color fills which role.
/// </summary>
public sealed record InputOverlayPalette(
    InputOverlayColor Base,
    InputOverlayColor Surface,
    InputOverlayColor Border,
    InputOverlayColor Label,
    InputOverlayColor Pressed,
    InputOverlayColor PressedBorder,
    InputOverlayColor PressedLabel,
    double KeyCornerRadius,
    double BorderWidth)
{
    /// <summary>
    /// Any value not matched here, including an undefined cast integer, falls to Pulse, so the
    /// method never returns null.
    /// </summary>
    public static InputOverlayPalette For(InputOverlayStyle style) =>
        style switch
        {
            InputOverlayStyle.Minimal => Minimal,
            InputOverlayStyle.HighContrast => HighContrast,
            InputOverlayStyle.Neon => Neon,
            _ => Pulse,
        };

    /// <summary>
    /// Takes colors as strings so each palette below reads as a table, converting them in the
    /// record's positional order.
    /// </summary>
    private static InputOverlayPalette Create(
        string baseColor,
        string surface,
        string border,
        string label,
        string pressed,
        string pressedBorder,
        string pressedLabel,
        double keyCornerRadius,
        double borderWidth) =>
        new(
            InputOverlayColor.FromHex(baseColor),
            InputOverlayColor.FromHex(surface),
            InputOverlayColor.FromHex(border),
            InputOverlayColor.FromHex(label),
            InputOverlayColor.FromHex(pressed),
            InputOverlayColor.FromHex(pressedBorder),
            InputOverlayColor.FromHex(pressedLabel),
            keyCornerRadius,
            borderWidth);

    /// <summary>
    /// Fallback palette. Radius 9 and border 1.4 sit between Minimal (4, 1) and Neon (10, 2.4).
    /// </summary>
    private static readonly InputOverlayPalette Pulse = Create(
        baseColor: "#0B1016",
        surface: "#1A2334",
        border: "#6B80A9",
        label: "#F1F3F5",
        pressed: "#668BFF",
        pressedBorder: "#50FFD3",
        pressedLabel: "#FFFFFF",
        keyCornerRadius: 9,
        borderWidth: 1.4);

    /// <summary>
    /// Smallest radius and thinnest border of the four, at 4 and 1.
    /// </summary>
    private static readonly InputOverlayPalette Minimal = Create(
        baseColor: "#161B24",
        surface: "#202630",
        border: "#4B515B",
        label: "#E1E5E9",
        pressed: "#525C6C",
        pressedBorder: "#9099A8",
        pressedLabel: "#FFFFFF",
        keyCornerRadius: 4,
        borderWidth: 1);

    /// <summary>
    /// Radius 7 and border 2.2. Only this palette gives Border and PressedBorder the same value.
    /// </summary>
    private static readonly InputOverlayPalette HighContrast = Create(
        baseColor: "#000000",
        surface: "#161616",
        border: "#FFFFFF",
        label: "#FFFFFF",
        pressed: "#F1D66C",
        pressedBorder: "#FFFFFF",
        pressedLabel: "#0A0809",
        keyCornerRadius: 7,
        borderWidth: 2.2);

    /// <summary>
    /// Largest radius of the four at 10, and widest border at 2.4.
    /// </summary>
    private static readonly InputOverlayPalette Neon = Create(
        baseColor: "#0F1524",
        surface: "#121A32",
        border: "#66BFFF",
        label: "#F2F5F9",
        pressed: "#FF6EF1",
        pressedBorder: "#6DF6FF",
        pressedLabel: "#FFFFFF",
        keyCornerRadius: 10,
        borderWidth: 2.4);
}
