/*
 * Backs the main window's settings, game-profile list, recorder start and stop, replay and
 * screenshot saves, and the storage-limit check made before settings are applied. Recorder
 * toggling and settings application both pass through the recorder lifecycle gate, so they run one
 * at a time. Replay and screenshot saves skip that gate and rely on IsBusy and the CanSave checks
 * instead. Most setters hand values to SetSettingProperty. Device selections are ignored while the
 * device lists are being refreshed. Game-profile edits replace the immutable _gameProfiles record,
 * and RebuildGameProfileRows mirrors the result into the bound row collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Path = System.IO.Path;
using File = System.IO.File;
using Flashback.App.Windows;
using Flashback.Core.Models;

namespace Flashback.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// If the feature is already enabled, this returns without touching any profile. Otherwise it
    /// enables the feature and leaves every stored profile switched off. A null Profiles array
    /// counts as empty, and null entries are dropped.
    /// </summary>
    private void TurnOnGameProfilesForOneProfile()
    {
        if (_gameProfiles.Enabled)
            return;

        // Record `with` copies are used, so _gameProfiles is swapped for a new instance rather
        // than changed in place.
        _gameProfiles = _gameProfiles with
        {
            Enabled = true,
            Profiles = (_gameProfiles.Profiles ?? Array.Empty<GameRecordingProfile>())
                .Where(existing => existing is not null)
                .Select(existing => existing with { Enabled = false })
                .ToArray()
        };
    }

    /// <summary>
    /// Upserts by Id, ignoring case. A profile whose Id is "abc" replaces a stored "ABC" at the
    /// same position; with no match it is appended at the end. Null entries are dropped along the
    /// way. Only the field is assigned and no notification is raised here.
    /// </summary>
    private void ReplaceGameProfileSilently(GameRecordingProfile profile)
    {
        List<GameRecordingProfile> profiles = (_gameProfiles.Profiles ?? Array.Empty<GameRecordingProfile>())
            .Where(existing => existing is not null)
            .ToList();
        int index = profiles.FindIndex(existing => string.Equals(existing.Id, profile.Id, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            profiles[index] = profile;
        else
            profiles.Add(profile);

        _gameProfiles = _gameProfiles with { Profiles = profiles.ToArray() };
    }

    /// <summary>
    /// Does nothing until the row collection exists. Rows are sorted by game name, ignoring case
    /// under the current culture. Process names are normalized and given ".exe". A row shows as
    /// enabled only when both the feature and that profile are enabled.
    /// </summary>
    private void RebuildGameProfileRows()
    {
        if (_gameProfileRows is null)
            return;

        GameRecordingProfile? current = FindActiveGameProfile();
        GameProfileRow[] rows = (_gameProfiles.Profiles ?? Array.Empty<GameRecordingProfile>())
            .Where(profile => profile is not null)
            .OrderBy(profile => profile.GameName, StringComparer.CurrentCultureIgnoreCase)
            .Select(profile => new GameProfileRow(
                profile.Id,
                profile.GameName,
                string.Join(", ", (profile.ProcessNames ?? Array.Empty<string>())
                    .Select(name => GameRecordingProfile.NormalizeProcessName(name) + ".exe")),
                DescribeGameProfileOverrides(profile.Overrides),
                _gameProfiles.Enabled && profile.Enabled,
                current is not null && string.Equals(current.Id, profile.Id, StringComparison.OrdinalIgnoreCase),
                SetGameProfileEnabled))
            .ToArray();

        // When the count matches and each new row has the same content as the existing row at the
        // same position, the existing row objects are kept. Only their shown enabled state is
        // updated, so the collection raises no clear-and-add churn.
        if (rows.Length == _gameProfileRows.Count &&
            rows.Zip(_gameProfileRows).All(pair => pair.First.HasSameContent(pair.Second)))
        {
            for (int index = 0; index < rows.Length; index++)
                _gameProfileRows[index].ShowEnabled(rows[index].IsEnabled);
            return;
        }

        // Any difference in count, order or content replaces the whole collection.
        _gameProfileRows.Clear();
        foreach (GameProfileRow row in rows)
            _gameProfileRows.Add(row);
    }

    /// <summary>
    /// Each settings property below passes its new value to SetSettingProperty. The device setters
    /// use its bool result to decide whether to raise extra notifications.
    /// </summary>
    public string DesktopName
    {
        get => _desktopName;
        set => SetSettingProperty(ref _desktopName, value, nameof(DesktopName));
    }

    public string DesktopFolderName
    {
        get => _desktopFolderName;
        set => SetSettingProperty(ref _desktopFolderName, value, nameof(DesktopFolderName));
    }

    public string ClipFileNameTemplate
    {
        get => _clipFileNameTemplate;
        set => SetSettingProperty(ref _clipFileNameTemplate, value, nameof(ClipFileNameTemplate));
    }

    public string ScreenshotFileNameTemplate
    {
        get => _screenshotFileNameTemplate;
        set => SetSettingProperty(ref _screenshotFileNameTemplate, value, nameof(ScreenshotFileNameTemplate));
    }

    public string GameNamingRules
    {
        get => _gameNamingRules;
        set => SetSettingProperty(ref _gameNamingRules, value, nameof(GameNamingRules));
    }

    public string SaveHotkey
    {
        get => _saveHotkey;
        set => SetSettingProperty(ref _saveHotkey, value, nameof(SaveHotkey));
    }

    public string ScreenshotHotkey
    {
        get => _screenshotHotkey;
        set => SetSettingProperty(ref _screenshotHotkey, value, nameof(ScreenshotHotkey));
    }

    public string ClipDirectory
    {
        get => _clipDirectory;
        set => SetSettingProperty(ref _clipDirectory, value, nameof(ClipDirectory));
    }

    public string SelectedDisplayDeviceName
    {
        get => _selectedDisplayDeviceName;
        set
        {
            // Writes made while the display list is refreshing are dropped, which leaves the
            // stored device name unchanged. The dependent properties are re-announced only when
            // SetSettingProperty reports true.
            if (!_refreshingDisplays &&
                SetSettingProperty(ref _selectedDisplayDeviceName, value, nameof(SelectedDisplayDeviceName)))
            {
                OnPropertyChanged(nameof(IsSelectedDisplayUnavailable));
                OnPropertyChanged(nameof(SelectedDisplayNotice));
            }
        }
    }

    public bool IsSelectedDisplayUnavailable =>
        IsSavedDeviceUnavailable(Displays, SelectedDisplayDeviceName);

    public string SelectedDisplayNotice
    {
        get
        {
            // The "new number" message appears only when all of these hold: the recorder is
            // recording or saving, it reports an active display, a display is selected, that
            // display differs from the active one, and the selection equals the applied settings.
            // Example: applied and selected are DISPLAY2 and the recorder is on DISPLAY3, which
            // gives the second message. Any case that fails gives the first.
            bool recording = _lastRecorderStatus.State is RecordingState.Recording or RecordingState.Saving;
            if (!recording ||
                string.IsNullOrWhiteSpace(_lastRecorderStatus.ActiveDisplay) ||
                string.IsNullOrWhiteSpace(SelectedDisplayDeviceName) ||
                string.Equals(_lastRecorderStatus.ActiveDisplay, SelectedDisplayDeviceName, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(SelectedDisplayDeviceName, _settings.DisplayDeviceName, StringComparison.OrdinalIgnoreCase))
            {
                return "This display isn't connected. Replay waits until it's back; choose Automatic or another display to record now.";
            }

            return "Windows gave this display a new number. Flashback keeps recording it for now; choose it again in the list so the next start finds it.";
        }
    }

    public string SelectedMicrophoneDeviceId
    {
        get => _selectedMicrophoneDeviceId;
        set
        {
            // Works like the display selection. Writes are ignored while the audio device lists
            // refresh, and the unavailable flag is re-announced only on a reported change.
            if (!_refreshingAudioDevices &&
                SetSettingProperty(ref _selectedMicrophoneDeviceId, value, nameof(SelectedMicrophoneDeviceId)))
            {
                OnPropertyChanged(nameof(IsSelectedMicrophoneUnavailable));
            }
        }
    }

    public string SelectedAudioOutputDeviceId
    {
        get => _selectedAudioOutputDeviceId;
        set
        {
            if (!_refreshingAudioDevices &&
                SetSettingProperty(ref _selectedAudioOutputDeviceId, value, nameof(SelectedAudioOutputDeviceId)))
            {
                OnPropertyChanged(nameof(IsSelectedAudioOutputUnavailable));
            }
        }
    }

    /// <summary>
    /// An output device is reported unavailable only while system-audio capture is on; the
    /// microphone check below follows the same rule.
    /// </summary>
    public bool IsSelectedAudioOutputUnavailable =>
        CaptureSystemAudio && IsSavedDeviceUnavailable(AudioOutputDevices, SelectedAudioOutputDeviceId);

    public bool IsSelectedMicrophoneUnavailable =>
        CaptureMicrophone && IsSavedDeviceUnavailable(Microphones, SelectedMicrophoneDeviceId);

    public string SelectedVoiceMicrophoneDeviceId
    {
        get => _selectedVoiceMicrophoneDeviceId;
        set
        {
            // Unlike the other device selections, no dependent property is notified here.
            if (!_refreshingAudioDevices)
                SetSettingProperty(ref _selectedVoiceMicrophoneDeviceId, value, nameof(SelectedVoiceMicrophoneDeviceId));
        }
    }

    /// <summary>
    /// Any state without its own label, including unnamed values, shows as "OFF".
    /// </summary>
    public string VoiceCommandStatusText => _voiceCommandStatus.State switch
    {
        VoiceCommandState.Listening => "LISTENING",
        VoiceCommandState.Starting => "STARTING",
        VoiceCommandState.Recovering => "RECONNECTING",
        VoiceCommandState.Faulted => "NEEDS ATTENTION",
        _ => "OFF"
    };

    public string VoiceCommandStatusDetail
    {
        get
        {
            string? microphoneName = _voiceCommandStatus.MicrophoneName;
            // The microphone name is appended after a space only when it is non-empty.
            return string.IsNullOrEmpty(microphoneName)
                ? _voiceCommandStatus.Message
                : _voiceCommandStatus.Message + " " + microphoneName;
        }
    }

    public VoiceCommandState VoiceCommandStatusState => _voiceCommandStatus.State;

    public async Task InitializeInterfaceAsync()
    {
        // Devices are loaded first. The recorder's current status then goes through the same
        // handler used for live status changes, and the clip list is loaded last.
        ObjectDisposedException.ThrowIf(_disposed, this);
        RefreshDevices();
        OnRecorderStatusChanged(this, _recorder.Status);
        await RefreshClipsAsync();
    }

    public async Task ToggleRecorderAsync()
    {
        // IsBusy is checked here without waiting. ToggleRecorderUnderGateAsync checks it again
        // after the gate is taken, because another operation may have set it during the wait.
        if (IsBusy)
            return;
        if (!await TryEnterRecorderLifecycleAsync())
            return;

        try
        {
            await ToggleRecorderUnderGateAsync();
        }
        finally
        {
            // The gate is released even if the toggle throws, so later toggles and settings
            // applies are not blocked.
            ExitRecorderLifecycle();
        }
    }

    private async Task ToggleRecorderUnderGateAsync()
    {
        using IDisposable pendingSettings = _settingsSaveWork.TryRegister()
            ?? throw new ObjectDisposedException(nameof(MainWindowViewModel));

        if (IsBusy)
            return;

        IsBusy = true;
        try
        {
            if (IsRecording)
            {
                // The replay-buffer flag is saved as off before the recorder is stopped. If the
                // save throws, the recorder keeps running and the catch below reports the fault.
                RecordingSettings saved = await SaveSettingsMutationAsync(
                    settings => settings with { ReplayBufferEnabled = false });
                _settingsUpdated(saved);
                await _recorder.StopAsync(CancellationToken.None);
                PlaySound(FeedbackCue.Stop, false);
                return;
            }

            await StartRecorderAsync();
            PlaySound(FeedbackCue.Start, false);
        }
        catch (Exception exception)
        {
            RecordingState = RecordingState.Faulted;
            StatusTitle = "Recorder needs attention";
            StatusDetail = exception.Message;
            PlaySound(FeedbackCue.Error, false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// A plain call counts as a single tap.
    /// </summary>
    public Task<ReplaySaveResult> SaveReplayAsync() => SaveReplayAsync(new ClipLengthRequest(ClipLengthGesture.Tap));

    /// <summary>A double tap of the replay shortcut asks for the smart double-tap length.</summary>
    public async Task<ReplaySaveResult> SaveReplayAsync(ClipLengthRequest request)
    {
        // The replay gets no lifecycle gate. IsBusy covers only the save itself and is reset in
        // every path.
        if (!CanSaveReplay)
            return ReplaySaveResult.Failed("The replay buffer is not ready to save.");

        IsBusy = true;
        try
        {
            ReplaySaveResult result = await _recorder.SaveReplayAsync(request, CancellationToken.None);
            if (result.Success)
            {
                // A successful save clears any held failure. A failed result or an exception holds
                // the message through HoldSaveFailure instead.
                _heldSaveFailure = null;
                PlaySound(FeedbackCue.Saved, false);
            }
            else
            {
                HoldSaveFailure(result.Message);
                PlaySound(FeedbackCue.Error, false);
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            StatusDetail = "The replay save was canceled. Recording continues.";
            return ReplaySaveResult.Failed(StatusDetail);
        }
        catch (Exception exception)
        {
            HoldSaveFailure(exception.Message);
            PlaySound(FeedbackCue.Error, false);
            return ReplaySaveResult.Failed(exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task<ScreenshotSaveResult> SaveScreenshotAsync()
    {
        if (!CanTakeScreenshot)
            return ScreenshotSaveResult.Failed("Flashback is already finishing another save.");

        IsBusy = true;
        try
        {
            ScreenshotSaveResult result = await _recorder.SaveScreenshotAsync(_settings, CancellationToken.None);
            if (result.Success)
            {
                // A screenshot has no duration, so it is described with a zero length, and the
                // same timestamp is used for both times.
                _savedInThisWindow = true;
                DateTimeOffset now = DateTimeOffset.Now;
                LastSavedText = DescribeSavedCapture(
                    true,
                    TimeSpan.Zero,
                    result.GameName,
                    now,
                    now);
                StatusDetail = result.Message;
                PlaySound(FeedbackCue.Saved, false);
            }
            else
            {
                StatusTitle = "Screenshot could not be saved";
                StatusDetail = result.Message;
                PlaySound(FeedbackCue.Error, false);
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            StatusDetail = "The screenshot was canceled.";
            return ScreenshotSaveResult.Failed(StatusDetail);
        }
        catch (Exception exception)
        {
            StatusTitle = "Screenshot could not be saved";
            StatusDetail = exception.Message;
            PlaySound(FeedbackCue.Error, false);
            return ScreenshotSaveResult.Failed(exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public Task<SettingsApplyResult> ApplySettingsAsync() => ApplySettingsCoreAsync(false);

    /// <summary>
    /// Returns null when no confirmation is needed: invalid settings, unlimited storage, an
    /// unresolvable folder path, a limit that was not lowered with the folder unchanged, or a
    /// preview that finds nothing to remove. Otherwise the confirmation carries the limit, the
    /// preview and the new folder when it changed.
    /// </summary>
    internal async Task<StorageLimitConfirmation?> CheckStorageLimitChangeAsync(CancellationToken cancellationToken = default)
    {
        (RecordingSettings updated, string? error) = PrepareSettingsForApply(BuildSettings());
        if (error is not null || updated.UnlimitedStorage)
            return null;

        string folder;
        bool folderChanged;
        try
        {
            folder = GetActiveClipDirectory(updated);
            folderChanged = !PathsReferToSameDirectory(GetActiveClipDirectory(_settings), folder);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }

        // A confirmation is needed when storage was unlimited before, when the limit was lowered,
        // or when the folder changed. Example: 100 to 50 GB in the same folder runs a preview,
        // while 50 to 100 GB returns null.
        if (!(_settings.UnlimitedStorage || updated.StorageLimitGb < _settings.StorageLimitGb) && !folderChanged)
            return null;

        // The busy flag and the status text are saved here and restored in the finally block.
        bool wasBusy = IsBusy;
        string? previousStatus = StatusDetail;
        IsBusy = true;
        StatusDetail = CheckingStorageLimitStatus;
        // Linking the source lets either the caller's token or the timeout path below cancel the
        // preview.
        var stopPreview = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bool disposeStopPreview = true;
        Task<StorageCleanupPreview>? preview = null;
        StorageCleanupPreview? removal;
        try
        {
            preview = _clipLibrary.PreviewStorageLimitAsync(updated.StorageLimitGb * BytesPerGigabyte, folder, stopPreview.Token);
            // WaitAsync stops waiting after StorageLimitPreviewTimeout, but the preview task
            // itself keeps running.
            removal = await preview.WaitAsync(StorageLimitPreviewTimeout, cancellationToken);
        }
        catch (TimeoutException) when (preview is not null)
        {
            // After a timeout the preview is cancelled, and disposal of the token source passes to
            // a continuation that runs once the preview ends. Reading task.Exception marks any
            // failure as observed.
            stopPreview.Cancel();
            disposeStopPreview = false;
            _ = preview.ContinueWith(
                static (task, source) =>
                {
                    _ = task.Exception;
                    ((CancellationTokenSource)source!).Dispose();
                },
                stopPreview,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            removal = null;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
        {
            removal = null;
        }
        finally
        {
            if (disposeStopPreview)
                stopPreview.Dispose();
            IsBusy = wasBusy;
            // The reference comparison restores the old status only if nothing replaced the
            // checking message while the preview ran.
            if (ReferenceEquals(StatusDetail, CheckingStorageLimitStatus))
                StatusDetail = previousStatus;
        }

        // An unknown preview (null) still asks for confirmation. A preview that finds zero
        // captures does not.
        return removal is not null && removal.CaptureCount <= 0
            ? null
            : new StorageLimitConfirmation(updated.StorageLimitGb, removal, folderChanged ? folder : null);
    }

    /// <summary>
    /// Bounds how long CheckStorageLimitChangeAsync waits for the cleanup preview before continuing
    /// without it.
    /// </summary>
    internal TimeSpan StorageLimitPreviewTimeout { get; set; }

    /// <summary>
    /// The leading space lets the result be appended to another message. Example: 3 captures at
    /// 2048 GB reads "... older captures were removed to stay under the 2 TB limit."
    /// </summary>
    internal static string DescribeRemovedCaptures(int count, int limitGb) => count switch
    {
        <= 0 => string.Empty,
        1 => " 1 older capture was removed to stay under the " + FormatStorageLimit(limitGb) + " limit.",
        _ => $" {FormatCount(count)} older captures were removed to stay under the {FormatStorageLimit(limitGb)} limit."
    };

    internal static (string, string) DescribeStorageLimitConfirmation(StorageLimitConfirmation confirmation)
    {
        string limit = FormatStorageLimit(confirmation.LimitGb);
        string? newFolder = confirmation.NewFolder;
        StorageCleanupPreview? removal = confirmation.Removal;

        string message;
        // The wording depends on whether the folder changes and whether the removal count is
        // unknown, exactly one, or more.
        if (newFolder is null)
        {
            if (removal is null)
                message = "Applying a " + limit + " limit removes your oldest captures until the capture folder fits.";
            else if (removal.CaptureCount == 1)
                message = $"Applying a {limit} limit removes your oldest capture ({FormatBytes(removal.Bytes)}) from the capture folder.";
            else
                message = $"Applying a {limit} limit removes your {FormatCount(removal.CaptureCount)} oldest captures ({FormatBytes(removal.Bytes)}) from the capture folder.";
        }
        else
        {
            if (removal is null)
                message = $"Switching the capture folder to {newFolder} removes its oldest captures until it fits your {limit} storage limit.";
            else if (removal.CaptureCount == 1)
                message = $"Switching the capture folder to {newFolder} removes its oldest capture ({FormatBytes(removal.Bytes)}) to fit your {limit} storage limit.";
            else
                message = $"Switching the capture folder to {newFolder} removes its {FormatCount(removal.CaptureCount)} oldest captures ({FormatBytes(removal.Bytes)}) to fit your {limit} storage limit.";
        }

        // The singular detail is used only when the preview found exactly one capture. An unknown
        // count uses the plural.
        string detail = removal is not null && removal.CaptureCount == 1
            ? "It is deleted for good, not moved to the Recycle Bin. Captures you tagged or renamed, and your newest one, are kept."
            : "They are deleted for good, not moved to the Recycle Bin. Captures you tagged or renamed, and your newest one, are kept.";
        return (message, detail);
    }

    internal static string FormatStorageLimit(int gigabytes)
    {
        // Only positive whole multiples of 1024 are shown as terabytes. For example, 2048 becomes
        // 2 TB, while 1500, 0 and negative values stay in GB.
        if (gigabytes <= 0 || gigabytes % 1024 != 0)
            return FormatCount(gigabytes) + " GB";
        return FormatCount(gigabytes / 1024) + " TB";
    }

    public Task<SettingsApplyResult> ApplyOverlaySettingsAsync() => ApplySettingsCoreAsync(true);

    /// <summary>
    /// For a full apply, the storage choice is held from before the gate wait until the method
    /// returns, including the sound cleanup. An overlay-only apply holds nothing.
    /// </summary>
    private async Task<SettingsApplyResult> ApplySettingsCoreAsync(bool overlayOnly)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using IDisposable? storageChoice = overlayOnly ? null : _recorder.HoldStorageChoice(BuildSettings());

        // Failing to enter the gate means it has been disposed, which is reported as disposal of
        // the view model.
        ObjectDisposedException.ThrowIf(!await TryEnterRecorderLifecycleAsync(), this);
        SettingsApplyResult result;
        try
        {
            result = await ApplySettingsAsync(overlayOnly);
        }
        finally
        {
            ExitRecorderLifecycle();
        }

        // Unused clip sounds are removed only after the gate is released, so this cleanup does not
        // block recorder toggles.
        await RemoveUnusedCustomClipSoundsAsync();
        return result;
    }

    /// <summary>
    /// A disposed gate returns false instead of throwing. ExitRecorderLifecycle likewise turns a
    /// release after disposal into a no-op.
    /// </summary>
    private async Task<bool> TryEnterRecorderLifecycleAsync()
    {
        try
        {
            await _recorderLifecycleGate.WaitAsync();
            return true;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    private void ExitRecorderLifecycle()
    {
        try
        {
            _recorderLifecycleGate.Release();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// The public overload passes true, while RefreshClipsQuietlyAsync below passes false.
    /// </summary>
    public Task RefreshClipsAsync(CancellationToken cancellationToken = default) =>
        RefreshClipsAsync(true, cancellationToken);

    internal Task RefreshClipsQuietlyAsync(CancellationToken cancellationToken = default) =>
        RefreshClipsAsync(false, cancellationToken);

    public void RequestLibraryReconciliation()
    {
        // Does nothing after disposal. Otherwise it rebinds the folder monitor, bumps the mutation
        // version atomically and schedules a reconciliation.
        if (_disposed)
            return;

        BindLibraryFolderMonitor();
        Interlocked.Increment(ref _libraryMutationVersion);
        ScheduleLibraryReconciliation(Task.CompletedTask, null, false);
    }

    private void BindLibraryFolderMonitor()
    {
        // The recovery state is marked healthy before binding. The listed path, I/O and permission
        // failures from binding are swallowed.
        _libraryMonitorRecovery.MarkHealthy();
        try
        {
            _libraryFolderMonitor?.Bind(GetActiveClipDirectory(_settings));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException
                                          or IOException or UnauthorizedAccessException or SecurityException)
        {
        }
    }

    /// <summary>
    /// A blank folder falls back to the default. A relative folder is resolved by GetFullPath
    /// against the current directory, which can throw on malformed paths.
    /// </summary>
    private string GetActiveClipDirectory(RecordingSettings settings) =>
        Path.GetFullPath(string.IsNullOrWhiteSpace(settings.ClipDirectory) ? _paths.DefaultClipDirectory : settings.ClipDirectory);

    private (RecordingSettings, string?) PrepareSettingsForApply(RecordingSettings updated)
    {
        // The checks run in this order: both shortcuts must normalize and must differ after
        // normalization, then the relative-folder rule applies, then Validate, then the
        // install-folder check. The returned settings carry normalized shortcuts even when a later
        // check fails.
        if (!GlobalHotkeyService.TryNormalize(updated.SaveHotkey, out string saveHotkey))
            return (updated, "Choose a valid keyboard key or key combination for the save shortcut.");
        if (!GlobalHotkeyService.TryNormalize(updated.ScreenshotHotkey, out string screenshotHotkey))
            return (updated, "Choose a valid keyboard key or key combination for the screenshot shortcut.");
        if (string.Equals(saveHotkey, screenshotHotkey, StringComparison.Ordinal))
            return (updated, "Replay and screenshot shortcuts must use different keys.");

        updated = updated with { SaveHotkey = saveHotkey, ScreenshotHotkey = screenshotHotkey };
        if (IsNewRelativeClipDirectory(updated.ClipDirectory, _settings.ClipDirectory, _paths.DefaultClipDirectory))
            return (updated, RelativeClipDirectoryMessage);

        IReadOnlyList<string> errors = updated.Validate();
        // All validation errors are joined onto separate lines in a single message.
        if (errors.Count > 0)
            return (updated, string.Join(Environment.NewLine, errors));

        string folder = GetActiveClipDirectory(updated);
        // The install-folder check runs only when the resolved folder differs from the applied
        // one, ignoring case.
        if (!string.Equals(folder, GetActiveClipDirectory(_settings), StringComparison.OrdinalIgnoreCase) &&
            InstallPaths.IsInsideRunningInstall(folder, Environment.ProcessPath, File.Exists))
        {
            return (updated, ClipFolderInsideInstallMessage);
        }

        return (updated, null);
    }

    /// <summary>
    /// A relative folder is rejected only when it differs from the applied one. Example: applied
    /// "clips" and requested "clips" gives false; requested "clips2" gives true. Blank values
    /// compare as the default.
    /// </summary>
    internal static bool IsNewRelativeClipDirectory(string clipDirectory, string appliedClipDirectory, string defaultClipDirectory)
    {
        string requested = string.IsNullOrWhiteSpace(clipDirectory) ? defaultClipDirectory : clipDirectory;
        string applied = string.IsNullOrWhiteSpace(appliedClipDirectory) ? defaultClipDirectory : appliedClipDirectory;
        return !Path.IsPathFullyQualified(requested) && !string.Equals(requested, applied, StringComparison.Ordinal);
    }

    /// <summary>
    /// Both paths are resolved and have trailing separators trimmed, then compared ignoring case,
    /// so "C:\Clips\" and "c:\clips" count as the same folder.
    /// </summary>
    private static bool PathsReferToSameDirectory(string firstPath, string secondPath) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(firstPath)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(secondPath)),
            StringComparison.OrdinalIgnoreCase);
}
