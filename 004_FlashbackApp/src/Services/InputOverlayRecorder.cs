using System.Runtime.InteropServices;
using Flashback.Core.Models;
using Flashback.Infrastructure.Media;

namespace Flashback.App.Services;

/// <summary>
/// Records when the overlay's keys and mouse buttons are pressed and let go while the replay
/// buffer runs with "record inputs" on, so that a saved clip carries its input overlay track.
/// Presses are read through Windows' low-level keyboard and mouse hooks, on a thread of their own;
/// only as much history as the longest replay is kept.
/// </summary>
internal sealed class InputOverlayRecorder : IDisposable
{
    private const int KeyboardHook = 13, MouseHook = 14, QuitMessage = 0x0012;

    private static readonly Dictionary<uint, string> KeyIds = InputOverlayLayout.Keys
        .Where(key => key.VirtualKey is not null)
        .ToDictionary(key => key.VirtualKey!.Value, key => key.Id);

    private readonly object _gate = new();
    private readonly List<InputOverlayEvent> _cues = [];
    private readonly HashSet<string> _held = new(StringComparer.OrdinalIgnoreCase);
    private TimeSpan _retention;
    private Thread? _thread;
    private uint _threadId;
    private HookProcedure? _keyboard;
    private HookProcedure? _mouse;

    private delegate IntPtr HookProcedure(int code, IntPtr message, IntPtr data);

    /// <summary>Starts listening, keeping presses for <paramref name="retention"/>; again only changes that.</summary>
    public void Start(TimeSpan retention)
    {
        lock (_gate)
        {
            _retention = retention;
            // The hooks are Windows'; elsewhere nothing is pressed.
            if (_thread is not null || !OperatingSystem.IsWindows())
            {
                return;
            }

            _thread = new Thread(Listen) { IsBackground = true, Name = "Flashback input overlay" };
            _thread.Start();
        }
    }

    public void Stop()
    {
        Thread? thread;
        lock (_gate)
        {
            thread = _thread;
            _thread = null;
            _cues.Clear();
            _held.Clear();
        }

        if (thread is not null && _threadId != 0)
        {
            PostThreadMessage(_threadId, QuitMessage, IntPtr.Zero, IntPtr.Zero);
            thread.Join(TimeSpan.FromSeconds(2));
        }
    }

    public void Dispose() => Stop();

    /// <summary>A press or release of an overlay key; a held key's repeats are one press.</summary>
    internal void Record(string keyId, bool pressed, DateTimeOffset at)
    {
        lock (_gate)
        {
            if (pressed ? !_held.Add(keyId) : !_held.Remove(keyId))
            {
                return;
            }

            _cues.Add(new InputOverlayEvent(keyId, at, pressed));
            var oldest = at - _retention;
            var expired = _cues.FindIndex(cue => cue.Timestamp >= oldest);
            _cues.RemoveRange(0, expired < 0 ? _cues.Count : expired);
        }
    }

    /// <summary>
    /// The track of a clip that starts at <paramref name="clipStart"/>: the overlay settings as
    /// they are now, and the presses within the clip in milliseconds from its start. A key held
    /// when the clip starts is pressed at 0. Null when the settings don't record inputs.
    /// </summary>
    public InputOverlayTrack? CreateTrack(RecordingSettings settings, DateTimeOffset clipStart, TimeSpan duration)
    {
        if (!settings.InputOverlayEnabled || duration <= TimeSpan.Zero)
        {
            return null;
        }

        var events = new List<InputOverlayCue>();
        lock (_gate)
        {
            var heldAtStart = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (keyId, at, pressed) in _cues)
            {
                if (at < clipStart)
                {
                    _ = pressed ? heldAtStart.Add(keyId) : heldAtStart.Remove(keyId);
                }
                else if (at <= clipStart + duration)
                {
                    events.Add(new InputOverlayCue(keyId, (int)Math.Round((at - clipStart).TotalMilliseconds), pressed));
                }
            }

            events.InsertRange(0, heldAtStart.Select(keyId => new InputOverlayCue(keyId, 0, true)));
        }

        return new InputOverlayTrack
        {
            Keys = settings.InputOverlayKeys,
            Layout = settings.InputOverlayPreset,
            Style = settings.InputOverlayStyle,
            OpacityPercent = settings.InputOverlayOpacityPercent,
            KeyboardScalePercent = settings.InputOverlayScalePercent,
            MouseScalePercent = settings.InputOverlayMouseScalePercent,
            KeyboardX = settings.InputOverlayKeyboardX,
            KeyboardY = settings.InputOverlayKeyboardY,
            MouseX = settings.InputOverlayMouseX,
            MouseY = settings.InputOverlayMouseY,
            PressedColor = settings.InputOverlayPressedColor,
            ShowClicksPerSecond = settings.InputOverlayShowClicksPerSecond,
            DurationMilliseconds = (long)Math.Round(duration.TotalMilliseconds),
            Events = [.. events]
        };
    }

    private void Listen()
    {
        _threadId = GetCurrentThreadId();
        _keyboard = OnKeyboard;
        _mouse = OnMouse;
        var module = GetModuleHandle(null);
        var keyboard = SetWindowsHookEx(KeyboardHook, _keyboard, module, 0);
        var mouse = SetWindowsHookEx(MouseHook, _mouse, module, 0);
        try
        {
            // The hooks are called through this thread's message loop until Stop posts a quit.
            while (GetMessage(out _, IntPtr.Zero, 0, 0) > 0)
            {
            }
        }
        finally
        {
            UnhookWindowsHookEx(keyboard);
            UnhookWindowsHookEx(mouse);
        }
    }

    private IntPtr OnKeyboard(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0)
        {
            var virtualKey = (uint)Marshal.ReadInt32(data);
            // The hook names the left or right Shift, Ctrl and Alt; the layout has one of each.
            virtualKey = virtualKey switch { 0xA0 or 0xA1 => 0x10, 0xA2 or 0xA3 => 0x11, 0xA4 or 0xA5 => 0x12, _ => virtualKey };
            if (KeyIds.TryGetValue(virtualKey, out var keyId))
            {
                Record(keyId, (int)message is 0x0100 or 0x0104, DateTimeOffset.UtcNow);
            }
        }

        return CallNextHookEx(IntPtr.Zero, code, message, data);
    }

    private IntPtr OnMouse(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0)
        {
            // The side buttons say which one in the high word of the hook's mouse data.
            var button = (int)message switch
            {
                0x0201 or 0x0202 => "M1",
                0x0204 or 0x0205 => "M2",
                0x0207 or 0x0208 => "M3",
                0x020B or 0x020C => (Marshal.ReadInt32(data, 8) >> 16) == 1 ? "M4" : "M5",
                _ => null
            };
            if (button is not null)
            {
                Record(button, (int)message is 0x0201 or 0x0204 or 0x0207 or 0x020B, DateTimeOffset.UtcNow);
            }
        }

        return CallNextHookEx(IntPtr.Zero, code, message, data);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int hook, HookProcedure procedure, IntPtr module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out NativeMessage message, IntPtr window, uint first, uint last);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint threadId, int message, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? moduleName);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeMessage
    {
        public IntPtr Window;
        public uint Message;
        public IntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public int X;
        public int Y;
    }
}
