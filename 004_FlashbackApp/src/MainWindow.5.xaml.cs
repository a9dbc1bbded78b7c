/*
 * Drives the clip editor inside the main window: fullscreen preview, timer-driven playback, trim
 * and nudge edits, trimmed or Discord-sized exports, and attaching or releasing the editor's media
 * element. Every position change goes through QueueEditorSeek. It updates the model at once and
 * merges media seeks into a single Render-priority dispatcher callback. Exports pass through
 * SaveEditorOutputAsync or SaveDiscordOutputAsync and then FinishEditorCopyAsync, which writes
 * library metadata, enforces the storage limit, refreshes the clip list and shows a tray notice.
 * Preview attachment is versioned by _editorPreviewAttachVersion, so suspending, releasing or a
 * newer attach turns any queued attach into a no-op. Nearly every step after an await rechecks
 * _disposed before touching the UI.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Flashback.App.Windows;
using Flashback.App.ViewModels;
using Flashback.Core.Models;
using Flashback.Core.Services;
using Flashback.Infrastructure;
using Flashback.Infrastructure.Persistence;
using Microsoft.Win32;

namespace Flashback.App;

public partial class MainWindow
{
    /// <summary>
    /// The three checks run in order: an unavailable capture mutation, then a missing source file,
    /// then a failed TryBeginCaptureMutation. The mutation is held for the whole modal dialog and
    /// released in the finally block, even if the dialog throws.
    /// </summary>
    private void OnEditorFullscreenClick(object sender, RoutedEventArgs e)
    {
        if (_captureMutation.IsUnavailable)
        {
            ShowActionError("Wait for the current capture change to finish before opening fullscreen preview.");
            return;
        }

        if (!Editor.HasClip || string.IsNullOrWhiteSpace(Editor.SourcePath) || !File.Exists(Editor.SourcePath))
        {
            ShowActionError("The source clip was moved or deleted.");
            return;
        }

        if (!TryBeginCaptureMutation())
        {
            ShowActionError("Wait for the current Flashback action to finish before opening fullscreen preview.");
            return;
        }

        try
        {
            // With no media source attached, the model position is used directly; otherwise the
            // media clock is read, and a non-finite reading falls back to the model value.
            var position = EditorMedia.Source is null ? Editor.CurrentSeconds : EditorSecondsFromMedia();
            if (!double.IsFinite(position)) position = Editor.CurrentSeconds;
            PauseEditorPlayback();
            // Clamped to [0, DurationSeconds] before it is handed to the fullscreen window, e.g. a
            // reading of 12.3 on a 12-second clip becomes 12.
            Editor.CurrentSeconds = Math.Clamp(position, 0, Editor.DurationSeconds);
            // Closes the editor's player and bumps the attach version so the fullscreen window
            // plays the file alone and no queued attach can reopen it meanwhile.
            ReleaseEditorPreviewForExclusivePlayback();

            var fullscreen = new ClipFullscreenWindow(Editor, Editor.CurrentSeconds) { Owner = this };
            fullscreen.ShowDialog();
            // Reattaches and seeks to where fullscreen playback stopped, but only if the window is
            // not exiting or disposed.
            if (!IsCaptureMutationExitPending && !_disposed)
            {
                AttachEditorPreview();
                QueueEditorSeek(fullscreen.FinalPositionSeconds);
            }
        }
        finally
        {
            EndCaptureMutation();
        }
    }

    /// <summary>
    /// Runs on every playback timer tick while playing and copies the media clock into the model so
    /// the timeline follows the video.
    /// </summary>
    private void OnEditorPlaybackTick(object? sender, EventArgs e)
    {
        if (!_editorIsPlaying)
        {
            return;
        }

        var current = EditorSecondsFromMedia();
        Editor.CurrentSeconds = current;
        // A 25 ms tolerance catches the end between ticks: with EndSeconds 10.0, a reading of 9.98
        // snaps the player to exactly 10.0 and pauses, so playback never runs visibly past the
        // trim end.
        if (current >= Editor.EndSeconds - 0.025)
        {
            EditorMedia.Position = EditorMediaPositionFor(Editor.EndSeconds);
            Editor.CurrentSeconds = Editor.EndSeconds;
            PauseEditorPlayback();
        }
    }

    private void OnEditorRangeChanged(object? sender, TrimRangeChangedEventArgs e)
    {
        PauseEditorPlayback();
        // Seeks to the handle that moved; when StartChanged is set, the start wins even if the end
        // changed too.
        var position = e.StartChanged ? e.Start : e.End;
        QueueEditorSeek(position);
    }

    private void OnEditorScrubRequested(object? sender, TrimScrubRequestedEventArgs e)
    {
        // Scrubbing always pauses first so the timer tick cannot overwrite the requested position.
        PauseEditorPlayback();
        QueueEditorSeek(e.Position);
    }

    private void OnEditorResetTrimClick(object sender, RoutedEventArgs e)
    {
        // Restores the full clip as the selection and seeks to 0.
        PauseEditorPlayback();
        Editor.StartSeconds = 0;
        Editor.EndSeconds = Editor.DurationSeconds;
        QueueEditorSeek(0);
        // With a live media source the still first-frame image is hidden; without one it is shown
        // only if a preview image exists.
        if (EditorMedia.Source is not null)
        {
            EditorInitialFrame.Visibility = Visibility.Collapsed;
        }
        else
        {
            EditorInitialFrame.Visibility = Editor.PreviewImage is null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// The button Tag has the form "side:seconds". For example, "start:-0.5" splits into "start"
    /// and "-0.5" and moves StartSeconds back half a second. Any side other than exactly "start"
    /// adjusts the end.
    /// </summary>
    private void OnEditorNudgeClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string rawValue })
        {
            return;
        }

        // Splitting into at most two parts leaves any further colon inside the number text, which
        // then fails to parse and the click is ignored.
        var parts = rawValue.Split(':', 2);
        if (parts.Length != 2
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
        {
            return;
        }

        PauseEditorPlayback();
        if (string.Equals(parts[0], "start", StringComparison.Ordinal))
        {
            Editor.StartSeconds += seconds;
            Editor.CurrentSeconds = Editor.StartSeconds;
        }
        else
        {
            Editor.EndSeconds += seconds;
            Editor.CurrentSeconds = Editor.EndSeconds;
        }

        // Moves the preview to the edited edge; QueueEditorSeek clamps the position into [0,
        // DurationSeconds].
        QueueEditorSeek(Editor.CurrentSeconds);
    }

    private async void OnEditorSaveClick(object sender, RoutedEventArgs e)
    {
        if (!Editor.CanSave)
        {
            return;
        }

        // The output path is a lazy delegate, so it is resolved only after async work is
        // registered and the capture check passes. replaceExisting is false because no overwrite
        // was confirmed.
        await SaveEditorOutputAsync(() => Editor.CreateSuggestedOutputPath(GetDefaultEditorOutputDirectory()),
            replaceExisting: false);
    }

    private async void OnEditorSaveAsClick(object sender, RoutedEventArgs e)
    {
        if (!Editor.CanSave)
        {
            return;
        }

        // Checked before the dialog opens so the user does not pick a path only to be refused
        // afterwards.
        if (_captureMutation.IsUnavailable)
        {
            ShowActionError("Wait for the current capture change to finish before exporting a clip.");
            return;
        }

        // Offers the default folder plus only a file name, as built by SuggestEditorSaveAs.
        var (initialDirectory, suggestedFileName) = SuggestEditorSaveAs(Editor.SuggestOutputPath);
        var dialog = new SaveFileDialog
        {
            Title = "Save trimmed clip",
            Filter = "MP4 video|*.mp4",
            AddExtension = true,
            DefaultExt = ".mp4",
            OverwritePrompt = true,
            InitialDirectory = initialDirectory,
            FileName = suggestedFileName
        };

        // Only an explicit true confirms. OverwritePrompt has already asked about an existing
        // file, which is why replaceExisting is true.
        if (FilePickers.Show(dialog, this) == true)
        {
            var chosenPath = dialog.FileName;
            await SaveEditorOutputAsync(() => chosenPath, replaceExisting: true);
        }
    }

    /// <summary>
    /// Shared export pipeline for trimmed copies. TryRegister returns null when no new interface
    /// work may start; the export is then skipped silently. The using block releases the
    /// registration on every path, including the early return after the capture check. GetClipRoot
    /// is read before the export awaits so the library test in FinishEditorCopyAsync uses the root
    /// as it was when the export began. Exception types not in the filter are not caught here.
    /// </summary>
    private async Task SaveEditorOutputAsync(
        Func<string> resolveOutputPath,
        bool replaceExisting)
    {
        if (_disposed)
        {
            return;
        }

        var pendingEditorWork = _interfaceAsyncWork.TryRegister();
        if (pendingEditorWork is null)
        {
            return;
        }

        using (pendingEditorWork)
        {
        // Rechecked inside the registration because the plain Save path reaches here without an
        // earlier check, and the state can change while the Save As dialog is open.
        if (_captureMutation.IsUnavailable)
        {
            ShowActionError("Wait for the current capture change to finish before exporting a clip.");
            return;
        }

        PauseEditorPlayback();
        try
        {
            var clipRoot = GetClipRoot();
            var outputPath = resolveOutputPath();
            // The editor calls the callback with the final saved path, so library bookkeeping and
            // the tray notice run as part of the export.
            outputPath = await Editor.ExportAsync(
                outputPath,
                replaceExisting,
                savedPath => FinishEditorCopyAsync(savedPath, clipRoot, "The trimmed clip",
                    () => ShowTrayInformation("Trim saved", Path.GetFileName(savedPath), savedPath)));
        }
        catch (OperationCanceledException)
        {
            // A destination prompt resolved during window teardown; no copy reached the user.
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException
                                               or NotSupportedException or TimeoutException
                                               or Win32Exception)
        {
            // A failure after teardown is swallowed because there is no window left to show it in.
            if (!_disposed)
            {
                ShowActionError("The trimmed clip could not be saved. Your original is untouched.", exception);
            }
        }
        }
    }

    private async void OnEditorCompressForDiscordClick(object sender, RoutedEventArgs e)
    {
        if (!Editor.CanCompress)
        {
            return;
        }

        // Same lazy-path pattern as Save, using the Discord-specific suggested name and never
        // replacing an existing file.
        await SaveDiscordOutputAsync(() => Editor.CreateSuggestedDiscordOutputPath(GetDefaultEditorOutputDirectory()),
            replaceExisting: false);
    }

    private async void OnEditorCompressForDiscordAsClick(object sender, RoutedEventArgs e)
    {
        if (!Editor.CanCompress)
        {
            return;
        }

        if (_captureMutation.IsUnavailable)
        {
            ShowActionError("Wait for the current capture change to finish before exporting a clip.");
            return;
        }

        var (initialDirectory, suggestedFileName) = SuggestEditorSaveAs(Editor.SuggestDiscordOutputPath);
        var dialog = new SaveFileDialog
        {
            Title = $"Save Discord-ready {Editor.SelectedDiscordTarget.SizeLabel} copy",
            Filter = "MP4 video|*.mp4",
            AddExtension = true,
            DefaultExt = ".mp4",
            OverwritePrompt = true,
            InitialDirectory = initialDirectory,
            FileName = suggestedFileName
        };

        if (FilePickers.Show(dialog, this) == true)
        {
            var chosenPath = dialog.FileName;
            await SaveDiscordOutputAsync(() => chosenPath, replaceExisting: true);
        }
    }

    /// <summary>
    /// Same flow as SaveEditorOutputAsync, with CompressForDiscordAsync in place of ExportAsync.
    /// ArgumentOutOfRangeException is also treated as a reportable export failure. The tray text
    /// appends LastCompressionSummary, read when the notice runs after compression has finished.
    /// </summary>
    private async Task SaveDiscordOutputAsync(
        Func<string> resolveOutputPath,
        bool replaceExisting)
    {
        if (_disposed)
        {
            return;
        }

        var pendingEditorWork = _interfaceAsyncWork.TryRegister();
        if (pendingEditorWork is null)
        {
            return;
        }

        using (pendingEditorWork)
        {
        if (_captureMutation.IsUnavailable)
        {
            ShowActionError("Wait for the current capture change to finish before exporting a clip.");
            return;
        }

        PauseEditorPlayback();
        try
        {
            var clipRoot = GetClipRoot();
            var outputPath = resolveOutputPath();
            outputPath = await Editor.CompressForDiscordAsync(
                outputPath,
                replaceExisting,
                savedPath => FinishEditorCopyAsync(savedPath, clipRoot, "The Discord copy",
                    () => ShowTrayInformation(
                        $"Discord copy ready",
                        Path.GetFileName(savedPath) + " · " + Editor.LastCompressionSummary,
                        savedPath)));
        }
        catch (OperationCanceledException)
        {
            // A destination prompt resolved during window teardown; no copy reached the user.
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException
                                            or NotSupportedException or TimeoutException
                                            or ArgumentOutOfRangeException or Win32Exception)
        {
            if (!_disposed)
            {
                ShowActionError("The Discord-sized copy could not be created. Your original is untouched.", exception);
            }
        }
        }
    }

    private void OnEditorCancelExportClick(object sender, RoutedEventArgs e)
    {
        // Forwards cancellation to the editor; the pending save method then ends in its
        // OperationCanceledException branch or its error branch.
        Editor.CancelExport();
    }

    /// <summary>
    /// Runs after the file is written, in this order: library metadata, then storage cleanup, then
    /// clip-list refresh, then the saved notice. A metadata failure reports the problem and
    /// returns, so no cleanup, refresh or notice follows, but the saved file stays. Each step after
    /// an await checks _disposed first.
    /// </summary>
    private async Task FinishEditorCopyAsync(string savedPath, string clipRoot, string copyName, Action showSavedNotice)
    {
        ClipItem? savedClip;
        try
        {
            savedClip = await WriteEditorMetadataIfInLibraryAsync(savedPath, clipRoot);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException
                                               or NotSupportedException)
        {
            if (!_disposed)
            {
                ShowActionError($"{copyName} was saved, but Flashback could not refresh the library.", exception);
                Editor.ReportStatus($"Saved to {savedPath}; library will refresh on next launch.");
            }

            return;
        }

        if (_disposed)
        {
            return;
        }

        // A null clip means the output lies outside the library, so there is nothing to clean up
        // or refresh. The notice is still shown.
        if (savedClip is not null)
        {
            await EnforceEditorOutputStorageLimitAsync(savedClip);
            if (!_disposed)
            {
                await _viewModel.RefreshClipsAsync();
            }
        }

        if (!_disposed)
        {
            showSavedNotice();
        }
    }

    /// <summary>
    /// Resolves the default export folder for a save dialog. A failure to resolve it is only
    /// logged, and the suggester then receives an empty directory. For example, a suggested full
    /// path ending in "clip-trim.mp4" yields just "clip-trim.mp4" as the file name, with the folder
    /// kept only if it exists on disk.
    /// </summary>
    private (string? InitialDirectory, string SuggestedFileName) SuggestEditorSaveAs(Func<string, string> suggest)
    {
        string? initialDirectory = null;
        try
        {
            initialDirectory = GetDefaultEditorOutputDirectory();
        }
        catch (Exception exception) when (exception is IOException
                                               or UnauthorizedAccessException or ArgumentException
                                               or NotSupportedException or System.Security.SecurityException)
        {
            Debug.WriteLine($"Could not resolve the default editor export folder: {exception}");
        }

        var suggestedPath = suggest(initialDirectory ?? string.Empty);

        // The save dialog opens in the default folder when it exists and is offered only the file name.
        return (
            InitialDirectory: initialDirectory is not null && Directory.Exists(initialDirectory) ? initialDirectory : null,
            SuggestedFileName: Path.GetFileName(suggestedPath));
    }

    private void OnEditorRevealExportClick(object sender, RoutedEventArgs e)
    {
        // A missing export refreshes the editor's last-export state so the stale reveal target is
        // not offered again.
        var exportPath = Editor.LastExportPath;
        if (exportPath is null || !File.Exists(exportPath))
        {
            Editor.RefreshLastExport();
            ShowActionError("The saved clip was moved or deleted.");
            return;
        }

        // Explorer receives a fully qualified path; a false result means it could not be launched.
        if (!FileExplorerLauncher.TryRevealFile(Path.GetFullPath(exportPath)))
        {
            ShowActionError("The saved clip could not be shown in File Explorer.");
        }
    }

    /// <summary>
    /// Stops the timer first so no tick can copy a stale media position into the model during the
    /// pause. Pause is sent to the player only when it was playing, but the flag and button are
    /// reset in every case, even with no media element.
    /// </summary>
    private void PauseEditorPlayback(bool resetToStart = false)
    {
        _editorPlaybackTimer.Stop();
        if (EditorMedia is not null)
        {
            if (_editorIsPlaying)
            {
                EditorMedia.Pause();
            }

            // resetToStart returns the preview to the trim start, and only when a clip is loaded.
            if (resetToStart && Editor.HasClip)
            {
                QueueEditorSeek(Editor.StartSeconds);
            }
        }

        _editorIsPlaying = false;
        UpdateEditorPlaybackButton(false);
    }

    /// <summary>
    /// Merges seeks: the model position changes at once, while the player seek waits for one
    /// Render-priority callback. For example, scrubbing to 2.0, 2.5 and 3.0 before the dispatcher
    /// runs performs a single seek to 3.0. Inputs are clamped, so -1 becomes 0 and values past the
    /// end become DurationSeconds.
    /// </summary>
    private void QueueEditorSeek(double seconds)
    {
        // The still first frame is hidden only once the media has opened; before that it stays as
        // the visible placeholder.
        if (_editorMediaOpened)
        {
            EditorInitialFrame.Visibility = Visibility.Collapsed;
        }

        var bounded = Math.Clamp(seconds, 0, Editor.DurationSeconds);
        Editor.CurrentSeconds = bounded;
        _pendingEditorSeekSeconds = bounded;
        if (_editorSeekScheduled)
        {
            return;
        }

        _editorSeekScheduled = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
        {
            _editorSeekScheduled = false;
            // A null pending value means the seek was already applied or cleared; disposal also
            // cancels it.
            if (_disposed || _pendingEditorSeekSeconds is not { } pendingSeconds)
            {
                return;
            }

            _pendingEditorSeekSeconds = null;
            // With no source attached the pending seek is dropped; the model already holds the
            // position for the next attach.
            if (EditorMedia?.Source is not null)
            {
                EditorMedia.Position = EditorMediaPositionFor(pendingSeconds);
            }
        }));
    }

    /// <summary>
    /// Closes the player but keeps the position, clamped into the trim range rather than the whole
    /// clip, so ResumeEditorPreview reopens inside the selection. Bumping the attach version before
    /// detaching hooks invalidates any Attach callback already queued.
    /// </summary>
    private void SuspendEditorPreview()
    {
        if (EditorMedia is null || EditorMedia.Source is null)
        {
            return;
        }

        PauseEditorPlayback();
        if (Editor.HasClip)
        {
            var position = EditorSecondsFromMedia();
            if (double.IsFinite(position))
            {
                Editor.CurrentSeconds = Math.Clamp(position, Editor.StartSeconds, Editor.EndSeconds);
            }
        }

        _editorPreviewAttachVersion++;
        DetachEditorPreviewAttachHooks();
        _earlyEditorPreviewPath = null;
        EditorMedia.Close();
        EditorMedia.Source = null;
        _editorSourceGate.Closed();
        PlayerSwapFrame.Release(EditorSwapFrame);
    }

    /// <summary>
    /// Unlike SuspendEditorPreview, this invalidates queued attaches and drops hooks even when
    /// there is no media element, and it does not record a position, because the fullscreen caller
    /// has already stored it.
    /// </summary>
    private void ReleaseEditorPreviewForExclusivePlayback()
    {
        _editorPreviewAttachVersion++;
        DetachEditorPreviewAttachHooks();
        _earlyEditorPreviewPath = null;
        if (EditorMedia is null)
        {
            return;
        }

        PauseEditorPlayback();
        EditorMedia.Close();
        EditorMedia.Source = null;
        _editorSourceGate.Closed();
        PlayerSwapFrame.Release(EditorSwapFrame);
    }

    private void ResumeEditorPreview() => AttachEditorPreview();

    /// <summary>
    /// Converts editor seconds to a player position through the current media offset, which differs
    /// per attached file.
    /// </summary>
    private TimeSpan EditorMediaPositionFor(double editorSeconds)
        => EditorPlaybackTimeline.ToPlayerPosition(editorSeconds, _editorMediaOffsetSeconds);

    /// <summary>
    /// The media clock is trusted only when the media has opened and the short-lived early preview
    /// is not showing. The early preview's offset may belong to a different clock, so the model
    /// value is used instead.
    /// </summary>
    private double EditorSecondsFromMedia()
        => _editorMediaOpened && _earlyEditorPreviewPath is null
            ? EditorPlaybackTimeline.ToEditorSeconds(EditorMedia.Position, _editorMediaOffsetSeconds)
            : Editor.CurrentSeconds;

    private void ShowEditorWorkspace()
    {
        // A counter rather than a flag, so nested calls keep suppression until the outermost one
        // exits. While it is above zero, AttachEditorPreview returns early when the tab change
        // would otherwise resume the preview.
        _suppressEditorPreviewResume++;
        try
        {
            EditorNav.IsChecked = true;
            if (PageTabs.SelectedIndex != 3)
            {
                PageTabs.SelectedIndex = 3;
            }
        }
        finally
        {
            _suppressEditorPreviewResume--;
        }
    }

    private InputOverlayTrack? FindLibraryInputOverlay(string path)
    {
        // The first library clip with the same canonical path supplies the overlay; null means no
        // matching row.
        foreach (var clip in _viewModel.Clips)
        {
            try
            {
                if (PathsReferToSameFile(clip.FilePath, path))
                {
                    return clip.InputOverlay;
                }
            }
            catch (Exception exception)
                when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // Malformed historical rows are skipped.
            }
        }

        return null;
    }

    // Exposed for focused attach/preview-resume regression tests without raising the MainWindow UI type.
    internal static bool ShouldAttachEditorPreview(
        bool disposed,
        bool previewResumeSuppressed,
        bool editorWorkspaceSelected,
        bool hasClip,
        string? playbackPath)
        => !disposed
           && !previewResumeSuppressed
           && editorWorkspaceSelected
           && hasClip
           && !string.IsNullOrWhiteSpace(playbackPath);

    internal static (string Path, double PlaybackOffsetSeconds)? ChooseEditorPreviewFile(
        string playbackPath,
        double playbackOffsetSeconds,
        string? failedPath,
        string? sourcePath,
        bool canPreview)
    {
        // No recorded failure, or a failure on a different file, keeps the requested file and its
        // offset unchanged.
        if (failedPath is null || !PathsReferToSameFile(failedPath, playbackPath))
        {
            return (playbackPath, playbackOffsetSeconds);
        }

        // Gives up instead of retrying when preview is not allowed, there is no source, or the
        // source is the very file that failed. Otherwise, for example, a failed derived file P
        // with a distinct source S returns (S, 0).
        if (!canPreview || sourcePath is null || PathsReferToSameFile(sourcePath, failedPath))
        {
            return null;
        }

        // A failed derived preview retries the verified source once; offset 0 maps each media clock
        // directly onto that source's native timeline.
        return (sourcePath, 0);
    }

    /// <summary>
    /// Both sides must be at least 2 device-independent pixels; a collapsed 0×0 surface counts as
    /// not laid out.
    /// </summary>
    internal static bool IsEditorPreviewSurfaceLaidOut(FrameworkElement surface)
        => surface.ActualWidth >= 2 && surface.ActualHeight >= 2;

    private void AttachEditorPreview()
    {
        // Called from another thread, the work is re-posted to the UI dispatcher at Loaded
        // priority and this call returns.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(AttachEditorPreview));
            return;
        }

        var playbackPath = Editor.PlaybackPath;
        var playbackOffsetSeconds = Editor.PlaybackOffsetSeconds;

        // Montage mode never attaches the single-clip preview.
        if (Editor.IsMontageMode
            || !ShouldAttachEditorPreview(
                _disposed,
                _suppressEditorPreviewResume > 0,
                PageTabs?.SelectedIndex == 3,
                Editor.HasClip,
                playbackPath)
            || EditorMedia is null
            || EditorPreviewSurface is null)
        {
            return;
        }

        var localPlaybackPath = playbackPath;
        // A failure recorded for some other file is forgotten, so a newly loaded clip gets its own
        // single source retry.
        if (_failedEditorPreviewPath is not null
            && !PathsReferToSameFile(_failedEditorPreviewPath, localPlaybackPath))
        {
            _failedEditorPreviewPath = null;
            _retriedEditorSourcePreview = false;
        }

        if (ChooseEditorPreviewFile(
                localPlaybackPath,
                playbackOffsetSeconds,
                _failedEditorPreviewPath,
                Editor.SourcePath,
                Editor.CanPreview) is not { } preferredPreview)
        {
            return;
        }

        AttachEditorPreviewTo(preferredPreview.Path, preferredPreview.PlaybackOffsetSeconds, early: false);
    }

    /// <summary>
    /// Switches the player to a file. A nonexistent file or one that cannot form an absolute file
    /// URI is ignored.
    /// </summary>
    private void AttachEditorPreviewTo(string path, double playbackOffsetSeconds, bool early)
    {
        if (EditorMedia is null || EditorPreviewSurface is null || !File.Exists(path))
        {
            return;
        }

        Uri sourceUri;
        try
        {
            sourceUri = new Uri(Path.GetFullPath(path), UriKind.Absolute);
        }
        catch (Exception exception) when (exception is ArgumentException or UriFormatException
                                               or NotSupportedException)
        {
            return;
        }

        if (EditorMedia.Source is { IsFile: true } current
            && PathsReferToSameFile(current.LocalPath, path))
        {
            // If the whole-file preview beat the real source to the player, the offset still points
            // at the transient montage clock. Replacing the media while retaining that clock would
            // make position 0 read as the project's absolute start for the remainder of the session.
            if (!early && _earlyEditorPreviewPath is not null)
            {
                // Adopt the exact short-lived preview without reopening it; its first frame already exists.
                _earlyEditorPreviewPath = null;
                // Adopts the real offset when a normal attach finds the early preview already on
                // the same file.
                _editorMediaOffsetSeconds = playbackOffsetSeconds;
            }

            return;
        }

        // early records the local path of a short-lived preview; EditorSecondsFromMedia ignores
        // the media clock while it is set.
        _earlyEditorPreviewPath = early ? sourceUri.LocalPath : null;
        // The version captured here is compared inside Attach; any later attach, suspend or
        // release increments it and turns this callback into a no-op.
        var attachVersion = ++_editorPreviewAttachVersion;
        DetachEditorPreviewAttachHooks();
        void Attach()
        {
            // Replaced editors or nested clips may complete lazy template measurement out of order.
            // Never let any older callback switch the MediaElement to another clip.
            if (PageTabs?.SelectedIndex != 3 || EditorPreviewSurface is null
                || EditorMedia is null || attachVersion != _editorPreviewAttachVersion)
            {
                return;
            }

            // The gate is prepared before the source changes, and the offset is stored together
            // with the new source so positions map through the right timeline.
            _editorSourceGate.Prepare(Editor);
            EditorMedia.Close();
            EditorMedia.Source = sourceUri;
            _editorMediaOffsetSeconds = playbackOffsetSeconds;
            // Play followed at once by Pause starts loading the new source while leaving it
            // paused.
            EditorMedia.Play();
            EditorMedia.Pause();

            Flashback.App.Windows.PlayerSwapFrame.Install(EditorSwapFrame, EditorMedia);
        }

        // An already-loaded element gets the switch queued at Loaded priority; an unloaded one
        // switches immediately.
        if (EditorMedia.IsLoaded)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(Attach));
        }
        else
        {
            Attach();
        }
    }

    /// <summary>
    /// Unsubscribes any pending Loaded or SizeChanged attach handlers and clears them. With none
    /// set, the call only drops the source gate's pending work.
    /// </summary>
    private void DetachEditorPreviewAttachHooks()
    {
        if (EditorMedia is not null && _attachEditorPreviewOnLoaded is not null)
        {
            EditorMedia.Loaded -= _attachEditorPreviewOnLoaded;
        }

        if (EditorPreviewSurface is not null && _attachEditorPreviewOnSizeChanged is not null)
        {
            EditorPreviewSurface.SizeChanged -= _attachEditorPreviewOnSizeChanged;
        }

        _attachEditorPreviewOnLoaded = null;
        _attachEditorPreviewOnSizeChanged = null;
        _editorSourceGate.DropPending();
    }

    /// <summary>
    /// One-shot delay on the UI dispatcher at Background priority. The timer stops itself on its
    /// first tick, and the action is skipped if the window was disposed. The returned delegate
    /// stops the timer, cancelling the action if it has not fired yet.
    /// </summary>
    private Action RunOnceAfter(TimeSpan delay, Action action)
    {
        var timer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
        {
            Interval = delay
        };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (!_disposed)
            {
                action();
            }
        };
        timer.Start();
        return timer.Stop;
    }

    private void UpdateEditorPlaybackButton(bool playing)
    {
        // Does nothing until the named template elements exist.
        if (EditorPlayGlyph is null || EditorPlayLabel is null)
        {
            return;
        }

        EditorPlayGlyph.Text = playing ? "\uE769" : "\uE768";
        EditorPlayLabel.Text = playing ? "Pause preview" : "Preview selection";
    }

    /// <summary>
    /// With no source path, or a source outside the root, the library root is returned.
    /// </summary>
    private string GetDefaultEditorOutputDirectory()
    {
        var clipRoot = GetClipRoot();
        var sourceDirectory = Editor.SourcePath is null ? null : Path.GetDirectoryName(Editor.SourcePath);

        // Exports stay beside their source inside the library. A source outside the root falls
        // back to the library root so the saved output still appears for the next refresh.
        return !string.IsNullOrWhiteSpace(sourceDirectory) && IsPathInside(sourceDirectory, clipRoot)
            ? sourceDirectory
            : clipRoot;
    }

    /// <summary>
    /// Writes library metadata only for outputs inside the clip root; null tells
    /// FinishEditorCopyAsync to skip cleanup and refresh. Duration prefers the exporter's measured
    /// value, otherwise the trim length, e.g. start 2.5 and end 10 give 7.5 seconds.
    /// </summary>
    private async Task<ClipItem?> WriteEditorMetadataIfInLibraryAsync(string outputPath, string clipRoot)
    {
        var outputDirectory = Path.GetDirectoryName(outputPath);
        if (string.IsNullOrWhiteSpace(outputDirectory)
            || !IsPathInside(outputDirectory, clipRoot))
        {
            return null;
        }

        var file = new FileInfo(outputPath);
        // Uses the game folder under the root, or "Desktop" when there is none.
        var gameName = ResolveLibraryFolderGameName(clipRoot, outputPath);
        var displayName = Path.GetFileNameWithoutExtension(outputPath);

        var fullPath = Path.GetFullPath(outputPath);
        var recordedAt = ResolveEditorCopyRecordedAt(_viewModel.Clips, Editor.SourcePath, file);

        var clip = new ClipItem(
            displayName,
            fullPath,
            recordedAt,
            Editor.LastExportDuration ?? TimeSpan.FromSeconds(Editor.EndSeconds - Editor.StartSeconds),
            file.Length,
            Path.GetFileNameWithoutExtension(outputPath),
            gameName,
            CaptureMediaKind.Video,
            Editor.LastExportOverlayTrack);
        // The clip is returned only after its metadata is written, so any write failure reaches
        // the caller's catch instead.
        await _clipLibrary.WriteMetadataAsync(clip, clipRoot);
        return clip;
    }

    /// <summary>
    /// A trimmed copy belongs to its source's session. The export also touches the new file, so its
    /// own timestamps are no proof of age; use the source row or field first, then its end, then byte time.
    /// </summary>
    internal static DateTimeOffset ResolveEditorCopyRecordedAt(
        IEnumerable<ClipItem> library, string? sourcePath, FileInfo output)
    {
        DateTimeOffset? remembered = null, measured = null;
        // A blank source path skips both lookups, leaving only the output's own times.
        if (!string.IsNullOrWhiteSpace(sourcePath))
        {
            try
            {
                var fullSourcePath = Path.GetFullPath(sourcePath);
                // Library matching compares full paths case-insensitively and takes the first
                // match's CreatedAt.
                remembered = library
                    .FirstOrDefault(clip => string.Equals(Path.GetFullPath(clip.FilePath),
                        fullSourcePath, StringComparison.OrdinalIgnoreCase))?.CreatedAt;
                var source = new FileInfo(fullSourcePath);
                if (source.Exists)
                {
                    measured = CaptureDates.FromFileTimes(source.CreationTimeUtc, source.LastWriteTimeUtc);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                               or ArgumentException or NotSupportedException
                                               or System.Security.SecurityException)
            {
                // A vanished or unreadable source still leaves the export's own times as the floor.
            }
        }

        // If an exception interrupts the lookups, any value already found, such as remembered, is
        // kept and passed on.
        return CaptureDates.ForDerivedCopy(
            remembered, measured,
            CaptureDates.FromFileTimes(output.CreationTimeUtc, output.LastWriteTimeUtc));
    }

    /// <summary>
    /// Files directly in the root or in unrecognised folders fall back to "Desktop".
    /// </summary>
    internal static string ResolveLibraryFolderGameName(string clipRoot, string capturePath)
        => ClipOrganization.GetGameFolderName(clipRoot, capturePath) ?? "Desktop";

    [SuppressMessage(
        "Usage",
        "VSTHRD003:Avoid awaiting foreign Tasks",
        Justification = "Cleanup awaits filesystem work; UI references are resumed on the captured UI SynchronizationContext.")]
    private async Task EnforceEditorOutputStorageLimitAsync(ClipItem savedClip)
    {
        // Any cleanup failure comes back as a value rather than an exception and is logged as a
        // warning only.
        var cleanupFailure = await TryEnforceEditorOutputStorageLimitAsync(
            _clipLibrary,
            savedClip,
            _viewModel.ActiveStorageLimitBytes);

        if (cleanupFailure is null)
        {
            return;
        }

        // The trimmed output is already saved and visible; only the cleanup failure is logged.
        await _log.WriteAsync("WARN", "The editor copy was saved, but automatic storage cleanup could not finish.",
            cleanupFailure);
    }

    /// <remarks>
    /// Deliberately catches every recoverable failure: the new copy is already saved and visible,
    /// so storage maintenance must not roll back or mislabel the user's export.
    /// </remarks>
    [SuppressMessage(
        "Usage",
        "VSTHRD003:Avoid awaiting foreign Tasks",
        Justification = "Cleanup awaits filesystem work; UI references are resumed on the captured UI SynchronizationContext.")]
    internal static async Task<Exception?> TryEnforceEditorOutputStorageLimitAsync(
        IClipLibrary clipLibrary,
        ClipItem? savedClip,
        long? limitBytes)
    {
        // Nothing is cleaned when the output lies outside the library or no storage limit is
        // active; null also means success.
        if (savedClip is null || limitBytes is not { } resolvedLimit)
        {
            return null;
        }

        try
        {
            // The saved clip's path is passed along with the limit.
            await clipLibrary.EnforceStorageLimitAsync(resolvedLimit, savedClip.FilePath);
            return null;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return exception;
        }
    }

    /// <summary>
    /// Establishes the guard that keeps automatic cleanup away from the editor's source file.
    /// </summary>
    private IDisposable? ProtectEditorSourceFromAutomaticCleanup(string path)
        => ProtectEditorSourceFromAutomaticCleanup(_clipLibrary, path);

    /// <summary>
    /// Returns null, meaning no guard, when the path cannot be made absolute. Other exceptions from
    /// the library propagate, and disposing the returned guard is the caller's job.
    /// </summary>
    internal static IDisposable? ProtectEditorSourceFromAutomaticCleanup(LocalClipLibrary clipLibrary, string path)
    {
        try
        {
            return clipLibrary.ProtectFromAutomaticCleanup(Path.GetFullPath(path));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    private string GetClipRoot()
    {
        // A blank configured folder falls back to the application's default clip directory; the
        // result is always fully qualified.
        var configured = _viewModel.ClipDirectory;
        return Path.GetFullPath(string.IsNullOrWhiteSpace(configured)
            ? new ApplicationPaths().DefaultClipDirectory
            : configured);
    }

    /// <summary>
    /// Both paths get exactly one trailing separator before the prefix test. That way a root
    /// "…\Clips" does not claim a sibling "…\ClipsOld", while the root itself counts as inside. The
    /// comparison is case-insensitive.
    /// </summary>
    private static bool IsPathInside(string candidate, string root)
    {
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                             + Path.DirectorySeparatorChar;
        var normalizedCandidate = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                                  + Path.DirectorySeparatorChar;
        return normalizedCandidate.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// WarnExportRemoved needs both a source match and a running export. ClearEditor follows
    /// editorIsLoading alone, regardless of which file was deleted. For example, a match with
    /// exporting true and loading false gives (true, true, false).
    /// </summary>
    internal static (bool MatchesEditorSource, bool WarnExportRemoved, bool ClearEditor) PlanEditorSourceDeletion(
        string? editorSourcePath, string deletedPath, bool editorIsExporting, bool editorIsLoading)
    {
        var matchesEditorSource = PathsReferToSameFile(editorSourcePath, deletedPath);
        return (MatchesEditorSource: matchesEditorSource,
            WarnExportRemoved: matchesEditorSource && editorIsExporting,
            ClearEditor: editorIsLoading);
    }

    /// <summary>
    /// Deletes a clip first and only then clears the editor, if the caller still asks for it.
    /// </summary>
    internal static async Task DeleteClipAndClearEditorAsync(
        Func<bool> shouldClearEditor,
        Func<Task> deleteClip,
        Action clearEditor)
    {
        // shouldClearEditor is evaluated only after the deletion completes, so state changes
        // during deletion count. If the deletion throws, the editor is not cleared.
        await deleteClip();
        if (shouldClearEditor())
        {
            clearEditor();
        }
    }

    /// <summary>
    /// Blank, null or unparsable paths never match, not even two nulls. Matching compares
    /// normalized full-path strings case-insensitively.
    /// </summary>
    private static bool PathsReferToSameFile(string? firstPath, string? secondPath)
    {
        if (!TryGetCanonicalFilePath(firstPath, out var first)
            || !TryGetCanonicalFilePath(secondPath, out var second))
        {
            return false;
        }

        return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool TryGetCanonicalFilePath(string? path, out string canonicalPath)
    {
        // On failure the out value is an empty string and the method returns false.
        canonicalPath = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            // Success only means the path could be made absolute; the file need not exist.
            canonicalPath = Path.GetFullPath(path);
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

}
