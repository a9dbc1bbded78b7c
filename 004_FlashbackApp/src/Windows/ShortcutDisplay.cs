/*
 * Turns a shortcut string into per-key visual keycaps and spoken names. GetKeys first tries
 * GlobalHotkeyService.TryNormalize and falls back to the raw text, then splits on '+' and labels
 * each token. GetKeycaps, Describe and Format all read that same key list, and blank input yields
 * no keys, which the text forms show as "Not set".
 */
using System.Text;

namespace Flashback.App.Windows;

/// <summary>Turns normalised shortcut tokens, for example "Ctrl+NumPlus", into keycap labels.</summary>
public static class ShortcutDisplay
{
    public const string NotSetText = "Not set";

    /// <summary>
    /// Lookup ignores case; Keycap is the short visible label, Spoken the longer name used by
    /// Describe.
    /// </summary>
    private static readonly Dictionary<string, (string Keycap, string Spoken)> KeyLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Ctrl"] = ("Ctrl", "Ctrl"), ["Alt"] = ("Alt", "Alt"), ["Shift"] = ("Shift", "Shift"), ["Win"] = ("Win", "Windows"),
        ["Esc"] = ("Esc", "Escape"), ["Enter"] = ("Enter", "Enter"), ["Backspace"] = ("Backspace", "Backspace"),
        ["Space"] = ("Space", "Space"), ["Tab"] = ("Tab", "Tab"), ["Insert"] = ("Insert", "Insert"), ["Delete"] = ("Delete", "Delete"),
        ["Home"] = ("Home", "Home"), ["End"] = ("End", "End"), ["PageUp"] = ("Page Up", "Page Up"), ["PageDown"] = ("Page Down", "Page Down"),
        ["PrintScreen"] = ("Print Screen", "Print Screen"), ["ScrollLock"] = ("Scroll Lock", "Scroll Lock"), ["CapsLock"] = ("Caps Lock", "Caps Lock"),
        ["NumLock"] = ("Num Lock", "Num Lock"), ["Pause"] = ("Pause", "Pause"), ["Apps"] = ("Menu", "Menu"),
        ["Left"] = ("←", "Left Arrow"), ["Right"] = ("→", "Right Arrow"), ["Up"] = ("↑", "Up Arrow"), ["Down"] = ("↓", "Down Arrow"),
        ["NumPlus"] = ("Num +", "Number pad plus"), ["NumMinus"] = ("Num -", "Number pad minus"), ["NumMultiply"] = ("Num *", "Number pad multiply"),
        ["NumDivide"] = ("Num /", "Number pad divide"), ["NumDecimal"] = ("Num .", "Number pad decimal"),
        ["Backtick"] = ("`", "Backtick"), ["OemBackslash"] = ("ISO \\", "ISO backslash"), ["="] = ("=", "Equals"), ["-"] = ("-", "Minus"),
        [","] = (",", "Comma"), ["."] = (".", "Period"), ["/"] = ("/", "Slash"), [";"] = (";", "Semicolon"), ["'"] = ("'", "Apostrophe"),
        ["["] = ("[", "Left bracket"), ["]"] = ("]", "Right bracket"), ["\\"] = ("\\", "Backslash"),
    };

    public static IReadOnlyList<string> GetKeycaps(string? shortcut)
        => GetKeys(shortcut).Select(key => key.Keycap).ToArray();

    /// <summary>
    /// A shortcut with tokens Ctrl and Up gives "Ctrl + Up Arrow".
    /// </summary>
    public static string Describe(string? shortcut)
    {
        var keys = GetKeys(shortcut);
        return keys.Length == 0 ? NotSetText : string.Join(" + ", keys.Select(key => key.Spoken));
    }

    /// <summary>The compact token form, for example "Ctrl + Num +", for text copies.</summary>
    public static string Format(string? shortcut)
    {
        var keys = GetKeys(shortcut);
        return keys.Length == 0 ? NotSetText : string.Join(" + ", keys.Select(key => key.Keycap));
    }

    private static (string Keycap, string Spoken)[] GetKeys(string? shortcut)
    {
        if (string.IsNullOrWhiteSpace(shortcut))
            return [];

        // The raw text is used whenever normalisation fails, so unrecognised input is still
        // displayed.
        var normalisedShortcut = GlobalHotkeyService.TryNormalize(shortcut, out var normalized) ? normalized! : shortcut;

        // Trimming and removing empty entries means stray spaces or doubled plus signs produce no
        // blank keys.
        return normalisedShortcut
            .Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(Label)
            .ToArray();
    }

    internal static (string Keycap, string Spoken) Label(string token)
    {
        if (KeyLabels.TryGetValue(token, out var label))
            return label;

        // Covers single-digit number pad names: "NumPad7" gives "Num 7" and "Number pad 7"; longer
        // tokens fall through.
        if (token.StartsWith("NumPad", StringComparison.OrdinalIgnoreCase) && token.Length == 7 && char.IsDigit(token[6]))
            return ($"Num {token[6]}", $"Number pad {token[6]}");

        // Short unknown tokens such as "a" or "F12" are just uppercased to "A" and "F12".
        if (token.Length <= 3)
        {
            var uppercase = token.ToUpperInvariant();
            return (uppercase, uppercase);
        }

        var spaced = SplitWords(token);
        return (spaced, spaced);
    }

    // LeftCtrl -> "Left Ctrl", PageUp -> "Page Up", Key5 -> "Key 5".
    private static string SplitWords(string token)
    {
        var words = new StringBuilder(token.Length + 4);
        for (var index = 0; index < token.Length; index++)
        {
            var character = token[index];
            if (index > 0)
            {
                var previous = token[index - 1];
                // A word starts at an uppercase letter after a lowercase one, or at the last
                // capital of a run followed by a lowercase letter: "ABCDef" becomes "ABC Def". A
                // digit run starts a word too, so "Oem102" becomes "Oem 102".
                var startsWord = char.IsUpper(character) && (char.IsLower(previous) || index + 1 < token.Length && char.IsUpper(previous) && char.IsLower(token[index + 1]));
                var followsDigit = char.IsDigit(character) && !char.IsDigit(previous);
                if (startsWord || followsDigit)
                    words.Append(' ');
            }

            words.Append(character);
        }

        return words.ToString();
    }
}
