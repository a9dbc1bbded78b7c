/*
 * Carries the commands the settings and capture pages bind to and the members the other parts of
 * the view model call. ApplySettings copies a saved RecordingSettings into the form's backing
 * fields without raising change events, and SaveSettingsMutationAsync writes one change at a time
 * under a lock, then makes the stored result the new _settings. Removing captures, playing
 * feedback cues, formatting library summaries and opening paths all build on that saved state.
 * NavigationRequests turns page and shortcut requests into events that the window handles.
 */
using System.Diagnostics;
using System.Globalization;
using System.Media;
using System.Windows.Input;
using Flashback.App.Windows;
using Flashback.Core.Models;
using Flashback.Infrastructure.Media;

namespace Flashback.App.ViewModels;

// The commands the settings and capture pages bind to, and the members behind them that the other
// parts of the view model call: loading settings into the form, saving one change, sounds, paths.
public sealed partial class MainWindowViewModel
{
    /// <summary>The settings as last saved, not the form's pending changes.</summary>
    internal RecordingSettings SavedSettings => _settings;

    /// <summary>
    /// Listed in the same order as MicrophoneNoiseReductionStrengthOrder, which the static
    /// constructor builds below.
    /// </summary>
    private static readonly string[] MicrophoneNoiseReductionStrengthNames = ["Light", "Medium", "Full"];

    static MainWindowViewModel()
    {
        Av1CodecOption = new(CaptureVideoCodecPreference.Av1, "AV1");
        // The clip tools lookup is passed in as a delegate, so the constructor does not run the
        // search itself.
        ClipToolsMissing = new(() => FfmpegLocator.Find() is null);
        Av1SettingsCheckDelay = TimeSpan.FromSeconds(2);
        MicrophoneNoiseReductionStrengthOrder =
        [
            MicrophoneNoiseReductionStrength.Light,
            MicrophoneNoiseReductionStrength.Medium,
            MicrophoneNoiseReductionStrength.Full
        ];
        // A fixed sample game context built once, when the type is first used, so the naming
        // preview always has a game to show.
        NamingPreviewGame = new GameContext("VALORANT", "VALORANT", "VALORANT-Win64-Shipping", DateTimeOffset.Now);
        // These five are the properties NamingPreviewRows reads, and NamingOutputProperties lists
        // the two values computed from them.
        NamingInputProperties =
        [
            nameof(ClipFileNameTemplate), nameof(ScreenshotFileNameTemplate), nameof(ClipDurationSeconds),
            nameof(SortClipsIntoGameFolders), nameof(SortClipsIntoMonthFolders)
        ];
        NamingOutputProperties = [nameof(NamingPresetLabel), nameof(NamingPreviewRows)];
    }

    /// <summary>
    /// The commands are get-only with no initializer, so the instance constructor must assign each
    /// one.
    /// </summary>
    public ICommand SelectPresetCommand { get; }
    public ICommand ClearCustomSoundCommand { get; }
    public ICommand ResetInputOverlayCommand { get; }
    public ICommand EditInputOverlayCustomKeysCommand { get; }
    public ICommand RetryAudioDevicesCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand BrowseClipDirectoryCommand { get; }
    public ICommand SetReplayLengthCommand { get; }
    public ICommand OpenCustomReplayLengthCommand { get; }
    public ICommand CancelCustomReplayLengthCommand { get; }
    public ICommand ApplyCustomReplayLengthCommand { get; }
    public ICommand OpenNamingCustomizationCommand { get; }
    public ICommand ResetNamingToPresetCommand { get; }
    public ICommand TemplateLeftPartCommand { get; }
    public ICommand TemplateGameFolderPartCommand { get; }
    public ICommand SetupSaveShortcutCommand { get; }
    public ICommand SetupScreenshotShortcutCommand { get; }
    public ICommand TryUnblockShortcutsCommand { get; }
    public ICommand OpenShortcutsSettingsCommand { get; }
    public ICommand OpenVoiceCommandsSettingsCommand { get; }
    public ICommand OpenAudioSupportCommand { get; }

    /// <summary>Asks the window to show a page, and a Settings section by its heading.</summary>
    internal NavigationRequests Navigate { get; } = new();

    public bool InputOverlayUsesCustomKeys => InputOverlayPreset == InputOverlayPreset.Custom;

    /// <summary>
    /// Reads the field directly, so whatever changes _isNamingCustomizationOpen must raise this
    /// change itself, as OpenNamingCustomization and ResetNamingPresetChoice do.
    /// </summary>
    public bool IsNamingCustomizationOpen => _isNamingCustomizationOpen;

    /// <summary>The chosen naming preset, or Custom when the templates match none.</summary>
    public string NamingPresetLabel => _namingCustomPatternChosen
        ? "Custom"
        : ClipOrganization.FindPreset(ClipOrganization.FindPresetId(ClipFileNameTemplate, ScreenshotFileNameTemplate))?.Label ?? "Custom";

    /// <summary>
    /// Puts saved settings into the form. Fields are set directly, so nothing counts as an
    /// unsaved change; a forced refresh tells every binding to read again.
    /// </summary>
    private void ApplySettings(RecordingSettings settings, bool forceControlRefresh)
    {
        // Fields are written instead of properties, so no setter runs here: nothing is marked
        // unsaved and no save starts.
        _settings = settings;
        _selectedPreset = settings.Preset;
        _outputResolution = settings.OutputResolution;
        // Out-of-range lengths are pulled into 15 to 86400 seconds, so 5 becomes 15 and 100000
        // becomes 86400. The custom-length editor and the smart clip migration below both use this
        // clamped value.
        _clipDurationSeconds = Math.Clamp(settings.ClipDurationSeconds, 15, 86400);
        InitializeCustomReplayLength(_clipDurationSeconds);
        _framesPerSecond = settings.FramesPerSecond;
        _bitrateMbps = settings.BitrateMbps;
        _videoCodecPreference = settings.VideoCodecPreference;
        _storageLimitGb = settings.StorageLimitGb;
        _unlimitedStorage = settings.UnlimitedStorage;
        _captureApi = settings.CaptureApi;
        _captureSystemAudio = settings.CaptureSystemAudio;
        _captureMicrophone = settings.CaptureMicrophone;
        _separateAudioTracks = settings.SeparateAudioTracks;
        _reduceMicrophoneNoise = settings.ReduceMicrophoneNoise;
        _microphoneNoiseReductionStrength = settings.MicrophoneNoiseReductionStrength;
        _audioExclusion = settings.AudioExclusion;
        _voiceCommandsEnabled = settings.VoiceCommandsEnabled;
        _voiceCommandSensitivity = settings.VoiceCommandSensitivity;
        _captureCursor = settings.CaptureCursor;
        _enableSounds = settings.EnableSounds;
        _soundVolumePercent = settings.SoundVolumePercent;
        _systemAudioVolumePercent = settings.SystemAudioVolumePercent;
        _microphoneVolumePercent = settings.MicrophoneVolumePercent;
        _clipSoundPreset = settings.ClipSoundPreset;
        // A null custom sound path becomes an empty string, so the form never holds null.
        _customClipSoundPath = settings.CustomClipSoundPath ?? string.Empty;
        _selectedTheme = settings.Theme;
        _windowOutlineEnabled = settings.WindowOutlineEnabled;
        _windowOutlineColor = settings.WindowOutlineColor;
        _libraryViewMode = settings.LibraryViewMode;
        _librarySortOrder = settings.LibrarySortOrder;
        _startWithWindows = settings.StartWithWindows;
        _startMinimized = settings.StartMinimized;
        _minimizeToTrayOnClose = settings.MinimizeToTrayOnClose;
        _ghostModeEnabled = settings.GhostModeEnabled;
        _discordRichPresenceEnabled = settings.DiscordRichPresenceEnabled;
        _anonymousUserCountEnabled = settings.AnonymousUserCountEnabled;
        _autoInstallUpdates = settings.AutoInstallUpdates;
        _inputOverlayEnabled = settings.InputOverlayEnabled;
        _inputOverlayPosition = settings.InputOverlayPosition;
        _inputOverlayScalePercent = settings.InputOverlayScalePercent;
        _inputOverlayPreset = settings.InputOverlayPreset;
        _inputOverlayStyle = settings.InputOverlayStyle;
        _inputOverlayOpacityPercent = settings.InputOverlayOpacityPercent;
        _inputOverlayMouseScalePercent = settings.InputOverlayMouseScalePercent;
        _inputOverlayKeyboardX = settings.InputOverlayKeyboardX;
        _inputOverlayKeyboardY = settings.InputOverlayKeyboardY;
        _inputOverlayMouseX = settings.InputOverlayMouseX;
        _inputOverlayMouseY = settings.InputOverlayMouseY;
        // The overlay keys are derived from the preset together with the saved keys, not taken
        // from the saved list alone.
        _inputOverlayKeys = InputOverlayLayout.KeysFor(settings.InputOverlayPreset, settings.InputOverlayKeys);
        _inputOverlayPressedColor = InputOverlayColor.NormalizeHex(settings.InputOverlayPressedColor);
        _inputOverlayShowClicksPerSecond = settings.InputOverlayShowClicksPerSecond;
        _inputOverlayArrangement = ArrangementFor(settings);
        _gameRecognitionEnabled = settings.GameRecognitionEnabled;
        _sortClipsIntoGameFolders = settings.SortClipsIntoGameFolders;
        _sortClipsIntoMonthFolders = settings.SortClipsIntoMonthFolders;
        _desktopName = settings.DesktopName;
        _desktopFolderName = settings.DesktopFolderName;
        _clipFileNameTemplate = settings.ClipFileNameTemplate;
        _screenshotFileNameTemplate = settings.ScreenshotFileNameTemplate;
        _gameNamingRules = settings.GameNamingRules;
        _saveHotkey = settings.SaveHotkey;
        _screenshotHotkey = settings.ScreenshotHotkey;
        // A blank or whitespace folder falls back to the default clip directory.
        _clipDirectory = string.IsNullOrWhiteSpace(settings.ClipDirectory) ? _paths.DefaultClipDirectory : settings.ClipDirectory;
        // Null device choices are replaced by the settings' own "any" or "default" markers, so the
        // pickers always have a value to select.
        _selectedDisplayDeviceName = settings.DisplayDeviceName ?? RecordingSettings.AnyDisplayDeviceName;
        _selectedMicrophoneDeviceId = settings.MicrophoneDeviceId ?? RecordingSettings.DefaultMicrophoneDeviceId;
        _selectedAudioOutputDeviceId = settings.AudioOutputDeviceId ?? RecordingSettings.DefaultAudioOutputDeviceId;
        _selectedVoiceMicrophoneDeviceId = settings.VoiceMicrophoneDeviceId ?? RecordingSettings.AnyVoiceMicrophoneDeviceId;
        // Smart clip lengths are migrated and normalized against the clamped replay length, not
        // the raw saved one.
        _smartClipLengths = NormalizeSmartClipLengths(
            SmartClipLengthSettings.Migrate(settings.SmartClipLengths, _clipDurationSeconds),
            _clipDurationSeconds);
        // Cloud sharing is migrated before it is loaded into the form.
        LoadCloudSharing(CloudSharingSettings.Migrate(settings.CloudSharing));
        // This raises change events for the naming editor and preset label even when no refresh is
        // forced.
        ResetNamingPresetChoice();
        // Set through the field, so HasUnsavedChanges raises no change event here; the forced
        // refresh below covers it.
        _hasUnsavedChanges = false;
        if (forceControlRefresh)
        {
            // An empty property name tells every binding that all properties changed.
            OnPropertyChanged(string.Empty);
        }
    }

    /// <summary>
    /// Saves one change to the stored settings, in turn with every other save, and keeps what was
    /// stored as the current settings.
    /// </summary>
    private async Task<RecordingSettings> SaveSettingsMutationAsync(Func<RecordingSettings, RecordingSettings> mutate)
    {
        // Saves run one at a time, so each mutation starts from the result of the previous save.
        // Without the lock, two saves could both start from the same _settings and one change
        // would be lost.
        await _settingsSaveLock.WaitAsync();
        try
        {
            // The mutation is applied to the last saved settings, not to the form's pending
            // values, and every save carries the current schema version.
            var updated = mutate(_settings) with { SchemaVersion = RecordingSettings.CurrentSchemaVersion };
            // _settings changes only after the store succeeds. If SaveAsync throws, the old
            // settings stay and the exception reaches the caller once the lock is released.
            await _settingsStore.SaveAsync(updated);
            _settings = updated;
            NotifyStorageUsageChanged();
            return updated;
        }
        finally
        {
            _settingsSaveLock.Release();
        }
    }

    private async Task SelectPresetAsync(RecordingPreset preset, bool validateCurrentSelection, SemaphoreSlim recorderLifecycleGate)
    {
        // Waits on the caller's gate so that a preset change never overlaps other work holding the
        // same gate.
        await recorderLifecycleGate.WaitAsync();
        try
        {
            // Disposal is checked after the wait, because it may happen while waiting. When
            // validateCurrentSelection is set, picking the preset already chosen does nothing.
            if (_disposed || (validateCurrentSelection && preset == SelectedPreset))
            {
                return;
            }

            SelectedPreset = preset;
        }
        finally
        {
            recorderLifecycleGate.Release();
        }
    }

    private async Task RefreshCoreAsync(bool refreshLibrary)
    {
        // Display devices are listed at once, audio devices after a yield, and the library is read
        // only when refreshLibrary is true.
        RefreshDevices();
        await RefreshAudioDevicesAsync();
        if (refreshLibrary)
        {
            await RefreshClipsAsync();
        }
    }

    private void SelectReplayLength(int seconds) => SelectedReplayLengthOptionValue = seconds;

    private void OpenCustomReplayLength() => SetCustomReplayLengthEditorVisible(true, seedDraft: true);

    private void CancelCustomReplayLength() => SetCustomReplayLengthEditorVisible(false, seedDraft: false);

    private void EditInputOverlayCustomKeys() => IsInputOverlayCustomKeysOpen = true;

    /// <summary>Chooses the capture folder with the folder picker.</summary>
    private void BrowseClipFolder()
    {
        // The picker opens on the current capture folder and is disposed when the method returns.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose where Flashback saves clips",
            UseDescriptionForTitle = true,
            InitialDirectory = ClipDirectory
        };
        // The folder changes only when the picker returns OK; a cancelled picker leaves
        // ClipDirectory as it was.
        if (FilePickers.Show(dialog) == System.Windows.Forms.DialogResult.OK)
        {
            ClipDirectory = dialog.SelectedPath;
        }
    }

    private void OpenNamingCustomization()
    {
        // Setting _namingCustomPatternChosen makes NamingPresetLabel read Custom even while the
        // templates still match a preset.
        _isNamingCustomizationOpen = true;
        _namingCustomPatternChosen = true;
        OnPropertyChanged(nameof(IsNamingCustomizationOpen));
        OnPropertyChanged(nameof(NamingPresetLabel));
    }

    /// <summary>The choice follows the templates again, and the custom editor closes.</summary>
    private void ResetNamingPresetChoice()
    {
        _namingCustomPatternChosen = false;
        _isNamingCustomizationOpen = false;
        OnPropertyChanged(nameof(IsNamingCustomizationOpen));
        OnPropertyChanged(nameof(NamingPresetLabel));
    }

    /// <summary>Puts back the templates of the preset the names follow, the default one when they follow none.</summary>
    private void ReapplyChosenNamingPreset()
    {
        // Finds the preset whose id matches both templates, or else the default preset, which is
        // assumed always to exist.
        var preset = ClipOrganization.FindPreset(ClipOrganization.FindPresetId(ClipFileNameTemplate, ScreenshotFileNameTemplate))
            ?? ClipOrganization.FindPreset(ClipOrganization.DefaultPresetId)!;
        // Both templates are set through their properties, then the preset choice follows the
        // templates again and the editor closes.
        ClipFileNameTemplate = preset.ClipTemplate;
        ScreenshotFileNameTemplate = preset.ScreenshotTemplate;
        ResetNamingPresetChoice();
    }

    /// <summary>
    /// The two quick parts of the naming editor: the game's name at the front of both names, or a
    /// folder for each game.
    /// </summary>
    private void AddTemplatePart(bool gameFolder)
    {
        // The game folder part only turns on sorting into game folders and leaves both templates
        // alone. Otherwise "{game} " is inserted at position 0 with nothing selected, so a
        // template "Clip" becomes "{game} Clip", and each call adds another prefix.
        if (gameFolder)
        {
            SortClipsIntoGameFolders = true;
            return;
        }

        (ClipFileNameTemplate, _) = InsertNamingToken(ClipFileNameTemplate, "{game} ", 0, 0);
        (ScreenshotFileNameTemplate, _) = InsertNamingToken(ScreenshotFileNameTemplate, "{game} ", 0, 0);
    }

    /// <summary>
    /// Puts a naming token in place of the selected text of a template, and returns the new text
    /// with the caret after the token. Out-of-range positions are clamped to the text.
    /// </summary>
    internal static (string Text, int Caret) InsertNamingToken(string? text, string token, int selectionStart, int selectionLength)
    {
        text ??= string.Empty;
        // The start is clamped into the text, and the length into what is left after it. For "abc"
        // with start 5 and length 2, start becomes 3 and length 0, so the token is appended.
        // Negative values become 0.
        var start = Math.Clamp(selectionStart, 0, text.Length);
        var length = Math.Clamp(selectionLength, 0, text.Length - start);
        // For "abcdef", start 2, length 3 and token "{x}", the result is "ab{x}f" with the caret
        // at 5.
        return (text[..start] + token + text[(start + length)..], start + token.Length);
    }

    private void StartShortcutSetup(bool save)
    {
        // The Shortcuts section is requested before the setup request, so the window has that
        // section showing when setup starts.
        Navigate.OpenShortcutsSettings();
        Navigate.RequestShortcutSetup(save);
    }

    /// <summary>Asks for the shortcuts held by other apps again, now rather than at the next retry.</summary>
    private Task FindOtherAppForSaveKeyAsync()
    {
        // The window's handler of the retry event does the work, so this returns an already
        // completed task.
        Navigate.RequestShortcutRetry();
        return Task.CompletedTask;
    }

    private void ReconcileSaveHotkeyState()
    {
        // Both shortcut properties are derived values, so each gets its own change event.
        OnPropertyChanged(nameof(ActiveSaveHotkey));
        OnPropertyChanged(nameof(SaveShortcutProblem));
    }

    private void ReconcileScreenshotHotkeyState()
    {
        OnPropertyChanged(nameof(ActiveScreenshotHotkey));
        OnPropertyChanged(nameof(ScreenshotShortcutProblem));
    }

    /// <summary>Removes deleted captures from the library lists on the interface thread.</summary>
    private void ApplyDeletedClipsCore(IReadOnlySet<string> canonicalPaths)
    {
        if (_disposed)
        {
            return;
        }

        // Bumped atomically on every removal, so work that holds an older version can tell that
        // the library changed under it.
        Interlocked.Increment(ref _libraryMutationVersion);
        // Matches by canonical path, so two spellings of the same file count as one. Only videos
        // are collected here, for the thumbnail release and the path notice below.
        var removedVideoPaths = Clips
            .Where(clip => clip.IsVideo && TryGetCanonicalPath(clip.FilePath, out var path) && canonicalPaths.Contains(path))
            .Select(clip => clip.FilePath)
            .ToArray();
        // A capture whose path can't be made canonical is kept in the list rather than dropped.
        var remaining = Clips
            .Where(clip => !TryGetCanonicalPath(clip.FilePath, out var path) || !canonicalPaths.Contains(path))
            .ToArray();
        // The summary and game filters are rebuilt only when ReconcileClipSnapshot reports that
        // the list changed.
        if (ReconcileClipSnapshot(remaining))
        {
            UpdateLibrarySummary();
            RefreshGameFilters();
        }

        // The removed video paths are passed on even when the list itself did not change.
        NotifyLibraryVideoPathsRemoved(removedVideoPaths);
        // The thumbnails are released without being awaited, so removing captures never waits on
        // them.
        _ = ReleaseRemovedVideoThumbnailsAsync(removedVideoPaths);
    }

    private static async Task ReleaseRemovedVideoThumbnailsAsync(IReadOnlyList<string> removedVideoPaths)
    {
        foreach (var path in removedVideoPaths)
        {
            // Releases run one after another. ConfigureAwait(false) lets each continuation run off
            // the interface thread.
            await VideoThumbnail.ReleaseAsync(path).ConfigureAwait(false);
        }
    }

    /// <summary>Plays a feedback cue when sounds are on, or always when forced (the preview button).</summary>
    internal void PlaySound(FeedbackCue cue, bool force = false)
    {
        // Forcing skips only the sounds setting, not disposal. The setting is read from the saved
        // settings, not the form's pending change.
        if (_disposed || (!force && !_settings.EnableSounds))
        {
            return;
        }

        // A custom file is used only for the Saved cue with the Custom preset; every other cue
        // uses a system sound.
        var soundPath = cue == FeedbackCue.Saved && ClipSoundPreset == ClipSoundPreset.Custom ? CustomClipSoundPath : null;
        try
        {
            // A custom path that is blank or names no existing file falls back to the system sound
            // below.
            if (!string.IsNullOrWhiteSpace(soundPath) && File.Exists(soundPath))
            {
                using var player = new SoundPlayer(soundPath);
                player.Play();
                return;
            }

            (cue switch
            {
                FeedbackCue.Error => SystemSounds.Hand,
                FeedbackCue.Saved => SystemSounds.Asterisk,
                _ => SystemSounds.Beep
            }).Play();
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or TimeoutException)
        {
            // A sound that can't play is not worth interrupting anything for.
        }
    }

    /// <summary>
    /// The desktop counts as the context for an empty or whitespace name, the "No game detected"
    /// placeholder, or the default desktop name in any letter case.
    /// </summary>
    private static bool IsDesktopContext(string activeGame) =>
        string.IsNullOrWhiteSpace(activeGame)
        || activeGame == "No game detected"
        || string.Equals(activeGame, NamingPatternSettings.DefaultDesktopName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The arms are tried in order, so (0, 0) matches the first and gives "0 clips". (1, 0) gives
    /// "1 clip", (0, 3) gives "3 screenshots" and (2, 1) gives "2 clips · 1 screenshot".
    /// </summary>
    internal static string DescribeLibraryCounts(int videoCount, int screenshotCount) =>
        (videoCount, screenshotCount) switch
        {
            (_, 0) => $"{FormatCount(videoCount)} clip{(videoCount == 1 ? string.Empty : "s")}",
            (0, _) => $"{FormatCount(screenshotCount)} screenshot{(screenshotCount == 1 ? string.Empty : "s")}",
            _ => $"{FormatCount(videoCount)} clip{(videoCount == 1 ? string.Empty : "s")} · {FormatCount(screenshotCount)} screenshot{(screenshotCount == 1 ? string.Empty : "s")}"
        };

    internal static string DescribeLibrary(int videoCount, int screenshotCount, long totalBytes) =>
        $"{DescribeLibraryCounts(videoCount, screenshotCount)} · {FormatBytes(totalBytes)}";

    /// <summary>
    /// Uses group separators in the current culture, so 1234 is "1,234" under en-US.
    /// </summary>
    internal static string FormatCount(long count) => count.ToString("N0", CultureInfo.CurrentCulture);

    internal static string FormatBytes(long bytes) => MainWindow.FormatStorageBytes(bytes);

    private static bool TryGetCanonicalPath(string? path, out string canonicalPath) =>
        MainWindow.TryGetCanonicalFilePath(path, out canonicalPath);

    private static bool OpenPath(string path)
    {
        try
        {
            // The path is made absolute against the current directory and opened through the
            // shell. Disposing the process object does not close what was opened.
            using var process = ShellLauncher.Start(new ProcessStartInfo(Path.GetFullPath(path)) { UseShellExecute = true });
            return true;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException
            or ArgumentException or NotSupportedException or PathTooLongException or FileNotFoundException)
        {
            return false;
        }
    }

    private static bool OpenDirectory(string path)
    {
        try
        {
            // The folder is created first so that a capture folder that does not exist yet can
            // still be opened; an existing folder is left as it is.
            Directory.CreateDirectory(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return false;
        }

        return OpenPath(path);
    }

    /// <summary>Requests from the settings and capture pages that only the window can carry out.</summary>
    internal sealed class NavigationRequests
    {
        /// <summary>A page index (0 Capture to 5 Settings) and, for Settings, a section heading.</summary>
        internal event Action<int, string?>? PageRequested;

        /// <summary>True for the replay shortcut, false for the screenshot shortcut.</summary>
        internal event Action<bool>? ShortcutSetupRequested;

        internal event Action? ShortcutRetryRequested;

        /// <summary>
        /// Both Settings sections use page index 5 and pass the section heading the window scrolls
        /// to.
        /// </summary>
        internal void OpenShortcutsSettings() => PageRequested?.Invoke(5, "Shortcuts");

        internal void OpenVoiceCommandsSettings() => PageRequested?.Invoke(5, "Voice commands");

        /// <summary>
        /// Unknown names, including "Settings", open page 5. No section is named, so for example
        /// "Cloud" opens page 2 with null.
        /// </summary>
        internal void OpenApplicationAtPage(string page) => PageRequested?.Invoke(
            page switch
            {
                "Capture" => 0,
                "Library" => 1,
                "Cloud" => 2,
                "Editor" => 3,
                "Overlays" => 4,
                _ => 5
            },
            null);

        internal void RequestShortcutSetup(bool save) => ShortcutSetupRequested?.Invoke(save);

        internal void RequestShortcutRetry() => ShortcutRetryRequested?.Invoke();
    }
}
