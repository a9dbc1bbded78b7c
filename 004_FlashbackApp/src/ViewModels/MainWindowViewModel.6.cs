/*
 * Handles the main window view model's teardown, saves single toggles straight away, and checks
 * the settings form against the saved settings. It also decides whether the recorder must restart,
 * applies recording and input-overlay presets and placements, keeps the audio options consistent,
 * and builds and validates replay lengths. BuildSettings takes a snapshot of the form as a
 * RecordingSettings record. HasPendingSettingsChanges compares that snapshot with
 * FillDefaultsForComparison(_settings), and most mutators here recompute HasUnsavedChanges as
 * their last step. The flags _applyingPreset and _applyingInputOverlayPreset stay set while a
 * preset writes its values, so those writes do not flip the preset to Custom.
 * _inputOverlayArrangement remembers the chosen overlay corner until a manual coordinate edit
 * clears it.
 */
using System.Buffers;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Flashback.App.Services;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;
using Flashback.Infrastructure.Media;
using Microsoft.Win32;
namespace Flashback.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Tears down once: it detaches events, stops the timer, monitor and reconciliation work, and
    /// empties every bound collection.
    /// </summary>
    public void Dispose()
    {
        // A second call returns here, so calling Dispose more than once is harmless.
        if (_disposed)
        {
            return;
        }

        // Set before any teardown, so the ThrowIf checks in the save methods reject calls from
        // this point on.
        _disposed = true;

        // The returned task is discarded, so Dispose returns without waiting for settings saves
        // that are already running.
        _ = _settingsSaveWork.StopAndWaitForIdleAsync();
        LibraryFilterRefreshStarting = null;
        LibraryFilterRefreshCompleted = null;
        LibraryVideoPathsRemoved = null;
        // The field is cleared before the monitor is disposed, so anything that later reads
        // _libraryFolderMonitor sees null instead of a disposed monitor.
        var libraryFolderMonitor = _libraryFolderMonitor;
        _libraryFolderMonitor = null;
        libraryFolderMonitor?.Dispose();
        // Cancelling and resetting the pending reconciliation state happen together under the same
        // lock that reconciliation code takes, so no one sees them half applied.
        lock (_libraryReconciliationLock)
        {
            _libraryReconciliationShutdown.Cancel();
            _pendingLibraryImmediateUpdate = Task.CompletedTask;
            _pendingLibraryMonitorRebindGeneration = null;
        }
        // Unsubscribing stops the recorder, the AV1 probe and the voice command service from
        // calling handlers on a disposed view model; the optional services are null-checked first.
        _recorder.StatusChanged -= OnRecorderStatusChanged;
        if (_av1Probe != null)
        {
            _av1Probe.Changed -= OnAv1ProbeChanged;
        }
        _recorder.ClipSaved -= OnClipSaved;
        _recorder.ScreenshotSaved -= OnScreenshotSaved;
        if (_voiceCommandService != null)
        {
            _voiceCommandService.StatusChanged -= OnVoiceCommandStatusChanged;
            _voiceCommandService.CommandRecognized -= OnVoiceClipRequested;
        }
        if (_bufferReadinessTimer != null)
        {
            _bufferReadinessTimer.Stop();
            _bufferReadinessTimer.Tick -= OnBufferReadinessTimerTick;
        }
        // Emptying these collections leaves nothing for bound views to show after disposal.
        Clips.Clear();
        RecentClips.Clear();
        LatestClip = null;
        GamePosters.Clear();
        _filteredClips.Clear();
        _isLibrarySelectionMode = false;
        _selectedLibraryCaptureCount = 0;
        _selectedLibraryCaptureBytes = 0L;
        GameFilters.Clear();
        Displays.Clear();
        Microphones.Clear();
        AudioOutputDevices.Clear();
        VoiceMicrophones.Clear();

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Saves ReplayBufferEnabled = true before starting the recorder, and starts it with the
    /// returned settings so it runs with what was saved. If the save throws, the recorder is never
    /// started and _settingsUpdated is never called.
    /// </summary>
    private async Task StartRecorderAsync()
    {
        var replayEnabledSettings = await SaveSettingsMutationAsync(settings => settings with
        {
            ReplayBufferEnabled = true
        });

        _settingsUpdated(replayEnabledSettings);
        // BuildSettings copies ReplayBufferEnabled from _settings, so this toggle alone never
        // makes the form look changed.
        HasUnsavedChanges = HasPendingSettingsChanges();
        await _recorder.StartAsync(replayEnabledSettings);
    }

    /// <summary>
    /// Saves only the replay-buffer flag and leaves every other form edit unsaved.
    /// </summary>
    public async Task<RecordingSettings> SaveReplayBufferEnabledAsync(bool enabled)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Dispose can run between the ThrowIf check and this line; TryRegister then returns null,
        // which is reported as disposal. The registration lives until the method exits, even when
        // it exits by exception.
        using var pendingSettings = _settingsSaveWork.TryRegister()
            ?? throw new ObjectDisposedException(nameof(MainWindowViewModel));
        var saved = await SaveSettingsMutationAsync(settings => settings with
        {
            ReplayBufferEnabled = enabled
        });
        HasUnsavedChanges = HasPendingSettingsChanges();
        return saved;
    }

    /// <summary>
    /// Works like SaveReplayBufferEnabledAsync, and also updates the local ghost-mode field and the
    /// properties derived from it.
    /// </summary>
    public async Task<RecordingSettings> SaveGhostModeEnabledAsync(bool enabled)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var pendingSettings = _settingsSaveWork.TryRegister()
            ?? throw new ObjectDisposedException(nameof(MainWindowViewModel));
        var saved = await SaveSettingsMutationAsync(settings => settings with
        {
            GhostModeEnabled = enabled
        });
        // The local value changes only after the save succeeded, so a failed save leaves the UI
        // showing the old state.
        SetProperty(ref _ghostModeEnabled, enabled, nameof(GhostModeEnabled));
        OnPropertyChanged(nameof(ShouldMinimizeToTrayOnClose));
        OnPropertyChanged(nameof(CloseButtonToolTip));
        RaiseGhostModeStateChanged();
        HasUnsavedChanges = HasPendingSettingsChanges();
        return saved;
    }

    /// <summary>
    /// Both properties are derived from ghost-mode state, so they are raised together whenever it
    /// changes.
    /// </summary>
    private void RaiseGhostModeStateChanged()
    {
        OnPropertyChanged(nameof(ActiveGhostModeEnabled));
        OnPropertyChanged(nameof(GhostModeClosesWindowOnApply));
    }

    /// <summary>
    /// Returns the stored codec-capabilities load task; awaiting it waits for that load, and an
    /// already finished load returns at once.
    /// </summary>
    internal Task WaitForCodecCapabilitiesAsync() => _codecCapabilitiesLoad;

    internal Task WaitForSettingsIdleAsync() => _settingsSaveWork.WaitForIdleAsync();

    /// <summary>
    /// Resolves against the saved _settings, not against unsaved form values.
    /// </summary>
    internal CloudClipGame ResolveCloudClipGame(ClipItem clip)
        => CloudClipGameResolver.Resolve(clip, _settings);

    /// <summary>
    /// Record equality between the form snapshot and the normalized saved settings. Both sides get
    /// the same trimming, schema version and segment cap, so only real edits make them differ.
    /// </summary>
    private bool HasPendingSettingsChanges()
        => BuildSettings() != FillDefaultsForComparison(_settings);

    /// <summary>
    /// Both sides start from the same normalized saved record, and CopyOverlay combines the form
    /// snapshot with it before the comparison.
    /// </summary>
    private bool HasPendingNonOverlayChanges()
    {
        var persisted = FillDefaultsForComparison(_settings);
        var current = InputOverlaySettings.CopyOverlay(BuildSettings(), persisted);
        return current != persisted;
    }

    /// <summary>
    /// Applies to saved settings the same normalization that BuildSettings applies to the form, so
    /// an old or hand-edited file still compares equal to a form that shows it. For example, a
    /// blank ClipDirectory becomes the default folder on both sides. ClipDurationSeconds 600 gives
    /// SegmentDurationSeconds 300, while 120 gives 120. Device ids are checked against the current
    /// device lists, and an empty result becomes null to match BuildSettings.
    /// </summary>
    private RecordingSettings FillDefaultsForComparison(RecordingSettings settings) => settings with
    {
        SchemaVersion = 22,
        SegmentDurationSeconds = global::System.Math.Min(settings.ClipDurationSeconds, 300),
        ExcludeDiscordAudio = false,
        DesktopName = settings.DesktopName?.Trim() ?? string.Empty,
        DesktopFolderName = settings.DesktopFolderName?.Trim() ?? string.Empty,
        ClipFileNameTemplate = settings.ClipFileNameTemplate?.Trim() ?? string.Empty,
        ScreenshotFileNameTemplate = settings.ScreenshotFileNameTemplate?.Trim() ?? string.Empty,
        GameNamingRules = settings.GameNamingRules?.Trim() ?? string.Empty,
        ClipDirectory = string.IsNullOrWhiteSpace(settings.ClipDirectory)
            ? _paths.DefaultClipDirectory
            : settings.ClipDirectory,
        DisplayDeviceName = NullIfEmpty(NormalizeSelectedDeviceId(settings.DisplayDeviceName, Displays)),
        MicrophoneDeviceId = NullIfEmpty(NormalizeSelectedDeviceId(settings.MicrophoneDeviceId, Microphones)),
        AudioOutputDeviceId = NullIfEmpty(NormalizeSelectedDeviceId(settings.AudioOutputDeviceId, AudioOutputDevices)),
        VoiceMicrophoneDeviceId = NullIfEmpty(NormalizeSelectedDeviceId(settings.VoiceMicrophoneDeviceId, VoiceMicrophones)),
        InputOverlayKeys = InputOverlayLayout.KeysFor(settings.InputOverlayPreset, settings.InputOverlayKeys),
        InputOverlayPressedColor = InputOverlayColor.NormalizeHex(settings.InputOverlayPressedColor),
        SmartClipLengths = NormalizeSmartClipLengths(
            SmartClipLengthSettings.Migrate(settings.SmartClipLengths, settings.ClipDurationSeconds),
            settings.ClipDurationSeconds),
        GameProfiles = GameProfileSet.Migrate(settings.GameProfiles),
        CloudSharing = CloudSharingSettings.Migrate(settings.CloudSharing)
    };

    /// <summary>
    /// Only a zero-length string becomes null; whitespace passes through unchanged.
    /// </summary>
    private static string? NullIfEmpty(string value) => value.Length == 0 ? null : value;

    /// <summary>
    /// Starts from the saved _settings, so any field the form does not own keeps its saved value,
    /// and then writes each form value over it. SegmentDurationSeconds is the clip length capped at
    /// 300: 45 gives 45, 900 gives 300. Text fields are trimmed, a blank clip folder becomes the
    /// default, and blank device selections become null.
    /// </summary>
    private RecordingSettings BuildSettings()
    {
        var s = _settings;
        return s with
        {
            SchemaVersion = 22,
            // Start Recording and Stop Recording both update this independent setting immediately. The
            // general settings form does not own it, so copying the local form value here would overwrite
            // the already persisted replay-buffer state. Use the persisted value instead.
            ReplayBufferEnabled = _settings.ReplayBufferEnabled,
            SegmentDurationSeconds = global::System.Math.Min(ClipDurationSeconds, 300),
            Preset = SelectedPreset,
            OutputResolution = OutputResolution,
            ClipDurationSeconds = ClipDurationSeconds,
            FramesPerSecond = FramesPerSecond,
            BitrateMbps = BitrateMbps,
            VideoCodecPreference = VideoCodecPreference,
            StorageLimitGb = StorageLimitGb,
            UnlimitedStorage = UnlimitedStorage,
            CaptureApi = CaptureApi,
            CaptureSystemAudio = CaptureSystemAudio,
            CaptureMicrophone = CaptureMicrophone,
            SeparateAudioTracks = SeparateAudioTracks,
            ReduceMicrophoneNoise = _reduceMicrophoneNoise,
            MicrophoneNoiseReductionStrength = _microphoneNoiseReductionStrength,
            AudioExclusion = AudioExclusion,
            ExcludeDiscordAudio = false,
            VoiceCommandsEnabled = VoiceCommandsEnabled,
            VoiceCommandSensitivity = VoiceCommandSensitivity,
            CaptureCursor = CaptureCursor,
            EnableSounds = EnableSounds,
            SoundVolumePercent = SoundVolumePercent,
            SystemAudioVolumePercent = SystemAudioVolumePercent,
            MicrophoneVolumePercent = MicrophoneVolumePercent,
            ClipSoundPreset = ClipSoundPreset,
            CustomClipSoundPath = CustomClipSoundPath,
            Theme = SelectedTheme,
            WindowOutlineEnabled = WindowOutlineEnabled,
            WindowOutlineColor = WindowOutlineColor,
            LibraryViewMode = LibraryViewMode,
            LibrarySortOrder = LibrarySortOrder,
            StartWithWindows = StartWithWindows,
            StartMinimized = StartMinimized,
            MinimizeToTrayOnClose = MinimizeToTrayOnClose,
            GhostModeEnabled = GhostModeEnabled,
            DiscordRichPresenceEnabled = DiscordRichPresenceEnabled,
            AnonymousUserCountEnabled = AnonymousUserCountEnabled,
            AutoInstallUpdates = AutoInstallUpdates,
            InputOverlayEnabled = InputOverlayEnabled,
            InputOverlayPosition = InputOverlayPosition,
            InputOverlayScalePercent = InputOverlayScalePercent,
            InputOverlayPreset = InputOverlayPreset,
            InputOverlayStyle = InputOverlayStyle,
            InputOverlayOpacityPercent = InputOverlayOpacityPercent,
            InputOverlayMouseScalePercent = InputOverlayMouseScalePercent,
            InputOverlayKeyboardX = InputOverlayKeyboardX,
            InputOverlayKeyboardY = InputOverlayKeyboardY,
            InputOverlayMouseX = InputOverlayMouseX,
            InputOverlayMouseY = InputOverlayMouseY,
            InputOverlayKeys = _inputOverlayKeys,
            InputOverlayPressedColor = _inputOverlayPressedColor,
            InputOverlayShowClicksPerSecond = _inputOverlayShowClicksPerSecond,
            GameRecognitionEnabled = GameRecognitionEnabled,
            SortClipsIntoGameFolders = SortClipsIntoGameFolders,
            SortClipsIntoMonthFolders = SortClipsIntoMonthFolders,
            DesktopName = DesktopName?.Trim() ?? string.Empty,
            DesktopFolderName = DesktopFolderName?.Trim() ?? string.Empty,
            ClipFileNameTemplate = ClipFileNameTemplate?.Trim() ?? string.Empty,
            ScreenshotFileNameTemplate = ScreenshotFileNameTemplate?.Trim() ?? string.Empty,
            GameNamingRules = GameNamingRules?.Trim() ?? string.Empty,
            SaveHotkey = SaveHotkey,
            ScreenshotHotkey = ScreenshotHotkey,
            ClipDirectory = string.IsNullOrWhiteSpace(ClipDirectory) ? _paths.DefaultClipDirectory : ClipDirectory,
            DisplayDeviceName = string.IsNullOrWhiteSpace(SelectedDisplayDeviceName) ? null : SelectedDisplayDeviceName,
            MicrophoneDeviceId = string.IsNullOrWhiteSpace(SelectedMicrophoneDeviceId) ? null : SelectedMicrophoneDeviceId,
            AudioOutputDeviceId = string.IsNullOrWhiteSpace(SelectedAudioOutputDeviceId) ? null : SelectedAudioOutputDeviceId,
            VoiceMicrophoneDeviceId = string.IsNullOrWhiteSpace(SelectedVoiceMicrophoneDeviceId) ? null : SelectedVoiceMicrophoneDeviceId,
            SmartClipLengths = NormalizeSmartClipLengths(
                SmartClipLengthSettings.Migrate(_smartClipLengths, ClipDurationSeconds),
                ClipDurationSeconds),
            GameProfiles = GameProfileSet.Migrate(_gameProfiles),
            CloudSharing = BuildCloudSharing()
        };
    }

    /// <summary>
    /// Copies every field that does not affect capture from updated onto previous, so the records
    /// can differ only in fields that do. Changing only Theme therefore returns false, while
    /// changing FramesPerSecond returns true. Any field not listed here, including one added later,
    /// causes a restart by default.
    /// </summary>
    internal static bool RequiresRecorderRestart(RecordingSettings previous, RecordingSettings updated)
    {
        var restartScopedPrevious = previous with
        {
            SchemaVersion = updated.SchemaVersion,
            Theme = updated.Theme,
            WindowOutlineEnabled = updated.WindowOutlineEnabled,
            WindowOutlineColor = updated.WindowOutlineColor,
            LibraryViewMode = updated.LibraryViewMode,
            // Sorting only orders already-captured clips; it is not capture configuration.
            LibrarySortOrder = updated.LibrarySortOrder,
            UnlimitedStorage = updated.UnlimitedStorage,
            StorageLimitGb = updated.StorageLimitGb,
            EnableSounds = updated.EnableSounds,
            SoundVolumePercent = updated.SoundVolumePercent,
            ClipSoundPreset = updated.ClipSoundPreset,
            CustomClipSoundPath = updated.CustomClipSoundPath,
            StartWithWindows = updated.StartWithWindows,
            StartMinimized = updated.StartMinimized,
            MinimizeToTrayOnClose = updated.MinimizeToTrayOnClose,
            GhostModeEnabled = updated.GhostModeEnabled,
            DiscordRichPresenceEnabled = updated.DiscordRichPresenceEnabled,
            AnonymousUserCountEnabled = updated.AnonymousUserCountEnabled,
            // Update installation is not an encoder setting.
            AutoInstallUpdates = updated.AutoInstallUpdates,
            VoiceCommandsEnabled = updated.VoiceCommandsEnabled,
            VoiceMicrophoneDeviceId = updated.VoiceMicrophoneDeviceId,
            VoiceCommandSensitivity = updated.VoiceCommandSensitivity,
            // Hotkeys and the screenshot file name template change no frame that is being encoded.
            SaveHotkey = updated.SaveHotkey,
            ScreenshotHotkey = updated.ScreenshotHotkey,
            ScreenshotFileNameTemplate = updated.ScreenshotFileNameTemplate,
            // Uploads act on an existing local clip and are never read while capture is being encoded.
            CloudSharing = updated.CloudSharing
        };

        return restartScopedPrevious != updated;
    }

    /// <summary>
    /// MarkPresetCustom leaves the preset alone while _applyingPreset is set, so the three values
    /// written here keep the chosen preset. The finally block clears the flag even if one of the
    /// writes throws.
    /// </summary>
    private void ApplyPreset(RecordingPreset preset)
    {
        var definition = RecordingPresetDefinition.Get(preset);
        _applyingPreset = true;
        try
        {
            FramesPerSecond = definition.FramesPerSecond;
            BitrateMbps = definition.BitrateMbps;
            OutputResolution = definition.Resolution;
        }
        finally
        {
            _applyingPreset = false;
        }
    }

    /// <summary>
    /// Evaluated again on every use, always in the same row order: numbers, top, home, bottom,
    /// modifiers, mouse.
    /// </summary>
    private IEnumerable<OverlayKeyOption> AllOverlayKeys =>
        InputOverlayNumberKeys
            .Concat(InputOverlayTopKeys)
            .Concat(InputOverlayHomeKeys)
            .Concat(InputOverlayBottomKeys)
            .Concat(InputOverlayModifierKeys)
            .Concat(InputOverlayMouseKeys);

    /// <summary>
    /// Ticks exactly the options in the preset's key list and unticks the rest. The flag stops
    /// OnOverlayKeysChanged from switching the preset to Custom while the ticks change.
    /// </summary>
    private void ApplyInputOverlayPreset(InputOverlayPreset preset)
    {
        var keys = InputOverlayLayout.ParseKeys(InputOverlayLayout.KeysForPreset(preset));
        _applyingInputOverlayPreset = true;
        try
        {
            foreach (var option in AllOverlayKeys)
            {
                option.SetSelected(keys.Contains(option.Id));
            }
            _inputOverlayKeys = InputOverlayLayout.NormalizeKeys(keys);
        }
        finally
        {
            _applyingInputOverlayPreset = false;
        }

        // Raised only after the flag is cleared and the stored keys are final.
        OnPropertyChanged(nameof(InputOverlayKeys));
        HasUnsavedChanges = HasPendingSettingsChanges();
    }

    // The last selected previous-release key cannot be cleared until another one is selected.
    internal bool IsLastSelectedOverlayKey(OverlayKeyOption option)
        => option.IsSelected
            && InputOverlayLayout.PreviousReleaseKeys.Contains(option.Id)
            && !AllOverlayKeys.Any(other => !ReferenceEquals(other, option) && other.IsSelected
                && InputOverlayLayout.PreviousReleaseKeys.Contains(other.Id));

    /// <summary>
    /// Rebuilds the stored key list from the ticked options, normalized the same way as a preset's
    /// keys.
    /// </summary>
    internal void OnOverlayKeysChanged()
    {
        _inputOverlayKeys = InputOverlayLayout.NormalizeKeys(
            AllOverlayKeys.Where(static option => option.IsSelected).Select(static option => option.Id));
        OnPropertyChanged(nameof(InputOverlayKeys));
        // A manual tick or untick turns a named preset into Custom; when the preset itself is
        // applying the ticks, it stays as it is.
        if (!_applyingInputOverlayPreset && _inputOverlayPreset != InputOverlayPreset.Custom)
        {
            _inputOverlayPreset = InputOverlayPreset.Custom;
            OnPropertyChanged(nameof(InputOverlayPreset));
        }

        // Preserve the corner/edge the user chose; a numerically custom position remains custom.
        KeepInputOverlayArrangement();
        HasUnsavedChanges = HasPendingSettingsChanges();
    }

    /// <summary>
    /// Any string not listed, including null, falls back to LowerLeft. "lower-center" gets the
    /// Custom anchor in ApplyInputOverlayArrangement.
    /// </summary>
    public void ApplyInputOverlayPlacement(string preset)
    {
        var arrangement = preset switch
        {
            "upper-left" => InputOverlayArrangement.UpperLeft,
            "upper-right" => InputOverlayArrangement.UpperRight,
            "lower-center" => InputOverlayArrangement.LowerCenter,
            "lower-right" => InputOverlayArrangement.LowerRight,
            _ => InputOverlayArrangement.LowerLeft
        };

        ApplyInputOverlayArrangement(arrangement);
    }

    /// <summary>
    /// Does nothing after a manual coordinate edit, because SetOverlayCoordinate clears the
    /// remembered arrangement; hand-placed coordinates therefore stay put.
    /// </summary>
    private void KeepInputOverlayArrangement()
    {
        if (_inputOverlayArrangement is { } arrangement)
        {
            ApplyInputOverlayArrangement(arrangement);
        }
    }

    /// <summary>
    /// Tries the arrangements in enum order and returns the first whose computed keyboard position
    /// matches the stored X and Y; mouse coordinates are not compared. Returns null when none
    /// match, meaning the position was set by hand.
    /// </summary>
    private static InputOverlayArrangement? ArrangementFor(RecordingSettings settings)
    {
        foreach (var candidate in Enum.GetValues<InputOverlayArrangement>())
        {
            var placement = InputOverlayGeometry.Arrange(
                candidate,
                settings.InputOverlayPreset,
                settings.InputOverlayKeys,
                settings.InputOverlayScalePercent,
                settings.InputOverlayMouseScalePercent);
            if (placement.KeyboardX == settings.InputOverlayKeyboardX
                && placement.KeyboardY == settings.InputOverlayKeyboardY)
            {
                return candidate;
            }
        }

        return null;
    }

    private void ApplyInputOverlayArrangement(InputOverlayArrangement arrangement)
    {
        // LowerCenter, and any arrangement not listed, still gets computed coordinates but is
        // stored under the Custom anchor.
        var anchor = arrangement switch
        {
            InputOverlayArrangement.UpperLeft => InputOverlayPosition.TopLeft,
            InputOverlayArrangement.UpperRight => InputOverlayPosition.TopRight,
            InputOverlayArrangement.LowerRight => InputOverlayPosition.BottomRight,
            InputOverlayArrangement.LowerLeft => InputOverlayPosition.BottomLeft,
            _ => InputOverlayPosition.Custom
        };
        var placement = InputOverlayGeometry.Arrange(
            arrangement,
            _inputOverlayPreset,
            _inputOverlayKeys,
            _inputOverlayScalePercent,
            _inputOverlayMouseScalePercent);

        // Remember the requested arrangement so a later key or scale change can follow it.
        _inputOverlayArrangement = arrangement;
        // The backing fields are written through SetProperty instead of SetOverlayCoordinate,
        // which would clear the arrangement just stored and force the position to Custom.
        SetProperty(ref _inputOverlayKeyboardX, placement.KeyboardX, nameof(InputOverlayKeyboardX));
        SetProperty(ref _inputOverlayKeyboardY, placement.KeyboardY, nameof(InputOverlayKeyboardY));
        SetProperty(ref _inputOverlayMouseX, placement.MouseX, nameof(InputOverlayMouseX));
        SetProperty(ref _inputOverlayMouseY, placement.MouseY, nameof(InputOverlayMouseY));
        SetProperty(ref _inputOverlayPosition, anchor, nameof(InputOverlayPosition));
        OnPropertyChanged(nameof(InputOverlayPlacementSummary));
        OnPropertyChanged(nameof(InputOverlayPlacementName));
        HasUnsavedChanges = HasPendingSettingsChanges();
    }

    /// <summary>
    /// Clamps the value and, if it actually changed, marks the position Custom and forgets the
    /// arrangement, so later key or scale changes do not move it. CallerMemberName supplies the
    /// name of the calling property.
    /// </summary>
    private void SetOverlayCoordinate(ref int field, int value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        value = InputOverlayPlacement.Clamp(value);
        // An unchanged value returns here, keeping both the arrangement and the unsaved-changes
        // state.
        if (!SetProperty(ref field, value, propertyName))
        {
            return;
        }
        if (_inputOverlayPosition != InputOverlayPosition.Custom)
        {
            _inputOverlayPosition = InputOverlayPosition.Custom;
            OnPropertyChanged(nameof(InputOverlayPosition));
        }
        _inputOverlayArrangement = null;
        OnPropertyChanged(nameof(InputOverlayPlacementSummary));
        OnPropertyChanged(nameof(InputOverlayPlacementName));
        HasUnsavedChanges = HasPendingSettingsChanges();
    }

    /// <summary>
    /// Any manual change to a preset-controlled value turns the preset into Custom, except while
    /// ApplyPreset is writing.
    /// </summary>
    private void MarkPresetCustom()
    {
        if (!_applyingPreset && _selectedPreset != RecordingPreset.Custom)
        {
            _selectedPreset = RecordingPreset.Custom;
            OnPropertyChanged(nameof(SelectedPreset));
        }
    }

    /// <summary>
    /// The snapshot is taken before both fields are cleared, so it still holds the exclusion that
    /// DisableUnavailableAudioExclusion is about to reset.
    /// </summary>
    private void DisableUnavailableSeparateAudioTracks()
    {
        if (!CanUseSeparateAudioTracks && _separateAudioTracks)
        {
            _audioChoicesClearedWithDesktopAudio = (_separateAudioTracks, _audioExclusion);
            _separateAudioTracks = false;
            OnPropertyChanged(nameof(SeparateAudioTracks));
            OnPropertyChanged(nameof(CanExcludeAppAudio));
            DisableUnavailableAudioExclusion();
            HasUnsavedChanges = HasPendingSettingsChanges();
        }
    }

    /// <summary>
    /// Restores the snapshot through the properties, not the backing fields, so their own setter
    /// logic runs again.
    /// </summary>
    private void RestoreAudioChoicesClearedWithDesktopAudio()
    {
        // With no snapshot stored there is nothing to restore.
        if (_audioChoicesClearedWithDesktopAudio is not (var separateAudioTracks, var audioExclusion))
        {
            return;
        }

        // The snapshot is restored once, then forgotten.
        _audioChoicesClearedWithDesktopAudio = null;
        SeparateAudioTracks = separateAudioTracks;
        AudioExclusion = audioExclusion;
    }

    // Exclusion needs a desktop-audio track to exclude from, so it is cleared when that is unavailable.
    private void DisableUnavailableAudioExclusion()
    {
        // Writes the backing field and raises the notifications directly, including the three
        // derived checkbox properties.
        if (!CanExcludeAppAudio && _audioExclusion != EditableAudioExclusion.None)
        {
            _audioExclusion = EditableAudioExclusion.None;
            OnPropertyChanged(nameof(AudioExclusion));
            NotifyAudioExclusionSelectionsChanged();
            HasUnsavedChanges = HasPendingSettingsChanges();
        }
    }

    // Adds or removes one exclusion on top of every other selection, so ticking Spotify leaves Discord
    // audio captured rather than clearing the mask.
    private void SetAudioExclusionSelection(EditableAudioExclusion selection, bool enabled)
        => AudioExclusion = enabled ? _audioExclusion | selection : _audioExclusion & ~selection;

    /// <summary>
    /// Raised together whenever _audioExclusion is written directly instead of through its
    /// property.
    /// </summary>
    private void NotifyAudioExclusionSelectionsChanged()
    {
        OnPropertyChanged(nameof(LeaveOutDiscordAudio));
        OnPropertyChanged(nameof(LeaveOutSpotifyAudio));
        OnPropertyChanged(nameof(LeaveOutBrowserAudio));
    }

    /// <summary>
    /// Values are in seconds; each call returns a new list.
    /// </summary>
    private static IReadOnlyList<SettingOption<int>> CreateStandardClipDurationOptions() =>
    [
        new(15, "15 seconds"),
        new(30, "30 seconds"),
        new(45, "45 seconds"),
        new(60, "1 minute"),
        new(90, "1 minute 30 seconds"),
        new(120, "2 minutes"),
        new(180, "3 minutes"),
        new(300, "5 minutes")
    ];

    /// <summary>
    /// The value 0 marks the Custom... entry. TryParseCustomReplayLength rejects totals below 15,
    /// so a real duration never equals it.
    /// </summary>
    private static IReadOnlyList<SettingOption<int>> CreateReplayLengthOptions() =>
    [
        .. CreateStandardClipDurationOptions(),
        new(0, "Custom...")
    ];

    // A duration that does not match the built-in steps stays visible as an extra custom option.
    internal static IReadOnlyList<SettingOption<int>> GetClipDurationOptionsIncludingCustom(
        int selectedDurationSeconds,
        IReadOnlyList<SettingOption<int>> standardOptions)
        => standardOptions.Any(option => option.Value == selectedDurationSeconds)
            ? standardOptions
            : [.. standardOptions, new SettingOption<int>(
                selectedDurationSeconds,
                $"{FormatReplayLengthLong(selectedDurationSeconds)} · custom")];

    /// <summary>
    /// Compares against ClipDurationOptions, so a length counts as standard only if that list
    /// offers it.
    /// </summary>
    private bool IsStandardClipDuration(int durationSeconds)
        => ClipDurationOptions.Any(option => option.Value == durationSeconds);

    /// <summary>
    /// Sets the fields without raising notifications and opens the editor only for a non-standard
    /// length, such as 100 seconds.
    /// </summary>
    private void InitializeCustomReplayLength(int durationSeconds)
    {
        _isCustomReplayLengthEditorVisible = !IsStandardClipDuration(durationSeconds);
        SetCustomReplayLengthDraftFields(durationSeconds);
    }

    /// <summary>
    /// Returns early when the visibility already matches. Draft fields are filled from the current
    /// clip length only when the editor is opening and seedDraft is true.
    /// </summary>
    private void SetCustomReplayLengthEditorVisible(bool visible, bool seedDraft)
    {
        if (_isCustomReplayLengthEditorVisible == visible)
        {
            return;
        }

        _isCustomReplayLengthEditorVisible = visible;
        if (visible && seedDraft)
        {
            SetCustomReplayLengthDraftFields(ClipDurationSeconds);
            OnPropertyChanged(nameof(CustomReplayHoursText));
            OnPropertyChanged(nameof(CustomReplayMinutesText));
            OnPropertyChanged(nameof(CustomReplaySecondsText));
            RefreshCustomReplayLengthValidation();
        }

        OnPropertyChanged(nameof(IsCustomReplayLengthEditorVisible));
        OnPropertyChanged(nameof(SelectedReplayLengthOptionValue));
    }

    /// <summary>
    /// Clamps to between 15 seconds and 24 hours, then splits into parts. For example, 5400 becomes
    /// "1", "30", "0"; 10 is raised to 15 and becomes "0", "0", "15"; 90000 is cut to 86400 and
    /// becomes "24", "0", "0".
    /// </summary>
    private void SetCustomReplayLengthDraftFields(int totalSeconds)
    {
        var normalized = global::System.Math.Clamp(totalSeconds, 15, 24 * 60 * 60);
        _customReplayHoursText = (normalized / 3600).ToString(CultureInfo.InvariantCulture);
        _customReplayMinutesText = (normalized % 3600 / 60).ToString(CultureInfo.InvariantCulture);
        _customReplaySecondsText = (normalized % 60).ToString(CultureInfo.InvariantCulture);
    }

    private void RefreshCustomReplayLengthValidation()
    {
        OnPropertyChanged(nameof(CanApplyCustomReplayLength));
        OnPropertyChanged(nameof(CustomReplayLengthStatusText));
    }

    /// <summary>
    /// Checks run in a fixed order: format, hour limit, minute and second range, minimum total,
    /// maximum total. The first failure sets the message and returns false.
    /// </summary>
    internal static bool TryParseCustomReplayLength(
        string hoursText,
        string minutesText,
        string secondsText,
        out int totalSeconds,
        out string validationMessage)
    {
        totalSeconds = 0;
        if (!TryParseDurationComponent(hoursText, out var hours)
            || !TryParseDurationComponent(minutesText, out var minutes)
            || !TryParseDurationComponent(secondsText, out var seconds))
        {
            validationMessage = "Use whole numbers for hours, minutes, and seconds.";
            return false;
        }

        // Hours up to 24 pass this check; 24:00:01 still fails the total check below.
        if (hours > 24)
        {
            validationMessage = "Custom replays can be up to 24 hours long.";
            return false;
        }

        if (minutes > 59 || seconds > 59)
        {
            validationMessage = "Minutes and seconds must each be between 0 and 59.";
            return false;
        }

        // On the two failures after this line, totalSeconds keeps the computed total instead of 0.
        totalSeconds = checked(hours * 3600 + minutes * 60 + seconds);
        if (totalSeconds < 15)
        {
            validationMessage = "Replay length must be at least 15 seconds.";
            return false;
        }

        // 24, 0, 0 gives 86400 and passes, while 24, 0, 1 gives 86401 and is rejected here.
        if (totalSeconds > 24 * 60 * 60)
        {
            validationMessage = "Custom replays can be up to 24 hours long.";
            return false;
        }

        validationMessage = string.Empty;
        return true;
    }
}
