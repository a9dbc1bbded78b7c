/*
 * Formats replay lengths and clip-size estimates, keeps smart clip lengths consistent with the
 * replay duration, edits the per-game recording profile for the detected game, rebuilds the
 * display and audio device pickers, and applies recorder status updates. Profile edits go through
 * FindActiveGameProfile or CreateActiveGameProfile and then ReplaceGameProfile, which swaps a new
 * array into the _gameProfiles record and raises the dependent notifications. Device refreshes
 * remember device names by id in _knownDisplayNames and _knownAudioDeviceNames, so a saved device
 * that is no longer connected can still be listed by name. Collection syncs run while a
 * _refreshing flag is set, and selections are normalized only afterwards.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using Flashback.Core.Models;
using Flashback.Core.Services;

namespace Flashback.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Accepts only a trimmed run of ASCII digits, so " 45 " gives 45, while "-5", "4 5", "+3",
    /// null or blank give false. A value beyond int range also gives false, because int.TryParse
    /// fails.
    /// </summary>
    private static bool TryParseDurationComponent(string value, out int component)
    {
        // The out value is set before any check, so it is 0 on every failing path.
        component = 0;
        string? trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed) || !trimmed.All(char.IsAsciiDigit))
        {
            return false;
        }

        return int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out component);
    }
    /// <summary>
    /// Splits the total into hours, minutes and seconds, leaves out zero units and uses singular or
    /// plural words. Negative input is clamped to 0. For example, 3725 gives 1 hour, 125 % 60 →
    /// wait, (3725 % 3600) / 60 = 2 minutes and 5 seconds, so "1 hour 2 minutes 5 seconds", and 60
    /// gives "1 minute".
    /// </summary>
    internal static string FormatReplayLengthLong(int totalSeconds)
    {
        int seconds = Math.Max(0, totalSeconds);
        int hours = seconds / 3600;
        int minutes = (seconds % 3600) / 60;
        int remainder = seconds % 60;
        List<string> parts = new(3);
        if (hours > 0) parts.Add($"{hours} {(hours == 1 ? "hour" : "hours")}");
        if (minutes > 0) parts.Add($"{minutes} {(minutes == 1 ? "minute" : "minutes")}");
        // The parts.Count check makes an input of 0 give "0 seconds" rather than an empty string.
        if (remainder > 0 || parts.Count == 0) parts.Add($"{remainder} {(remainder == 1 ? "second" : "seconds")}");
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Same split as FormatReplayLengthLong, but with unit letters, so 90 gives "1m 30s", 3600
    /// gives "1h" and 0 gives "0s".
    /// </summary>
    internal static string FormatReplayLengthCompact(int totalSeconds)
    {
        int seconds = Math.Max(0, totalSeconds);
        int hours = seconds / 3600;
        int minutes = (seconds % 3600) / 60;
        int remainder = seconds % 60;
        List<string> parts = new(3);
        if (hours > 0) parts.Add($"{hours}h");
        if (minutes > 0) parts.Add($"{minutes}m");
        if (remainder > 0 || parts.Count == 0) parts.Add($"{remainder}s");
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Adds 0.2 to the bitrate, multiplies by the seconds to get megabits, divides by 8 for
    /// megabytes and scales by 1.02. For example, 30 s at 8 Mbps gives 8.2 × 30 / 8 × 1.02 ≈ 31.4,
    /// rounded up to "About 32 MB per clip". From 1024 MB upward it switches to GB: 600 s at 20
    /// Mbps ≈ 1545 MB, shown as "About 1.5 GB per clip".
    /// </summary>
    private static string FormatEstimatedClipSize(int totalSeconds, int bitrateMbps)
    {
        double megabytes = ((bitrateMbps + 0.2) * totalSeconds) / 8d * 1.02d;
        return megabytes < 1024d
            ? $"About {Math.Ceiling(megabytes):N0} MB per clip"
            : $"About {megabytes / 1024d:N1} GB per clip";
    }

    /// <summary>
    /// Keeps only options strictly longer than the replay duration, in their original order. A
    /// replay of 60 with options 30, 60, 120 and 300 leaves 120 and 300, because an option equal to
    /// the replay is dropped.
    /// </summary>
    internal static IReadOnlyList<SettingOption<int>> GetSmartClipDurationOptions(
        int replayDurationSeconds,
        IReadOnlyList<SettingOption<int>> options)
        => options.Where(option => option.Value > replayDurationSeconds).ToArray();

    /// <summary>
    /// A saved count of zero or less wins over every other input, and paused hides the active
    /// count. The active count is clamped to 0..saved, so 3 saved and 5 active shows "3 SAVED · 3
    /// ON".
    /// </summary>
    internal static string FormatGameProfileCountText(
        int savedCount,
        int activeCount,
        bool paused = false)
        => savedCount <= 0
            ? "NO PROFILES"
            : paused
                ? $"{savedCount} SAVED · PAUSED"
                : $"{savedCount} SAVED · {Math.Clamp(activeCount, 0, savedCount)} ON";

    /// <summary>
    /// Takes the first allowed option, in list order, that is at least the requested value, and
    /// otherwise the last allowed option. If no option is allowed, it falls back to the last option
    /// overall, or to the replay length when the list is empty. With replay 60 and options 30, 60,
    /// 120 and 300, a request of 90 gives 120 and 600 gives 300. With replay 300, nothing is
    /// allowed, so the result is 300.
    /// </summary>
    internal static int NormalizeSmartDoubleTapDuration(
        int requestedDurationSeconds,
        int replayDurationSeconds,
        IReadOnlyList<SettingOption<int>> options)
    {
        IReadOnlyList<SettingOption<int>> availableOptions =
            GetSmartClipDurationOptions(replayDurationSeconds, options);
        return availableOptions.Count == 0
            ? (options.Count > 0 ? options[^1].Value : replayDurationSeconds)
            : availableOptions.FirstOrDefault(
                option => option.Value >= requestedDurationSeconds)?.Value
                ?? availableOptions[^1].Value;
    }

    /// <summary>
    /// Returns a copy through a with expression. It can switch Enabled off when no option exceeds
    /// the replay duration, but it never switches it on.
    /// </summary>
    private SmartClipLengthSettings NormalizeSmartClipLengths(
        SmartClipLengthSettings settings,
        int replayDurationSeconds)
    {
        IReadOnlyList<SettingOption<int>> availableOptions =
            GetSmartClipDurationOptions(replayDurationSeconds, ClipDurationOptions);
        return settings with
        {
            Enabled = settings.Enabled && availableOptions.Count > 0,
            DoubleTapDurationSeconds = NormalizeSmartDoubleTapDuration(
                settings.DoubleTapDurationSeconds,
                replayDurationSeconds,
                ClipDurationOptions)
        };
    }

    /// <summary>
    /// Normalization can change the stored double-tap value or the enabled flag, so the bound
    /// properties and the unsaved flag are refreshed after it runs, not before.
    /// </summary>
    private void RefreshSmartClipLengthOptions()
    {
        _smartClipLengths = NormalizeSmartClipLengths(_smartClipLengths, ClipDurationSeconds);
        OnPropertyChanged(nameof(SmartClipDurationOptions));
        OnPropertyChanged(nameof(CanEnableSmartClipLengths));
        OnPropertyChanged(nameof(SmartClipLengthsEnabled));
        OnPropertyChanged(nameof(SmartDoubleTapDurationSeconds));
        OnPropertyChanged(nameof(SmartClipLengthSummary));
        HasUnsavedChanges = HasPendingSettingsChanges();
    }

    /// <summary>
    /// Returns null whenever the active profile cannot be configured. The profile game name fills
    /// both name arguments, and the context is stamped with the current time.
    /// </summary>
    private GameContext? GetActiveGameContext() => CanConfigureActiveGameProfile
        ? new GameContext(
            _profileGameName,
            _profileGameName,
            _profileGameProcess,
            DateTimeOffset.Now)
        : null;

    /// <summary>
    /// Scores every non-null profile against the active game and drops scores of zero or less. It
    /// then prefers enabled profiles, then the higher score. OrderBy is stable, so on a full tie
    /// the earlier profile in the list wins. A null Profiles array is treated as empty.
    /// </summary>
    private GameRecordingProfile? FindActiveGameProfile()
    {
        GameContext? game = GetActiveGameContext();
        return game is null
            ? null
            : (_gameProfiles.Profiles ?? [])
                .Where(profile => profile is not null)
                .Select(profile => (
                    Profile: profile,
                    Strength: (profile with { Enabled = true }).GetMatchStrength(game)))
                .Where(candidate => candidate.Strength > 0)
                .OrderByDescending(candidate => candidate.Profile.Enabled)
                .ThenByDescending(candidate => candidate.Strength)
                .Select(candidate => candidate.Profile)
                .FirstOrDefault();
    }

    /// <summary>
    /// Builds a profile for the current game but does not store it; the caller adds it through
    /// ReplaceGameProfile. It returns null when there is no game or 100 profiles already exist. A
    /// Custom preset is replaced with Balanced, and the current clip duration is copied.
    /// </summary>
    private GameRecordingProfile? CreateActiveGameProfile()
    {
        GameContext? game = GetActiveGameContext();
        if (game is null || (_gameProfiles.Profiles ?? []).Count >= 100)
        {
            return null;
        }

        RecordingPreset preset = SelectedPreset == RecordingPreset.Custom
            ? RecordingPreset.Balanced
            : SelectedPreset;
        return GameRecordingProfile.Create(game, new GameRecordingOverrides
        {
            Preset = preset,
            ClipDurationSeconds = ClipDurationSeconds
        });
    }

    /// <summary>
    /// Does nothing unless the active profile can be configured and is switched on. It edits the
    /// matching profile, or a freshly created one, through the given delegate and stores the
    /// result.
    /// </summary>
    private void UpdateActiveGameProfile(
        Func<GameRecordingProfile, GameRecordingProfile> update)
    {
        if (!CanConfigureActiveGameProfile || !ActiveGameProfileEnabled)
        {
            return;
        }

        GameRecordingProfile? profile = FindActiveGameProfile()
                                        ?? CreateActiveGameProfile();
        if (profile is null)
        {
            return;
        }

        // Enabled is forced after the delegate runs, so the update cannot leave the stored profile
        // disabled.
        ReplaceGameProfile(update(profile) with
        {
            Enabled = true
        });
    }

    /// <summary>
    /// Matches on Id without regard to case and replaces the first match in place, keeping its
    /// position; otherwise the profile is appended. The 100-profile limit is enforced only in
    /// CreateActiveGameProfile, not here.
    /// </summary>
    private void ReplaceGameProfile(GameRecordingProfile profile)
    {
        List<GameRecordingProfile> profiles = (_gameProfiles.Profiles ?? []).ToList();
        int existing = profiles.FindIndex(current =>
            current is not null
            && string.Equals(current.Id, profile.Id, StringComparison.OrdinalIgnoreCase));
        if (existing >= 0)
        {
            profiles[existing] = profile;
        }
        else
        {
            profiles.Add(profile);
        }
        _gameProfiles = _gameProfiles with { Profiles = profiles.ToArray() };
        HasUnsavedChanges = HasPendingSettingsChanges();
        OnPropertyChanged(nameof(ActiveGameProfileTitle));
        OnPropertyChanged(nameof(ActiveGameProfileDetail));
        OnPropertyChanged(nameof(HasActiveGameProfile));
        NotifyGameProfileCountsChanged();
    }

    private void RefreshActiveGameProfileEditor()
    {
        GameRecordingProfile? profile = FindActiveGameProfile();
        // Backing fields are written directly while this flag is set. The finally block clears the
        // flag even if a step throws.
        _updatingActiveGameProfile = true;
        try
        {
            // The editor shows the profile as on only when profiles are enabled globally and the
            // matched profile is itself enabled.
            _activeGameProfileEnabled = _gameProfiles.Enabled
                                        && (profile?.Enabled ?? false);
            // A stored Custom preset, or no stored preset, falls back to the selected preset. If
            // that is also Custom, Balanced is used.
            _activeGameProfilePreset = profile?.Overrides?.Preset is { } preset
                && preset != RecordingPreset.Custom
                ? preset
                : SelectedPreset == RecordingPreset.Custom
                    ? RecordingPreset.Balanced
                    : SelectedPreset;
            _activeGameProfileClipDurationSeconds =
                profile?.Overrides?.ClipDurationSeconds ?? ClipDurationSeconds;
        }
        finally
        {
            _updatingActiveGameProfile = false;
        }
        OnPropertyChanged(nameof(CanConfigureActiveGameProfile));
        OnPropertyChanged(nameof(ActiveGameProfileTitle));
        OnPropertyChanged(nameof(ActiveGameProfileDetail));
        OnPropertyChanged(nameof(ActiveGameProfileEnabled));
        OnPropertyChanged(nameof(ActiveGameProfilePreset));
        OnPropertyChanged(nameof(ActiveGameProfileClipDurationSeconds));
        OnPropertyChanged(nameof(ActiveGameProfileClipDurationOptions));
        OnPropertyChanged(nameof(HasActiveGameProfile));
        NotifyGameProfileCountsChanged();
    }

    /// <summary>
    /// Raises every count-derived property and rebuilds the profile rows. It runs after any change
    /// to _gameProfiles.
    /// </summary>
    private void NotifyGameProfileCountsChanged()
    {
        OnPropertyChanged(nameof(HasSavedGameProfiles));
        OnPropertyChanged(nameof(SavedGameProfileCount));
        OnPropertyChanged(nameof(ActiveGameProfileCount));
        OnPropertyChanged(nameof(GameProfileCountText));
        OnPropertyChanged(nameof(CanAddGameProfile));
        OnPropertyChanged(nameof(AddGameProfileToolTip));
        OnPropertyChanged(nameof(GameProfilesNotice));
        OnPropertyChanged(nameof(HasGameProfilesNotice));
        RebuildGameProfileRows();
    }

    private void RefreshDevices()
    {
        RefreshDisplays();
        RefreshAudioDevices();
    }

    /// <summary>
    /// Builds the display list: an automatic entry with an empty id comes first, then the connected
    /// displays with the default one marked primary, then the saved display as an unavailable entry
    /// if it is no longer connected. Displays is synchronized under _refreshingDisplays, and only
    /// then is the selection normalized.
    /// </summary>
    public void RefreshDisplays()
    {
        IReadOnlyList<CaptureDeviceInfo> connected = DescribeDisplays(
            _deviceCatalog.GetDisplays());

        foreach (CaptureDeviceInfo display in connected)
        {
            // Names are kept after a display disconnects, so DescribeMissingDisplay can still
            // label it later.
            _knownDisplayNames[display.Id] = display.Name;
        }
        List<CaptureDeviceInfo> selectableDevices =
        [
            new(string.Empty, "Automatic · follow active game", IsAvailable: true, IsDefault: true)
        ];
        selectableDevices.AddRange(connected.Select(display =>
            display.IsDefault ? display with { Name = $"{display.Name} · primary" } : display));
        string? selectedDisplay = SelectedDisplayDeviceName;
        if (!string.IsNullOrWhiteSpace(selectedDisplay)
            && !selectableDevices.Any(display =>
                string.Equals(display.Id, selectedDisplay, StringComparison.OrdinalIgnoreCase)))
        {
            selectableDevices.Add(new CaptureDeviceInfo(
                selectedDisplay,
                DescribeMissingDisplay(
                    selectedDisplay,
                    _knownDisplayNames.GetValueOrDefault(selectedDisplay)),
                IsAvailable: false));
        }
        _refreshingDisplays = true;
        try
        {
            AudioDeviceOption.Synchronize(Displays, selectableDevices);
        }
        finally
        {
            _refreshingDisplays = false;
        }
        // An empty selection means automatic and is left as it is. A non-empty one is rewritten to
        // the casing of the matching list entry.
        if (!string.IsNullOrWhiteSpace(SelectedDisplayDeviceName))
        {
            SelectedDisplayDeviceName = NormalizeSelectedDeviceId(
                SelectedDisplayDeviceName,
                Displays);
        }
        OnPropertyChanged(nameof(IsSelectedDisplayUnavailable));
    }

    /// <summary>
    /// Drops entries with a blank id and uses the trimmed id when the name is blank. Names shared
    /// by more than one display, compared without case, get a suffix: two "Monitor" entries with
    /// ids \\.\DISPLAY1 and \\.\DISPLAY2 become "Monitor · Display 1" and "Monitor · Display 2".
    /// Ids without a display number are appended as they stand.
    /// </summary>
    internal static IReadOnlyList<CaptureDeviceInfo> DescribeDisplays(
        IReadOnlyList<CaptureDeviceInfo> displays)
    {
        CaptureDeviceInfo[] named = displays
            .Where(display => !string.IsNullOrWhiteSpace(display.Id))
            .Select(display => display with
            {
                Name = string.IsNullOrWhiteSpace(display.Name)
                    ? display.Id.Trim()
                    : display.Name.Trim()
            })
            .ToArray();
        return named.Select(display =>
        {
            bool duplicateName = named.Count(other =>
                string.Equals(other.Name, display.Name, StringComparison.OrdinalIgnoreCase)) > 1;
            return duplicateName
                ? display with { Name = $"{display.Name} · {DescribeDisplayNumber(display.Id) ?? display.Id}" }
                : display;
        }).ToArray();
    }

    /// <summary>
    /// Prefers the remembered name, then "Display N", then "Saved display", and adds the number
    /// unless the base name already contains it. For \\.\DISPLAY3, a remembered name "Monitor"
    /// gives "Monitor · Display 3 · not connected", and no remembered name gives "Display 3 · not
    /// connected".
    /// </summary>
    internal static string DescribeMissingDisplay(string deviceName, string? knownName)
    {
        string? number = DescribeDisplayNumber(deviceName);
        string baseName = !string.IsNullOrWhiteSpace(knownName) ? knownName.Trim() : number ?? "Saved display";
        return number is null || baseName.Contains(
            number,
            StringComparison.OrdinalIgnoreCase)
            ? $"{baseName} · not connected"
            : $"{baseName} · {number} · not connected";
    }

    /// <summary>
    /// The prefix is matched without case, and the rest must be plain digits (NumberStyles.None
    /// allows no sign or spaces). \\.\DISPLAY02 gives "Display 2"; a bare \\.\DISPLAY or a
    /// non-numeric suffix gives null.
    /// </summary>
    internal static string? DescribeDisplayNumber(string deviceName)
    {
        ReadOnlySpan<char> value = deviceName.Trim();
        if (!value.StartsWith(@"\\.\DISPLAY", StringComparison.OrdinalIgnoreCase)
            || !int.TryParse(
                value[@"\\.\DISPLAY".Length..],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out int number))
        {
            return null;
        }
        return $"Display {number}";
    }

    /// <summary>
    /// Queries outputs and microphones. The microphone list is reused for voice when both catalogs
    /// are the same instance, so the devices are not queried twice. Names are remembered before
    /// syncing, so an unavailable saved device can be labelled. All three collections sync under
    /// _refreshingAudioDevices, and the selections are normalized after the flag is cleared.
    /// </summary>
    public void RefreshAudioDevices()
    {
        IReadOnlyList<CaptureDeviceInfo> outputs = _deviceCatalog.GetAudioOutputs();
        IReadOnlyList<CaptureDeviceInfo> microphones = _deviceCatalog.GetMicrophones();
        IReadOnlyList<CaptureDeviceInfo> voiceMicrophones =
            ReferenceEquals(_voiceDeviceCatalog, _deviceCatalog)
                ? microphones
                : _voiceDeviceCatalog.GetMicrophones();
        RememberDeviceNames(outputs);
        RememberDeviceNames(microphones);
        RememberDeviceNames(voiceMicrophones);
        _refreshingAudioDevices = true;
        try
        {
            SynchronizeDevices(
                AudioOutputDevices,
                new CaptureDeviceInfo(
                    string.Empty,
                    DefaultDeviceLabel("Default output", outputs, "Default output (follows Windows)"),
                    IsAvailable: true,
                    IsDefault: true),
                outputs,
                SelectedAudioOutputDeviceId,
                "Saved output device");
            SynchronizeDevices(
                Microphones,
                new CaptureDeviceInfo(
                    string.Empty,
                    DefaultDeviceLabel("Default microphone", microphones),
                    IsAvailable: true,
                    IsDefault: true),
                microphones,
                SelectedMicrophoneDeviceId,
                "Saved microphone");
            SynchronizeDevices(
                VoiceMicrophones,
                new CaptureDeviceInfo(
                    string.Empty,
                    DefaultDeviceLabel("Default microphone", voiceMicrophones),
                    IsAvailable: true,
                    IsDefault: true),
                voiceMicrophones,
                SelectedVoiceMicrophoneDeviceId,
                "Saved microphone");
        }
        finally
        {
            _refreshingAudioDevices = false;
        }

        SelectedAudioOutputDeviceId = NormalizeSelectedDeviceId(
            SelectedAudioOutputDeviceId,
            AudioOutputDevices);
        SelectedMicrophoneDeviceId = NormalizeSelectedDeviceId(
            SelectedMicrophoneDeviceId,
            Microphones);
        SelectedVoiceMicrophoneDeviceId = NormalizeSelectedDeviceId(
            SelectedVoiceMicrophoneDeviceId,
            VoiceMicrophones);
        OnPropertyChanged(nameof(IsSelectedAudioOutputUnavailable));
        OnPropertyChanged(nameof(IsSelectedMicrophoneUnavailable));
    }

    /// <summary>
    /// Uses the first default device that has both an id and a name, giving for example "Default
    /// microphone · Headset". With no such device, the result is unknownLabel if one is given,
    /// otherwise the label.
    /// </summary>
    internal static string DefaultDeviceLabel(
        string label,
        IReadOnlyList<CaptureDeviceInfo> connected,
        string? unknownLabel = null)
    {
        CaptureDeviceInfo? device = connected.FirstOrDefault(device =>
            device.IsDefault
            && !string.IsNullOrWhiteSpace(device.Id)
            && !string.IsNullOrWhiteSpace(device.Name));
        return device != null ? $"{label} · {device.Name.Trim()}" : unknownLabel ?? label;
    }

    /// <summary>
    /// Order is fixed: the default entry with an empty id, then connected devices with a non-blank
    /// id, then the saved device if it is missing.
    /// </summary>
    private void SynchronizeDevices(
        ObservableCollection<AudioDeviceOption> options,
        CaptureDeviceInfo defaultDevice,
        IReadOnlyList<CaptureDeviceInfo> connected,
        string savedDeviceId,
        string unavailableName)
    {
        List<CaptureDeviceInfo> devices = [defaultDevice];
        devices.AddRange(connected.Where(device => !string.IsNullOrWhiteSpace(device.Id)));
        AddUnavailableSavedDevice(devices, savedDeviceId, unavailableName);
        AudioDeviceOption.Synchronize(options, devices);
    }

    /// <summary>
    /// Output and microphone names share one dictionary keyed by id. A later list overwrites an
    /// earlier name for the same id, and entries are never removed.
    /// </summary>
    private void RememberDeviceNames(IReadOnlyList<CaptureDeviceInfo> devices)
    {
        foreach (CaptureDeviceInfo device in devices)
        {
            if (!string.IsNullOrWhiteSpace(device.Id)
                && !string.IsNullOrWhiteSpace(device.Name))
            {
                _knownAudioDeviceNames[device.Id] = device.Name;
            }
        }
    }

    /// <summary>
    /// True only when the selection is non-blank and the list holds a matching entry marked
    /// unavailable. A selection with no entry at all gives false.
    /// </summary>
    private static bool IsSavedDeviceUnavailable(
        IEnumerable<AudioDeviceOption> devices,
        string selectedDeviceId) =>
        !string.IsNullOrWhiteSpace(selectedDeviceId)
        && devices.Any(device =>
            !device.IsAvailable
            && string.Equals(device.Id, selectedDeviceId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Skips blank ids and ids already listed, compared without case. Otherwise it appends an
    /// unavailable entry named from the remembered name, or from the generic name, for example
    /// "Saved microphone · not connected".
    /// </summary>
    private void AddUnavailableSavedDevice(
        List<CaptureDeviceInfo> devices,
        string savedDeviceId,
        string unavailableName)
    {
        if (string.IsNullOrWhiteSpace(savedDeviceId)
            || devices.Any(device => string.Equals(
                device.Id,
                savedDeviceId,
                StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        string name = _knownAudioDeviceNames.TryGetValue(savedDeviceId, out string? knownName)
            ? knownName
            : unavailableName;
        devices.Add(new CaptureDeviceInfo(
            savedDeviceId,
            $"{name} · not connected",
            IsAvailable: false));
    }

    internal static string NormalizeSelectedDeviceId(
        string? selectedDeviceId,
        IEnumerable<CaptureDeviceInfo> devices) =>
        NormalizeSelectedDeviceId(selectedDeviceId, devices.Select(device => device.Id));

    internal static string NormalizeSelectedDeviceId(
        string? selectedDeviceId,
        IEnumerable<AudioDeviceOption> devices) =>
        NormalizeSelectedDeviceId(selectedDeviceId, devices.Select(device => device.Id));

    /// <summary>
    /// A blank selection becomes empty. A selection that matches without case returns the list's
    /// own spelling, so "abc" against "ABC" gives "ABC". With no match, the selection is kept
    /// unchanged, so a disconnected device stays selected.
    /// </summary>
    private static string NormalizeSelectedDeviceId(
        string? selectedDeviceId,
        IEnumerable<string> deviceIds)
    {
        if (string.IsNullOrWhiteSpace(selectedDeviceId))
        {
            return string.Empty;
        }
        return deviceIds.FirstOrDefault(id =>
            string.Equals(id, selectedDeviceId, StringComparison.OrdinalIgnoreCase))
            ?? selectedDeviceId;
    }

    /// <summary>
    /// _disposed is checked both before queuing and inside the callback, because disposal can
    /// happen between the two.
    /// </summary>
    private void OnRecorderStatusChanged(
        object? sender,
        RecorderStatusSnapshot snapshot)
    {
        if (_disposed)
        {
            return;
        }

        RunOnInterfaceThreadAsync(() =>
        {
            if (_disposed)
            {
                return;
            }
            // The previous snapshot must be read here, before _lastRecorderStatus is overwritten,
            // because the change checks at the end compare against it.
            RecorderStatusSnapshot previous = _lastRecorderStatus;
            RecordingState = snapshot.State;
            string gameName = DescribeStatusGame(snapshot);
            string gameProcess = DescribeStatusProcess(snapshot);
            ActiveGame = gameName;
            ApplyGameProfileContext(gameName, gameProcess);
            // The snapshot counts as having an active profile whenever ActiveProfile is non-blank.
            int replayDuration = ResolveAppliedReplaySeconds(
                _settings,
                gameName,
                gameProcess,
                !string.IsNullOrWhiteSpace(snapshot.ActiveProfile),
                snapshot.ActiveProfile,
                snapshot.ActiveProfileId);
            CapturePerformanceMessage = snapshot.Performance?.Warning ?? string.Empty;
            HasCapturePerformanceWarning = snapshot.Performance?.IsStruggling ?? false;
            _lastRecorderStatus = snapshot;
            RefreshAv1Offer();
            ApplyMicrophoneHealth(snapshot);
            ShowRecorderStatusText(snapshot, replayDuration);
            _bufferReadinessState = snapshot.State;
            // A negative buffered duration or replay length is clamped to 0. These values are
            // stored with a Stopwatch timestamp taken on receipt, and RefreshBufferReadiness then
            // runs on them.
            _reportedBufferedSeconds = Math.Max(
                0,
                snapshot.BufferedDuration.TotalSeconds);
            _bufferReplaySeconds = Math.Max(0, replayDuration);
            _bufferReadinessTimestamp = Stopwatch.GetTimestamp();
            RefreshBufferReadiness();
            if (ChangesRecordingSettingsNow(previous, snapshot))
            {
                RaiseRecordingSettingsNowChanged();
            }
            // The display notice depends on both the state and the active display, and the display
            // is compared without case.
            if (previous.State != snapshot.State
                || !string.Equals(
                    previous.ActiveDisplay,
                    snapshot.ActiveDisplay,
                    StringComparison.OrdinalIgnoreCase))
            {
                OnPropertyChanged(nameof(SelectedDisplayNotice));
            }
        });
    }
    /// <summary>
    /// Game and profile fields are compared with case, while process and display are compared
    /// without it. Encoding counts only while recording or saving. Going from Recording to Saving
    /// with the same encoding is no change, but leaving both states while an encoding is set is a
    /// change, because the shown value becomes null.
    /// </summary>
    internal static bool ChangesRecordingSettingsNow(
        RecorderStatusSnapshot previous,
        RecorderStatusSnapshot next) =>
        !string.Equals(previous.ActiveGame, next.ActiveGame, StringComparison.Ordinal)
        || !string.Equals(previous.ActiveProcess, next.ActiveProcess, StringComparison.OrdinalIgnoreCase)
        || !string.Equals(previous.ActiveProfile, next.ActiveProfile, StringComparison.Ordinal)
        || !string.Equals(previous.ActiveProfileId, next.ActiveProfileId, StringComparison.Ordinal)
        || !string.Equals(previous.ActiveDisplay, next.ActiveDisplay, StringComparison.OrdinalIgnoreCase)
        || EncodingShown(previous) != EncodingShown(next);

    private static RecordingEncodingNow? EncodingShown(
        RecorderStatusSnapshot status) =>
        status.State is RecordingState.Recording or RecordingState.Saving
            ? status.Encoding
            : null;
}
