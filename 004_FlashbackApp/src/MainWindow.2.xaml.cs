/*
 * Applies the settings page and handles the rest of the window's settings, library and capture
 * actions: custom clip sounds, shortcut recording, restoring defaults, game profiles, choosing the
 * clip folder, opening clips and cropping screenshots. Applying runs in stages, and any stage can
 * stop it: the custom replay length, parsing the shortcuts, confirming a storage limit,
 * re-registering the global hotkeys with rollback, saving through the view model, and finally
 * ghost mode. Actions that change captures share one gate taken with TryBeginCaptureMutation and
 * released with EndCaptureMutation in a finally block. After each await they check
 * IsCaptureMutationExitPending, so that a closing window only logs instead of showing dialogs or
 * changing state.
 */
using System;
using System.IO;
using Flashback.Core.Models;
using Flashback.App.ViewModels;
using Flashback.App.Windows;
using Flashback.Infrastructure.Persistence;
using Flashback.Infrastructure.Logging;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using DialogResult = System.Windows.Forms.DialogResult;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace Flashback.App;

public partial class MainWindow : Window, IDisposable
{
    /// <summary>Applies every changed option and global shortcut in one pass.</summary>
    private async Task<bool> ApplySettingsFromInterfaceAsync()
    {
        // There are two refusals with different messages: the first when a capture change is
        // already underway, the second when the gate cannot be taken because another Flashback
        // action holds it.
        if (_captureMutation.IsUnavailable)
        {
            ShowActionError("Wait for the current capture change to finish before applying settings.");
            return false;
        }

        if (!TryBeginCaptureMutation())
        {
            ShowActionError("Wait for the current Flashback action to finish before applying settings.");
            return false;
        }

        try
        {
            // Passing captureMutationOwned: true makes the core skip its own gate check. It also
            // lets the core treat a pending exit as a closing window after its awaits.
            return await ApplySettingsFromInterfaceCoreAsync(captureMutationOwned: true);
        }
        finally
        {
            // Releasing the gate in finally keeps it from staying held when the core returns early
            // or throws.
            EndCaptureMutation();
        }
    }

    /// <summary>
    /// Returns false at the first stage that fails or is cancelled. When the caller does not own
    /// the gate, it refuses if a capture change is underway but never takes the gate itself.
    /// </summary>
    private async Task<bool> ApplySettingsFromInterfaceCoreAsync(bool captureMutationOwned)
    {
        if (!captureMutationOwned && _captureMutation.IsUnavailable)
        {
            ShowActionError("Wait for the current capture change to finish before applying settings.");
            return false;
        }

        // Read before anything is applied, so the ghost-mode decision at the end compares the
        // state before and after the save.
        var ghostModeWasOn = _viewModel.ActiveGhostModeEnabled;
        // The custom length is only checked while its editor is visible. A bad value stops here,
        // before shortcuts or storage are touched.
        if (_viewModel.IsCustomReplayLengthEditorVisible && !_viewModel.ApplyCustomReplayLength())
        {
            FlashbackDialog.Show(this,
                "Custom replay length",
                _viewModel.CustomReplayLengthStatusText,
                "Enter a duration from 15 seconds to 24 hours, then try again.",
                primaryText: "Close");
            return false;
        }

        var previousHotkey = _viewModel.ActiveSaveHotkey;
        var previousScreenshotHotkey = _viewModel.ActiveScreenshotHotkey;
        // Compares the raw editor text with the active shortcuts using ordinal comparison. If
        // either one differs, both go through normalization.
        var shortcutsChanged = !string.Equals(previousHotkey, _viewModel.SaveHotkey, StringComparison.Ordinal)
            || !string.Equals(previousScreenshotHotkey, _viewModel.ScreenshotHotkey, StringComparison.Ordinal);
        // When neither shortcut changed, these stay equal to the active values, so the later
        // comparisons see nothing to re-register.
        var normalizedReplay = previousHotkey;
        var normalizedScreenshot = previousScreenshotHotkey;
        if (shortcutsChanged)
        {
            // Both shortcuts must normalize. Because the || short-circuits, a replay shortcut that
            // cannot be parsed skips parsing the screenshot shortcut.
            if (!GlobalHotkeyService.TryNormalize(_viewModel.SaveHotkey, out normalizedReplay)
                || !GlobalHotkeyService.TryNormalize(_viewModel.ScreenshotHotkey, out normalizedScreenshot))
            {
                FlashbackDialog.Show(this,
                    "Shortcut unavailable",
                    "One of the shortcuts could not be understood.",
                    "Click its field and press the keys again.",
                    primaryText: "Close");
                return false;
            }

            // The check runs on normalized values, so two spellings of the same key combination
            // still count as a clash.
            if (string.Equals(normalizedReplay, normalizedScreenshot, StringComparison.Ordinal))
            {
                FlashbackDialog.Show(this,
                    "Shortcut unavailable",
                    "Replay and screenshot shortcuts must use different keys.",
                    primaryText: "Close");
                return false;
            }
        }

        // Check owned storage limit changes before touching the OS.
        var previousCursor = Mouse.OverrideCursor;
        // The wait cursor covers only the storage check, and the finally block puts the previous
        // cursor back even if the check throws.
        Mouse.OverrideCursor = Cursors.Wait;
        StorageLimitConfirmation? storageLimitConfirmation;
        try
        {
            // A non-null result means the new limit would remove existing captures, so the user
            // must confirm before anything is applied.
            storageLimitConfirmation = await _viewModel.CheckStorageLimitChangeAsync();
        }
        finally
        {
            Mouse.OverrideCursor = previousCursor;
        }
        if (storageLimitConfirmation is not null)
        {
            // A closing window cannot confirm removing captures.
            if (captureMutationOwned && IsCaptureMutationExitPending)
            {
                await TryWriteLogAsync("WARN", "Settings were not applied while the window closed, because they would remove older captures.");
                return false;
            }
            var (message, detail) = MainWindowViewModel.DescribeStorageLimitConfirmation(storageLimitConfirmation);
            // Choosing Cancel returns false before any hotkey or setting has changed.
            if (!FlashbackDialog.Show(this, "Remove older captures?", message, detail,
                "Remove and apply", "Cancel", FlashbackDialogTone.Danger, repeatPrimaryAction: true))
            {
                return false;
            }
        }

        if (shortcutsChanged)
        {
            // The comparison uses the normalized value. A shortcut whose text changed but
            // normalizes to the active keys keeps its current registration; only shortcuts that
            // really differ are unregistered and registered again.
            var replayUnregistered = !string.Equals(previousHotkey, normalizedReplay, StringComparison.Ordinal);
            var screenshotUnregistered = !string.Equals(previousScreenshotHotkey, normalizedScreenshot, StringComparison.Ordinal);
            if (replayUnregistered)
            {
                _hotkeys.UnregisterReplay();
            }

            if (screenshotUnregistered)
            {
                _hotkeys.UnregisterScreenshot();
            }

            // The screenshot shortcut is registered only when the replay result is null or
            // succeeded, since `?.Succeeded != false` is true in both cases. For example, if the
            // replay registration fails, screenshotResult stays null and the failure is taken from
            // the replay result.
            var replayResult = replayUnregistered ? RegisterHotkey(normalizedReplay, notifyOnFailure: false) : default(HotkeyRegistrationResult?);
            var screenshotResult = screenshotUnregistered && replayResult?.Succeeded != false
                ? RegisterScreenshotHotkey(normalizedScreenshot, notifyOnFailure: false)
                : default(HotkeyRegistrationResult?);
            if (replayResult?.Succeeded == false || screenshotResult?.Succeeded == false)
            {
                // A replay failure takes precedence. Otherwise the screenshot registration must
                // have run and failed, so its value is non-null.
                var failed = replayResult?.Succeeded == false ? replayResult.Value : screenshotResult!.Value;
                // Unregistering again clears whichever new shortcut did register, before the
                // previous ones are put back.
                if (replayUnregistered)
                {
                    _hotkeys.UnregisterReplay();
                }

                if (screenshotUnregistered)
                {
                    _hotkeys.UnregisterScreenshot();
                }

                // A shortcut that was never unregistered counts as available. Otherwise
                // availability is whether re-registering the previous shortcut succeeded.
                var previousReplayAvailable = !replayUnregistered || RegisterHotkey(previousHotkey, notifyOnFailure: false).Succeeded;
                var previousScreenshotAvailable = !screenshotUnregistered || RegisterScreenshotHotkey(previousScreenshotHotkey, notifyOnFailure: false).Succeeded;
                var failure = failed.Status == HotkeyRegistrationStatus.InvalidShortcut
                    ? "That shortcut could not be understood. Click its field and press the keys again."
                    : $"{ShortcutDisplay.Format(failed.Shortcut!)} is already reserved by Windows or another application. Choose a different shortcut.";
                // Each availability flag is also ANDed with the service's live registration state,
                // so the detail text matches what is actually registered.
                FlashbackDialog.Show(this,
                    "Shortcut unavailable",
                    failure,
                    DescribeRestoredShortcuts(previousReplayAvailable && _hotkeys.IsReplayRegistered, previousScreenshotAvailable && _hotkeys.IsScreenshotRegistered),
                    primaryText: "Close");
                return false;
            }
        }

        // This is reached only once the shortcuts are in place and any capture removal has been
        // confirmed.
        var result = await _viewModel.ApplySettingsAsync();
        if (!result.Succeeded)
        {
            var presentation = CreateSettingsApplyFailurePresentation(result, shortcutsChanged);
            // This is true only when nothing was saved and the shortcuts changed. Both are cleared
            // and the previous pair registered again, and failures are reported.
            if (presentation.RestorePreviousHotkeys)
            {
                _hotkeys.UnregisterReplay();
                _hotkeys.UnregisterScreenshot();
                RestoreHotkeys(previousHotkey, previousScreenshotHotkey, notifyOnFailure: true);
            }

            // While closing, the failure is logged instead of shown. The return value is
            // ContinueAsApplied, which is true only when the settings were saved.
            if (captureMutationOwned && IsCaptureMutationExitPending)
            {
                await TryWriteLogAsync("WARN", result.Message ?? "Flashback could not finish applying settings while the window was closing.");
                return presentation.ContinueAsApplied;
            }

            FlashbackDialog.Show(this,
                presentation.Title,
                result.Message ?? "Flashback could not finish applying these settings.",
                presentation.Detail,
                primaryText: "Close");
            if (!presentation.ContinueAsApplied)
            {
                return false;
            }
            // The saved-but-replay-failed case returns true here, skipping the ghost-mode
            // follow-up.
            if (presentation.KeepInterfaceVisible)
            {
                return true;
            }
        }

        // A completed settings transaction during quit must not navigate, turn
        // silent, or run other UI follow-up after the window has started to
        // close.
        if (captureMutationOwned && IsCaptureMutationExitPending)
        {
            return true;
        }

        // Passes true only on the transition from off to on. Re-applying while ghost mode was
        // already on passes false.
        ApplyGhostModeState(ShouldCloseForGhostModeAfterApply(
            ghostModeWasOn,
            _viewModel.ActiveGhostModeEnabled));
        return true;
    }

    /// <summary>
    /// (false, true) gives true; (true, true), (true, false) and (false, false) all give false.
    /// </summary>
    internal static bool ShouldCloseForGhostModeAfterApply(bool wasOn, bool isOn) => !wasOn && isOn;

    /// <summary>
    /// Picks one of four messages from the two flags. For example, (true, false) reports that the
    /// screenshot shortcut is off because another app holds it.
    /// </summary>
    internal static string DescribeRestoredShortcuts(bool replayActive, bool screenshotActive)
        => replayActive && screenshotActive ? "Nothing was changed. Your previous shortcuts still work."
            : replayActive ? "Nothing was changed. The screenshot shortcut is held by another app, so it is off for now."
            : screenshotActive ? "Nothing was changed. The replay shortcut is held by another app, so it is off for now."
            : "Nothing was changed. Both shortcuts are held by other apps, so they are off for now.";

    /// <summary>
    /// When the settings were saved, the new shortcuts belong to the saved settings, so they are
    /// not rolled back, and the caller continues as applied while keeping the interface visible.
    /// When nothing was saved, hotkeys are restored only if the shortcuts changed, and the caller
    /// stops.
    /// </summary>
    internal static SettingsApplyFailurePresentation CreateSettingsApplyFailurePresentation(SettingsApplyResult result, bool shortcutsChanged)
        => result.SettingsSaved
            ? new SettingsApplyFailurePresentation(
                RestorePreviousHotkeys: false,
                ContinueAsApplied: true,
                KeepInterfaceVisible: true,
                "Settings saved — replay needs attention",
                "Your new settings and shortcuts are active. Start the replay buffer again from the Replay page.")
            : new SettingsApplyFailurePresentation(
                shortcutsChanged,
                ContinueAsApplied: false,
                KeepInterfaceVisible: false,
                "Settings were not saved",
                "Your previous settings remain active.");

    /// <summary>
    /// Accepts exactly one dropped path. No file-drop data, zero paths or several paths all show
    /// the same message. The MP3 extension is not checked here.
    /// </summary>
    private async void OnCustomSoundDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: 1 } paths)
        {
            ShowActionError("Drop one MP3 file to use as the clip sound.");
            return;
        }

        await ImportCustomSoundAsync(paths[0]);
    }

    private void OnCustomSoundDragOver(object sender, DragEventArgs e)
    {
        // Offers Copy for any file drop. The number of files is checked only on drop.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnBrowseCustomSoundClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a Flashback clip sound",
            Filter = "MP3 audio (*.mp3)|*.mp3",
            CheckFileExists = true,
            Multiselect = false
        };
        // Show returns a nullable bool, and only true leads to an import.
        if (FilePickers.Show(dialog, this) == true)
        {
            await ImportCustomSoundAsync(dialog.FileName);
        }
    }

    private async Task ImportCustomSoundAsync(string path)
    {
        try
        {
            // The preview plays only after the import completes. Only I/O, access and
            // invalid-operation exceptions are turned into a message.
            await _viewModel.ImportCustomClipSoundAsync(path);
            _viewModel.PreviewSound();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ShowActionError("That MP3 could not be used as the clip sound.", exception);
        }
    }

    private void OnRemoveCustomSoundClick(object sender, RoutedEventArgs e)
        => _viewModel.RemoveCustomClipSound();

    /// <summary>Frees the global shortcuts while a shortcut field is recording.</summary>
    private void OnShortcutRecordingStarted(object? sender, EventArgs e)
    {
        // Let recording use these physical keys. The captured value can still
        // differ if the user interacts elsewhere; Apply performs final
        // validation and re-registers the previous shortcut if needed.
        _hotkeys.UnregisterReplay();
        _hotkeys.UnregisterScreenshot();
    }

    private void OnWindowDeactivatedWhileListening(object? sender, EventArgs e)
    {
        // Leaving the window cancels recording in both editors.
        ReplayShortcutEditor.CancelRecording();
        ScreenshotShortcutEditor.CancelRecording();
    }

    /// <summary>Marks shortcut fields whose active keys are still waiting to be registered.</summary>
    private void OnHotkeysWaitingChanged(object? sender, EventArgs e)
    {
        // An editor is marked refused exactly while its active shortcut is waiting to be
        // registered.
        ReplayShortcutEditor.IsActiveShortcutRefused = _hotkeys.IsReplayWaiting;
        ScreenshotShortcutEditor.IsActiveShortcutRefused = _hotkeys.IsScreenshotWaiting;

        PublishShortcutRegistration();
    }

    /// <summary>Publishes what both shortcuts are doing right now.</summary>
    /// <remarks>Skipped once disposed or while either editor is recording.</remarks>
    private void PublishShortcutRegistration()
    {
        // While an editor records, both hotkeys are deliberately unregistered, so publishing then
        // would report them as off.
        if (_disposed || ReplayShortcutEditor.IsRecording || ScreenshotShortcutEditor.IsRecording)
        {
            return;
        }

        _viewModel.SetShortcutRegistration(
            _hotkeys.IsReplayRegistered,
            _hotkeys.IsReplayWaiting,
            _hotkeys.IsScreenshotRegistered,
            _hotkeys.IsScreenshotWaiting);
    }

    /// <summary>Restores the runtime shortcut if recording is cancelled or ends without an Apply.</summary>
    private void OnShortcutRecordingEnded(object? sender, EventArgs e)
    {
        // Waits until neither editor is recording, because the other editor still needs the keys
        // free.
        if (ReplayShortcutEditor.IsRecording || ScreenshotShortcutEditor.IsRecording)
        {
            return;
        }

        // Restores the applied shortcuts, not the edited text. Failure notices are suppressed once
        // quitting or disposed.
        RestoreHotkeys(_viewModel.ActiveSaveHotkey, _viewModel.ActiveScreenshotHotkey, notifyOnFailure: !_quitting && !_disposed);
    }

    private void OnRestoreDefaultsClick(object sender, RoutedEventArgs e)
    {
        if (!FlashbackDialog.Show(this,
                "Restore default settings?",
                DescribeRestoredDefaults(cloudEnabled: true),
                "Nothing changes until you choose Apply changes. Your clips, capture folder, storage limit and game profiles stay as they are.",
                "Restore defaults",
                "Cancel",
                FlashbackDialogTone.Neutral))
        {
            return;
        }

        _viewModel.RestoreDefaults();
        // The theme is applied straight away, so the restored appearance shows before Apply.
        ThemeManager.Apply(_viewModel.SelectedTheme);
    }

    internal static string DescribeRestoredDefaults(bool cloudEnabled) => cloudEnabled
        ? "This resets recording, audio, voice, overlay, naming, appearance, privacy, startup, update, shortcut and Cloud upload options."
        : "This resets recording, audio, voice, overlay, naming, appearance, privacy, startup, update and shortcut options.";

    private void OnResetActiveGameProfileClick(object sender, RoutedEventArgs e)
        => _viewModel.ResetActiveGameProfile();

    private void OnResetAllGameProfilesClick(object sender, RoutedEventArgs e)
    {
        // With no saved profiles, nothing happens and no dialog is shown.
        if (!_viewModel.HasSavedGameProfiles)
        {
            return;
        }

        if (FlashbackDialog.Show(this,
                "Clear every game profile?",
                $"This deletes {_viewModel.SavedGameProfileCount} saved game profile{(_viewModel.SavedGameProfileCount == 1 ? string.Empty : "s")}, including games that are not open.",
                "Your main settings and saved captures stay untouched. Nothing changes until you apply settings.",
                "Clear profiles",
                "Cancel",
                FlashbackDialogTone.Neutral))
        {
            _viewModel.ResetAllGameProfiles();
        }
    }

    private void OnAddGameProfileClick(object sender, RoutedEventArgs e) => EditGameProfile(null);

    private void OnEditGameProfileClick(object sender, RoutedEventArgs e)
    {
        // The profile id comes from the clicked element's string Tag. Any other sender is ignored.
        if (sender is FrameworkElement { Tag: string profileId })
        {
            EditGameProfile(profileId);
        }
    }

    private void EditGameProfile(string? profileId)
    {
        // A null id asks the view model for a new-profile editor. A null result means the editor
        // closed without a profile, so nothing is saved.
        var result = GameProfileEditorWindow.Show(this, _viewModel.CreateGameProfileEditor(profileId));
        if (result is not null && !_viewModel.SaveGameProfile(result))
        {
            FlashbackDialog.Show(this,
                "Profile not saved",
                "This profile overlaps another saved profile or is over the profile limit.",
                "Edit or remove the other profile, then try again.",
                primaryText: "OK",
                tone: FlashbackDialogTone.Neutral);
        }
    }

    private void OnRemoveGameProfileClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string profileId })
        {
            _viewModel.RemoveGameProfile(profileId);
        }
    }

    private void RestoreHotkeys(string replayHotkey, string screenshotHotkey, bool notifyOnFailure = true)
    {
        // Registers replay first, then screenshot. The results are not checked here, and
        // notifyOnFailure decides whether failures are reported.
        RegisterHotkey(replayHotkey, notifyOnFailure);
        RegisterScreenshotHotkey(screenshotHotkey, notifyOnFailure);
    }

    /// <summary>
    /// Uses the same gate as applying settings. The pending-exit checks after the picker and after
    /// the shared-folder check stop a closing window from changing ClipDirectory.
    /// </summary>
    private async void OnBrowseFolderClick(object sender, RoutedEventArgs e)
    {
        if (_captureMutation.IsUnavailable)
        {
            ShowActionError("Wait for the current capture change to finish before choosing a library folder.");
            return;
        }

        if (!TryBeginCaptureMutation())
        {
            ShowActionError("Wait for the current Flashback action to finish before choosing a library folder.");
            return;
        }

        try
        {
            if (TryChooseClipFolder(out var selectedPath))
            {
                if (IsCaptureMutationExitPending)
                {
                    return;
                }
                var chosen = await OfferFlashbackSubfolderIfSharedAsync(selectedPath);
                if (IsCaptureMutationExitPending)
                {
                    return;
                }
                _viewModel.ClipDirectory = chosen;
            }
        }
        finally
        {
            EndCaptureMutation();
        }
    }

    private bool TryChooseClipFolder(out string selectedPath)
    {
        // Stays empty on every path that returns false.
        selectedPath = string.Empty;
        try
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Choose where Flashback saves clips",
                UseDescriptionForTitle = true,
                InitialDirectory = _viewModel.ClipDirectory ?? string.Empty
            };
            if (FilePickers.Show(dialog) == System.Windows.Forms.DialogResult.OK)
            {
                selectedPath = dialog.SelectedPath;
                return true;
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            // Picker errors while the window closes are dropped without a message.
            if (IsCaptureMutationExitPending)
            {
                return false;
            }
            ShowActionError("The folder picker could not be opened.", exception);
        }

        return false;
    }

    /// <summary>Keeps Flashback captures away from a folder someone else uses.</summary>
    private async Task<string> OfferFlashbackSubfolderIfSharedAsync(string selectedPath)
    {
        try
        {
            // Builds a full path without a trailing separator, so "D:\Clips\" and "D:\Clips"
            // compare as the same folder.
            var chosen = Path.TrimEndingDirectorySeparator(Path.GetFullPath(selectedPath));
            // No prompt is shown when the folder is the current clip root or is already named
            // Flashback, compared case-insensitively.
            if (string.Equals(chosen, Path.TrimEndingDirectorySeparator(GetClipRoot()), StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileName(chosen), "Flashback", StringComparison.OrdinalIgnoreCase))
            {
                return selectedPath;
            }

            // Listing a whole shared folder can take a moment; the app itself
            // keeps running, so the pointer says what it is doing.
            var previousCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The scan runs on a worker thread so the UI thread stays free while the folder is
                // listed.
                var alreadyShared = await Task.Run(() => _clipLibrary.FolderHasMediaFromOtherApps(chosen));
                // A folder with no media from other apps is used as chosen. A closing window also
                // returns it unchanged, without the dialog.
                if (!alreadyShared || IsCaptureMutationExitPending)
                {
                    return selectedPath;
                }
            }
            finally
            {
                Mouse.OverrideCursor = previousCursor;
            }

            var suggested = Path.Combine(chosen, "Flashback");
            if (!FlashbackDialog.Show(this,
                    "This folder already has other videos or pictures",
                    $"Save Flashback captures in {suggested} instead?",
                    "Flashback only ever removes captures it made itself, but a folder of its own keeps the Library and the storage limit easy to follow.",
                    "Use a Flashback folder",
                    "Use this folder",
                    FlashbackDialogTone.Neutral))
            {
                return selectedPath;
            }

            // CreateDirectory succeeds when the subfolder already exists, so choosing it again is
            // harmless.
            Directory.CreateDirectory(suggested);
            return suggested;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException or IOException or UnauthorizedAccessException)
        {
            // Fall back to the folder as chosen.
            return selectedPath;
        }
    }

    private void OnOpenClipClick(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be a ClipItem. An error shows only when OpenClip reports failure,
        // and the text depends on whether the file still exists.
        if (sender is Button { Tag: ClipItem clip } && !MainWindowViewModel.OpenClip(clip))
        {
            ShowActionError(DescribeOpenFailure(File.Exists(clip.FilePath)));
        }
    }

    internal static string DescribeOpenFailure(bool fileExists) => fileExists
        ? "Windows couldn't open this capture. Check which app opens this kind of file in Settings > Apps > Default apps."
        : "The capture could not be opened. It may have been moved or deleted.";

    /// <summary>Saves a cropped copy as a normal screenshot in the same library.</summary>
    private async void OnEditScreenshotClick(object sender, RoutedEventArgs e)
    {
        // Tags that are not screenshots are ignored without a message.
        var screenshot = GetTaggedClip(sender);
        if (screenshot is not { IsScreenshot: true })
        {
            return;
        }

        if (!TryBeginCaptureMutation())
        {
            ShowActionError("Wait for the current capture change to finish before editing a screenshot.");
            return;
        }

        try
        {
            // Ownership is read from the source before editing, so the cropped result is marked
            // only when the source was a Flashback capture.
            var sourceOwned = await _clipLibrary.IsCapturedByFlashbackAsync(screenshot.FilePath);
            if (IsCaptureMutationExitPending)
            {
                return;
            }
            // The clip root is read before the editor opens and used later to mark the saved crop.
            var clipRoot = GetClipRoot();
            var image = await ScreenshotCropper.LoadAsync(Path.GetFullPath(screenshot.FilePath));
            if (IsCaptureMutationExitPending)
            {
                return;
            }
            var editor = new ScreenshotEditorWindow(screenshot.FilePath, image) { Owner = this };
            // Cancelling the editor, or closing it without a result, ends the action with nothing
            // logged or reloaded.
            if (editor.ShowDialog() != true || editor.Result is not { } result)
            {
                return;
            }
            if (IsCaptureMutationExitPending)
            {
                return;
            }

            await _log.WriteAsync("INFO", result.ReplacedOriginal
                ? $"Cropped screenshot replaced safely at {result.PixelWidth}x{result.PixelHeight}."
                : $"Cropped screenshot copy saved at {result.PixelWidth}x{result.PixelHeight}.");
            if (sourceOwned)
            {
                // The crop is marked before the library reload, so the reload can see the mark.
                await MarkCroppedScreenshotAsync(result.SavedPath, clipRoot);
            }

            if (IsCaptureMutationExitPending)
            {
                return;
            }
            // Reloads without showing a loading state.
            await RetryLibraryLoadAsync(showLoadingState: false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or FileFormatException or System.Windows.Markup.XamlParseException)
        {
            // While closing, editor failures are only logged.
            if (IsCaptureMutationExitPending)
            {
                await TryWriteLogAsync("WARN", "The screenshot editor failed while the window was closing.", exception);
                return;
            }
            ShowActionError("The screenshot editor could not open this image.", exception);
        }
        finally
        {
            EndCaptureMutation();
        }
    }

    private async Task MarkCroppedScreenshotAsync(string savedPath, string clipRoot)
    {
        try
        {
            // CancellationToken.None means marking is never cancelled once started.
            await _clipLibrary.MarkCapturedByFlashbackAsync(savedPath, clipRoot, CancellationToken.None);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException
            or ArgumentException or System.Security.SecurityException)
        {
            // The crop is already safely saved; automatic cleanup stays blocked
            // until Flashback can write its ownership marker.
            await TryWriteLogAsync("WARN", "The cropped screenshot could not be marked as a Flashback capture; automatic cleanup will leave it alone.", exception);
        }
    }

    private void OnOpenCaptureMenuClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.ContextMenu is not { } menu)
        {
            return;
        }

        // The offset is the button width minus 208. For example, a 40-wide button gives an offset
        // of -168.
        MenuToggle.Toggle(menu, button, placed => placed.HorizontalOffset = button.ActualWidth - 208);
        // Marks the click handled so the routed event stops here.
        e.Handled = true;
    }

}
