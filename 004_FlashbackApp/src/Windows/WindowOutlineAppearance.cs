namespace Flashback.App.Windows;

/// <summary>
/// The colours offered for the outline drawn around the window, as opaque #RRGGBB; the stored
/// setting adds the opacity in front (#AARRGGBB).
/// </summary>
public static class WindowOutlineAppearance
{
    public const string BlueHex = "#356FE0";
    public const string SkyHex = "#4D9DFF";
    public const string TealHex = "#169B90";
    public const string WhiteHex = "#FFFFFF";
    public const string CharcoalHex = "#2A2A2D";

    /// <summary>
    /// Opaque white, the same value new settings start with.
    /// </summary>
    public const string DefaultColor = "#FFFFFFFF";
}
