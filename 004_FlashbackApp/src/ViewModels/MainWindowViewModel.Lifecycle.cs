/*
 * Applies edited settings to the running app: validates them, updates the cached settings,
 * persists them, and then either restarts the recorder, pushes overlay or live changes to it in
 * place, or leaves it running. It then enforces storage limits and sets a status message. A lease
 * from _settingsSaveWork covers the whole call, while IsBusy covers only the work after
 * validation. If something fails, it restores the cached settings when the save did not finish and
 * tries to bring a buffer that was running back up; the result says whether the settings were
 * saved.
 */
using System.Buffers;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows;
using Flashback.App.Windows;
using Flashback.Core.Models;
using Flashback.Core.Services;
using Flashback.Infrastructure.Integrations;
using Flashback.Infrastructure.Media;
using Flashback.Infrastructure.Persistence;

namespace Flashback.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// With overlayOnly, the current settings and the form's settings pass through
    /// InputOverlaySettings.CopyOverlay before validation, instead of taking the whole form.
    /// </summary>
    public async Task<SettingsApplyResult> ApplySettingsAsync(bool overlayOnly = false)
    {
        // Hold the disposed-guard for the whole apply, not just the busy flag: the recorder
        // stop/start and the settings save outlive the IsBusy window, so this is what lets
        // Dispose wait them out.
        var settingsSaveLease = _settingsSaveWork.TryRegister();
        if (settingsSaveLease is null)
        {
            throw new ObjectDisposedException(nameof(MainWindowViewModel));
        }

        try
        {
            var (updated, error) = PrepareSettingsForApply(overlayOnly
                ? InputOverlaySettings.CopyOverlay(_settings, BuildSettings())
                : BuildSettings());
            if (error != null)
            {
                // A validation failure returns here, before IsBusy is set or any state changes.
                return SettingsApplyResult.NotSaved(error);
            }

            IsBusy = true;
            var wasRecording = IsRecording;
            var savedSettings = _settings;
            // Comparing resolved directories means two spellings of the same folder do not count
            // as a move.
            var clipDirectoryChanged = !PathsReferToSameDirectory(GetActiveClipDirectory(savedSettings), GetActiveClipDirectory(updated));
            // The baseline is the saved settings plus the overlay fields, the unchanged folder
            // spelling and the live fields from updated. RequiresRecorderRestart therefore sees
            // only differences that cannot be applied in place.
            var recorderBaseline = InputOverlaySettings.CopyOverlay(savedSettings, updated);
            if (!clipDirectoryChanged)
            {
                recorderBaseline = recorderBaseline with { ClipDirectory = updated.ClipDirectory };
            }

            // When the folder really changes, the old ClipDirectory is kept so that the live
            // comparison still sees the change.
            var liveBaseline = clipDirectoryChanged
                ? savedSettings
                : savedSettings with { ClipDirectory = updated.ClipDirectory };
            recorderBaseline = RecorderLiveSettings.Copy(recorderBaseline, updated);
            var restartRecorder = wasRecording && RequiresRecorderRestart(recorderBaseline, updated);
            var restartOverlayOnly = wasRecording && !restartRecorder && !InputOverlaySettings.OverlayEquals(savedSettings, updated);
            var overlayChanged = wasRecording && !restartRecorder && !RecorderLiveSettings.Equal(liveBaseline, updated);
            var cachedSettingsCommitted = false;
            var settingsPersisted = false;

            try
            {
                // The recorder is stopped before the cache changes, so it never runs with
                // half-applied settings.
                if (restartRecorder)
                {
                    await _recorder.StopAsync();
                }

                // These two flags record which steps have finished, so the catch block knows what
                // to roll back.
                _settingsUpdated(updated);
                cachedSettingsCommitted = true;

                var applied = updated;
                // The lambda ignores its input and returns applied, a separate local, so it does
                // not capture updated, which is reassigned below.
                var savedUpdated = await SaveSettingsMutationAsync(_ => applied);
                settingsPersisted = true;
                // If the save returned a different instance, the cache is updated again so that it
                // matches what was persisted.
                if (!ReferenceEquals(savedUpdated, updated))
                {
                    updated = savedUpdated;
                    _settingsUpdated(updated);
                }

                OnPropertyChanged(nameof(ShouldMinimizeToTrayOnClose));
                OnPropertyChanged(nameof(CloseButtonToolTip));
                RaiseGhostModeStateChanged();
                OnPropertyChanged(nameof(ActiveSaveHotkey));
                OnPropertyChanged(nameof(ActiveScreenshotHotkey));
                RaiseShortcutStateChanged();
                if (!overlayOnly)
                {
                    _audioChoicesClearedWithDesktopAudio = null;
                }
                // A full apply clears HasUnsavedChanges, but an overlay-only apply may leave other
                // form edits pending.
                HasUnsavedChanges = overlayOnly && HasPendingSettingsChanges();

                if (clipDirectoryChanged)
                {
                    // The folder layout is prepared on the thread pool, and then the monitor and
                    // library reconciliation are pointed at the new folder.
                    await Task.Run(() => LibraryFolderLayout.EnsureWorking(GetActiveClipDirectory(updated)));
                    BindLibraryFolderMonitor();
                    RequestLibraryReconciliation();
                }

                if (restartRecorder)
                {
                    // After a stop, the buffer starts again only if it is still enabled.
                    if (updated.ReplayBufferEnabled)
                    {
                        await _recorder.StartAsync(updated);
                    }
                }
                else if ((restartOverlayOnly && !await _recorder.TryApplyInputOverlaySettingsAsync(updated))
                    || (overlayChanged && !await _recorder.TryApplyLiveSettingsAsync(updated)))
                {
                    // If either in-place apply returns false, a full stop and start follows. The
                    // flag is set so that the status text and the catch block treat this as a
                    // restart.
                    restartRecorder = true;
                    await _recorder.StopAsync();
                    await _recorder.StartAsync(updated);
                }

                // Comparing LastStorageCleanup by reference before and after shows whether this
                // enforcement created a new cleanup record. If the reference is unchanged, or the
                // library is not a LocalClipLibrary, the removed count is 0.
                var storageBefore = (_clipLibrary as LocalClipLibrary)?.LastStorageCleanup;
                Exception? storageEnforcementFailure =
                    await StorageLimitCoordinator.TryEnforceAsync(_clipLibrary, updated);
                var storageAfter = (_clipLibrary as LocalClipLibrary)?.LastStorageCleanup;
                var removedForStorage = !updated.UnlimitedStorage && storageAfter is not null && !ReferenceEquals(storageAfter, storageBefore)
                    ? storageAfter.RemovedCount
                    : 0;
                if (!updated.UnlimitedStorage)
                {
                    try
                    {
                        await RefreshClipsAsync(cancellationToken: CancellationToken.None);
                    }
                    catch (Exception refreshException) when (refreshException is not OutOfMemoryException)
                    {
                        // A refresh error is reported only when enforcement itself did not fail.
                        storageEnforcementFailure ??= refreshException;
                    }
                }
                // The startup warning is added only when StartWithWindows was toggled in this
                // apply.
                var startupNote = savedSettings.StartWithWindows != updated.StartWithWindows && HasStartupRegistrationWarning
                    ? " " + StartupRegistrationWarning
                    : string.Empty;
                // For example, if the buffer was recording, needed no restart and is still
                // enabled, the status reads "saved without interrupting". Any storage failure
                // replaces the whole first part of the message, including the removed count.
                StatusDetail = (storageEnforcementFailure is null
                    ? (restartRecorder && updated.ReplayBufferEnabled ? "Applied cleanly. The buffer is already running again." : wasRecording && updated.ReplayBufferEnabled ? "Settings saved without interrupting the replay buffer." : "Settings saved for the next session.")
                        + DescribeRemovedCaptures(removedForStorage, updated.StorageLimitGb)
                    : "Settings saved. Some older captures could not be cleaned up yet; Flashback will retry automatically.")
                    + startupNote;
                return SettingsApplyResult.Applied();
            }
            catch (Exception ex)
            {
                // The cache is rolled back only when the cache changed but the save did not
                // complete.
                if (!settingsPersisted && cachedSettingsCommitted)
                {
                    // The save never completed, so the cached settings go back to the
                    // last persisted values.
                    try
                    {
                        _settingsUpdated(savedSettings);
                    }
                    catch (Exception)
                    {
                        // Best effort; the original failure is reported below.
                    }
                }
                if (wasRecording)
                {
                    var state = _recorder.Status.State;
                    // The recorder restarts with the new settings if they were persisted, and with
                    // the old ones otherwise.
                    if (state != RecordingState.Recording && state != RecordingState.Saving)
                    {
                        try
                        {
                            await _recorder.StartAsync(settingsPersisted ? updated : savedSettings);
                        }
                        catch (Exception recoveryEx)
                        {
                            StatusDetail = $"{ex.Message} The replay buffer also could not restart: {recoveryEx.Message}";
                            PlaySound(FeedbackCue.Error);
                            return settingsPersisted
                                ? SettingsApplyResult.SavedButRecorderNeedsAttention(StatusDetail)
                                : SettingsApplyResult.NotSaved(StatusDetail);
                        }
                    }
                }

                // restartRecorder is true only if the buffer was recording. If the recorder is
                // running again, perhaps after the recovery above, the apply counts as a success.
                if (settingsPersisted && restartRecorder)
                {
                    var state = _recorder.Status.State;
                    if (state is RecordingState.Recording or RecordingState.Saving)
                    {
                        StatusDetail = "Settings saved. The replay buffer recovered after a restart issue.";
                        return SettingsApplyResult.Applied();
                    }
                }

                StatusDetail = ex.Message;
                PlaySound(FeedbackCue.Error);
                return settingsPersisted
                    ? SettingsApplyResult.SavedButRecorderNeedsAttention(ex.Message)
                    : SettingsApplyResult.NotSaved(ex.Message);
            }
            finally
            {
                // IsBusy is cleared on every exit, including the returns inside the catch block.
                IsBusy = false;
            }
        }
        finally
        {
            // The lease is released last, after IsBusy, so Dispose waits for the whole apply.
            settingsSaveLease.Dispose();
        }
    }
}
