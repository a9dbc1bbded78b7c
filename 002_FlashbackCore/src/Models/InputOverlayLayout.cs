/*
 * Builds on-screen input overlay layouts from one fixed catalogue of keys and mouse buttons, which
 * feeds three hand-placed preset layouts and a custom layout computed from a key list. KeysFor
 * turns a preset plus a stored comma-separated list into a canonical list, and For turns the same
 * inputs into positioned keys that Measure sizes. Static fields initialize in declaration order,
 * so Keys must come before KeysById, which must come before the preset layouts that look keys up
 * through it.
 */
namespace Flashback.Core.Models;

public static class InputOverlayLayout
{
    public const double KeySize = 52;
    public const double KeyGap = 6;
    /// <summary>
    /// 58 is the step from one key's origin to the next, used for the offsets in the preset layouts
    /// and for row spacing in CustomLayout.
    /// </summary>
    public const double KeyPitch = KeySize + KeyGap;
    public const double SpaceBarHeight = 30;
    public const InputOverlayPreset DefaultPreset = InputOverlayPreset.BattleRoyale;

    /// <summary>
    /// Catalogue order is the canonical order used by NormalizeKeys and CustomLayout; X and Width
    /// place a key within its row, and all five mouse buttons share row 5 at X 0, so CustomLayout
    /// positions them itself.
    /// </summary>
    public static IReadOnlyList<InputOverlayKeyDefinition> Keys { get; } =
    [
        new("Esc", "Esc", 0, 0, 52, 27, false, "ESC"), new("1", "1", 0, 58, 52, 49), new("2", "2", 0, 116, 52, 50), new("3", "3", 0, 174, 52, 51), new("4", "4", 0, 232, 52, 52), new("5", "5", 0, 290, 52, 53), new("6", "6", 0, 348, 52, 54),
        new("Tab", "TAB", 1, 0, 96, 9), new("Q", "Q", 1, 102, 52, 81), new("W", "W", 1, 160, 52, 87), new("E", "E", 1, 218, 52, 69), new("R", "R", 1, 276, 52, 82), new("T", "T", 1, 334, 52, 84), new("Y", "Y", 1, 392, 52, 89),
        new("Caps", "CAPS", 2, 0, 96, 20), new("A", "A", 2, 102, 52, 65), new("S", "S", 2, 160, 52, 83), new("D", "D", 2, 218, 52, 68), new("F", "F", 2, 276, 52, 70), new("G", "G", 2, 334, 52, 71),
        new("Shift", "SHIFT", 3, 0, 125, 16), new("Z", "Z", 3, 131, 52, 90), new("X", "X", 3, 189, 52, 88), new("C", "C", 3, 247, 52, 67), new("V", "V", 3, 305, 52, 86),
        new("Ctrl", "CTRL", 4, 0, 81, 17), new("Alt", "ALT", 4, 87, 64, 18), new("Space", "SPACE", 4, 157, 272, 32),
        new("M1", "Left click", 5, 0, 81, null, true, "LMB"), new("M2", "Right click", 5, 0, 81, null, true, "RMB"), new("M3", "Wheel click", 5, 0, 81, null, true, "MMB"), new("M4", "Back", 5, 0, 81, null, true, "M4"), new("M5", "Forward", 5, 0, 81, null, true, "M5")
    ];

    /// <summary>
    /// ToDictionary throws during type initialization if two catalogue ids repeat or differ only by
    /// case.
    /// </summary>
    private static readonly Dictionary<string, InputOverlayKeyDefinition> KeysById = Keys.ToDictionary(key => key.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Positions are absolute, and Key throws KeyNotFoundException for an id missing from the
    /// catalogue.
    /// </summary>
    private static readonly IReadOnlyList<InputOverlayLayoutKey> PvpLayout =
    [
        Key("W", 58, 0), Key("A", 0, 58), Key("S", 58, 58), Key("D", 116, 58),
        Key("M1", 0, 116, 81), Key("M2", 87, 116, 81), Key("Space", 0, 174, 168, 30)
    ];

    private static readonly IReadOnlyList<InputOverlayLayoutKey> FpsLayout =
    [
        Key("Q", 0, 0), Key("W", 58, 0), Key("E", 116, 0), Key("R", 174, 0),
        Key("A", 0, 58), Key("S", 58, 58), Key("D", 116, 58), Key("F", 174, 58),
        Key("Shift", 0, 116, 110), Key("Ctrl", 116, 116, 110), Key("Space", 0, 174, 226, 30)
    ];

    private static readonly IReadOnlyList<InputOverlayLayoutKey> FullKeyboardLayout =
    [
        Key("Esc", 0, 0), Key("1", 58, 0), Key("2", 116, 0), Key("3", 174, 0), Key("4", 232, 0), Key("5", 290, 0),
        Key("Tab", 0, 58, 81), Key("Q", 87, 58), Key("W", 145, 58), Key("E", 203, 58), Key("R", 261, 58),
        Key("Caps", 0, 116, 96), Key("A", 102, 116), Key("S", 160, 116), Key("D", 218, 116), Key("F", 276, 116),
        Key("Shift", 0, 174, 125), Key("Z", 131, 174), Key("X", 189, 174), Key("C", 247, 174),
        Key("Ctrl", 0, 232, 81), Key("Space", 87, 232, 255)
    ];

    /// <summary>
    /// NormalizeKeys emits catalogue order, so this is "W,A,S,D,Space,M1,M2" rather than the
    /// layout's own order.
    /// </summary>
    public static string DefaultKeys { get; } = KeysOf(PvpLayout);

    public static IReadOnlySet<string> PreviousReleaseKeys { get; } = new HashSet<string>(
        ["1", "2", "3", "4", "5", "6", "Q", "W", "E", "R", "T", "Y", "Tab", "A", "S", "D", "F", "G", "Shift", "Z", "X", "C", "V", "Ctrl", "Alt", "Space", "M1", "M2", "M3", "M4", "M5"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// BattleRoyale, Custom and undefined values all fall back to DefaultKeys.
    /// </summary>
    public static string KeysForPreset(InputOverlayPreset preset) => preset switch
    {
        InputOverlayPreset.Fps => KeysOf(FpsLayout),
        InputOverlayPreset.Moba => KeysOf(FullKeyboardLayout),
        _ => DefaultKeys,
    };

    public static string KeysFor(InputOverlayPreset preset, string keys)
    {
        // Enum.IsDefined sends out-of-range values down the same path as Custom.
        if (preset != InputOverlayPreset.Custom && Enum.IsDefined(preset))
            return KeysForPreset(preset);
        var selected = ParseKeys(keys);
        // Esc and Caps are absent from PreviousReleaseKeys, so a list holding only those or no
        // recognised id yields DefaultKeys; otherwise every recognised key, Esc and Caps included,
        // is kept.
        return selected.Any(PreviousReleaseKeys.Contains) ? NormalizeKeys(selected) : DefaultKeys;
    }

    /// <summary>
    /// Unlike KeysFor, null, Custom and undefined presets use the list with no fallback, so an
    /// empty list gives an empty layout.
    /// </summary>
    public static IReadOnlyList<InputOverlayLayoutKey> For(InputOverlayPreset? preset, string keys) => preset switch
    {
        InputOverlayPreset.BattleRoyale => PvpLayout,
        InputOverlayPreset.Fps => FpsLayout,
        InputOverlayPreset.Moba => FullKeyboardLayout,
        _ => CustomLayout(ParseKeys(keys)),
    };

    // Mouse buttons fill a horizontal row below the keyboard rows.
    private static List<InputOverlayLayoutKey> CustomLayout(IReadOnlySet<string> selected)
    {
        var keyboard = Keys.Where(key => !key.IsMouseButton && selected.Contains(key.Id)).ToArray();
        var mouse = Keys.Where(key => key.IsMouseButton && selected.Contains(key.Id)).ToArray();
        var layout = new List<InputOverlayLayoutKey>(keyboard.Length + mouse.Length);
        double keyboardWidth = 0, keyboardHeight = 0;
        if (keyboard.Length > 0)
        {
            // Subtracting the leftmost selected X puts the layout's left edge at 0.
            var minimumX = keyboard.Min(key => key.X);
            // Rows are compacted: selecting keys only from rows 1 and 4 places them at y 0 and 58,
            // not 58 and 232.
            var rows = keyboard.Select(key => key.Row).Distinct().Order().ToArray();
            foreach (var key in keyboard.OrderBy(key => key.Row).ThenBy(key => key.X))
            {
                var y = Array.IndexOf(rows, key.Row) * KeyPitch;
                // Every keyboard key, Space included, gets KeySize height here, not the 30 used in
                // the presets.
                layout.Add(new(key.Id, key.ShortLabel, key.Kind, key.X - minimumX, y, key.Width, KeySize));
                // For W,A,S,D the minimum X is 102, so A sits at 0, W at 58, D at 116, giving a
                // width of 168.
                keyboardWidth = Math.Max(keyboardWidth, key.X - minimumX + key.Width);
            }
            // Counting a full pitch per row leaves one trailing gap, so the mouse row starts
            // KeyGap below the last key row.
            keyboardHeight = rows.Length * KeyPitch;
        }

        if (mouse.Length > 0)
        {
            // The row spans the keyboard width or max(3, count) pitches minus a gap, whichever is
            // wider, then splits evenly: a 168-wide keyboard with two buttons gives (168 - 6) / 2
            // = 81; five buttons alone give (284 - 24) / 5 = 52.
            var buttonWidth = (Math.Max(keyboardWidth, Math.Max(3, mouse.Length) * KeyPitch - KeyGap) - KeyGap * (mouse.Length - 1)) / mouse.Length;
            for (var index = 0; index < mouse.Length; index++)
                layout.Add(new(mouse[index].Id, mouse[index].ShortLabel, InputOverlayKeyKind.Mouse, index * (buttonWidth + KeyGap), keyboardHeight, buttonWidth, KeySize));
        }
        return layout;
    }

    private static InputOverlayLayoutKey Key(string id, double x, double y, double width = KeySize, double height = KeySize)
    {
        var key = KeysById[id];
        return new(id, key.ShortLabel, key.Kind, x, y, width, height);
    }

    private static string KeysOf(IEnumerable<InputOverlayLayoutKey> layout) => NormalizeKeys(layout.Select(key => key.Id));

    /// <summary>
    /// Extents are measured from the origin, not from the smallest X or Y.
    /// </summary>
    public static (double Width, double Height) Measure(IReadOnlyList<InputOverlayLayoutKey> keys) => keys.Count == 0
        ? (0, 0) : (keys.Max(key => key.Right), keys.Max(key => key.Bottom));

    /// <summary>
    /// Null is treated as empty; entries are trimmed, unknown ids dropped and matches mapped to
    /// catalogue casing, so " w ,Foo,W" gives {W}.
    /// </summary>
    public static IReadOnlySet<string> ParseKeys(string value) => (value ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Where(KeysById.ContainsKey).Select(id => KeysById[id].Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
    public static string NormalizeKeys(IEnumerable<string> keys)
    {
        // Only catalogue entries are emitted, so unknown ids drop out and duplicates collapse:
        // "space,w,W" becomes "W,Space".
        var selected = keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return string.Join(',', Keys.Where(key => selected.Contains(key.Id)).Select(key => key.Id));
    }
    public static bool TryGetKey(string id, out InputOverlayKeyDefinition key) => KeysById.TryGetValue(id, out key!);
}
