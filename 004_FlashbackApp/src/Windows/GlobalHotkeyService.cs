using System;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace Flashback.App.Windows;

/// <summary>
/// One system-wide shortcut registered on a window with RegisterHotKey, and the rules that turn a
/// keystroke or a stored text into the normalised form "Ctrl+Alt+Shift+Win+Key".
/// </summary>
/// <remarks>
/// The service owns two hotkey ids. A new shortcut is registered under the id not in use before
/// the old one is released, so a refused change leaves the shortcut in use working.
/// </remarks>
public sealed class GlobalHotkeyService : IDisposable
{
    private const uint ModAlt = 0x1;
    private const uint ModControl = 0x2;
    private const uint ModShift = 0x4;
    private const uint ModWin = 0x8;
    private const uint ModNoRepeat = 0x4000;

    /// <summary>
    /// The keys, by normalised token, with their Windows virtual-key codes.
    /// </summary>
    private static readonly Dictionary<string, uint> VirtualKeys = CreateVirtualKeys();

    /// <summary>
    /// Other spellings a stored shortcut may use for a modifier or key.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Control"] = "Ctrl", ["Ctl"] = "Ctrl", ["Windows"] = "Win", ["Meta"] = "Win", ["Super"] = "Win",
        ["Escape"] = "Esc", ["Return"] = "Enter", ["Back"] = "Backspace", ["Del"] = "Delete", ["Ins"] = "Insert",
        ["PgUp"] = "PageUp", ["Prior"] = "PageUp", ["PgDn"] = "PageDown", ["Next"] = "PageDown",
        ["PrtSc"] = "PrintScreen", ["Snapshot"] = "PrintScreen", ["Scroll"] = "ScrollLock", ["Capital"] = "CapsLock",
        ["Add"] = "NumPlus", ["Subtract"] = "NumMinus", ["Multiply"] = "NumMultiply", ["Divide"] = "NumDivide",
        ["Decimal"] = "NumDecimal", ["Tilde"] = "Backtick", ["Menu"] = "Apps",
    };

    private static readonly string[] ModifierOrder = ["Ctrl", "Alt", "Shift", "Win"];
    private static readonly uint[] ModifierFlags = [ModControl, ModAlt, ModShift, ModWin];

    private readonly int[] _ids;
    private int _active = -1;
    private IntPtr _window;
    private Action? _pressed;
    private bool _disposed;

    public GlobalHotkeyService(int hotkeyId, int alternateHotkeyId)
    {
        _ids = [hotkeyId, alternateHotkeyId];
    }

    /// <summary>
    /// The normalised shortcut registered now, or null.
    /// </summary>
    public string? RegisteredShortcut { get; private set; }

    public bool IsRegistered => !_disposed && _active >= 0;

    /// <summary>
    /// Registers <paramref name="shortcut"/> on <paramref name="window"/>; <paramref name="pressed"/>
    /// runs each time it is pressed. The shortcut registered before stays only when this one fails.
    /// </summary>
    public HotkeyRegistrationResult Register(IntPtr window, string shortcut, Action pressed)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!TryParse(shortcut, out var normalized, out var modifiers, out var virtualKey))
        {
            return new HotkeyRegistrationResult(HotkeyRegistrationStatus.InvalidShortcut, shortcut);
        }

        if (_active >= 0 && window == _window && string.Equals(RegisteredShortcut, normalized, StringComparison.Ordinal))
        {
            _pressed = pressed;
            return new HotkeyRegistrationResult(HotkeyRegistrationStatus.Success, normalized);
        }

        var next = _active == 0 ? 1 : 0;
        if (!RegisterHotKey(window, _ids[next], modifiers | ModNoRepeat, virtualKey))
        {
            return new HotkeyRegistrationResult(HotkeyRegistrationStatus.Unavailable, normalized, Marshal.GetLastWin32Error());
        }

        Unregister();
        _active = next;
        _window = window;
        _pressed = pressed;
        RegisteredShortcut = normalized;
        return new HotkeyRegistrationResult(HotkeyRegistrationStatus.Success, normalized);
    }

    public void Unregister()
    {
        if (_active >= 0)
        {
            UnregisterHotKey(_window, _ids[_active]);
        }

        _active = -1;
        _pressed = null;
        RegisteredShortcut = null;
    }

    /// <summary>
    /// Runs the callback when <paramref name="hotkeyId"/> is this service's registered id.
    /// </summary>
    public bool TryHandleHotkey(int hotkeyId)
    {
        if (_disposed || _active < 0 || hotkeyId != _ids[_active])
        {
            return false;
        }

        _pressed?.Invoke();
        return true;
    }

    /// <summary>
    /// Whether the shortcut could be registered now: it is registered under <paramref name="probeId"/>
    /// and released at once.
    /// </summary>
    public static bool IsAvailable(IntPtr window, int probeId, string shortcut)
    {
        if (!TryParse(shortcut, out _, out var modifiers, out var virtualKey)
            || !RegisterHotKey(window, probeId, modifiers | ModNoRepeat, virtualKey))
        {
            return false;
        }

        UnregisterHotKey(window, probeId);
        return true;
    }

    /// <summary>
    /// Judges one key press made while a shortcut is recorded: Escape alone cancels, a typing key
    /// needs a modifier, and keys a shortcut cannot use are unsupported.
    /// </summary>
    public static HotkeyCaptureOutcome EvaluateCapture(Key key, ModifierKeys modifiers, out string shortcut)
    {
        shortcut = string.Empty;
        if (key == Key.Escape && modifiers == ModifierKeys.None)
        {
            return HotkeyCaptureOutcome.Canceled;
        }

        if (IsModifierKey(key) || KeyToken(key) is not { } token)
        {
            return HotkeyCaptureOutcome.Unsupported;
        }

        if (modifiers == ModifierKeys.None && !WorksAlone(token))
        {
            return HotkeyCaptureOutcome.NeedsModifier;
        }

        shortcut = Join(modifiers, token);
        return HotkeyCaptureOutcome.Accepted;
    }

    /// <summary>
    /// The normalised shortcut of a key and modifiers, whether or not it would be accepted.
    /// </summary>
    public static bool TryCreateShortcut(Key key, ModifierKeys modifiers, out string shortcut)
    {
        shortcut = string.Empty;
        if (IsModifierKey(key) || KeyToken(key) is not { } token)
        {
            return false;
        }

        shortcut = Join(modifiers, token);
        return true;
    }

    /// <summary>
    /// Rewrites a stored shortcut in the normalised form: known key names, modifiers in the order
    /// Ctrl, Alt, Shift, Win. False for text that names no usable shortcut.
    /// </summary>
    public static bool TryNormalize(string? shortcut, out string normalized) =>
        TryParse(shortcut, out normalized, out _, out _);

    /// <summary>
    /// The held modifiers joined with " + ", e.g. "Ctrl + Shift"; empty for none.
    /// </summary>
    public static string FormatModifiers(ModifierKeys modifiers) =>
        string.Join(" + ", ModifierTokens(modifiers));

    public static bool IsModifierKey(Key key) => key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt
        or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;

    /// <summary>
    /// Page Up and Page Down are keys other programs use; while registered, they no longer get them.
    /// </summary>
    public static bool TakesPageKeyFromOtherApps(string? shortcut) =>
        TryNormalize(shortcut, out var normalized)
        && normalized.Split('+')[^1] is "PageUp" or "PageDown";

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        Unregister();
        _disposed = true;
    }

    private static bool TryParse(string? shortcut, out string normalized, out uint modifiers, out uint virtualKey)
    {
        normalized = string.Empty;
        modifiers = 0;
        virtualKey = 0;
        if (string.IsNullOrWhiteSpace(shortcut))
        {
            return false;
        }

        string? key = null;
        foreach (var part in shortcut.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var token = Aliases.TryGetValue(part, out var alias) ? alias : part;
            var modifier = Array.FindIndex(ModifierOrder, name => name.Equals(token, StringComparison.OrdinalIgnoreCase));
            if (modifier >= 0)
            {
                modifiers |= ModifierFlags[modifier];
                continue;
            }

            // Exactly one key; the key's own spelling comes from the table.
            var known = VirtualKeys.Keys.FirstOrDefault(name => name.Equals(token, StringComparison.OrdinalIgnoreCase));
            if (key is not null || known is null)
            {
                return false;
            }

            key = known;
        }

        if (key is null || (modifiers == 0 && !WorksAlone(key)))
        {
            return false;
        }

        var held = modifiers;
        virtualKey = VirtualKeys[key];
        normalized = string.Join("+", ModifierOrder
            .Where((_, index) => (held & ModifierFlags[index]) != 0)
            .Append(key));
        return true;
    }

    /// <summary>
    /// Function keys, number pad keys and the page keys type nothing, so they can be used alone.
    /// </summary>
    private static bool WorksAlone(string token) =>
        (token.Length > 1 && token[0] == 'F' && char.IsDigit(token[1]))
        || token.StartsWith("Num", StringComparison.Ordinal) && token != "NumLock"
        || token is "PageUp" or "PageDown";

    private static string Join(ModifierKeys modifiers, string token) =>
        string.Join("+", ModifierTokens(modifiers).Append(token));

    private static IEnumerable<string> ModifierTokens(ModifierKeys modifiers)
    {
        if (modifiers.HasFlag(ModifierKeys.Control)) yield return "Ctrl";
        if (modifiers.HasFlag(ModifierKeys.Alt)) yield return "Alt";
        if (modifiers.HasFlag(ModifierKeys.Shift)) yield return "Shift";
        if (modifiers.HasFlag(ModifierKeys.Windows)) yield return "Win";
    }

    private static string? KeyToken(Key key) => key switch
    {
        >= Key.A and <= Key.Z => key.ToString(),
        >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
        >= Key.F1 and <= Key.F24 => key.ToString(),
        >= Key.NumPad0 and <= Key.NumPad9 => key.ToString(),
        Key.Add => "NumPlus", Key.Subtract => "NumMinus", Key.Multiply => "NumMultiply",
        Key.Divide => "NumDivide", Key.Decimal => "NumDecimal",
        Key.PageUp => "PageUp", Key.PageDown => "PageDown", Key.Home => "Home", Key.End => "End",
        Key.Insert => "Insert", Key.Delete => "Delete", Key.Space => "Space", Key.Tab => "Tab",
        Key.Enter => "Enter", Key.Back => "Backspace", Key.Escape => "Esc", Key.PrintScreen => "PrintScreen",
        Key.Scroll => "ScrollLock", Key.Pause => "Pause", Key.CapsLock => "CapsLock", Key.NumLock => "NumLock",
        Key.Apps => "Apps", Key.Left => "Left", Key.Right => "Right", Key.Up => "Up", Key.Down => "Down",
        Key.OemTilde => "Backtick", Key.Oem102 => "OemBackslash", Key.OemPlus => "=", Key.OemMinus => "-",
        Key.OemComma => ",", Key.OemPeriod => ".", Key.OemQuestion => "/", Key.OemSemicolon => ";",
        Key.OemQuotes => "'", Key.OemOpenBrackets => "[", Key.OemCloseBrackets => "]", Key.OemPipe => "\\",
        _ => null
    };

    private static Dictionary<string, uint> CreateVirtualKeys()
    {
        var keys = new Dictionary<string, uint>(StringComparer.Ordinal)
        {
            ["NumMultiply"] = 0x6A, ["NumPlus"] = 0x6B, ["NumMinus"] = 0x6D, ["NumDecimal"] = 0x6E, ["NumDivide"] = 0x6F,
            ["PageUp"] = 0x21, ["PageDown"] = 0x22, ["End"] = 0x23, ["Home"] = 0x24,
            ["Left"] = 0x25, ["Up"] = 0x26, ["Right"] = 0x27, ["Down"] = 0x28,
            ["Insert"] = 0x2D, ["Delete"] = 0x2E, ["Space"] = 0x20, ["Tab"] = 0x09, ["Enter"] = 0x0D,
            ["Backspace"] = 0x08, ["Esc"] = 0x1B, ["PrintScreen"] = 0x2C, ["ScrollLock"] = 0x91, ["Pause"] = 0x13,
            ["CapsLock"] = 0x14, ["NumLock"] = 0x90, ["Apps"] = 0x5D,
            [";"] = 0xBA, ["="] = 0xBB, [","] = 0xBC, ["-"] = 0xBD, ["."] = 0xBE, ["/"] = 0xBF, ["Backtick"] = 0xC0,
            ["["] = 0xDB, ["\\"] = 0xDC, ["]"] = 0xDD, ["'"] = 0xDE, ["OemBackslash"] = 0xE2,
        };
        for (var letter = 'A'; letter <= 'Z'; letter++) keys[letter.ToString()] = letter;
        for (var digit = 0; digit <= 9; digit++)
        {
            keys[digit.ToString()] = (uint)('0' + digit);
            keys["NumPad" + digit] = (uint)(0x60 + digit);
        }
        for (var function = 1; function <= 24; function++) keys["F" + function] = (uint)(0x6F + function);
        return keys;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
