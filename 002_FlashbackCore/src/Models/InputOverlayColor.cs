using System.Globalization;

namespace Flashback.Core.Models;

/// <summary>An RGB colour for an input key's fill, border or label.</summary>
/// <remarks>
/// Alpha is not here: it is carried by <see cref="InputOverlayPaint.Alpha"/>.
/// </remarks>
public readonly record struct InputOverlayColor(byte R, byte G, byte B)
{
    /// <summary>Pure white.</summary>
    public static InputOverlayColor White { get; } = new(255, 255, 255);

    /// <summary>Pure black.</summary>
    public static InputOverlayColor Black { get; } = new(0, 0, 0);

    /// <summary>Parses “#RRGGBB”, or throws. For tests and for values already checked.</summary>
    public static InputOverlayColor FromHex(string hex)
    {
        // Null is rejected here so it throws ArgumentNullException instead of the FormatException
        // used for bad text.
        ArgumentNullException.ThrowIfNull(hex);
        return TryParse(hex, out var color) ? color : throw new FormatException(
            $"'{hex}' is not a #RRGGBB colour.");
    }

    /// <summary>
    /// Parses “#RRGGBB” or “RRGGBB”, case-insensitively. Three-digit and
    /// eight-digit forms are refused rather than guessed at.
    /// </summary>
    public static bool TryParse(string? hex, out InputOverlayColor color)
    {
        color = default;
        // Only leading '#' characters are stripped after trimming; a null input leaves digits null
        // and fails the pattern.
        var digits = hex?.Trim().TrimStart('#');
        // The length and digit checks come first because HexNumber alone would accept shorter
        // strings, and All rejects signs or spaces inside.
        if (digits is not { Length: 6 } || !digits.All(Uri.IsHexDigit) ||
            !uint.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
        {
            return false;
        }

        // The byte casts keep only the low eight bits, so 0x1B1B1E gives R 0x1B, G 0x1B, B 0x1E.
        color = new InputOverlayColor((byte)(value >> 16), (byte)(value >> 8), (byte)value);
        return true;
    }

    /// <summary>Returns “#RRGGBB” even for input that fails to parse, as white.</summary>
    public static string NormalizeHex(string? hex) => TryParse(hex, out var color)
        ? color.ToString()
        : "#FFFFFF";

    /// <summary>
    /// ASS' &amp;HBBGGRR&amp; colour form.
    /// </summary>
    public string ToAss() => string.Create(CultureInfo.InvariantCulture, $"&H{B:X2}{G:X2}{R:X2}&");

    /// <summary>“#RRGGBB”.</summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"#{R:X2}{G:X2}{B:X2}");
}
