using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Flashback.App.ViewModels;
using Flashback.App.Windows;
using Flashback.Core.Models;
using Flashback.Core.Services;
using Flashback.Infrastructure.Windows;
using Velopack;

namespace Flashback.App;

/// <summary>
/// The start's install side: Velopack's hooks, one running copy per user, the takeover of an
/// install from before 0.6.58, Start with Windows kept in line with the preference, the shortcut
/// icons, and the update checks that run every few hours.
/// </summary>
public partial class App
{
    private const string SingleInstanceName = @"Local\Flashback.Desktop.SingleInstance";
    private const string ShowWindowEventName = @"Local\Flashback.Desktop.ShowWindow";
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(3);

    private LegacyInstallTakeover _takeover = null!;
    private bool _startMinimized;
    private StartupRegistrationSync? _startupRegistration;
    private bool? _startWithWindows;
    private EventWaitHandle? _showWindowRequests;
    private DispatcherTimer? _updateTimer;

    /// <summary>The program itself, once the worker and probe modes are ruled out.</summary>
    private static int RunInstalled(string[] args)
    {
        StartupTimeline.Begin();
        StartupProcessPriority.RestoreInheritedBackgroundPriority();
        try
        {
            // Velopack's install, update and uninstall hooks run first; they end the process when
            // that is what Velopack started it for.
            VelopackApp.Build().SetAppUserModelId(TaskbarIdentity.AppUserModelId).Run();
            TaskbarIdentity.Apply();
            var takeover = new LegacyInstallTakeover(
                Environment.ProcessPath,
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                WindowsInstallSystem.Create());
            if (takeover.FindRedirectTarget() is { } installed)
            {
                WriteEarly(takeover);
                Process.Start(installed, args)?.Dispose();
                return 0;
            }

            switch (takeover.AcquireSingleInstance(new WindowsInstallSystem.SingleInstanceLock(SingleInstanceName)))
            {
                case SingleInstanceOutcome.HandOff:
                    // The copy already running shows its window instead.
                    if (EventWaitHandle.TryOpenExisting(ShowWindowEventName, out var showWindow))
                    {
                        using (showWindow)
                        {
                            showWindow.Set();
                        }
                    }

                    return 0;
                case SingleInstanceOutcome.Blocked:
                    WriteEarly(takeover);
                    MessageBox.Show(LegacyInstallTakeover.BlockedNoticeMessage, "Flashback", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return 1;
            }

            var app = new App { _takeover = takeover, _startMinimized = args.Contains("--start-minimized") };
            app.InitializeComponent();
            return app.Run();
        }
        catch (Exception exception)
        {
            EarlyStartupLog.Write("Flashback could not start.", exception);
            StartupFailureNotice.Show(exception);
            return 1;
        }
    }

    private static void WriteEarly(LegacyInstallTakeover takeover)
    {
        foreach (var entry in takeover.DrainLog())
        {
            EarlyStartupLog.Write(entry.Level + " " + entry.Message, entry.Exception);
        }
    }

    /// <summary>Starts the install work that must not hold the window up.</summary>
    private void StartInstallWork()
    {
        _ = WriteTakeoverLogAsync();
        if (LegacyInstallDetector.Describe(
                Environment.ProcessPath,
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                File.Exists) is { } installNote)
        {
            _ = _log.WriteAsync("INFO", installNote);
        }

        _ = Task.Run(async () =>
        {
            var cleanup = _takeover.CleanUp();
            await WriteTakeoverLogAsync();
            if (cleanup == LegacyCleanupResult.Replaced)
            {
                await Dispatcher.InvokeAsync(() => ShowTrayInformation(
                    LegacyInstallTakeover.ReplacedNoticeTitle, LegacyInstallTakeover.ReplacedNoticeMessage, null));
            }
        });

        _startupRegistration = new StartupRegistrationSync(
            StartupRegistrationService.SetEnabled,
            StartupRegistrationService.IsEnabledForCurrentExecutable,
            exception => _ = _log.WriteAsync("WARN", "Start with Windows could not be brought in line with the setting.", exception),
            StartupRegistrationService.StartsAtSignInForCurrentExecutable,
            StartupRegistrationService.ClearTurnedOffInWindows);
        _startupRegistration.UnfollowedChoiceChanged += choice =>
            Dispatcher.InvokeAsync(() => _viewModel.ReportStartupRegistration(choice));
        _startWithWindows = _viewModel.SavedSettings.StartWithWindows;
        _ = _startupRegistration.SynchronizeAfterLaunchAsync(_viewModel.SavedSettings.StartWithWindows);

        _ = RefreshShortcutIconsAsync();

        // Another start of this copy hands off to this one, which then shows its window.
        _showWindowRequests = new EventWaitHandle(false, EventResetMode.AutoReset, ShowWindowEventName);
        ThreadPool.RegisterWaitForSingleObject(
            _showWindowRequests, (_, _) => Dispatcher.InvokeAsync(ShowMainWindow), null, Timeout.Infinite, executeOnlyOnce: false);

        _updateTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = UpdateCheckInterval };
        _updateTimer.Tick += async (_, _) => await RunScheduledUpdateCheckAsync();
        _updateTimer.Start();
        _ = Dispatcher.InvokeAsync(RunScheduledUpdateCheckAsync, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>A change of Start with Windows is written as soon as the settings are saved.</summary>
    private void SynchronizeStartupRegistration(RecordingSettings settings)
    {
        var previous = _startWithWindows;
        _startWithWindows = settings.StartWithWindows;
        if (_startupRegistration is not null && previous != settings.StartWithWindows)
        {
            _startupRegistration.Synchronize(settings.StartWithWindows, previous);
        }
    }

    private async Task WriteTakeoverLogAsync()
    {
        foreach (var entry in _takeover.DrainLog())
        {
            await _log.WriteAsync(entry.Level, entry.Message, entry.Exception);
        }
    }

    private async Task RefreshShortcutIconsAsync()
    {
        try
        {
            if (await ShortcutIconRefresher.RefreshCurrentInstallAsync() is { } result
                && ShortcutIconRefresher.Describe(result) is { } sentence)
            {
                await _log.WriteAsync("INFO", sentence);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            await _log.WriteAsync("WARN", "The shortcut icons could not be refreshed.", exception);
        }
    }

    /// <summary>
    /// The check at start and every three hours after. With automatic installs on, an offered
    /// update is downloaded and, while no game is being played, installed, and Flashback reopens.
    /// </summary>
    private async Task RunScheduledUpdateCheckAsync()
    {
        if (!await _updates.CheckInBackgroundAsync() || !_viewModel.SavedSettings.AutoInstallUpdates)
        {
            return;
        }

        if (_updates.State == AppUpdateState.Available)
        {
            await _updates.DownloadInBackgroundAsync();
        }

        IUpdateEnvironmentProbe probe = new GameUpdateEnvironmentProbe(new ForegroundGameDetector());
        if (_updates.IsReadyToInstall
            && !probe.Read(GameDetectionHint.FromProfiles(_viewModel.SavedSettings.GameProfiles)).GameRunning
            && await _updates.TryPrepareInstallAsync(silent: true))
        {
            await QuitFromTrayAsync();
        }
    }
}
