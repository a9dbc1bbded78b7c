namespace Flashback.Core.Models;

/// <summary>A colour at a strength: the output is this colour at that alpha.</summary>
public readonly record struct InputOverlayPaint(InputOverlayColor Color, byte Alpha)
{
    /// <summary>Whether the paint draws anything at all.</summary>
    public bool IsVisible => Alpha > 0;
}

/// <summary>Everything one key wears when it is up or pressed.</summary>
public sealed record InputOverlayKeyLook(
    InputOverlayPaint? Fill,
    InputOverlayPaint? Border,
    double BorderWidth,
    InputOverlayPaint Label,
    InputOverlayPaint? Shadow);

/// <summary>
/// A complete look: a style, how strong it is, and which pressed colour to use.
/// </summary>
public sealed record InputOverlayLook(
    InputOverlayStyle Style,
    InputOverlayKeyLook Released,
    InputOverlayKeyLook Pressed,
    double CornerRadius)
{
    /// <summary>The weakest the opacity control can get, in percent.</summary>
    public const int MinimumOpacityPercent = 40;

    /// <summary>The strongest the opacity control can get, in percent.</summary>
    public const int MaximumOpacityPercent = 100;

    /// <summary>The offset of a look's shadow.</summary>
    public const double ShadowOffset = 2.0;

    /// <summary>
    /// These go through FromHex at type initialisation, so a malformed literal would throw on first
    /// use of the class.
    /// </summary>
    private static readonly InputOverlayColor SolidKey = InputOverlayColor.FromHex("#1B1B1E");
    private static readonly InputOverlayColor SolidLabel = InputOverlayColor.FromHex("#F3EFE8");
    /// <summary>
    /// The dark label sits on the pressed fill, which can be any swatch including white.
    /// </summary>
    private static readonly InputOverlayColor DarkLabel = InputOverlayColor.FromHex("#0D0D0E");

    /// <summary>The look for one style, opacity percent, and pressed-colour hex.</summary>
    public static InputOverlayLook For(InputOverlayStyle style, int opacityPercent, string pressedColor)
    {
        // Out-of-range percents are pinned first, so 20 acts as 40 and gives 0.4, and 150 acts as
        // 100.
        var opacity = Math.Clamp(opacityPercent, MinimumOpacityPercent, MaximumOpacityPercent) / 100.0;

        // Peak strength times the opacity control, in one place. No other code
        // multiplies by the knob.
        InputOverlayPaint Paint(InputOverlayColor color, double strength) => new(
            color,
            (byte)Math.Clamp((int)Math.Round(255 * strength * opacity), 0, 255));

        // An unparseable pressed colour falls back to white, matching the swatch list's default.
        var pressedFill = InputOverlayColor.TryParse(pressedColor, out var parsedPressedFill)
            ? parsedPressedFill
            : InputOverlayColor.White;

        // Any unlisted style, including an undefined value, falls through to the Pulse look, and
        // the record stores Pulse instead of the style passed in.
        return style switch
        {
            InputOverlayStyle.Minimal => new(
                style,
                new(default, default, 0, Paint(InputOverlayColor.White, 0.62), Paint(InputOverlayColor.Black, 0.75)),
                new(default, default, 0, Paint(pressedFill, 1.0), Paint(InputOverlayColor.Black, 0.75)),
                CornerRadius: 0),

            InputOverlayStyle.HighContrast => new(
                style,
                new(Paint(SolidKey, 0.94), default, 0, Paint(SolidLabel, 1.0), default),
                new(Paint(pressedFill, 1.0), default, 0, Paint(DarkLabel, 1.0), default),
                CornerRadius: 6),

            InputOverlayStyle.Neon => new(
                style,
                new(Paint(InputOverlayColor.Black, 0.26), Paint(InputOverlayColor.White, 0.90), 2.0, Paint(InputOverlayColor.White, 1.0), default),
                new(Paint(pressedFill, 1.0), default, 0, Paint(InputOverlayColor.Black, 1.0), default),
                CornerRadius: 6),

            _ => new(
                InputOverlayStyle.Pulse,
                new(Paint(InputOverlayColor.Black, 0.42), Paint(InputOverlayColor.White, 0.16), 1.0, Paint(InputOverlayColor.White, 1.0), default),
                new(Paint(pressedFill, 0.86), default, 0, Paint(InputOverlayColor.Black, 1.0), default),
                CornerRadius: 4),
        };
    }
}
