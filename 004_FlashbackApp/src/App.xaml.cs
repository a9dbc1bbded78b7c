using System.Diagnostics;
using System.Windows;
using Flashback.App.Services;
using Flashback.App.ViewModels;
using Flashback.App.Windows;
using Flashback.Core.Models;
using Flashback.Core.Services;
using Flashback.Infrastructure;
using Flashback.Infrastructure.Logging;
using Flashback.Infrastructure.Media;
using Flashback.Infrastructure.Persistence;
using Flashback.Infrastructure.Windows;
using Forms = System.Windows.Forms;

namespace Flashback.App;

/// <summary>
/// The program's start. The capture worker is this same program started again with the worker
/// argument, so that case is answered first and opens no window. Otherwise the services are
/// created once and live until Flashback quits; the main window can close into the tray and be
/// opened again from there, and the shortcuts keep working meanwhile.
/// </summary>
public partial class App : Application
{
    private AppLog _log = null!;
    private MainWindowViewModel _viewModel = null!;
    private LocalClipLibrary _clipLibrary = null!;
    private ICaptureHealthService _captureHealth = null!;
    private StorageIntelligenceService _storageIntelligence = null!;
    private GlobalHotkeyCoordinator _hotkeys = null!;
    private CloudViewModel _cloud = null!;
    private AppUpdateViewModel _updates = null!;
    private ClipEditorViewModel _editor = null!;
    private Forms.NotifyIcon? _tray;
    private string? _trayFilePath;
    private MainWindow? _window;

    [STAThread]
    public static int Main(string[] args)
    {
        if (CaptureWorkerEntrypoint.IsWorkerMode(args))
        {
            return CaptureWorkerEntrypoint.RunAsync(args).GetAwaiter().GetResult();
        }

        if (Av1ProbeEntrypoint.IsProbeMode(args))
        {
            return Av1ProbeEntrypoint.RunAsync(args).GetAwaiter().GetResult();
        }

        return RunInstalled(args);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var paths = new ApplicationPaths();
        _log = new AppLog(paths);
        _clipLibrary = new LocalClipLibrary(paths);
        // Working folders a replay save left behind when Flashback stopped mid-save.
        _ = Task.Run(() => ExportWorkingFolders.SweepAbandoned(paths.TemporaryWorkDirectory, TimeSpan.FromDays(1)));
        var deviceCatalog = new CaptureDeviceCatalog();
        var voiceCatalog = new CaptureDeviceCatalog(voiceOnly: true);
        var voice = new VoiceCommandService(voiceCatalog, paths);
        // A voice fault is told in the tray once, unless the window is in front to show it.
        var voiceFaults = new VoiceFaultNotificationTracker();
        voice.StatusChanged += status => Dispatcher.InvokeAsync(() =>
        {
            if (voiceFaults.ShouldNotify(status.State, _window?.IsActive != true))
            {
                ShowTrayInformation("Voice controls stopped", $"{status.Message} {status.MicrophoneName}".Trim(), null);
            }
        });
        _viewModel = new MainWindowViewModel(
            new JsonSettingsStore(paths),
            _clipLibrary,
            new CaptureWorkerReplayRecorder(paths, _clipLibrary, new ForegroundGameDetector(), log: _log),
            deviceCatalog,
            voiceCatalog,
            paths,
            _log,
            new CustomClipSoundService(paths),
            settings =>
            {
                _ = voice.ApplySettingsAsync(settings);
                SynchronizeStartupRegistration(settings);
            },
            voice);
        _viewModel.ReadCrashRecords = () => WindowsCrashRecords.Read();
        ThemeManager.Apply(_viewModel.SelectedTheme);
        _captureHealth = new CaptureHealthService(_clipLibrary);
        _storageIntelligence = new StorageIntelligenceService(_clipLibrary);
        _hotkeys = new GlobalHotkeyCoordinator(OnReplayShortcutPressedAsync, SaveScreenshotFromShortcutAsync);
        _cloud = new CloudViewModel(paths, _log);
        StartCloudUploads();
        _updates = new AppUpdateViewModel(
            new VelopackAppUpdateService(UpdateTrustPolicy.FromAssembly(typeof(App).Assembly), Path.Combine(paths.LocalDataRoot, "Updates")),
            (message, exception) => _log.WriteAsync(exception is null ? "INFO" : "WARN", message, exception));
        _editor = new ClipEditorViewModel(_log);
        StartupTimeline.Mark("services created");
        CreateTray();
        StartInstallWork();
        InterfaceStartupProfile.Start(paths.LocalDataRoot);
        if (_startMinimized || _viewModel.SavedSettings.StartMinimized)
        {
            StartInTray();
        }
        else
        {
            ShowMainWindow();
        }
    }

    /// <summary>
    /// The window is made and loaded, so that recording and the shortcuts start, but stays in the
    /// tray until it is opened from there.
    /// </summary>
    private void StartInTray()
    {
        ShowMainWindow();
        var window = _window!;
        window.Loaded += (_, _) => window.Hide();
    }

    /// <summary>Brings the window forward, making it again if it closed into the tray.</summary>
    private void ShowMainWindow()
    {
        _window ??= new MainWindow(
            _viewModel,
            _clipLibrary,
            _log,
            _captureHealth,
            _storageIntelligence,
            _hotkeys,
            _cloud,
            _updates,
            _editor,
            ReleaseWindow);
        MainWindow = _window;
        _window.ContentRendered += OnFirstWindowRendered;
        _window.Show();
        if (_window.WindowState == WindowState.Minimized)
        {
            _window.WindowState = WindowState.Normal;
        }

        _window.Activate();
    }

    private async void OnFirstWindowRendered(object? sender, EventArgs e)
    {
        ((Window)sender!).ContentRendered -= OnFirstWindowRendered;
        StartupTimeline.Mark("window shown");
        if (StartupTimeline.TakeReport() is { } report)
        {
            await _log.WriteAsync("INFO", report);
        }
    }

    /// <summary>A closed window is let go; unless Flashback keeps running in the tray, it ends.</summary>
    private void ReleaseWindow(MainWindow window, bool keepRunning)
    {
        if (ReferenceEquals(_window, window))
        {
            _window = null;
            MainWindow = null;
        }

        if (!keepRunning)
        {
            Shutdown();
        }
    }

    private void CreateTray()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open Flashback", null, (_, _) => ShowMainWindow());
        menu.Items.Add("Quit", null, async (_, _) => await QuitFromTrayAsync());
        _tray = new Forms.NotifyIcon
        {
            Text = "Flashback",
            Icon = Environment.ProcessPath is { } exe ? System.Drawing.Icon.ExtractAssociatedIcon(exe) : null,
            ContextMenuStrip = menu,
            Visible = true
        };
        _tray.DoubleClick += (_, _) => ShowMainWindow();
        _tray.BalloonTipClicked += (_, _) =>
        {
            // A notice about a saved file opens that file; any other opens the window.
            if (_trayFilePath is { } path && File.Exists(path))
            {
                ShellLauncher.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
            }
            else
            {
                ShowMainWindow();
            }
        };
    }

    internal void ShowTrayInformation(string title, string message, string? filePath)
    {
        if (_tray is null)
        {
            return;
        }

        _trayFilePath = filePath;
        _tray.ShowBalloonTip(5000, title, message, Forms.ToolTipIcon.Info);
    }

    private async Task QuitFromTrayAsync()
    {
        if (_window is { } window)
        {
            await window.QuitAsync();
            return;
        }

        await ShutdownServicesAsync();
        Shutdown();
    }

    /// <summary>Lets go of the shortcuts and the tray, then stops the recorder and the rest.</summary>
    internal async Task ShutdownServicesAsync()
    {
        _updateTimer?.Stop();
        _showWindowRequests?.Dispose();
        _hotkeys.Dispose();
        _tray?.Dispose();
        _tray = null;
        _editor.Dispose();
        _updates.Dispose();
        _cloud.Dispose();
        await _viewModel.ShutdownAsync();
        _clipLibrary.Dispose();
        _log.Dispose();
    }

    private async Task SaveReplayFromShortcutAsync(ClipLengthRequest request)
    {
        var result = await _viewModel.SaveReplayAsync(request);
        if (result.Success && result.Clip is { } clip)
        {
            var (title, message) = DescribeSavedReplay(result, clip);
            if (_window?.TryShowSavedClipToast(title, message, clip) != true)
            {
                ShowTrayInformation(title, message, clip.FilePath);
            }
        }
        else if (!result.Success)
        {
            ShowTrayInformation("Replay could not be saved", result.Message, null);
        }
    }

    private async Task SaveScreenshotFromShortcutAsync()
    {
        var result = await _viewModel.SaveScreenshotAsync();
        ShowTrayInformation(
            result.Success ? "Screenshot saved" : "Screenshot could not be saved",
            result.Success ? $"{result.GameName ?? "Desktop"} · {Path.GetFileName(result.FilePath)}" : result.Message,
            result.FilePath);
    }

    /// <summary>The notice after a replay is saved: the game and file name, or the recovery note.</summary>
    internal static (string Title, string Message) DescribeSavedReplay(ReplaySaveResult result, ClipItem clip) =>
        result.RecoveredAfterInterruption
            ? ("Replay recovered", result.Message)
            : ("Replay saved", $"{clip.GameName ?? "Desktop"} · {Path.GetFileName(clip.FilePath)}");

    /// <summary>Null unless both shortcuts are set to the same keys.</summary>
    internal static string? DescribeDuplicateShortcut(string? saveShortcut, string? screenshotShortcut) =>
        !string.IsNullOrWhiteSpace(saveShortcut)
        && string.Equals(saveShortcut, screenshotShortcut, StringComparison.OrdinalIgnoreCase)
            ? $"{ShortcutDisplay.Format(screenshotShortcut)} is already the replay shortcut, so the screenshot shortcut is off. Choose another key in Settings."
            : null;

    /// <summary>
    /// A write is needed when the preference changed, or when the registration Windows holds for
    /// this executable differs from the preference.
    /// </summary>
    internal static bool StartupRegistrationNeedsSync(
        bool startWithWindows,
        bool? previousStartWithWindows,
        Func<bool> isEnabledForCurrentExecutable) =>
        (previousStartWithWindows is { } previous && previous != startWithWindows)
        || isEnabledForCurrentExecutable() != startWithWindows;
}
