/*
 * Turns recorder status snapshots into the status card, buffer readiness readouts, microphone
 * warning and shortcut problem text, and routes saved-media and library-folder events into a
 * background reconciliation worker. A save failure held by HoldSaveFailure overrides the status
 * card until the recorder leaves Recording or SaveFailureHoldTime passes. _shownSaveHint records
 * the hint last put on the card, so a later shortcut registration change can rewrite it only while
 * it is still displayed. Replay length and quality text come from settings resolved through the
 * active game profile, and the quality text is cached until RaiseRecordingSettingsNowChanged
 * clears it. Library changes bump _libraryMutationVersion and go through
 * ScheduleLibraryReconciliation, which starts at most one worker at a time under
 * _libraryReconciliationLock.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Flashback.App.Services;
using Flashback.App.Windows;
using Flashback.Core.Models;
using Flashback.Core.Services;
using Flashback.Infrastructure.Media;
using Microsoft.Win32;
using Velopack;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;
using MediaBrushes = System.Windows.Media.Brushes;

namespace Flashback.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    private void ShowRecorderStatusText(RecorderStatusSnapshot snapshot, int activeReplaySeconds)
    {
        // Reset on every call, so _shownSaveHint holds a value only when this call puts the save
        // hint on the card; SetShortcutRegistration relies on that.
        _shownSaveHint = null;
        // A held failure expires once the recorder is no longer Recording, or once the hold time
        // has passed. If SaveFailureHoldTime is 10 s, a status update 12 s after the failure
        // clears it here.
        if (_heldSaveFailure is not null &&
            (snapshot.State != RecordingState.Recording || Stopwatch.GetElapsedTime(_heldSaveFailureTimestamp) >= SaveFailureHoldTime))
        {
            _heldSaveFailure = null;
        }

        // While a failure is held, it replaces the whole card, and the normal title and detail
        // below are skipped.
        if (_heldSaveFailure is string failure)
        {
            StatusTitle = "Replay could not be saved";
            StatusDetail = failure;
            return;
        }

        StatusTitle = snapshot.State switch
        {
            RecordingState.Recording when IsDesktopContext(ActiveGame) => "Replay is ready",
            RecordingState.Recording => $"{ActiveGame} is covered",
            RecordingState.Saving => "Saving your replay",
            RecordingState.Starting => "Starting the replay buffer",
            RecordingState.Stopping => "Pausing the replay buffer",
            RecordingState.Faulted => "Recorder needs attention",
            _ => "Replay buffer is paused"
        };

        // Detail priority while recording: the exclusive full-screen tip, then the profile notice,
        // then the save hint. Any other state gets the generic per-state text or the recorder's
        // own message.
        if (snapshot.State == RecordingState.Recording && !string.IsNullOrWhiteSpace(snapshot.BlindCaptureGame))
        {
            StatusDetail = BlindCaptureTip(snapshot.BlindCaptureGame);
        }
        else if (snapshot.State == RecordingState.Recording && !string.IsNullOrWhiteSpace(snapshot.ProfileNotice))
        {
            StatusDetail = snapshot.ProfileNotice!;
        }
        else if (snapshot.State == RecordingState.Recording)
        {
            // Stored so a later shortcut change can tell whether the card still shows this exact
            // hint.
            _shownSaveHint = DescribeSaveHint(snapshot, activeReplaySeconds);
            StatusDetail = _shownSaveHint;
        }
        else
        {
            StatusDetail = DescribeRecorderStatusDetail(snapshot.State, snapshot.Message);
        }
    }

    /// <summary>
    /// A shortcut problem takes the place of the press-to-save text. The audio notice is appended
    /// in both cases, so a broken shortcut and an audio issue can both appear together.
    /// </summary>
    private string DescribeSaveHint(RecorderStatusSnapshot snapshot, int activeReplaySeconds) =>
        AppendAudioNotice(SaveShortcutProblem ?? (IsDesktopContext(ActiveGame)
            ? $"Press {ShortcutDisplay.Format(ActiveSaveHotkey)} anytime to save the last {FormatReplayLengthLong(activeReplaySeconds)}."
            : $"Press {ShortcutDisplay.Format(ActiveSaveHotkey)} to save a replay. It will be filed under {ActiveGame}."), snapshot.AudioNotice);

    /// <summary>
    /// How long a save failure holds over the status card.
    /// </summary>
    internal TimeSpan SaveFailureHoldTime { get; set; }

    /// <summary>
    /// A blank or null message is replaced by a generic sentence. The Stopwatch timestamp is what
    /// ShowRecorderStatusText compares against SaveFailureHoldTime. The card is updated at once
    /// instead of waiting for the next status snapshot.
    /// </summary>
    private void HoldSaveFailure(string? message)
    {
        _heldSaveFailure = string.IsNullOrWhiteSpace(message) ? "Flashback could not save that replay." : message;
        _heldSaveFailureTimestamp = Stopwatch.GetTimestamp();
        StatusTitle = "Replay could not be saved";
        StatusDetail = _heldSaveFailure;
    }

    public void SetShortcutRegistration(bool saveRegistered, bool saveWaiting, bool screenshotRegistered, bool screenshotWaiting)
    {
        // Returns without work after disposal or when all four flags are unchanged, so repeated
        // identical reports raise no property notifications.
        if (_disposed
            || (_isSaveShortcutRegistered == saveRegistered && _isSaveShortcutWaiting == saveWaiting
                && _isScreenshotShortcutRegistered == screenshotRegistered && _isScreenshotShortcutWaiting == screenshotWaiting))
        {
            return;
        }

        _isSaveShortcutRegistered = saveRegistered;
        _isSaveShortcutWaiting = saveWaiting;
        _isScreenshotShortcutRegistered = screenshotRegistered;
        _isScreenshotShortcutWaiting = screenshotWaiting;

        RaiseShortcutStateChanged();

        // Rewrites the detail only while recording and only if the card still shows the hint
        // produced earlier. A held failure, profile notice or blind-capture tip on the card is
        // left alone.
        if (_lastRecorderStatus.State == RecordingState.Recording &&
            _shownSaveHint is string hint &&
            string.Equals(StatusDetail, hint, StringComparison.Ordinal))
        {
            // Recomputed with the current profile-resolved replay length, and stored again so the
            // next shortcut change can still match it.
            StatusDetail = _shownSaveHint = DescribeSaveHint(_lastRecorderStatus, ResolveReplaySecondsNow());
        }
    }

    public bool IsSaveShortcutActive => _isSaveShortcutRegistered;
    public bool IsScreenshotShortcutActive => _isScreenshotShortcutRegistered;
    /// <summary>
    /// The "off" suffix depends only on the registered flag; waiting and unregistered read the same
    /// here.
    /// </summary>
    public string SaveShortcutCaption => IsSaveShortcutActive ? "replay" : "replay · off";
    public string ScreenshotShortcutCaption => IsScreenshotShortcutActive ? "screenshot" : "screenshot · off";
    /// <summary>
    /// Null when the save shortcut is registered; otherwise text explaining why it is off.
    /// </summary>
    public string? SaveShortcutProblem =>
        DescribeShortcutProblem(ActiveSaveHotkey, _isSaveShortcutRegistered, _isSaveShortcutWaiting, "save");

    public string? ScreenshotShortcutProblem
    {
        get
        {
            if (_isScreenshotShortcutRegistered)
            {
                return null;
            }

            // Only when the screenshot shortcut is not registered, a clash with the save hotkey is
            // reported first; otherwise the generic reason from DescribeShortcutProblem is used.
            return App.DescribeDuplicateShortcut(ActiveSaveHotkey, ActiveScreenshotHotkey)
                ?? DescribeShortcutProblem(ActiveScreenshotHotkey, _isScreenshotShortcutRegistered, _isScreenshotShortcutWaiting, "screenshot");
        }
    }

    /// <summary>
    /// Returns null for a registered shortcut. A display value of "Not set" means no key was
    /// chosen. Otherwise the waiting flag separates a key that is temporarily taken from one that
    /// can't be used at all.
    /// </summary>
    internal static string? DescribeShortcutProblem(string shortcut, bool registered, bool waiting, string action)
    {
        if (registered)
        {
            return null;
        }

        var display = ShortcutDisplay.Format(shortcut);
        if (display == "Not set")
        {
            return $"The {action} shortcut isn't set. Choose a key in Settings.";
        }

        return waiting
            ? $"{display} is taken by Windows or another app, so the {action} shortcut is off for now. Flashback keeps trying, or you can choose another key in Settings."
            : $"{display} can't be used as the {action} shortcut. Choose another key in Settings.";
    }

    /// <summary>
    /// Raises every property derived from the four shortcut flags, so bindings for captions and
    /// problem text refresh together.
    /// </summary>
    private void RaiseShortcutStateChanged()
    {
        OnPropertyChanged(nameof(IsSaveShortcutActive));
        OnPropertyChanged(nameof(IsScreenshotShortcutActive));
        OnPropertyChanged(nameof(SaveShortcutCaption));
        OnPropertyChanged(nameof(ScreenshotShortcutCaption));
        OnPropertyChanged(nameof(SaveShortcutProblem));
        OnPropertyChanged(nameof(ScreenshotShortcutProblem));
    }

    private void ApplyMicrophoneHealth(RecorderStatusSnapshot snapshot)
    {
        // Message is assigned before the warning flag, so a binding reacting to the flag already
        // sees the matching text.
        var (hasWarning, message) = ResolveMicrophoneHealth(snapshot);
        MicrophoneHealthMessage = message;
        HasMicrophoneHealthWarning = hasWarning;
    }

    /// <summary>
    /// Microphone health counts only while Recording or Saving; in other states any stale health
    /// data is ignored. A warning needs both IsDroppingAudio and non-empty warning text; otherwise
    /// the result is (false, empty string).
    /// </summary>
    internal static (bool HasWarning, string Message) ResolveMicrophoneHealth(RecorderStatusSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        MicrophoneHealthSnapshot? health = snapshot.State is RecordingState.Recording or RecordingState.Saving
            ? snapshot.MicrophoneHealth
            : null;
        return health is { IsDroppingAudio: true, Warning.Length: > 0 }
            ? (true, health.Warning)
            : (false, string.Empty);
    }

    internal static string DescribeRecorderStatusDetail(RecordingState state, string? message)
    {
        // A non-blank recorder message always wins over the built-in per-state wording.
        if (!string.IsNullOrWhiteSpace(message))
        {
            return message;
        }

        return state switch
        {
            RecordingState.Starting => "Getting capture ready. Saves work as soon as it starts.",
            RecordingState.Saving => "Recording keeps going while the clip is written.",
            RecordingState.Stopping => "Finishing the last segment before the buffer pauses.",
            RecordingState.Faulted => "Choose Start buffer to try again. Capture options are in Settings if it keeps happening.",
            _ => "Choose Start buffer to keep your last moments ready to save."
        };
    }

    internal static string BlindCaptureTip(string game) =>
        $"{game} looks like it's in exclusive full-screen mode, so clips would only show a frozen frame. Switch it to Borderless Window (or Windowed) in its video settings.";

    /// <summary>
    /// Joins the two with a single space; a blank or null notice leaves the detail unchanged.
    /// </summary>
    internal static string AppendAudioNotice(string detail, string? audioNotice) =>
        string.IsNullOrWhiteSpace(audioNotice) ? detail : $"{detail} {audioNotice}";

    /// <summary>
    /// Comparison ignores case, so "Game.exe" and "game.exe" do not trigger a refresh. Two nulls
    /// compare equal, but null and an empty string do not.
    /// </summary>
    internal static bool ShouldRefreshGameProfileContext(string? currentGame, string? currentProcess, string? nextGame, string? nextProcess) =>
        !string.Equals(currentGame, nextGame, StringComparison.OrdinalIgnoreCase)
        || !string.Equals(currentProcess, nextProcess, StringComparison.OrdinalIgnoreCase);

    internal static int ResolveAppliedReplaySeconds(
        RecordingSettings appliedSettings,
        string? activeGame,
        string? activeProcess,
        bool activeProfileApplied,
        string? activeProfileName = null,
        string? activeProfileId = null)
    {
        ArgumentNullException.ThrowIfNull(appliedSettings);
        // A resolved profile's duration is used as it stands; only the base setting is clamped to
        // 15..86400 seconds. A base of 10 gives 15, and a base of 100000 gives 86400.
        return ResolveAppliedProfileSettings(appliedSettings, activeGame, activeProcess, activeProfileApplied, activeProfileName, activeProfileId)?.ClipDurationSeconds
            ?? Math.Clamp(appliedSettings.ClipDurationSeconds, 15, 86400);
    }

    /// <summary>
    /// Returns null unless a profile is applied. Tries three lookups in order: the current game and
    /// process, the profile id, then the profile name. The first one that GameProfileResolver
    /// reports as applied supplies the effective settings.
    /// </summary>
    internal static RecordingSettings? ResolveAppliedProfileSettings(
        RecordingSettings appliedSettings,
        string? activeGame,
        string? activeProcess,
        bool activeProfileApplied,
        string? activeProfileName = null,
        string? activeProfileId = null)
    {
        ArgumentNullException.ThrowIfNull(appliedSettings);
        if (!activeProfileApplied)
        {
            return null;
        }

        // Blank inputs fall back to the desktop context, matching DescribeStatusGame and
        // DescribeStatusProcess.
        var game = string.IsNullOrWhiteSpace(activeGame) ? "Desktop" : activeGame;
        var process = string.IsNullOrWhiteSpace(activeProcess) ? "desktop" : GameRecordingProfile.NormalizeProcessName(activeProcess);
        var resolution = GameProfileResolver.Resolve(appliedSettings, appliedSettings.GameProfiles, new GameContext(game, game, process, DateTimeOffset.UtcNow));
        if (resolution.ProfileApplied)
        {
            return resolution.EffectiveSettings;
        }

        // The id lookup considers only enabled profiles with at least one process name, matched by
        // exact ordinal id. It resolves against a profile set holding just that profile, with its
        // first process name as the context.
        if (!string.IsNullOrWhiteSpace(activeProfileId) && appliedSettings.GameProfiles is { } profiles)
        {
            var profileById = (profiles.Profiles ?? Array.Empty<GameRecordingProfile>()).FirstOrDefault(profile =>
                profile is { Enabled: true }
                && (profile.ProcessNames ?? Array.Empty<string>()).Count > 0
                && string.Equals(profile.Id, activeProfileId, StringComparison.Ordinal));
            if (profileById is not null)
            {
                var idResolution = GameProfileResolver.Resolve(
                    appliedSettings,
                    profiles with { Profiles = [profileById] },
                    new GameContext(
                        profileById.GameName.Trim(),
                        profileById.GameName.Trim(),
                        GameRecordingProfile.NormalizeProcessName(profileById.ProcessNames[0]),
                        DateTimeOffset.UtcNow));
                if (idResolution.ProfileApplied)
                {
                    return idResolution.EffectiveSettings;
                }
            }
        }

        // The name lookup trims both sides and ignores case. Unlike the id lookup, it resolves
        // against the full profile set, using the matched profile's first process name.
        var profileByName = string.IsNullOrWhiteSpace(activeProfileName)
            ? null
            : (appliedSettings.GameProfiles?.Profiles ?? Array.Empty<GameRecordingProfile>()).FirstOrDefault(profile =>
                profile is { Enabled: true }
                && (profile.ProcessNames ?? Array.Empty<string>()).Count > 0
                && string.Equals(profile.GameName?.Trim(), activeProfileName!.Trim(), StringComparison.OrdinalIgnoreCase));
        if (profileByName is null)
        {
            return null;
        }

        var nameResolution = GameProfileResolver.Resolve(
            appliedSettings,
            appliedSettings.GameProfiles,
            new GameContext(
                profileByName.GameName.Trim(),
                profileByName.GameName.Trim(),
                GameRecordingProfile.NormalizeProcessName(profileByName.ProcessNames[0]),
                DateTimeOffset.UtcNow));
        return nameResolution.ProfileApplied ? nameResolution.EffectiveSettings : null;
    }

    /// <summary>
    /// Falls back to the global settings when no profile resolves. A profile counts as applied
    /// whenever the status names one.
    /// </summary>
    private RecordingSettings ResolveRecordingSettingsNow()
    {
        var status = _lastRecorderStatus;
        return ResolveAppliedProfileSettings(
                   _settings,
                   DescribeStatusGame(status),
                   DescribeStatusProcess(status),
                   !string.IsNullOrWhiteSpace(status.ActiveProfile),
                   status.ActiveProfile,
                   status.ActiveProfileId)
               ?? _settings;
    }

    /// <summary>
    /// Uses the same inputs as ResolveRecordingSettingsNow, so the replay length shown matches the
    /// settings used for quality text.
    /// </summary>
    private int ResolveReplaySecondsNow()
    {
        var status = _lastRecorderStatus;
        return ResolveAppliedReplaySeconds(
            _settings,
            DescribeStatusGame(status),
            DescribeStatusProcess(status),
            !string.IsNullOrWhiteSpace(status.ActiveProfile),
            status.ActiveProfile,
            status.ActiveProfileId);
    }

    private static string DescribeStatusGame(RecorderStatusSnapshot status) =>
        string.IsNullOrWhiteSpace(status.ActiveGame) ? "Desktop" : status.ActiveGame;

    private static string DescribeStatusProcess(RecorderStatusSnapshot status) =>
        string.IsNullOrWhiteSpace(status.ActiveProcess) ? "desktop" : GameRecordingProfile.NormalizeProcessName(status.ActiveProcess);

    private void RaiseRecordingSettingsNowChanged()
    {
        // Clears the memoized quality text so the next read of a quality property recomputes it
        // from the current status and profile.
        _recordingQualityNow = null;
        OnPropertyChanged(nameof(ReplayLengthDisplayText));
        OnPropertyChanged(nameof(RecordingQualitySummary));
        OnPropertyChanged(nameof(RecordingQualityToolTip));
        OnPropertyChanged(nameof(CaptureMethodDescription));
        OnPropertyChanged(nameof(SelectedDisplayNotice));
    }

    /// <summary>
    /// Memoized in _recordingQualityNow; only RaiseRecordingSettingsNowChanged resets it.
    /// </summary>
    private RecordingQualityText ResolveRecordingQualityNow()
    {
        if (_recordingQualityNow is { } cached)
        {
            return cached;
        }

        var recording = ResolveRecordingSettingsNow();
        var quality = DescribeRecordingQuality(
            recording,
            SelectRecordingCodec(recording, _codecCapabilities, _lastRecorderStatus, key => _av1Probe?.GetCached(key)),
            EncodingShown(_lastRecorderStatus));
        _recordingQualityNow = quality;
        return quality;
    }

    internal static RecordingQualityText DescribeRecordingQuality(
        RecordingSettings recording,
        RecorderCodecSelection selection,
        RecordingEncodingNow? recordingNow = null)
    {
        // The configured line lists resolution, FPS, bitrate and codec; with Automatic preference
        // the codec is shown as "Auto (codec)".
        var codec = RecorderCodecSelector.DescribeCodec(selection.ActiveCodec);
        var isAuto = recording.VideoCodecPreference == CaptureVideoCodecPreference.Automatic;
        var configured = $"{FormatResolution(recording.OutputResolution)} · {recording.FramesPerSecond} FPS · {recording.BitrateMbps} Mbps · {(isAuto ? $"Auto ({codec})" : codec)}";

        // Live encoding details replace the configured line when the recorder encodes on the CPU
        // or reports a codec whose description differs from the selected one. If nothing differs,
        // the configured line is used.
        if (recordingNow is not null && (recordingNow.OnCpu || !string.Equals(recordingNow.Codec, codec, StringComparison.Ordinal)))
        {
            var encoder = recordingNow.OnCpu ? $"{recordingNow.Codec}, CPU" : recordingNow.Codec;
            var actual = $"{FormatResolution(recordingNow.Resolution)} · {recordingNow.FramesPerSecond} FPS · {recordingNow.BitrateMbps} Mbps · {(isAuto ? $"Auto ({encoder})" : recordingNow.OnCpu ? $"{recordingNow.Codec} (CPU)" : recordingNow.Codec)}";
            // An explicit note from the recorder wins; otherwise CPU encoding gets a default
            // explanation. The second text adds "Your settings" only when the recorder supplied
            // its own note.
            var note = recordingNow.Note
                ?? (recordingNow.OnCpu ? "Windows offered no graphics card encoder for this recording, so the CPU encodes it." : null);
            return new RecordingQualityText(
                actual,
                note is null
                    ? actual
                    : recordingNow.Note is null
                        ? $"{actual}. {note}"
                        : $"{actual}. {note} Your settings: {configured}.");
        }

        // When the selector fell back from the preferred codec, its summary is appended to the
        // second text but not to the short line.
        return new RecordingQualityText(configured, selection.FellBack ? $"{configured}. {selection.Summary}" : configured);
    }

    internal static RecorderCodecSelection SelectRecordingCodec(
        RecordingSettings recording,
        RecorderCodecCapabilities capabilities,
        RecorderStatusSnapshot status,
        Func<Av1ProbeKey, Av1RecordingSupport?> cachedAv1)
    {
        // Only an AV1 preference needs the cached probe result; every other preference is selected
        // from the capabilities as given.
        if (recording.VideoCodecPreference != CaptureVideoCodecPreference.Av1)
        {
            return RecorderCodecSelector.Select(recording.VideoCodecPreference, capabilities, 0);
        }

        var probeSettings = recording;
        // If no display is configured but the status names a Windows device path starting with
        // \\.\, the probe key is built with that display, so the cached AV1 result matches the
        // screen actually in use.
        if (string.IsNullOrWhiteSpace(recording.DisplayDeviceName)
            && status.ActiveDisplay is string display
            && display.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            probeSettings = recording with { DisplayDeviceName = display };
        }

        // Replaces only the AV1 entry of the capabilities with the cached probe result, which may
        // be null when nothing is cached for that key.
        return RecorderCodecSelector.Select(
            recording.VideoCodecPreference,
            capabilities with { Av1 = cachedAv1(Av1ProbeKey.From(probeSettings)) },
            0);
    }

    internal void ApplyGameProfileContext(string? nextGame, string? nextProcess)
    {
        // Refreshes the profile editor only when the game or process changes, ignoring case;
        // repeated reports of the same context are dropped.
        if (!ShouldRefreshGameProfileContext(_profileGameName, _profileGameProcess, nextGame, nextProcess))
        {
            return;
        }

        _profileGameName = nextGame;
        _profileGameProcess = nextProcess;
        RefreshActiveGameProfileEditor();
    }

    private void RefreshBufferReadiness()
    {
        // A zero timestamp means no report has been recorded, so no growth is estimated.
        var elapsed = _bufferReadinessTimestamp == 0L ? TimeSpan.Zero : Stopwatch.GetElapsedTime(_bufferReadinessTimestamp);
        var buffered = EstimateBufferedSeconds(_bufferReadinessState, _reportedBufferedSeconds, elapsed, _bufferReplaySeconds);

        // Under one buffered second, or with no replay length, the text says the first segment is
        // still building. Otherwise, with 42.7 s buffered of 120, it floors to 42 and shows "42 of
        // 120 ready" in compact form.
        BufferedText = _bufferReadinessState switch
        {
            RecordingState.Stopped => "Paused",
            RecordingState.Stopping => "Stopping safely",
            RecordingState.Faulted => "Buffer unavailable",
            RecordingState.Starting => _lastRecorderStatus.IsWaiting ? "Waiting to start" : "Starting the buffer",
            RecordingState.Recording when buffered < 1d => "Building the first segment",
            _ when _bufferReplaySeconds <= 0 => "Building the first segment",
            _ => $"{FormatReplayLengthCompact((int)Math.Floor(buffered))} of {FormatReplayLengthCompact(_bufferReplaySeconds)} ready"
        };

        // Percent of the replay length filled, clamped to 0..100; 30 of 120 seconds gives 25.
        BufferProgressPercent = _bufferReplaySeconds <= 0 ? 0d : Math.Clamp(buffered / _bufferReplaySeconds * 100d, 0d, 100d);
        // Capped at the replay length, so the clock never shows more than the buffer can hold.
        var shownSeconds = _bufferReplaySeconds > 0 ? Math.Min(buffered, _bufferReplaySeconds) : 0d;
        BufferClockText = FormatBufferClock(shownSeconds);
        ReplayLengthAgoText = _bufferReplaySeconds > 0 ? FormatBufferClock(_bufferReplaySeconds) + " ago" : string.Empty;

        BufferClockDetail = _bufferReadinessState switch
        {
            RecordingState.Stopped => "Paused",
            RecordingState.Stopping => "Stopping safely",
            RecordingState.Faulted => "Buffer unavailable",
            _ when _bufferReplaySeconds <= 0 || buffered < 1d => "Building the first segment",
            _ => $"of {FormatBufferClock(_bufferReplaySeconds)} ready"
        };

        BufferPillText = _bufferReadinessState is RecordingState.Stopped or RecordingState.Stopping or RecordingState.Faulted
            ? string.Empty
            : _bufferReplaySeconds <= 0 || buffered < 1d
                ? "Starting"
                : $"{FormatBufferClock(shownSeconds)} ready";

        // The timer keeps ticking only while the estimate can still grow, and it is not re-enabled
        // after disposal.
        if (_bufferReadinessTimer is { } timer && !_disposed)
        {
            timer.IsEnabled = ShouldEstimateBuffer(_bufferReadinessState, _reportedBufferedSeconds, elapsed, _bufferReplaySeconds);
        }
    }

    private void OnBufferReadinessTimerTick(object? sender, EventArgs e) => RefreshBufferReadiness();

    internal bool IsBufferReadinessTimerRunning => _bufferReadinessTimer?.IsEnabled ?? false;

    /// <summary>
    /// True while Recording or Saving, within MaximumBufferEstimateSeconds of the last report, and
    /// before the buffer is full. With 100 s reported, 5 s elapsed and a 120 s replay, 105 &lt; 120
    /// gives true.
    /// </summary>
    internal static bool ShouldEstimateBuffer(RecordingState state, double reportedSeconds, TimeSpan elapsedSinceReport, int replaySeconds) =>
        state is RecordingState.Recording or RecordingState.Saving
        && elapsedSinceReport.TotalSeconds < MaximumBufferEstimateSeconds
        && reportedSeconds + elapsedSinceReport.TotalSeconds < replaySeconds;

    /// <summary>
    /// Non-capturing states and a non-positive replay length give 0. Starting uses the reported
    /// value with no growth. Recording and Saving add elapsed time capped at
    /// MaximumBufferEstimateSeconds, and the total is clamped to the replay length.
    /// </summary>
    internal static double EstimateBufferedSeconds(RecordingState state, double reportedSeconds, TimeSpan elapsedSinceReport, int replaySeconds)
    {
        if (state is not (RecordingState.Starting or RecordingState.Recording or RecordingState.Saving) || replaySeconds <= 0)
        {
            return 0d;
        }

        if (state == RecordingState.Starting)
        {
            return Math.Clamp(reportedSeconds, 0d, replaySeconds);
        }

        var estimatedGrowth = Math.Clamp(elapsedSinceReport.TotalSeconds, 0d, MaximumBufferEstimateSeconds);
        return Math.Clamp(reportedSeconds + estimatedGrowth, 0d, replaySeconds);
    }

    private void OnVoiceCommandStatusChanged(VoiceCommandStatusSnapshot snapshot)
    {
        if (_disposed)
        {
            return;
        }

        // Applies directly on the UI thread, or when there is no application dispatcher; otherwise
        // queues the update without awaiting it.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            ApplyVoiceCommandStatus(snapshot);
            return;
        }

        dispatcher.InvokeAsync(() => ApplyVoiceCommandStatus(snapshot));
    }

    private void OnClipSaved(object? sender, ClipItem clip) => AddSavedMedia(clip);

    private void OnScreenshotSaved(object? sender, ClipItem screenshot) => AddSavedMedia(screenshot);

    private void AddSavedMedia(ClipItem media)
    {
        if (_disposed)
        {
            return;
        }

        // Bumped atomically before the UI work is queued; the folder-change and time-zone paths
        // bump the same counter.
        Interlocked.Increment(ref _libraryMutationVersion);
        var immediateUpdate = RunOnInterfaceThreadAsync(() =>
        {
            // Checked again on the UI thread because disposal can happen between queuing and
            // running.
            if (_disposed)
            {
                return;
            }

            // A re-save of the same file path, ignoring case, replaces the old entry instead of
            // duplicating it, and the newest item goes to the top.
            var existing = Clips.FirstOrDefault(item => string.Equals(item.FilePath, media.FilePath, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                Clips.Remove(existing);
            }

            Clips.Insert(0, media);
            _savedInThisWindow = true;
            // Only a saved video clears a held save failure; a screenshot leaves the failure on
            // the card.
            if (media.IsVideo)
            {
                _heldSaveFailure = null;
            }

            // Describes only this item, since it is known to be the newest.
            LastSavedText = DescribeNewestCapture([media], DateTimeOffset.Now);
            UpdateLibrarySummary();
            RefreshGameFilters();
        });
        // Hands over the UI update task so an update that has not finished yet is kept as pending
        // work for the worker.
        ScheduleLibraryReconciliation(immediateUpdate);
    }

    internal void OnLocalTimeZoneChanged()
    {
        if (_disposed)
        {
            return;
        }

        Interlocked.Increment(ref _libraryMutationVersion);
        // No UI change is needed up front, so an already completed task is passed and only a
        // reconciliation is scheduled.
        ScheduleLibraryReconciliation(Task.CompletedTask);
    }

    private void OnLibraryFolderChanged(LibraryFolderChange change)
    {
        if (_disposed)
        {
            return;
        }

        Interlocked.Increment(ref _libraryMutationVersion);
        // A change that needs no rebind lets the recovery helper mark the monitor healthy, if it
        // can, and then reconciles.
        if (!change.RequiresRebind)
        {
            _libraryMonitorRecovery.TryMarkHealthyAfterStableInterval();
            ScheduleLibraryReconciliation(Task.CompletedTask);
            return;
        }

        // When automatic recovery can't begin, the monitor is disabled for this generation and any
        // pending rebind is cleared. When it can, the generation is kept for the worker to rebind.
        var recovering = _libraryMonitorRecovery.TryBeginAutomaticRecovery();
        if (!recovering)
        {
            _libraryFolderMonitor?.Disable(change.Generation);
        }

        ScheduleLibraryReconciliation(Task.CompletedTask, recovering ? change.Generation : null, !recovering);
    }

    /// <summary>
    /// Runs under the lock and checks disposal there, so no worker starts after shutdown. While a
    /// worker is running, a call only updates pending state and the schedule version; otherwise it
    /// starts a new worker.
    /// </summary>
    private void ScheduleLibraryReconciliation(Task immediateUpdate, long? monitorRebindGeneration = null, bool clearPendingMonitorRebind = false)
    {
        ArgumentNullException.ThrowIfNull(immediateUpdate);
        lock (_libraryReconciliationLock)
        {
            if (_disposed)
            {
                return;
            }

            // Clearing takes priority over a supplied generation.
            if (clearPendingMonitorRebind)
            {
                _pendingLibraryMonitorRebindGeneration = null;
            }
            else if (monitorRebindGeneration.HasValue)
            {
                _pendingLibraryMonitorRebindGeneration = monitorRebindGeneration;
            }

            // Only unfinished UI updates are kept; a completed one needs no follow-up.
            if (!immediateUpdate.IsCompletedSuccessfully)
            {
                _pendingLibraryImmediateUpdate = immediateUpdate;
            }

            _libraryReconciliationScheduleVersion++;
            if (_libraryReconciliationWorkerRunning)
            {
                return;
            }

            _libraryReconciliationWorkerRunning = true;
            // Each start gets a new generation number and is counted; the task is stored so
            // waiters can observe it.
            var workerGeneration = ++_libraryReconciliationWorkerGeneration;
            Interlocked.Increment(ref _libraryReconciliationWorkerStartCount);
            _libraryReconciliationTask = ReconcileLibraryWorkerAsync(workerGeneration, _libraryReconciliationShutdown.Token);
        }
    }

    internal Task WaitForPendingLibraryReconciliationAsync()
    {
        // Read under the lock so a caller never sees the task field while a new worker is being
        // assigned.
        lock (_libraryReconciliationLock)
        {
            return _libraryReconciliationTask;
        }
    }

    /// <summary>
    /// Waits for the current reconciliation task, ignoring cancellation or disposal errors only
    /// after disposal, while other exceptions propagate. It then briefly takes and releases the
    /// refresh lock, so any refresh that holds the lock finishes first.
    /// </summary>
    internal async Task WaitForLibraryIdleAsync()
    {
        Task reconciliation;
        lock (_libraryReconciliationLock)
        {
            reconciliation = _libraryReconciliationTask;
        }

        try
        {
            await reconciliation.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_disposed)
        {
        }
        catch (ObjectDisposedException) when (_disposed)
        {
        }

        await _libraryRefreshLock.WaitAsync().ConfigureAwait(false);
        _libraryRefreshLock.Release();
    }
}
