/*
 * Runs the app's update card as a state machine: it checks for a release, offers it, downloads it,
 * hands it to the installer, and reports errors in plain words. Every public entry point first
 * claims the shared `_operationActive` flag with a compare-exchange and registers with the async
 * work tracker, so at most one check, download or install preparation runs at a time. The entry
 * points then funnel into `CheckAsync`, `DownloadAsync` or the service's install handoff, and each
 * result ends in `SetState`. `SetState` applies the change on the synchronization context captured
 * at construction and raises change notifications for every text and flag derived from the state.
 * Failures are sorted into verification, connectivity, disk, clock and revocation kinds, which
 * choose the error copy and whether the repair installer link appears. `Dispose` sets a flag that
 * each continuation checks after its await, so a late result never touches the card.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Input;
using Flashback.App.Windows;
using Flashback.Core.Services;

namespace Flashback.App.ViewModels;

/// <summary>
/// Nearly every display property is a switch over `_state`, with `_availableUpdate` and the error
/// fields filling in details. The bindings only see a change when `ApplyState` raises its
/// notifications, so those fields are always written before the `SetState` call that publishes
/// them.
/// </summary>
public sealed class AppUpdateViewModel : ObservableObject, IDisposable
{
    private readonly IAppUpdateService _updateService;
    private readonly Func<string, Exception?, Task> _writeLog;
    private readonly Action<string> _openUrl;
    /// <summary>
    /// Captured from the thread that builds the view model. When it is null, state and progress
    /// changes apply on whatever thread finishes the awaited service call.
    /// </summary>
    private readonly SynchronizationContext? _synchronizationContext;
    /// <summary>
    /// Each entry point registers its work here. When `TryRegister` yields null, the entry point
    /// releases the flag and returns without doing anything.
    /// </summary>
    private readonly AsyncWorkTracker _asyncWork = new();
    /// <summary>
    /// The source of the download that is running now. `DownloadAsync` swaps it in and clears it
    /// only if it is still its own, while `CancelDownload` and `Dispose` read it without taking a
    /// lock.
    /// </summary>
    private CancellationTokenSource? _downloadCancellation;
    private AppUpdateState _state;
    /// <summary>
    /// The offer returned by the last successful check, where null means nothing newer was found. A
    /// failed check does not overwrite it, because the assignment only happens after the service
    /// call returns.
    /// </summary>
    private AppUpdatePackage? _availableUpdate;
    private string? _errorDetail;
    private string? _errorTitle;
    /// <summary>
    /// Always kept between 0 and 100 by the clamping setter.
    /// </summary>
    private int _downloadProgress;
    /// <summary>
    /// Set to 1 while a check, download or install preparation runs, and back to 0 in each entry
    /// point's finally. Concurrent callers that find it set return at once.
    /// </summary>
    private int _operationActive;
    /// <summary>
    /// Raised by `RecordFailure` and zeroed by a successful check or download. Connectivity
    /// failures during install preparation and quiet deferred checks leave it unchanged.
    /// </summary>
    private int _consecutiveFailures;
    private bool _lastFailureWasVerification;
    private bool _lastFailureWasConnectivity;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Set only when a check returns without throwing; failed or deferred checks keep the earlier
    /// time.
    /// </summary>
    private DateTimeOffset? _lastCheckCompletedAt;
    /// <summary>
    /// The version a newer release displaced. `Detail` uses it only while an ordinary offer is
    /// shown.
    /// </summary>
    private string? _replacedVersion;
    /// <summary>
    /// Set once by `Dispose`. Every await in this class is followed by a check of this flag, so a
    /// result that arrives late is dropped.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Shared by install preparation failures and download failures. A failed check uses its own
    /// revocation text, which says nothing was deleted instead of saying the download is kept.
    /// </summary>
    private const string RevocationErrorDetail =
        "Flashback could not reach the certificate revocation servers it uses to confirm the update's signature. The verified download is kept; check your connection and try again.";

    /// <summary>
    /// Shared by check and download failures caused by a clock mismatch.
    /// </summary>
    private const string ClockErrorDetail =
        "Flashback could not verify the update information because it does not match this PC's clock. Check that your PC's date and time are correct, then try again.";

    public AppUpdateViewModel(
        IAppUpdateService updateService,
        Func<string, Exception?, Task> writeLog,
        Action<string>? openUrl = null,
        TimeProvider? timeProvider = null)
    {
        _updateService = updateService;
        _writeLog = writeLog;
        // The default opens the address through the shell. Tests or hosts can pass their own
        // launcher.
        _openUrl = openUrl ?? OpenInBrowser;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Capturing here is what lets `SetState` and `ReportProgress` post back to the UI thread,
        // so the view model is expected to be constructed on that thread.
        _synchronizationContext = SynchronizationContext.Current;
        // A build that is not installed starts in `Portable`. `RunAsync` returns immediately in
        // that state, so no check or download runs from the primary action.
        _state = updateService.IsInstalled ? AppUpdateState.ReadyToCheck : AppUpdateState.Portable;
        OpenRepairInstallerCommand = new ActionCommand(OpenRepairInstaller);
    }

    public ICommand OpenRepairInstallerCommand { get; }
    /// <summary>
    /// Shows the repair link for an error caused by a verification failure, or for any second error
    /// in a row. For example, two download timeouts in a row raise `_consecutiveFailures` to 2, and
    /// the link appears.
    /// </summary>
    public bool ShowsRepairInstallerOption => State == AppUpdateState.Error && (_lastFailureWasVerification || _consecutiveFailures >= 2);
    public string CurrentVersion => _updateService.CurrentVersion;
    public bool IsInstalledBuild => _updateService.IsInstalled;
    public DateTimeOffset? LastCheckCompletedAt => _lastCheckCompletedAt;
    public AppUpdateState State => _state;

    /// <summary>
    /// Falls back to a generic heading for `ReadyToCheck` and any other state not listed.
    /// </summary>
    public string Title => State switch
    {
        AppUpdateState.Checking => "Checking for updates",
        AppUpdateState.UpToDate => "Flashback is up to date",
        AppUpdateState.Available => IsInstallerRepair
            ? "Repair installer available"
            : $"Flashback {_availableUpdate?.Version} is available",
        AppUpdateState.Downloading => IsInstallerRepair
            ? "Downloading the repair installer"
            : $"Downloading Flashback {_availableUpdate?.Version}",
        AppUpdateState.ReadyToInstall => IsInstallerRepair ? "Repair installer ready" : "Update ready to install",
        AppUpdateState.Portable => "Install Flashback for one-click updates",
        AppUpdateState.CheckDeferred => "Update check will try again later",
        AppUpdateState.Error => _errorTitle ?? "The update could not finish",
        _ => "Keep Flashback current"
    };

    /// <summary>
    /// In `Available`, a repair offer wins first, then a paused partial download, then a replaced
    /// version, then the plain size line. An offer with `ResumePercent` 40 reads "Download paused
    /// at 40%".
    /// </summary>
    public string Detail => State switch
    {
        AppUpdateState.Checking => "Looking at the official Flashback release feed.",
        AppUpdateState.UpToDate => "Version " + CurrentVersion + " is the newest release.",
        AppUpdateState.Available => IsInstallerRepair
            ? "The built-in updater could not finish. Download the " + FormatInstallerSize(_availableUpdate?.SizeBytes ?? 0) +
              " signed installer once; clips and settings stay untouched."
            : IsResumable
            ? $"Download paused at {ResumePercent}%. It continues where it left off, and the package is verified before installation."
            : _replacedVersion is not null
                ? $"A newer release replaced {_replacedVersion} before it was installed. " +
                  FormatBytes(_availableUpdate?.SizeBytes ?? 0) + " from the official website; the package is verified before installation."
                : FormatBytes(_availableUpdate?.SizeBytes ?? 0) +
                  " from the official website. The package is verified before installation.",
        AppUpdateState.Downloading => IsInstallerRepair
            ? $"{DownloadProgress}% complete. A partial download is kept safely so a slow connection can resume."
            : $"{DownloadProgress}% complete. Recording continues, and closing this window to the tray keeps the download going.",
        AppUpdateState.ReadyToInstall => IsInstallerRepair
            ? "Flashback will stop the replay buffer cleanly and open the verified installer. Choose Update when it asks, and Flashback reopens minimized."
            : "Flashback will stop the replay buffer cleanly, update, and reopen automatically.",
        AppUpdateState.Portable => "Automatic replacement is available in the installed version. Your clips and settings remain untouched.",
        AppUpdateState.CheckDeferred => "Flashback could not reach the update service just now. Version " + CurrentVersion +
                                      " keeps working normally, and Flashback tries again shortly.",
        AppUpdateState.Error => _errorDetail ?? "Nothing was installed or changed. Try again in a moment.",
        _ => "Checks when Flashback starts, every 3 hours and whenever you ask, also while it runs in the tray."
    };

    public string BadgeText => State switch
    {
        AppUpdateState.Available => IsInstallerRepair ? "REPAIR" : "NEW VERSION",
        AppUpdateState.Downloading => "DOWNLOADING",
        AppUpdateState.ReadyToInstall => IsInstallerRepair ? "SIGNED INSTALLER" : "VERIFIED",
        AppUpdateState.UpToDate => "CURRENT",
        AppUpdateState.Error => "RETRY",
        AppUpdateState.Portable => "INSTALLER",
        AppUpdateState.CheckDeferred => "LATER",
        _ => "AUTO CHECK"
    };

    /// <summary>
    /// While a check or download runs, the label shows progress instead of an action, and
    /// `CanUsePrimaryAction` disables the button.
    /// </summary>
    public string PrimaryButtonText => State switch
    {
        AppUpdateState.Checking => "Checking…",
        AppUpdateState.Available => IsInstallerRepair
            ? (IsResumable ? "Resume repair download" : "Download repair installer")
            : IsResumable ? "Resume download" : "Download " + _availableUpdate?.Version,
        AppUpdateState.Downloading => $"Downloading {DownloadProgress}%",
        AppUpdateState.ReadyToInstall => IsInstallerRepair ? "Restart and repair" : "Restart and update",
        AppUpdateState.Portable => "Download installer",
        AppUpdateState.Error => "Try again",
        AppUpdateState.CheckDeferred => "Check now",
        _ => "Check for updates"
    };

    public string SidebarTitle => State switch
    {
        AppUpdateState.Available => IsInstallerRepair ? "Update repair" : "Update " + _availableUpdate?.Version,
        AppUpdateState.Downloading => $"Downloading {DownloadProgress}%",
        AppUpdateState.ReadyToInstall => IsInstallerRepair ? "Repair is ready" : "Update is ready",
        _ => "Flashback " + CurrentVersion
    };

    public string SidebarDetail => State switch
    {
        AppUpdateState.Available => IsInstallerRepair ? "Signed installer fallback" : IsResumable ? "Click to resume" : "Click to download",
        AppUpdateState.Downloading => "Recording stays active",
        AppUpdateState.ReadyToInstall => IsInstallerRepair ? "Click to repair" : "Click to restart",
        AppUpdateState.UpToDate => "Newest release installed",
        AppUpdateState.Error => "Click to try again · nothing changed",
        AppUpdateState.Portable => "Installer recommended",
        AppUpdateState.Checking => "Checking official feed",
        AppUpdateState.CheckDeferred => "Will check again later",
        _ => "Check for updates"
    };

    /// <summary>
    /// Joins both sidebar lines into one accessible name, so it must be re-raised whenever either
    /// of them changes.
    /// </summary>
    public string SidebarAutomationName => SidebarTitle + ", " + SidebarDetail;

    public string PrimaryButtonToolTip => State switch
    {
        AppUpdateState.Checking => "Looking at the signed official feed.",
        AppUpdateState.Available => "Downloads the update from the official website. Every update is verified before it installs.",
        AppUpdateState.Downloading => "Recording continues while the update downloads.",
        AppUpdateState.ReadyToInstall => IsInstallerRepair
            ? "Stops the replay buffer cleanly and opens the verified installer."
            : "Stops the replay buffer cleanly, updates Flashback and reopens it.",
        AppUpdateState.Portable => "Opens the Flashback download page.",
        _ => "Checks the signed official feed now."
    };

    /// <summary>
    /// `ReadyToInstall` keeps the button enabled, even though `RunAsync` ignores that state.
    /// Installing goes through `TryPrepareInstallAsync` instead.
    /// </summary>
    public bool CanUsePrimaryAction => State != AppUpdateState.Checking && State != AppUpdateState.Downloading;
    public bool IsProgressVisible => State == AppUpdateState.Downloading;
    public bool IsUpdateHighlighted => State is AppUpdateState.Available or AppUpdateState.Downloading or AppUpdateState.ReadyToInstall;
    public bool IsUpdateAvailableNotice => State == AppUpdateState.Available;
    public bool IsReadyToInstall => State == AppUpdateState.ReadyToInstall;
    public bool OpensInstallerDownload => State == AppUpdateState.Portable;
    /// <summary>
    /// False when there is no offer, so every repair-specific text falls back to the ordinary
    /// wording.
    /// </summary>
    public bool IsInstallerRepair => _availableUpdate?.UsesInstallerRepair == true;
    /// <summary>
    /// True only while offered and when the service reports a partial download. An offer with
    /// `ResumePercent` 0 reads as a fresh download.
    /// </summary>
    public bool IsResumable => State == AppUpdateState.Available && ResumePercent > 0;
    private int ResumePercent => _availableUpdate?.ResumePercent ?? 0;
    public bool IsDownloading => State == AppUpdateState.Downloading;
    /// <summary>
    /// Reported only while in `Error`, so a leftover flag from an earlier failure cannot leak into
    /// other states.
    /// </summary>
    public bool LastFailureWasConnectivity => State == AppUpdateState.Error && _lastFailureWasConnectivity;
    public string? AvailableVersion => _availableUpdate?.Version;
    public string AvailableNoticeText => IsInstallerRepair
        ? "The signed installer can repair this update in one pass"
        : "A new update is ready to download";

    /// <summary>
    /// Set from `DownloadAsync` and `ReportProgress`; the UI only reads it.
    /// </summary>
    public int DownloadProgress
    {
        get => _downloadProgress;
        private set
        {
            // Progress callbacks posted before `Dispose` can still arrive afterwards, and they are
            // ignored.
            if (_disposed)
            {
                return;
            }

            // Clamps before comparing, so 120 is stored as 100 and -5 as 0. The dependent texts
            // are re-raised only when the stored value actually changes.
            if (SetProperty(ref _downloadProgress, Math.Clamp(value, 0, 100)))
            {
                OnPropertyChanged(nameof(Detail));
                OnPropertyChanged(nameof(PrimaryButtonText));
                OnPropertyChanged(nameof(SidebarTitle));
                OnPropertyChanged(nameof(SidebarAutomationName));
            }
        }
    }

    /// <summary>
    /// Runs with `automatic` false, so a connectivity failure ends in the visible `Error` state
    /// instead of the quiet deferred state.
    /// </summary>
    public Task RunPrimaryActionAsync() => RunAsync(false);

    /// <summary>
    /// Picks between downloading and checking based on the current state.
    /// </summary>
    private async Task RunAsync(bool automatic)
    {
        // The compare-exchange comes last, so the flag is only claimed once every cheap check has
        // passed. An early return therefore never leaves the flag set with no finally to clear it.
        if (_disposed || OpensInstallerDownload || IsReadyToInstall || Interlocked.CompareExchange(ref _operationActive, 1, 0) != 0)
        {
            return;
        }

        try
        {
            using IDisposable? pendingOperation = _asyncWork.TryRegister();
            // Returning here still runs the outer finally, which releases the flag.
            if (pendingOperation is null)
            {
                return;
            }

            // Only an offered update starts a download. Every other state, including an `Error`
            // left by a failed download, goes through a new check first.
            if (State == AppUpdateState.Available)
            {
                await DownloadAsync();
            }
            else
            {
                await CheckAsync(automatic);
            }
        }
        finally
        {
            // Released unconditionally, so a failed check or download still allows the next
            // attempt.
            Interlocked.Exchange(ref _operationActive, 0);
        }
    }

    /// <summary>
    /// Checks once silently when the update window opens, so the sidebar
    /// card reflects a release published after launch without the user
    /// pressing anything. Only touches an untouched card; a card that is
    /// mid check/download/ready is never clobbered.
    /// </summary>
    public Task CheckOnOpenAsync() =>
        State is AppUpdateState.ReadyToCheck or AppUpdateState.CheckDeferred
            ? RunAsync(automatic: true)
            : Task.CompletedTask;

    /// <summary>
    /// States a background check may run from. Mirrors CheckOnOpenAsync's
    /// "untouched card" rule, widened to the statuses a background retry can
    /// legitimately follow (fresh launch, a good-state refresh, or failure).
    /// Checking/Downloading/ReadyToInstall are never touched.
    /// </summary>
    public bool CanCheckInBackground => State
        is AppUpdateState.ReadyToCheck
        or AppUpdateState.UpToDate
        or AppUpdateState.Available
        or AppUpdateState.Error
        or AppUpdateState.CheckDeferred;

    /// <summary>
    /// Runs one silent update check for a startup or scheduled re-check.
    /// Returns false when the check did not run at all (disposed, mid
    /// download, already checking, or no action available), so the caller
    /// retries on the next interval instead of losing the check for
    /// hours. Returns true once a check actually ran, whatever its
    /// result.
    /// </summary>
    public async Task<bool> CheckInBackgroundAsync()
    {
        // `Available` is allowed so a scheduled check can refresh an offer. `CheckAsync` puts the
        // offer back if that refresh fails.
        if (_disposed || !CanCheckInBackground || Interlocked.CompareExchange(ref _operationActive, 1, 0) != 0)
        {
            return false;
        }

        try
        {
            using IDisposable? pendingOperation = _asyncWork.TryRegister();
            if (pendingOperation is null)
            {
                return false;
            }

            // With `background` true, any failure that is not a verification failure ends quietly
            // in `CheckDeferred`, or back in `Available` when an offer existed.
            await CheckAsync(automatic: true, background: true);
            // True means the check ran, even if it failed and set an error.
            return true;
        }
        finally
        {
            Interlocked.Exchange(ref _operationActive, 0);
        }
    }

    /// <summary>
    /// Starts the verified download of a previously offered update without
    /// the window. Does nothing unless the offer is an ordinary in-app
    /// package download.
    /// </summary>
    public async Task<bool> DownloadInBackgroundAsync()
    {
        // Repair offers are left for the user to start, so this path only downloads ordinary
        // packages.
        if (_disposed || State != AppUpdateState.Available || IsInstallerRepair ||
            Interlocked.CompareExchange(ref _operationActive, 1, 0) != 0)
        {
            return false;
        }

        try
        {
            using IDisposable? pendingOperation = _asyncWork.TryRegister();
            if (pendingOperation is null)
            {
                return false;
            }

            await DownloadAsync();
            return true;
        }
        finally
        {
            Interlocked.Exchange(ref _operationActive, 0);
        }
    }

    /// <summary>
    /// Resolves after every update check or download registered so far has
    /// returned.
    /// </summary>
    internal Task WaitForIdleAsync() => _asyncWork.WaitForIdleAsync();

    /// <summary>
    /// Abandons an in-flight update download and reverts to the offered
    /// state. Returns false when no download is running.
    /// </summary>
    public bool CancelDownload()
    {
        // Rejects the call unless a download is running right now.
        if (_disposed || State != AppUpdateState.Downloading)
        {
            return false;
        }

        // DownloadAsync swaps this token out when the download settles, and
        // it disposes the one it swaps. Reading the field here can race that
        // dispose, and a disposed token throws from Cancel. The state check
        // can also pass just after the download finished, when there is
        // nothing left to abandon. Losing the race simply means the cancel
        // arrived too late.
        var downloadCancellation = Volatile.Read(ref _downloadCancellation);
        if (downloadCancellation is null)
        {
            return false;
        }

        try
        {
            // Cancelling makes the filtered catch in `DownloadAsync` treat the stop as requested,
            // so the card returns to `Available` without counting a failure.
            downloadCancellation.Cancel();
            return true;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Prepares an already-downloaded update for installation. Returns false
    /// when preparation failed before reaching the installer handoff, with
    /// the failure message already shown on this card; true means the
    /// handoff was made.
    /// </summary>
    public Task<bool> TryPrepareInstallAsync(CancellationToken cancellationToken = default) =>
        TryPrepareInstallAsync(silent: false, cancellationToken);

    /// <summary>
    /// `silent` is passed straight to the service's install handoff. Success returns true and
    /// leaves the card in `ReadyToInstall`.
    /// </summary>
    public async Task<bool> TryPrepareInstallAsync(bool silent, CancellationToken cancellationToken = default)
    {
        // Only a card in `ReadyToInstall` can hand off, and the shared flag keeps this from
        // overlapping a check or download.
        if (!IsReadyToInstall || _disposed || Interlocked.CompareExchange(ref _operationActive, 1, 0) != 0)
        {
            return false;
        }

        using IDisposable? pendingOperation = _asyncWork.TryRegister();
        // Unlike the other entry points, the registration here happens before the try, so this
        // early return must release the flag itself.
        if (pendingOperation is null)
        {
            Interlocked.Exchange(ref _operationActive, 0);
            return false;
        }

        try
        {
            // Cancelling the token or any service failure ends in the catch below, where the
            // exception type decides the outcome.
            await _updateService.PrepareAndApplyUpdateAsync(silent, cancellationToken);
            return true;
        }
        catch (Exception exception)
        {
            // After `Dispose`, failures are swallowed without touching the card or the log.
            if (_disposed)
            {
                return false;
            }

            // A newer release appeared after the download. A foreground check runs with the
            // replaced version, so `Detail` can say which version was replaced.
            if (exception is UpdateSupersededException superseded)
            {
                await _writeLog(
                    $"Flashback {superseded.NewerVersion} was published after {superseded.ReplacedVersion} was downloaded; the newer release is offered instead.",
                    null);
                await CheckAsync(false, superseded.ReplacedVersion);
                return false;
            }

            // Revocation servers being unreachable is treated as connectivity. `RecordFailure` is
            // skipped, so the failure count and repair link stay as they were.
            if (exception is UpdateRevocationUnavailableException)
            {
                await _writeLog("The certificate revocation servers could not be reached for the final check before installing. The verified download was kept.", exception);
                _errorTitle = "Update is waiting for a connection";
                _errorDetail = RevocationErrorDetail;
                _lastFailureWasVerification = false;
                _lastFailureWasConnectivity = true;
                SetState(AppUpdateState.Error);
                return false;
            }

            // An outage during the final check is a connectivity problem,
            // not a bad package.
            if (IsServiceUnreachable(exception))
            {
                // Same handling as the revocation case, with wording that depends on whether the
                // kept file is the repair installer.
                await _writeLog("The update service could not be reached for the final check before installing. The verified download was kept.", exception);
                _errorTitle = "Update is waiting for a connection";
                _errorDetail = IsInstallerRepair
                    ? "Flashback confirms the repair installer with the official service right before it runs and could not reach it just now. The verified installer is kept; check your connection and try again."
                    : "Flashback confirms the update with the official service right before installing and could not reach it just now. The download is kept; check your connection and try again.";
                _lastFailureWasVerification = false;
                _lastFailureWasConnectivity = true;
                SetState(AppUpdateState.Error);
                return false;
            }

            // From here on, the failure is a real handoff failure, and it is logged before any
            // follow-up.
            await _writeLog("The verified update could not be handed to the installer.", exception);

            // A failed ordinary-package handoff is what the installer repair
            // exists for: ask the service once more and, if it picks
            // installer repair, swap the offer.
            if (!IsInstallerRepair)
            {
                try
                {
                    // Only an ordinary package handoff asks the service again, to see whether it
                    // now offers the repair installer instead.
                    var followUp = await _updateService.CheckForUpdatesAsync();
                    if (_disposed)
                    {
                        return false;
                    }

                    // Any other answer, including null or another ordinary package, falls through
                    // to the error below.
                    if (followUp?.UsesInstallerRepair == true)
                    {
                        _availableUpdate = followUp;
                        // If the repair installer is already downloaded, the card goes straight to
                        // `ReadyToInstall`. No failure is recorded on this path.
                        SetState(followUp.IsDownloaded ? AppUpdateState.ReadyToInstall : AppUpdateState.Available);
                        await _writeLog("The package handoff did not start; the signed installer repair is now available without repeating the package download.", null);
                        return false;
                    }
                }
                catch (Exception followUpFailure)
                {
                    if (_disposed)
                    {
                        return false;
                    }

                    // A failed follow-up is only logged, and the original handoff error below is
                    // the one shown.
                    await _writeLog("Flashback could not prepare the installer repair after the package handoff failed.", followUpFailure);
                }
            }

            // `IsInstallerRepair` still reflects the offer whose handoff failed, because the
            // follow-up did not replace it.
            _errorDetail = IsInstallerRepair
                ? "Windows could not start the signed repair installer. The verified download was kept for another try."
                : "The verified update could not be handed to Windows. Your current installation was not changed.";
            _errorTitle = IsInstallerRepair ? "Repair installer could not start" : "Update could not start";
            // Counts this as a failure, so a second handoff failure in a row brings up the repair
            // link.
            RecordFailure(exception);
            SetState(AppUpdateState.Error);
            return false;
        }
        finally
        {
            Interlocked.Exchange(ref _operationActive, 0);
        }
    }

    /// <summary>
    /// `automatic` and `background` decide whether a failure ends quietly or visibly.
    /// `replacedVersion` names a release that a newer one displaced.
    /// </summary>
    private async Task CheckAsync(bool automatic, string? replacedVersion = null, bool background = false)
    {
        // A silent refresh must not throw away an offered download: it stays
        // offered instead of reverting to "up to date".
        var offeredUpdate = background && _state == AppUpdateState.Available ? _availableUpdate : null;

        // Clears the old error and replacement text, so the `Checking` state shows nothing stale.
        _errorDetail = null;
        _errorTitle = null;
        _replacedVersion = null;
        SetState(AppUpdateState.Checking);
        try
        {
            // Replaces the offer with the service's answer, where null means the current version
            // is the newest.
            _availableUpdate = await _updateService.CheckForUpdatesAsync();
            if (_disposed)
            {
                return;
            }

            // A successful check clears the failure count and the verification and connectivity
            // flags.
            ResetFailures();
            _lastCheckCompletedAt = _timeProvider.GetUtcNow();
            // Keeps the replaced version only when the new offer is a different version, compared
            // ordinally. If "2.1" was replaced and "2.2" is offered, the note appears; if "2.1"
            // comes back, it is dropped.
            _replacedVersion = _availableUpdate is not null &&
                               !string.Equals(_availableUpdate.Version, replacedVersion, StringComparison.Ordinal)
                ? replacedVersion
                : null;
            // An offer that is already downloaded skips straight to `ReadyToInstall`, so no second
            // download is needed.
            SetState(_availableUpdate is null
                ? AppUpdateState.UpToDate
                : _availableUpdate.IsDownloaded ? AppUpdateState.ReadyToInstall : AppUpdateState.Available);
            await _writeLog(_availableUpdate is null
                ? "Update check completed; version " + CurrentVersion + " is current."
                : _availableUpdate.UsesInstallerRepair
                    ? _availableUpdate.IsDownloaded
                        ? "The signed Flashback " + _availableUpdate.Version + " repair installer was already downloaded and verified."
                        : "The signed Flashback " + _availableUpdate.Version + " repair installer is available."
                    : _availableUpdate.IsDownloaded
                        ? $"Flashback {_availableUpdate.Version} was already downloaded and verified."
                        : $"Update check found Flashback {_availableUpdate.Version}.", null);
        }
        catch (Exception exception)
        {
            // After `Dispose`, a failed check changes nothing.
            if (_disposed)
            {
                return;
            }

            // On open or a background retry, a connectivity failure keeps
            // the quiet deferred copy, and its details stay logs-only.
            // Verification-shaped errors keep their verdict and visible
            // state, and a foreground check keeps its explicit Try-again
            // outcome.
            if (automatic && (IsConnectivityFailure(exception) || (background && !IsVerificationFailure(exception))))
            {
                // The saved offer exists only for a background check that started from
                // `Available`. For example, a timeout during that check returns the card to
                // `Available` with no failure recorded.
                if (offeredUpdate is not null)
                {
                    _availableUpdate = offeredUpdate;
                }

                SetState(offeredUpdate is null
                    ? AppUpdateState.CheckDeferred
                    : AppUpdateState.Available);
                await _writeLog(background
                        ? "The background update check did not finish. Flashback tries again later."
                        : "The update check on open could not reach the update service. Flashback tries again later.",
                    exception);
                return;
            }

            // A visible failure: the check error copy, the failure count and then the state.
            _errorDetail = GetCheckErrorDetail(exception);
            _errorTitle = "Update check could not finish";
            RecordFailure(exception);
            // Set after `RecordFailure`, which clears this flag. Reversing the two lines would
            // always hide the connectivity hint.
            _lastFailureWasConnectivity = IsConnectivityFailure(exception);
            SetState(AppUpdateState.Error);
            await _writeLog("The update check did not finish.", exception);
        }
    }

    /// <summary>
    /// Downloads the offered package, keeping its own cancellation source so that `CancelDownload`
    /// and `Dispose` can stop it.
    /// </summary>
    private async Task DownloadAsync()
    {
        var downloadCancellation = new CancellationTokenSource();
        // The new source is published before the old one is cancelled, so a cancel that arrives at
        // this moment reaches the new download.
        var previousDownloadCancellation = Interlocked.Exchange(ref _downloadCancellation, downloadCancellation);
        previousDownloadCancellation?.Cancel();
        // Starts the bar at the resume point, so a download paused at 40% continues from 40
        // instead of dropping to 0.
        DownloadProgress = ResumePercent;
        _errorTitle = null;
        SetState(AppUpdateState.Downloading);
        try
        {
            // Progress reports may come from any thread, and `ReportProgress` moves them onto the
            // captured context.
            await _updateService.DownloadUpdateAsync(ReportProgress, downloadCancellation.Token);
            if (_disposed)
            {
                return;
            }

            // Forced to 100 on success, whatever the last progress report said.
            DownloadProgress = 100;
            ResetFailures();
            SetState(AppUpdateState.ReadyToInstall);
            await _writeLog(IsInstallerRepair
                ? "Flashback " + _availableUpdate?.Version + " repair installer downloaded and passed manifest, SHA-256, and publisher verification."
                : "Flashback " + _availableUpdate?.Version + " downloaded and passed package verification.", null);
        }
        catch (OperationCanceledException) when (_disposed || downloadCancellation.IsCancellationRequested)
        {
            // A cancellation we requested reverts the offer without counting a failure.
            // Cancellations from other tokens fall into the general catch and count as failures.
            if (!_disposed)
            {
                SetState(AppUpdateState.Available);
            }
        }
        catch (UpdateSupersededException superseded) when (!_disposed)
        {
            // The feed's latest is no longer the version this card was
            // offering, so ask the service what is offered now.
            await _writeLog(
                $"Flashback {superseded.NewerVersion} was published while {superseded.ReplacedVersion} downloaded; the newer release is offered instead.",
                null);
            // The download was displaced by a newer release, so a foreground check finds the new
            // offer and records which version it replaced.
            await CheckAsync(false, superseded.ReplacedVersion);
            return;
        }
        catch (Exception exception)
        {
            if (_disposed)
            {
                return;
            }

            // The copy depends on the exception type and on whether the repair installer was being
            // downloaded.
            _errorDetail = GetDownloadErrorDetail(exception, IsInstallerRepair);
            // The title checks run in order: full disk, clock, revocation, verification, then a
            // paused download. A disk-full `IOException` therefore gets the free-space title
            // rather than the paused one.
            _errorTitle = DiskSpace.IsDiskFull(exception)
                ? "Not enough free space for the update"
                : exception is UpdateClockException ? "Check your PC's date and time"
                : exception is UpdateRevocationUnavailableException ? "Update is waiting for a connection"
                : IsVerificationFailure(exception) ? "Update download was rejected"
                : IsInstallerRepair ? "Repair download paused safely" : "Update download paused";
            // Verification rejections set `_lastFailureWasVerification`, so the repair link
            // appears after a single rejection.
            RecordFailure(exception);
            SetState(AppUpdateState.Error);
            await _writeLog("The update download or package verification failed.", exception);
        }
        finally
        {
            // Clears the field only if it still holds this download's source, so a newer
            // download's source is never dropped. Disposing afterwards is the race that
            // `CancelDownload` guards against.
            Interlocked.CompareExchange(ref _downloadCancellation, null, downloadCancellation);
            downloadCancellation.Dispose();
        }
    }

    /// <summary>
    /// Called by the service during a download, possibly from a worker thread.
    /// </summary>
    private void ReportProgress(int value)
    {
        if (_disposed)
        {
            return;
        }

        // Applies the value directly when there is no captured context or when already on it;
        // otherwise it posts the value.
        if (_synchronizationContext is null || SynchronizationContext.Current == _synchronizationContext)
        {
            DownloadProgress = value;
        }
        else
        {
            // The posted callback runs later, so it checks `_disposed` again before writing.
            _synchronizationContext.Post(_ =>
            {
                if (!_disposed)
                {
                    DownloadProgress = value;
                }
            }, null);
        }
    }

    /// <summary>
    /// Applies the state right away on the captured context and posts it from other threads. In the
    /// posted case, `State` still reads the old value just after this returns.
    /// </summary>
    private void SetState(AppUpdateState state)
    {
        if (_disposed)
        {
            return;
        }

        if (_synchronizationContext is null || SynchronizationContext.Current == _synchronizationContext)
        {
            ApplyState(state);
            return;
        }

        _synchronizationContext.Post(_ =>
        {
            if (!_disposed)
            {
                ApplyState(state);
            }
        }, null);
    }

    /// <summary>
    /// Raises change notifications for every property derived from the state. Any new
    /// state-dependent property needs a line here, or bindings to it go stale.
    /// </summary>
    private void ApplyState(AppUpdateState state)
    {
        _state = state;
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Detail));
        OnPropertyChanged(nameof(BadgeText));
        OnPropertyChanged(nameof(PrimaryButtonText));
        OnPropertyChanged(nameof(SidebarTitle));
        OnPropertyChanged(nameof(SidebarDetail));
        OnPropertyChanged(nameof(SidebarAutomationName));
        OnPropertyChanged(nameof(PrimaryButtonToolTip));
        OnPropertyChanged(nameof(CanUsePrimaryAction));
        OnPropertyChanged(nameof(IsProgressVisible));
        OnPropertyChanged(nameof(IsUpdateHighlighted));
        OnPropertyChanged(nameof(IsUpdateAvailableNotice));
        OnPropertyChanged(nameof(IsReadyToInstall));
        OnPropertyChanged(nameof(OpensInstallerDownload));
        OnPropertyChanged(nameof(IsInstallerRepair));
        OnPropertyChanged(nameof(AvailableNoticeText));
        OnPropertyChanged(nameof(ShowsRepairInstallerOption));
        OnPropertyChanged(nameof(IsResumable));
        OnPropertyChanged(nameof(IsDownloading));
        OnPropertyChanged(nameof(LastFailureWasConnectivity));
        OnPropertyChanged(nameof(AvailableVersion));
    }

    /// <summary>
    /// Clears the connectivity flag. Callers that want it set must set it after this call.
    /// </summary>
    private void RecordFailure(Exception exception)
    {
        _consecutiveFailures++;
        _lastFailureWasVerification = IsVerificationFailure(exception);
        _lastFailureWasConnectivity = false;
    }

    /// <summary>
    /// Called after a successful check or download, so the next failure starts counting from one.
    /// </summary>
    private void ResetFailures()
    {
        _consecutiveFailures = 0;
        _lastFailureWasVerification = false;
        _lastFailureWasConnectivity = false;
    }

    /// <summary>
    /// Cryptographic verification failures are the ones a repair installer
    /// can plausibly work around; IO and service failures are left to the
    /// ordinary retry copy.
    /// </summary>
    internal static bool IsVerificationFailure(Exception exception) =>
        exception is (CryptographicException and not UpdateRevocationUnavailableException) or InvalidDataException;

    /// <summary>
    /// The failure shape a background check retries on: the update service
    /// itself could not be reached (HTTP, timeout, cancellation), so the
    /// current state survives and the quiet deferred copy is appropriate.
    /// Verification-shaped exceptions keep their verdict; a full disk keeps
    /// the check button.
    /// </summary>
    internal static bool IsConnectivityFailure(Exception exception) =>
        IsServiceUnreachable(exception) ||
        exception is UpdateRevocationUnavailableException ||
        (exception is IOException && !DiskSpace.IsDiskFull(exception));

    /// <summary>
    /// `OperationCanceledException` includes `TaskCanceledException`, which `HttpClient` throws
    /// when a request times out.
    /// </summary>
    internal static bool IsServiceUnreachable(Exception exception) =>
        exception is HttpRequestException or TimeoutException or OperationCanceledException;

    /// <summary>
    /// Handles the repair installer command. Only `InvalidOperationException` and `Win32Exception`
    /// are caught, and the log write is not awaited.
    /// </summary>
    private void OpenRepairInstaller()
    {
        try
        {
            _openUrl("https://downloads.example/update-repair");
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            _ = _writeLog("The installer download page could not be opened.", exception);
        }
    }

    /// <summary>
    /// Shell execution lets the system open the address in the default handler. Any process
    /// returned is disposed right away, and the `?.` tolerates a null result.
    /// </summary>
    private static void OpenInBrowser(string url)
    {
        var startInfo = new ProcessStartInfo(url)
        {
            UseShellExecute = true
        };
        ShellLauncher.Start(startInfo)?.Dispose();
    }

    /// <summary>
    /// 1,610,612,736 bytes gives "1.5 GB update", 52,428,800 gives "50 MB update", and zero or a
    /// negative size gives "Update package".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0)
        {
            return "Update package";
        }

        return bytes >= 1024L * 1024L * 1024L
            ? $"{bytes / (1024d * 1024d * 1024d):0.0} GB update"
            : $"{bytes / (1024d * 1024d):0} MB update";
    }

    /// <summary>
    /// A size of zero or less makes `Detail` read "Download the current signed installer once".
    /// </summary>
    private static string FormatInstallerSize(long bytes)
    {
        if (bytes <= 0)
        {
            return "current";
        }

        return bytes >= 1024L * 1024L * 1024L
            ? $"{bytes / (1024d * 1024d * 1024d):0.0} GB"
            : $"{bytes / (1024d * 1024d):0} MB";
    }

    /// <summary>
    /// Plain-words verdict for a failed update check. Clock mismatches get
    /// their own copy, since a blanket "check your connection" would
    /// mislead the user.
    /// </summary>
    internal static string GetCheckErrorDetail(Exception exception) =>
        exception switch
        {
            UpdateClockException => ClockErrorDetail,
            UpdateRevocationUnavailableException =>
                "Flashback could not reach the certificate revocation servers it uses to confirm the update's signature. Nothing was deleted or changed; check your connection and try again.",
            CryptographicException or InvalidDataException =>
                "Flashback could not verify the official update information, so it stopped before downloading or changing anything.",
            HttpRequestException or TimeoutException or IOException or OperationCanceledException =>
                "Flashback could not reach the official update service. Nothing was downloaded or changed; check your connection and try again.",
            _ => "The update check stopped safely before downloading or changing anything. Try again in a moment."
        };

    /// <summary>
    /// Plain-words verdict for a failed or rejected download. The space cases
    /// come first, then the clock and revocation cases before the general
    /// verification one, so the specific story always wins.
    /// </summary>
    internal static string GetDownloadErrorDetail(Exception exception, bool installerRepair) =>
        exception switch
        {
            InsufficientDiskSpaceException spaceRequired =>
                spaceRequired.Message + " Nothing was installed or changed.",
            _ when DiskSpace.IsDiskFull(exception) =>
                "There is not enough free space on the drive Flashback is installed on. Free up some space, then try again; nothing was installed or changed.",
            UpdateClockException =>
                ClockErrorDetail,
            UpdateRevocationUnavailableException =>
                RevocationErrorDetail,
            CryptographicException or InvalidDataException =>
                "Flashback rejected the download because it could not be verified. Nothing was installed or changed.",
            _ => installerRepair
                ? "The repair installer did not finish downloading. The safe partial download was kept so the next try can resume."
                : "The download stopped before it finished. Nothing was installed or changed; check your connection, then try again to continue where it left off."
        };

    /// <summary>
    /// Sets `_disposed` first, so in-flight continuations see it after their awaits. It then stops
    /// the tracker without awaiting it, cancels any running download and disposes the service if it
    /// is disposable.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _asyncWork.StopAndWaitForIdleAsync();
        // Reads the field with `Volatile.Read`, because `DownloadAsync` may be swapping or
        // clearing it at the same moment.
        Volatile.Read(ref _downloadCancellation)?.Cancel();
        (_updateService as IDisposable)?.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// A command that can always run. `CanExecuteChanged` has empty accessors because the answer
    /// never changes.
    /// </summary>
    private sealed class ActionCommand(Action execute) : ICommand
    {
        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => execute();
    }
}
