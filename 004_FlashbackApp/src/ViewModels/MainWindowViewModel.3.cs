/*
 * Backs the main window's settings: restarting the recorder after an AV1 change, the storage limit
 * slider and usage text, capture audio volumes and how the audio track options depend on each
 * other, microphone noise reduction, leaving app audio out, smart clip lengths, voice commands and
 * cloud auto-upload. Most setters store through SetSettingProperty, whose true result gates the
 * follow-up change notifications. Cloud sharing values live in private fields: LoadCloudSharing
 * fills them, the setters and OnAutoUploadGameToggled call SaveCloudSharingEdit, and
 * BuildCloudSharing writes them back over a migrated copy of the stored sharing settings.
 */
using System.Collections.ObjectModel;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;
using Flashback.Infrastructure.Persistence;
using Flashback.Infrastructure.Windows;

namespace Flashback.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Stops the recorder, then starts it with the updated settings, in two separate try blocks so
    /// each failure gets its own message. If stopping fails, no start is attempted. Out-of-memory
    /// and disposed-object exceptions are not caught and reach the caller. Only a clean start
    /// returns Applied.
    /// </summary>
    private async Task<SettingsApplyResult> RestartRecorderWithAv1Async(RecordingSettings updated)
    {
        try
        {
            await _recorder.StopAsync();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not ObjectDisposedException)
        {
            return SettingsApplyResult.SavedButRecorderNeedsAttention(
                "AV1 is saved and is used the next time the replay buffer starts. The buffer could not restart now: " + EndSentence(exception.Message));
        }

        try
        {
            await _recorder.StartAsync(updated);
            return SettingsApplyResult.Applied();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not ObjectDisposedException)
        {
            // Reads the recorder's state after the failed start. Faulted selects the
            // background-retry wording, and any other state tells the user to start the buffer
            // themselves.
            bool retrying = _recorder.Status.State == RecordingState.Faulted;
            return SettingsApplyResult.SavedButRecorderNeedsAttention(
                "AV1 is saved, but the replay buffer could not restart: "
                + EndSentence(exception.Message)
                + " "
                + (retrying
                    ? "Flashback keeps trying in the background."
                    : "Choose Start buffer to try again."));
        }
    }

    /// <summary>
    /// Trims the text and adds a period unless it is empty or already ends in '.', '!', '?' or '…'.
    /// For example, " Device busy " becomes "Device busy." and "Stopped!" stays as it is. The
    /// length check runs first, so an empty string is never indexed with [^1].
    /// </summary>
    private static string EndSentence(string text)
    {
        string trimmed = text.Trim();
        return trimmed.Length == 0 || trimmed[^1] is '.' or '!' or '?' or '…'
            ? trimmed
            : trimmed + ".";
    }

    /// <summary>
    /// A real change also refreshes the slider step, the limit text and every storage usage
    /// property, because they all derive from this value.
    /// </summary>
    public int StorageLimitGb { get => _storageLimitGb; set { if (SetSettingProperty(ref _storageLimitGb, value)) { NotifyStorageUsageChanged(); OnPropertyChanged(nameof(StorageLimitStep)); OnPropertyChanged(nameof(StorageLimitText)); } } }

    /// <summary>
    /// Slider positions in ascending GB order. The step index is the slider value and the entry is
    /// the limit stored. HasStorageLimit treats a 0 limit as no limit.
    /// </summary>
    internal static IReadOnlyList<int> StorageLimitSteps { get; } = [0, 5, 10, 25, 50, 100, 250, 500, 1024];

    public int StorageLimitStep
    {
        get => FindStorageLimitStep(_storageLimitGb);
        set
        {
            // Out-of-range slider values are clamped to 0..8 first. The limit is only written when
            // the step really changes, so a limit between steps, such as 30 GB, is kept until the
            // slider moves to a different step.
            int clamped = Math.Clamp(value, 0, StorageLimitSteps.Count - 1);
            if (clamped != FindStorageLimitStep(_storageLimitGb))
            {
                StorageLimitGb = StorageLimitSteps[clamped];
            }
        }
    }

    public string StorageLimitText => FormatStorageLimit(_storageLimitGb);

    /// <summary>
    /// Returns the highest step whose value does not exceed the limit, so values between steps
    /// round down. For example, 30 gives index 3 (25 GB), 1024 or more gives 8, and anything below
    /// 5, negatives included, gives 0.
    /// </summary>
    internal static int FindStorageLimitStep(int limitGb)
    {
        int index = 0;
        while (index + 1 < StorageLimitSteps.Count && StorageLimitSteps[index + 1] <= limitGb)
        {
            index++;
        }

        return index;
    }

    public bool UnlimitedStorage { get => _unlimitedStorage; set { if (SetSettingProperty(ref _unlimitedStorage, value)) NotifyStorageUsageChanged(); } }

    /// <summary>
    /// Raised when the limit or the unlimited flag changes, since each of these four properties
    /// depends on them.
    /// </summary>
    private void NotifyStorageUsageChanged()
    {
        OnPropertyChanged(nameof(StorageUsageSummary));
        OnPropertyChanged(nameof(HasStorageLimit));
        OnPropertyChanged(nameof(LibraryStorageText));
        OnPropertyChanged(nameof(LibraryStorageFraction));
    }

    /// <summary>
    /// Reads the stored settings, not the edited limit fields, so the library bar follows the saved
    /// limit until settings are saved.
    /// </summary>
    public bool HasStorageLimit => !_settings.UnlimitedStorage && _settings.StorageLimitGb > 0;

    public string LibraryStorageText => HasStorageLimit
        ? $"{FormatBytes(LibraryStorageBytes)} of {_settings.StorageLimitGb} GB"
        : FormatBytes(LibraryStorageBytes);

    public double LibraryStorageFraction => HasStorageLimit
        ? Math.Clamp(LibraryStorageBytes / (_settings.StorageLimitGb * 1024d * 1024d * 1024d), 0, 1)
        : 0;

    private long LibraryStorageBytes
    {
        get
        {
            // The last cleanup's byte count is used only when a limit applies, there are clips,
            // and the library is a LocalClipLibrary with a summary. Otherwise this sums the clip
            // sizes and counts negative sizes as 0.
            StorageCleanupSummary? summary = HasStorageLimit && Clips.Count > 0 ? (_clipLibrary as LocalClipLibrary)?.LastStorageCleanup : null;
            return summary?.FlashbackBytes ?? Clips.Sum(clip => Math.Max(0, clip.SizeBytes));
        }
    }

    /// <summary>
    /// Unlike the library properties, this uses the edited StorageLimitGb and UnlimitedStorage, so
    /// it previews the pending choice.
    /// </summary>
    public string StorageUsageSummary
    {
        get
        {
            long usedBytes = Clips.Sum(clip => Math.Max(0, clip.SizeBytes));
            // Long arithmetic is needed here: 1024 GB is 1024 × 1024³ bytes, far beyond int. The
            // percent is capped at 999 to keep the text short, and a zero limit gives 0%.
            long limitBytes = (long)StorageLimitGb * 1024L * 1024L * 1024L;
            double percent = limitBytes <= 0 ? 0 : Math.Clamp(usedBytes * 100.0 / limitBytes, 0, 999);
            if (UnlimitedStorage)
            {
                return Clips.Count == 0
                    ? "No captures yet · no automatic storage limit"
                    : $"{FormatBytes(usedBytes)} used · no automatic storage limit";
            }

            if (Clips.Count == 0)
            {
                return $"No captures yet · {FormatStorageLimit(StorageLimitGb)} limit";
            }

            string otherFiles = string.Empty;
            int protectedCount = 0;
            // A cleanup summary replaces the clip-based total with its own byte count, which
            // changes the percent too. It also supplies the kept count and a note about other
            // media files that are not counted.
            if (_clipLibrary is LocalClipLibrary localLibrary && localLibrary.LastStorageCleanup is { } cleanup)
            {
                protectedCount = cleanup.KeptCount;
                usedBytes = cleanup.FlashbackBytes;
                percent = limitBytes <= 0 ? 0 : Math.Clamp(usedBytes * 100.0 / limitBytes, 0, 999);
                otherFiles = cleanup.OtherMediaCount > 0
                    ? $" · {FormatCount(cleanup.OtherMediaCount)} other file{(cleanup.OtherMediaCount == 1 ? string.Empty : "s")} not counted"
                    : string.Empty;
            }

            // A protection note appears only when usage exceeds the limit. It names the kept
            // tagged or renamed captures if the cleanup reported any, and otherwise uses the
            // generic wording.
            string protection = usedBytes > limitBytes
                ? protectedCount > 0
                    ? $" · {FormatCount(protectedCount)} tagged or renamed capture{(protectedCount == 1 ? string.Empty : "s")} kept"
                    : " · newest or unavailable captures stay safe"
                : string.Empty;
            // The "0.#" format keeps at most one decimal, so 37.46 shows as "37.5%" and 40.0 as
            // "40%".
            return $"{FormatBytes(usedBytes)} of {FormatStorageLimit(StorageLimitGb)} · {percent:0.#}% used{protection}{otherFiles}";
        }
    }

    public int SoundVolumePercent { get => _soundVolumePercent; set => SetSettingProperty(ref _soundVolumePercent, value); }

    public int SystemAudioVolumePercent
    {
        get => _systemAudioVolumePercent;
        set
        {
            // The value is clamped by CaptureVolume.ClampPercent before it is stored. The label
            // and reset flag only refresh on a real change.
            if (SetSettingProperty(ref _systemAudioVolumePercent, CaptureVolume.ClampPercent(value)))
            {
                OnPropertyChanged(nameof(SystemAudioVolumeLabel));
                OnPropertyChanged(nameof(CanResetSystemAudioVolume));
            }
        }
    }

    public string SystemAudioVolumeLabel => FormatCaptureVolume(_systemAudioVolumePercent);
    /// <summary>
    /// 100% is the untouched level, so reset is offered for any other value.
    /// </summary>
    public bool CanResetSystemAudioVolume => _systemAudioVolumePercent != 100;

    public void ResetSystemAudioVolume() => SystemAudioVolumePercent = 100;

    public int MicrophoneVolumePercent
    {
        get => _microphoneVolumePercent;
        set
        {
            // Same clamp-then-store pattern as the desktop audio volume, for the microphone.
            if (SetSettingProperty(ref _microphoneVolumePercent, CaptureVolume.ClampPercent(value)))
            {
                OnPropertyChanged(nameof(MicrophoneVolumeLabel));
                OnPropertyChanged(nameof(CanResetMicrophoneVolume));
            }
        }
    }

    public string MicrophoneVolumeLabel => FormatCaptureVolume(_microphoneVolumePercent);
    public bool CanResetMicrophoneVolume => _microphoneVolumePercent != 100;

    public void ResetMicrophoneVolume() => MicrophoneVolumePercent = 100;

    /// <summary>
    /// Clamps the value again, then labels it: 0 gives "Muted", 1 to 100 show the plain percent,
    /// and anything above 100 gets the " · boost" suffix.
    /// </summary>
    internal static string FormatCaptureVolume(int percent)
    {
        int clamped = CaptureVolume.ClampPercent(percent);
        return clamped switch
        {
            0 => "Muted",
            <= 100 => $"{clamped}%",
            _ => $"{clamped}% · boost"
        };
    }

    public bool CaptureSystemAudio
    {
        get => _captureSystemAudio;
        set
        {
            // Separate tracks are only available with desktop audio, so their availability and the
            // output-unavailable flag are refreshed on every change.
            if (SetSettingProperty(ref _captureSystemAudio, value))
            {
                OnPropertyChanged(nameof(CanUseSeparateAudioTracks));
                OnPropertyChanged(nameof(IsSelectedAudioOutputUnavailable));
                if (value)
                {
                    // These choices lived inside Desktop audio and were cleared by turning it off.
                    RestoreAudioChoicesClearedWithDesktopAudio();
                }
                else
                {
                    // Turning desktop audio off switches off the separate-track choice, which
                    // cannot exist without it.
                    DisableUnavailableSeparateAudioTracks();
                }
            }
        }
    }

    public bool CaptureMicrophone
    {
        get => _captureMicrophone;
        set
        {
            // The microphone state feeds the noise-reduction availability, so all of those
            // properties are re-announced.
            if (SetSettingProperty(ref _captureMicrophone, value))
            {
                OnPropertyChanged(nameof(IsSelectedMicrophoneUnavailable));
                NotifyMicrophoneNoiseReductionChanged();
            }
        }
    }
    public bool CanUseSeparateAudioTracks => CaptureSystemAudio;

    public bool SeparateAudioTracks
    {
        get => _separateAudioTracks;
        set
        {
            // A request for separate tracks while desktop audio is off is stored as false. App
            // audio exclusion and noise reduction both depend on this flag, so they are updated
            // afterwards.
            if (SetSettingProperty(ref _separateAudioTracks, value && CanUseSeparateAudioTracks))
            {
                OnPropertyChanged(nameof(CanExcludeAppAudio));
                DisableUnavailableAudioExclusion();
                NotifyMicrophoneNoiseReductionChanged();
            }
        }
    }

    public bool CanReduceMicrophoneNoise => CaptureMicrophone && SeparateAudioTracks;

    public bool ReduceMicrophoneNoise
    {
        // The stored choice survives while noise reduction is unavailable, but the getter reports
        // false. Turning the microphone or separate tracks back on brings the choice back.
        get => _reduceMicrophoneNoise && CanReduceMicrophoneNoise;
        set
        {
            // Writes are ignored while noise reduction is unavailable, so a toggle bound to a
            // disabled control cannot change the kept choice.
            if (CanReduceMicrophoneNoise && SetSettingProperty(ref _reduceMicrophoneNoise, value))
            {
                OnPropertyChanged(nameof(ReduceMicrophoneNoiseDescription));
                OnPropertyChanged(nameof(CanChooseMicrophoneNoiseReductionStrength));
            }
        }
    }

    public MicrophoneNoiseReductionStrength MicrophoneNoiseReductionStrength
    {
        get => _microphoneNoiseReductionStrength;
        set
        {
            // Enum.IsDefined rejects values cast from integers outside the enum.
            if (Enum.IsDefined(value) && SetSettingProperty(ref _microphoneNoiseReductionStrength, value))
            {
                OnPropertyChanged(nameof(MicrophoneNoiseReductionStrengthIndex));
                OnPropertyChanged(nameof(MicrophoneNoiseReductionStrengthDescription));
            }
        }
    }

    public bool CanChooseMicrophoneNoiseReductionStrength => ReduceMicrophoneNoise;
    public IReadOnlyList<string> MicrophoneNoiseReductionStrengths { get; } = MicrophoneNoiseReductionStrengthNames;
    public int MicrophoneNoiseReductionStrengthIndex
    {
        // Maps the strength to its position in the order array. A value that is not found gives -1
        // from IndexOf, which Math.Max turns into 0.
        get => Math.Max(0, Array.IndexOf(MicrophoneNoiseReductionStrengthOrder, _microphoneNoiseReductionStrength));
        set
        {
            // Indices outside the order array are ignored, so the current strength stays.
            if (value >= 0 && value < MicrophoneNoiseReductionStrengthOrder.Length)
            {
                MicrophoneNoiseReductionStrength = MicrophoneNoiseReductionStrengthOrder[value];
            }
        }
    }

    /// <summary>
    /// The default arm covers Full and any other value.
    /// </summary>
    public string MicrophoneNoiseReductionStrengthDescription => _microphoneNoiseReductionStrength switch
    {
        MicrophoneNoiseReductionStrength.Medium => "Medium takes most background noise out and keeps your voice at its level.",
        MicrophoneNoiseReductionStrength.Light => "Light takes the edge off background noise and leaves your voice as recorded.",
        _ => "Full takes out the most background noise. Between words your microphone is silent."
    };

    public string ReduceMicrophoneNoiseDescription => CanReduceMicrophoneNoise
        ? "Takes steady noise like fans, hum and room tone out of your voice in saved clips."
        : CaptureMicrophone
            ? "Does nothing without editable audio tracks, which give the microphone its own track. Your choice is kept."
            : "Does nothing while your microphone is off. Your choice is kept.";

    /// <summary>
    /// Called when the microphone or separate-track settings change, because every noise-reduction
    /// property derives from those two.
    /// </summary>
    private void NotifyMicrophoneNoiseReductionChanged()
    {
        OnPropertyChanged(nameof(CanReduceMicrophoneNoise));
        OnPropertyChanged(nameof(ReduceMicrophoneNoise));
        OnPropertyChanged(nameof(ReduceMicrophoneNoiseDescription));
        OnPropertyChanged(nameof(CanChooseMicrophoneNoiseReductionStrength));
        OnPropertyChanged(nameof(MicrophoneNoiseReductionStrength));
        OnPropertyChanged(nameof(MicrophoneNoiseReductionStrengthIndex));
        OnPropertyChanged(nameof(MicrophoneNoiseReductionStrengthDescription));
    }

    public bool CanExcludeAppAudio => SeparateAudioTracks && CaptureSystemAudio;

    public EditableAudioExclusion AudioExclusion
    {
        get => _audioExclusion;
        set
        {
            // The requested value is replaced with None when exclusion is unavailable or the flag
            // combination is not supported.
            var selected = CanExcludeAppAudio && value.IsSupportedCombination() ? value : EditableAudioExclusion.None;
            if (SetSettingProperty(ref _audioExclusion, selected))
            {
                NotifyAudioExclusionSelectionsChanged();
            }
        }
    }

    /// <summary>
    /// Each checkbox reads one flag of the stored exclusion. Writes go through
    /// SetAudioExclusionSelection.
    /// </summary>
    public bool LeaveOutDiscordAudio { get => _audioExclusion.HasFlag(EditableAudioExclusion.Discord); set => SetAudioExclusionSelection(EditableAudioExclusion.Discord, value); }
    public bool LeaveOutSpotifyAudio { get => _audioExclusion.HasFlag(EditableAudioExclusion.Spotify); set => SetAudioExclusionSelection(EditableAudioExclusion.Spotify, value); }
    public bool LeaveOutBrowserAudio { get => _audioExclusion.HasFlag(EditableAudioExclusion.Browser); set => SetAudioExclusionSelection(EditableAudioExclusion.Browser, value); }

    public bool SmartClipLengthsEnabled
    {
        get => _smartClipLengths.Enabled;
        set
        {
            // The enabled flag is forced to false when smart lengths cannot be enabled. The record
            // is replaced with `with`, not through SetSettingProperty, so this setter raises its
            // own notifications and recomputes HasUnsavedChanges itself.
            bool next = value && CanEnableSmartClipLengths;
            if (_smartClipLengths.Enabled == next)
            {
                return;
            }

            _smartClipLengths = _smartClipLengths with { Enabled = next };
            OnPropertyChanged(nameof(SmartClipLengthsEnabled));
            OnPropertyChanged(nameof(SmartClipLengthSummary));
            HasUnsavedChanges = HasPendingSettingsChanges();
        }
    }

    public int SmartDoubleTapDurationSeconds
    {
        get => _smartClipLengths.DoubleTapDurationSeconds;
        set
        {
            // Normalised against the current replay length and its options before comparing, so an
            // equal normalised value changes nothing.
            int next = NormalizeSmartDoubleTapDuration(value, ClipDurationSeconds, ClipDurationOptions);
            if (_smartClipLengths.DoubleTapDurationSeconds == next)
            {
                return;
            }

            _smartClipLengths = _smartClipLengths with { DoubleTapDurationSeconds = next };
            OnPropertyChanged(nameof(SmartDoubleTapDurationSeconds));
            OnPropertyChanged(nameof(SmartClipLengthSummary));
            HasUnsavedChanges = HasPendingSettingsChanges();
        }
    }

    /// <summary>
    /// Three cases: unavailable, available but off, and on. When on, it shows both the tap length
    /// and the double-tap length.
    /// </summary>
    public string SmartClipLengthSummary => CanEnableSmartClipLengths
        ? SmartClipLengthsEnabled
            ? $"Tap saves {FormatReplayLengthCompact(ClipDurationSeconds)} · double-tap saves {FormatReplayLengthCompact(SmartDoubleTapDurationSeconds)}"
            : "One press saves immediately. Turn this on to add a longer double-tap save."
        : "Choose a shorter replay length to add a longer double-tap save.";

    public bool VoiceCommandsEnabled
    {
        get => _voiceCommandsEnabled;
        set
        {
            if (SetSettingProperty(ref _voiceCommandsEnabled, value))
            {
                // Voice Upload cannot listen without the Voice Commands feature.
                OnPropertyChanged(nameof(VoiceUploadNeedsVoiceCommands));
            }
        }
    }

    public int VoiceCommandSensitivity { get => _voiceCommandSensitivity; set => SetSettingProperty(ref _voiceCommandSensitivity, value); }

    /// <summary>
    /// One choice per audience, in a fixed order. SetCloudAudienceChoices updates them in place
    /// from the policy rules.
    /// </summary>
    public IReadOnlyList<CloudDefaultAudienceChoice> CloudDefaultAudienceChoices { get; } =
    [
        new(CloudClipAudience.Public),
        new(CloudClipAudience.Friends),
        new(CloudClipAudience.Unlisted),
        new(CloudClipAudience.Private)
    ];

    public IReadOnlyList<SettingOption<CloudAutoUploadTiming>> AutoUploadTimingOptions { get; } =
    [
        new(CloudAutoUploadTiming.AfterPlaying, "After I stop playing"),
        new(CloudAutoUploadTiming.RightAway, "as soon as the clip is saved"),
    ];

    public IReadOnlyList<SettingOption<CloudUploadCompression>> UploadCompressionOptions { get; } =
    [
        new(CloudUploadCompression.Automatic, "Ask when compressing would help"),
        new(CloudUploadCompression.AlwaysCompress, "Always compress first"),
        new(CloudUploadCompression.AlwaysFullQuality, "Always full quality"),
    ];

    public ObservableCollection<AutoUploadGameOption> AutoUploadGames { get; } = [];

    public CloudClipAudience CloudDefaultAudience
    {
        get => _cloudDefaultAudience;
        set
        {
            // Undefined enum values are rejected. Every real change of a cloud sharing field also
            // calls SaveCloudSharingEdit.
            if (Enum.IsDefined(value) && SetSettingProperty(ref _cloudDefaultAudience, value))
            {
                OnPropertyChanged(nameof(CloudDefaultAudienceText));
                SaveCloudSharingEdit();
            }
        }
    }

    public string CloudDefaultAudienceText => CloudAudience.DisplayName(_cloudDefaultAudience);

    public bool AutoUploadEnabled
    {
        get => _autoUploadEnabled;
        set
        {
            if (SetSettingProperty(ref _autoUploadEnabled, value))
            {
                SaveCloudSharingEdit();
            }
        }
    }

    public CloudAutoUploadTiming AutoUploadTiming
    {
        get => _autoUploadTiming;
        set
        {
            if (Enum.IsDefined(value) && SetSettingProperty(ref _autoUploadTiming, value))
            {
                SaveCloudSharingEdit();
            }
        }
    }

    public CloudUploadCompression UploadCompression
    {
        get => _uploadCompression;
        set
        {
            if (Enum.IsDefined(value) && SetSettingProperty(ref _uploadCompression, value))
            {
                SaveCloudSharingEdit();
            }
        }
    }

    public bool VoiceUploadEnabled
    {
        get => _voiceUploadEnabled;
        set
        {
            if (SetSettingProperty(ref _voiceUploadEnabled, value))
            {
                // Voice Upload cannot listen without the Voice Commands feature.
                OnPropertyChanged(nameof(VoiceUploadNeedsVoiceCommands));
                SaveCloudSharingEdit();
            }
        }
    }

    /// <summary>
    /// True when voice upload is on but voice commands are off, which is why both setters raise it.
    /// </summary>
    public bool VoiceUploadNeedsVoiceCommands => _voiceUploadEnabled && !_voiceCommandsEnabled;

    public int PlayingUploadLimitMbps
    {
        get => _playingUploadLimitMbps;
        set
        {
            // Clamped to 1..100, so 0 becomes 1 and 250 becomes 100 before it is stored.
            int clamped = Math.Clamp(value, 1, 100);
            if (SetSettingProperty(ref _playingUploadLimitMbps, clamped))
            {
                OnPropertyChanged(nameof(PlayingUploadLimitText));
                SaveCloudSharingEdit();
            }
        }
    }

    public string PlayingUploadLimitText => $"{_playingUploadLimitMbps} Mbit/s";

    public string AutoUploadGamesSummary
    {
        get
        {
            int count = _autoUploadGameNames.Count;
            return count switch
            {
                0 => "No games chosen yet",
                1 => "1 game chosen",
                _ => $"{count} games chosen"
            };
        }
    }

    /// <summary>
    /// Uses plain SetProperty: whether the panel is open is view state, not a setting.
    /// </summary>
    public bool IsCloudUploadSettingsOpen { get => _isCloudUploadSettingsOpen; set => SetProperty(ref _isCloudUploadSettingsOpen, value); }

    /// <summary>
    /// For example, with auto-upload on, two games, right away, 20 Mbit/s and voice on, this gives
    /// "On · 2 games · right away · 20 Mbit/s · voice on". With auto-upload off it collapses to
    /// "Off" or a voice-only line.
    /// </summary>
    public string CloudUploadSettingsSummary
    {
        get
        {
            string voice = _voiceUploadEnabled ? " · voice on" : string.Empty;
            if (!_autoUploadEnabled)
            {
                return _voiceUploadEnabled
                    ? "Automatic off · voice on · " + PlayingUploadLimitText + " while playing"
                    : "Off";
            }

            string games = _autoUploadGameNames.Count == 1
                ? "1 game"
                : $"{_autoUploadGameNames.Count} games";
            string timing = _autoUploadTiming == CloudAutoUploadTiming.RightAway
                ? "right away"
                : "after I stop playing";
            return $"On · {games} · {timing} · {PlayingUploadLimitText}{voice}";
        }
    }

    public string AutoUploadInfoText =>
        "When on, new clips from the games you pick upload by themselves with your default visibility. "
        + "They start after you stop playing (or right away, if you choose) "
        + "and use at most " + PlayingUploadLimitText + " while a game is in front.";

    private void RaiseCloudUploadSummary()
    {
        OnPropertyChanged(nameof(CloudUploadSettingsSummary));
        OnPropertyChanged(nameof(AutoUploadInfoText));
    }

    /// <summary>
    /// Reads the stored settings. A missing CloudSharing counts as no uploads.
    /// </summary>
    public string RailPrivacyText => _settings.CloudSharing?.AutoUploadEnabled == true
        ? "ON DEVICE  ·  AUTO-UPLOAD ON"
        : "ON DEVICE  ·  NO UPLOADS";

    public string SaveDestinationToolTip => DescribeSaveDestination(
        ClipOrganization.GetFolderLayout(_settings.SortClipsIntoGameFolders, _settings.SortClipsIntoMonthFolders));

    /// <summary>
    /// Describes the folder layout. Any layout not listed uses the flat capture folder wording.
    /// </summary>
    internal static string DescribeSaveDestination(CaptureFolderLayout layout) => layout switch
    {
        CaptureFolderLayout.ByGame => "Clips are sorted into the matching game folder automatically.",
        CaptureFolderLayout.ByGameAndMonth => "Clips are sorted into the matching game folder automatically, with a folder for each month inside it.",
        CaptureFolderLayout.ByMonth => "Clips are filed under the game in front and saved in this month's folder.",
        _ => "Clips are filed under the game in front and saved straight into your capture folder."
    };

    internal void SetCloudAudienceChoices(CloudPolicy policy, CloudAccount account)
    {
        // Evaluates the audience rules once with false as the third argument. A choice with no
        // matching option keeps its previous state.
        IReadOnlyList<CloudAudienceOption> options = CloudAudienceRules.Evaluate(policy, account, false);
        foreach (CloudDefaultAudienceChoice choice in CloudDefaultAudienceChoices)
        {
            CloudAudienceOption? option = options.FirstOrDefault(item => item.Audience == choice.Value);
            if (option is not null)
            {
                choice.Update(option);
            }
        }
    }

    internal bool OnAutoUploadGameToggled(AutoUploadGameOption option, bool isChecked)
    {
        // Names match case-insensitively. Checking a name already in the list, or unchecking one
        // that is absent, returns true without raising any notifications.
        int existing = _autoUploadGameNames.FindIndex(name => string.Equals(name, option.Name, StringComparison.OrdinalIgnoreCase));
        if (isChecked)
        {
            if (existing >= 0)
            {
                return true;
            }

            // At most 50 games. A 51st check returns false and leaves the list unchanged, so the
            // caller can undo the checkbox.
            if (_autoUploadGameNames.Count >= 50)
            {
                return false;
            }

            _autoUploadGameNames.Add(option.Name);
        }
        else
        {
            if (existing < 0)
            {
                return true;
            }

            _autoUploadGameNames.RemoveAt(existing);
        }

        OnPropertyChanged(nameof(AutoUploadGamesSummary));
        RaiseCloudUploadSummary();
        HasUnsavedChanges = HasPendingSettingsChanges();
        SaveCloudSharingEdit();
        return true;
    }

    /// <summary>
    /// Writes the fields directly, without change notifications or saving. A null game list loads
    /// as empty.
    /// </summary>
    private void LoadCloudSharing(CloudSharingSettings sharing)
    {
        _cloudDefaultAudience = sharing.DefaultAudience;
        _autoUploadEnabled = sharing.AutoUploadEnabled;
        _autoUploadTiming = sharing.AutoUploadTiming;
        _uploadCompression = sharing.UploadCompression;
        _voiceUploadEnabled = sharing.VoiceUploadEnabled;
        _playingUploadLimitMbps = sharing.PlayingUploadLimitMbps;
        _autoUploadGameNames.Clear();
        _autoUploadGameNames.AddRange(sharing.AutoUploadGames ?? []);
        RefreshAutoUploadGameOptions();
    }

    /// <summary>
    /// Collects candidate names from the chosen games, the clips' trimmed game names, the known
    /// game names and the custom game names, in that order. Duplicates are dropped
    /// case-insensitively, so the first spelling wins and chosen names keep their own spelling.
    /// </summary>
    private void RefreshAutoUploadGameOptions()
    {
        var options = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string name in _autoUploadGameNames
            .Concat(Clips.Select(clip => clip.GameName?.Trim() ?? string.Empty))
            .Concat(ForegroundGameDetector.KnownGameNames)
            .Concat(CloudClipGameResolver.CustomGameNames(_settings)))
        {
            if (IsOfferedAutoUploadGame(name) && seen.Add(name))
            {
                options.Add(name);
            }
        }

        options.Sort(StringComparer.OrdinalIgnoreCase);
        // If the sorted names equal the current options exactly (ordinal), only the checked states
        // are refreshed and the existing option objects are kept. Otherwise the whole collection
        // is rebuilt.
        if (AutoUploadGames.Count == options.Count
            && AutoUploadGames.Select(option => option.Name).SequenceEqual(options, StringComparer.Ordinal))
        {
            foreach (AutoUploadGameOption option in AutoUploadGames)
            {
                option.SetChecked(IsAutoUploadGameChecked(option.Name));
            }

            return;
        }

        AutoUploadGames.Clear();
        foreach (string name in options)
        {
            AutoUploadGames.Add(new AutoUploadGameOption(name, IsAutoUploadGameChecked(name), this));
        }
    }

    private bool IsOfferedAutoUploadGame(string name)
    {
        // A name must be non-blank, at most 80 characters and free of control characters. An
        // already chosen name (ordinal match) skips the desktop-label and montage-folder
        // exclusions.
        return !string.IsNullOrWhiteSpace(name)
            && name.Length <= 80
            && !name.Any(character => char.IsControl(character))
            && (_autoUploadGameNames.Contains(name, StringComparer.Ordinal)
                || (!CloudClipGameResolver.IsDesktopLabel(name, _settings)
                    && !CloudClipGameResolver.IsMontagesFolder(name)));
    }

    private bool IsAutoUploadGameChecked(string name)
    {
        return _autoUploadGameNames.Contains(name, StringComparer.OrdinalIgnoreCase);
    }

    private CloudSharingSettings BuildCloudSharing()
    {
        // Starts from the migrated stored settings, so fields not edited here carry over. The
        // stored game list instance is reused when it matches exactly (ordinal), and otherwise a
        // new copy of the edited list is taken.
        CloudSharingSettings sharing = CloudSharingSettings.Migrate(_settings.CloudSharing);
        IReadOnlyList<string> games = _autoUploadGameNames.SequenceEqual(sharing.AutoUploadGames, StringComparer.Ordinal)
            ? sharing.AutoUploadGames
            : [.. _autoUploadGameNames];
        return sharing with
        {
            DefaultAudience = _cloudDefaultAudience,
            AutoUploadEnabled = _autoUploadEnabled,
            AutoUploadGames = games,
            AutoUploadTiming = _autoUploadTiming,
            UploadCompression = _uploadCompression,
            VoiceUploadEnabled = _voiceUploadEnabled,
            PlayingUploadLimitMbps = _playingUploadLimitMbps
        };
    }
}
