using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Flashback.App.Windows;

/// <summary>
/// Owns the one message window that both the replay and the screenshot shortcut are registered on, giving each service its own hotkey ids so the two never collide. Ids 17986 to 17989 are registered here and 17990 is used only to probe
/// </summary>
public sealed class GlobalHotkeyCoordinator : IDisposable
{
    /// <summary>
    /// How often a shortcut that some other application holds gets asked for again
    /// </summary>
    internal static readonly TimeSpan DefaultRetryInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Windows message sent to the owning window when a registered hotkey is pressed; WParam
    /// carries the hotkey id.
    /// </summary>
    private const int WM_HOTKEY = 0x0312;

    private readonly HotkeyMessageWindow _host;
    /// <summary>
    /// Each service gets two ids that no other service uses, so an incoming id is matched by
    /// exactly one service.
    /// </summary>
    private readonly GlobalHotkeyService _replay = new(17986, 17987);
    private readonly GlobalHotkeyService _screenshot = new(17988, 17989);
    private readonly Func<Task> _saveReplay;
    private readonly Func<Task> _saveScreenshot;

    /// <summary>
    /// Only running while one of these actually has something to retry
    /// </summary>
    private readonly DispatcherTimer _retryTimer;

    /// <summary>
    /// <c>null</c> when that action's shortcut registered or was switched off entirely, rather than waiting on someone else to release it 
    /// </summary>
    private string? _replayWaitingFor;

    private string? _screenshotWaitingFor;

    private bool _disposed;

    /// <param name="retryInterval">
    /// <c>null</c> for <see cref="DefaultRetryInterval"/>.
    /// </param>
    public GlobalHotkeyCoordinator(
        Func<Task> saveReplay,
        Func<Task> saveScreenshot,
        TimeSpan? retryInterval = null)
    {
        _saveReplay = saveReplay;
        _saveScreenshot = saveScreenshot;
        
        //  The message window has to exist before anything is registered, because RegisterHotKey takes its handle. It is created on the
        //  calling thread, so the callbacks run on that thread's dispatcher. 
        
        _host = new HotkeyMessageWindow(
            hotkeyId =>
                _replay.TryHandleHotkey(hotkeyId) ||
                _screenshot.TryHandleHotkey(hotkeyId));

        // Background priority, so retries run after input and rendering work on the dispatcher.
        _retryTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = retryInterval ?? DefaultRetryInterval
        };

        _retryTimer.Tick += (_, _) => RetryWaitingShortcuts();
    }

    /// <summary>
    /// Raised whenever either shortcut starts or stops waiting to be retried.
    /// </summary>
    public event EventHandler? WaitingChanged;

    /// <summary>
    /// Raised with the shortcut when a background retry registered a shortcut that was waiting.
    /// </summary>
    public event Action<string>? ShortcutRecovered;

    /// <summary>
    /// The handle of the message window the shortcuts are registered on  
    /// </summary>
    internal IntPtr Handle => _host.Handle;

    /// <summary>
    /// Registers the replay shortcut; pressing it saves a replay
    /// </summary>
    public HotkeyRegistrationResult RegisterReplay(string shortcut)
    {
        // Each result is passed to SetWaiting: Unavailable starts a wait, and any other result
        // ends one.
        HotkeyRegistrationResult result = _replay.Register(
            _host.Handle,
            shortcut,
            () => _saveReplay());

        SetWaiting(
            ref _replayWaitingFor,
            WaitingShortcut(result, shortcut));

        return result;
    }

    public HotkeyRegistrationResult RegisterScreenshot(string shortcut)
    {
        HotkeyRegistrationResult result = _screenshot.Register(
            _host.Handle,
            shortcut,
            () => _saveScreenshot());

        SetWaiting(
            ref _screenshotWaitingFor,
            WaitingShortcut(result, shortcut));

        return result;
    }

    /// <summary>
    /// After Dispose the flag wins over any state the services still report.
    /// </summary>
    public bool IsReplayRegistered => !_disposed && _replay.IsRegistered;

    public bool IsScreenshotRegistered => !_disposed && _screenshot.IsRegistered;

    public bool IsReplayWaiting => _replayWaitingFor is not null;

    public bool IsScreenshotWaiting => _screenshotWaitingFor is not null;

    /// <summary>
    /// Whether the retry timer is running.
    /// </summary>
    internal bool IsRetrying => _retryTimer.IsEnabled;

    public void UnregisterReplay()
    {
        _replay.Unregister();

        // Unregistering also ends any wait, so the timer won't register the shortcut again.
        SetWaiting(ref _replayWaitingFor, null);
    }

    public void UnregisterScreenshot()
    {
        _screenshot.Unregister();

        SetWaiting(ref _screenshotWaitingFor, null);
    }

    /// <summary>
    /// Probes <paramref name="shortcut"/> with a spare id rather than registering it, so asking whether it is free takes no slot.
    /// </summary>
    public bool IsAvailable(string shortcut) =>
        !_disposed && GlobalHotkeyService.IsAvailable(_host.Handle, 17990, shortcut);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Stopped first, so no retry tick can register again on a handle that is about to be
        // destroyed.
        _retryTimer.Stop();

        //  Unregistered before the receiver is released rather than after, because UnregisterHotKey names the same window that RegisterHotKey did and has nothing to name once that handle is gone.
        
        _replay.Dispose();

        _screenshot.Dispose();

        // Handle destroyed last, after both services have let go of it.
        _host.DestroyHandle();

        _disposed = true;

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only a shortcut that another application holds is worth retrying; any other result has nothing for a retry to retry.
    /// </summary>
    private static string? WaitingShortcut(
        HotkeyRegistrationResult result,
        string shortcut) =>
        result.Status == HotkeyRegistrationStatus.Unavailable
            ? shortcut
            : null;

    private void SetWaiting(ref string? waitingFor, string? shortcut)
    {
        // Ordinal comparison: an unchanged wait neither touches the timer nor raises
        // WaitingChanged, so every retry tick that fails again stays silent.
        if (string.Equals(waitingFor, shortcut, StringComparison.Ordinal))
        {
            return;
        }

        waitingFor = shortcut;

        //  The timer runs while either shortcut is still waiting.
        
        _retryTimer.IsEnabled = IsReplayWaiting || IsScreenshotWaiting;

        WaitingChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Registers each waiting shortcut again and reports those that now succeed
    /// </summary>
    private void RetryWaitingShortcuts()
    {
        // RegisterReplay clears the wait through SetWaiting on success, and that stops the timer
        // once nothing else is waiting.
        if (_replayWaitingFor is { } replayShortcut &&
            RegisterReplay(replayShortcut).Succeeded)
        {
            ShortcutRecovered?.Invoke(replayShortcut);
        }

        if (_screenshotWaitingFor is { } screenshotShortcut && 
            RegisterScreenshot(screenshotShortcut).Succeeded)
        {
            ShortcutRecovered?.Invoke(screenshotShortcut);
        }
    }

    /// <summary>
    /// The one native window both services listen on. It receives WM_HOTKEY and hands the id to the services.
    /// </summary>
    private sealed class HotkeyMessageWindow : System.Windows.Forms.NativeWindow
    {
        //  HWND_MESSAGE, so the window is message-only and never shown 

        private static readonly IntPtr MessageOnlyParent = new(-3);

        private readonly Func<int, bool> _hotkeyPressed;

        public HotkeyMessageWindow(Func<int, bool> hotkeyPressed)
        {
            _hotkeyPressed = hotkeyPressed;

            CreateHandle(new System.Windows.Forms.CreateParams
            {
                Caption = "Flashback.Hotkeys",
                Parent = MessageOnlyParent
            });
        }

        protected override void WndProc(ref System.Windows.Forms.Message message)
        {
            // A WM_HOTKEY no service claimed falls through to default handling like any other
            // message.
            if (message.Msg == WM_HOTKEY && _hotkeyPressed((int)message.WParam))
            {
                return;
            }

            base.WndProc(ref message);
        }

        /// <summary>
        /// Rethrown on the dispatcher rather than swallowed, so a hotkey callback that throws reaches the application's unhandled-exception handling.
        /// </summary>
        protected override void OnThreadException(Exception exception)
        {
            // CurrentDispatcher is the dispatcher of the thread that created the window, the same
            // one the callbacks run on.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                () => System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(exception));
        }
    }
}
