/*
 * Maps each AppTheme to a Palette of hex colour strings, then turns that palette into frozen WPF
 * brushes stored under fixed resource keys. Three themes are built by DesignA from a few base
 * colours, and Daylight is written out in full. Apply records the theme it applied in the same
 * dictionary, so applying the same theme again returns early. CanvasFor and Describe read the same
 * table for the backdrop and the picker swatches, with the same fallback to Pulse.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Flashback.App.ViewModels;
using Flashback.Core.Models;

namespace Flashback.App.Windows;

// Applies the app-wide theme by swapping the brush resources in
// Application.Resources. Anything that references those brush keys
// is recolored as soon as the brushes are replaced.
public static class ThemeManager
{
    /// <summary>
    /// Marker entry kept in the target dictionary itself, holding the boxed AppTheme last applied;
    /// before the first Apply it is absent, so the pattern match below fails and the full apply
    /// runs.
    /// </summary>
    private const string AppliedThemeKey = "Flashback.AppliedTheme";

    // design_A: a single accent colour over a dark ink base.
    private static Palette DesignA(
        string canvas, string panel, string raised, string hover, string accent, string accentBright,
        string wash, string border)
    {
        // These status colours are the same for every theme built through DesignA; only Daylight
        // defines its own.
        const string success = "#4CD7A4";
        const string amber = "#F2C94C";
        const string danger = "#FF6B79";

        // Overlay drops the leading '#' of canvas and prefixes an alpha byte, so canvas must be
        // "#RRGGBB": "#0D0D0E" becomes "#C80D0D0E", a translucent canvas. Hero, Brand and Deep
        // each repeat one colour three times, so those gradients render flat.
        return new Palette(Canvas: canvas, Rail: canvas, Panel: panel, PanelRaised: raised, PanelHover: hover,
            Hairline: "#2A2A2D", Text: "#ECEBE8", TextSoft: "#CFCDC8", TextMuted: "#8F8E8A",
            Accent: accent, AccentBright: accentBright, AccentSecondary: "#CFCDC8",
            AccentWash: wash, AccentBorder: border,
            InputTrack: "#2E2E31",
            HeroStart: panel, HeroMiddle: panel, HeroEnd: panel,
            BrandStart: accent, BrandMiddle: accent, BrandEnd: accent,
            Overlay: "#C8" + canvas[1..], DangerHover: "#C93B2530",
            Success: success, Amber: amber, Danger: danger,
            DeepStart: accent, DeepMiddle: accent, DeepEnd: accent,
            MeterTrack: "#2A2A2C");
    }

    /// <summary>
    /// Built once during static initialisation; every lookup below reads this table and never
    /// changes it.
    /// </summary>
    private static readonly Dictionary<AppTheme, Palette> Palettes = new()
    {
        // Design_A uses a single deep-ink canvas end-to-end.
        [AppTheme.Pulse] = DesignA(canvas: "#0D0D0E", panel: "#131315", raised: "#1B1B1D", hover: "#232326",
                                        accent: "#FF5A28", accentBright: "#D9D7D2",
                                        wash: "#262628", border: "#3C3C40"),
        [AppTheme.Ember]  = DesignA(canvas: "#0E0D0B", panel: "#151412", raised: "#1D1B18", hover: "#25231F",
                                        accent: "#F2A93B", accentBright: "#D9D7D2",
                                        wash: "#27251F", border: "#3F3B33"),

        [AppTheme.Daylight] = new Palette(
            Canvas: "#F3F1EC", Rail: "#EAE7E0", Panel: "#FCFBF8", PanelRaised: "#F5F3EE", PanelHover: "#EBF0F2",
            Hairline: "#74848A", Text: "#172126", TextSoft: "#42545C", TextMuted: "#4D5D64",
            Accent: "#356FE0", AccentBright: "#1D55BD", AccentSecondary: "#0C6D68",
            AccentWash: "#E4ECFC", AccentBorder: "#6B7DA8",
            InputTrack: "#74848A",
            HeroStart: "#E7ECF7", HeroMiddle: "#F0EEE8", HeroEnd: "#E5F2EF",
            BrandStart: "#315FCB", BrandMiddle: "#347FE1", BrandEnd: "#169B90",
            Overlay: "#C9FFFFFF", DangerHover: "#EBCBC8C5",
            Success: "#0B6B4A", Amber: "#7A4F00", Danger: "#9E1B2B",
            DeepStart: "#2F5BC4", DeepMiddle: "#2A68C8", DeepEnd: "#0F756D",
            MeterTrack: "#DCE3E5"),

        [AppTheme.Galaxy] = DesignA(canvas: "#050506", panel: "#0E0E11", raised: "#16161A", hover: "#1E1E23",
                                        accent: "#9B7BFF", accentBright: "#D9D7D2",
                                        wash: "#212128", border: "#3A3A46"),
    };

    public static void Apply(AppTheme theme)
    {
        // Application.Current must exist here; without a running Application, reading Resources
        // throws a NullReferenceException.
        Apply(Application.Current.Resources, theme);
    }

    /// <summary>
    /// Takes the dictionary as a parameter, so a caller can theme any ResourceDictionary, not only
    /// the application's.
    /// </summary>
    internal static void Apply(ResourceDictionary resources, AppTheme theme)
    {
        // No-op guard so re-applying the same theme is free. Theme changes
        // are rare, but guarding avoids spurious brush invalidation.
        if (resources[AppliedThemeKey] is AppTheme prior && prior == theme)
        {
            return;
        }

        // Any theme missing from Palettes falls back to Pulse, so Pulse must stay in the
        // table or this indexer throws.
        var palette = Palettes.TryGetValue(theme, out var p) ? p : Palettes[AppTheme.Pulse];

        // Each key gets a new brush object rather than a recoloured existing one, so
        // DynamicResource references re-resolve to it; a StaticResource lookup keeps the brush it
        // found first.
        SetBrush(resources, "CanvasBrush",        palette.Canvas);
        SetBrush(resources, "RailBrush",          palette.Rail);
        SetBrush(resources, "PanelBrush",         palette.Panel);
        SetBrush(resources, "PanelRaisedBrush",   palette.PanelRaised);
        SetBrush(resources, "PanelHoverBrush",    palette.PanelHover);
        SetBrush(resources, "HairlineBrush",      palette.Hairline);
        SetBrush(resources, "TextBrush",          palette.Text);
        SetBrush(resources, "TextSoftBrush",      palette.TextSoft);
        SetBrush(resources, "TextMutedBrush",     palette.TextMuted);
        SetBrush(resources, "AccentBrush",        palette.Accent);
        SetBrush(resources, "AccentBrightBrush",  palette.AccentBright);
        SetBrush(resources, "AccentSecondaryBrush", palette.AccentSecondary);
        SetBrush(resources, "AccentWashBrush",    palette.AccentWash);
        SetBrush(resources, "AccentBorderBrush",  palette.AccentBorder);
        SetBrush(resources, "InputTrackBrush",    palette.InputTrack);
        SetBrush(resources, "MeterTrackBrush",    palette.MeterTrack);
        SetBrush(resources, "OverlayBrush",       palette.Overlay);
        SetBrush(resources, "DangerHoverBrush",   palette.DangerHover);
        SetBrush(resources, "SuccessBrush",       palette.Success);
        SetBrush(resources, "AmberBrush",         palette.Amber);
        SetBrush(resources, "DangerBrush",        palette.Danger);
        // This colour comes from the theme, not the palette: white text on Daylight's accent,
        // near-black on the dark themes.
        SetBrush(resources, "AccentTextBrush",    AccentText(theme));

        resources["AppBackdropBrush"] = Backdrop(theme);

        resources["BrandGradient"] = Gradient(palette.BrandStart, palette.BrandMiddle, palette.BrandEnd);
        resources["HeroGradient"] = Gradient(palette.HeroStart, palette.HeroMiddle, palette.HeroEnd);
        resources["BrandGradientDeep"] = Gradient(
            palette.DeepStart, palette.DeepMiddle, palette.DeepEnd);

        // Written last, so if a colour conversion above throws, the marker keeps its old value and
        // the next call retries the whole theme.
        resources[AppliedThemeKey] = theme;
    }

    /// <summary>
    /// Uses the same fallback to Pulse as Apply, so an unknown theme reports Pulse's canvas.
    /// </summary>
    internal static string CanvasFor(AppTheme theme) =>
        (Palettes.TryGetValue(theme, out var p) ? p : Palettes[AppTheme.Pulse]).Canvas;

    /// <summary>
    /// A theme choice for the picker, with the swatch colours of its palette.
    /// </summary>
    internal static ThemeOption Describe(AppTheme theme, string name, string description)
    {
        // Canvas, Accent and AccentSecondary become the three swatch colours the picker shows for
        // this theme.
        var palette = Palettes.TryGetValue(theme, out var p) ? p : Palettes[AppTheme.Pulse];
        return new ThemeOption(theme, name, description, palette.Canvas, palette.Accent, palette.AccentSecondary);
    }

    private static string AccentText(AppTheme theme) => theme == AppTheme.Daylight ? "#FFFFFF" : "#140804";

    private static void SetBrush(ResourceDictionary resources, string key, string color)
    {
        // ConvertFromString accepts "#RRGGBB" and "#AARRGGBB" and throws on text it cannot parse.
        // Freezing makes the brush immutable, so it can be shared across threads and WPF tracks no
        // changes on it.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        resources[key] = brush;
    }

    private static LinearGradientBrush Gradient(string start, string middle, string end)
    {
        // The middle colour sits at 56% along the line, so the start colour covers a bit more than
        // half of the span.
        var stops = new GradientStopCollection
        {
            new GradientStop((Color)ColorConverter.ConvertFromString(start), 0.0),
            new GradientStop((Color)ColorConverter.ConvertFromString(middle), 0.56),
            new GradientStop((Color)ColorConverter.ConvertFromString(end), 1.0),
        };

        // With the default relative mapping, (0,0) to (1,1) runs the gradient from the top-left
        // corner to the bottom-right corner of whatever it paints.
        var brush = new LinearGradientBrush(stops, new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
        brush.Freeze();
        return brush;
    }

    private static LinearGradientBrush Backdrop(AppTheme theme)
    {
        if (theme == AppTheme.Daylight)
        {
            // Starts at the Daylight canvas colour and shifts toward two slightly cooler tints.
            return Gradient("#F3F1EC", "#EEF1F2", "#E8F3F1");
        }
        // Three identical stops paint a solid canvas colour, but the resource stays a
        // LinearGradientBrush for every theme.
        return Gradient(CanvasFor(theme), CanvasFor(theme), CanvasFor(theme));
    }

    /// <summary>
    /// Holds every colour as a hex string; parsing happens only when Apply or Backdrop builds the
    /// brushes.
    /// </summary>
    private sealed record Palette(
        string Canvas, string Rail, string Panel, string PanelRaised, string PanelHover, string Hairline,
        string Text, string TextSoft, string TextMuted,
        string Accent, string AccentBright, string AccentSecondary,
        string AccentWash, string AccentBorder,
        string InputTrack,
        string HeroStart, string HeroMiddle, string HeroEnd,
        string BrandStart, string BrandMiddle, string BrandEnd,
        string Overlay, string DangerHover,
        string Success, string Amber, string Danger,
        string DeepStart, string DeepMiddle, string DeepEnd,
        string MeterTrack);
}
