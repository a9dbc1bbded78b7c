/*
 * Maps an overlay style to one of four fixed palettes for the classic standalone overlay. Each
 * palette is built once when the type is initialized, so For returns a shared instance rather than
 * a new record on every call.
 */
namespace Flashback.Core.Models;

/// <summary>
/// The classic standalone overlay's theme values.
/// </summary>
public sealed record ClassicInputOverlayPalette(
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
    /// Arguments follow the record's parameter order: seven hex colors, then key corner radius 9
    /// and border width 1.4.
    /// </summary>
    private static readonly ClassicInputOverlayPalette Pulse = Create(
        "#0B1016", "#1A2334", "#6B80A9", "#F1F3F5",
        "#668BFF", "#50FFD3", "#FFFFFF", 9, 1.4);

    private static readonly ClassicInputOverlayPalette Minimal = Create(
        "#161B24", "#202630", "#4B515B", "#E1E5E9",
        "#525C6C", "#9099A8", "#FFFFFF", 4, 1);

    private static readonly ClassicInputOverlayPalette HighContrast = Create(
        "#000000", "#161616", "#FFFFFF", "#FFFFFF",
        "#F1D66C", "#FFFFFF", "#0A0809", 7, 2.2);

    private static readonly ClassicInputOverlayPalette Neon = Create(
        "#0F1524", "#121A32", "#66BFFF", "#F2F5F9",
        "#FF6EF1", "#6DF6FF", "#FFFFFF", 10, 2.4);

    /// <summary>
    /// Any style other than Minimal, HighContrast or Neon, including an undefined enum value, falls
    /// through to Pulse.
    /// </summary>
    public static ClassicInputOverlayPalette For(InputOverlayStyle style) => style switch
    {
        InputOverlayStyle.Minimal => Minimal,
        InputOverlayStyle.HighContrast => HighContrast,
        InputOverlayStyle.Neon => Neon,
        _ => Pulse,
    };

    /// <summary>
    /// Colors are parsed in the record's parameter order, so swapping two arguments silently swaps
    /// those colors.
    /// </summary>
    private static ClassicInputOverlayPalette Create(
        string baseColor, string surface, string border, string label,
        string pressed, string pressedBorder, string pressedLabel,
        double keyCornerRadius, double borderWidth)
        => new(
            InputOverlayColor.FromHex(baseColor),
            InputOverlayColor.FromHex(surface),
            InputOverlayColor.FromHex(border),
            InputOverlayColor.FromHex(label),
            InputOverlayColor.FromHex(pressed),
            InputOverlayColor.FromHex(pressedBorder),
            InputOverlayColor.FromHex(pressedLabel),
            keyCornerRadius,
            borderWidth);
}
