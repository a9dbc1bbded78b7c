/*
 * Finishes cloud clip downloads and reports them as a toast or error dialog, opens validated HTTPS
 * links in the browser, copies share links with retries, renames library captures, and loads clips
 * into the editor from a picker, a file dialog or a drag-and-drop. Editor loading and its media
 * element share state: a source gate whose generation number tags each open, an attach-version
 * counter that invalidates deferred early-preview work, the early preview path, and flags for
 * opened, playing and retried. OpenEditorAsync resets that state before loading, may start an
 * early first-frame preview after a background container check, and then attaches the regular
 * preview. The media events check late opens and failures against the gate generation. Renames
 * take a capture-mutation guard that is begun after the cheap checks and released in a finally
 * block.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Threading;
using Flashback.App.ViewModels;
using Flashback.App.Windows;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;
using Flashback.Infrastructure.Media;
using Flashback.Infrastructure.Persistence;

namespace Flashback.App;

public partial class MainWindow : Window, IDisposable, IComponentConnector, IStyleConnector
{
    /// <summary>
    /// Awaits the whole batch and then picks a message. With no failures it shows a toast:
    /// "stopped" if the batch was canceled, the file name if exactly one clip was saved, and a
    /// summary otherwise. Any failure shows an error dialog instead. Exceptions matched by
    /// IsCloudActionFailure become a "couldn't start" error, and all other exceptions propagate.
    /// </summary>
    internal async System.Threading.Tasks.Task RunCloudDownloadsAsync(
        IReadOnlyList<CloudClipDownload> downloads)
    {
        try
        {
            var result = await Cloud.DownloadClipsAsync(downloads);
            // The window can be disposed while the download is awaited, so no UI is shown after
            // that.
            if (_disposed)
            {
                return;
            }

            if (result.Failed.Count == 0)
            {
                // A canceled batch with no failures still reports what was saved before the stop.
                if (result.Canceled)
                {
                    ShowInAppConfirmation(
                        "Download stopped",
                        CloudClipDownloads.SavedText(result),
                        ToastTone.Info);
                }
                else if (result.Saved == 1)
                {
                    // For a single saved clip only the file name is shown. For example, a LastPath
                    // of C:\Clips\match.mp4 shows "match.mp4". Without a path, the generic saved
                    // text is used.
                    var savedFile = result.LastPath is null
                        ? CloudClipDownloads.SavedText(result)
                        : Path.GetFileName(result.LastPath);
                    ShowInAppConfirmation("Download finished", savedFile, ToastTone.Success);
                }
                else
                {
                    ShowInAppConfirmation(
                        "Download finished",
                        CloudClipDownloads.SavedText(result),
                        ToastTone.Success);
                }

                return;
            }

            // The title depends on the saved count: zero saved means the whole batch failed, and
            // anything more means it partly failed.
            FlashbackDialog.Show(
                this,
                result.Saved == 0
                    ? "Nothing was downloaded"
                    : "Some clips weren't downloaded",
                CloudClipDownloads.DescribeResult(result),
                primaryText: "Close",
                tone: FlashbackDialogTone.Error);
        }
        catch (Exception exception) when (IsCloudActionFailure(exception))
        {
            ShowCloudActionError("The download couldn't start.", exception);
        }
    }

    /// <summary>
    /// Validates first, so the shell only ever receives an absolute URI that passed
    /// TryGetTrustedWebLink. A rejected link and a failed launch both report an error and return
    /// false.
    /// </summary>
    internal bool OpenTrustedWebLink(string value)
    {
        if (!TryGetTrustedWebLink(value, out var uri))
        {
            ShowActionError("Flashback received an invalid secure web link.");
            return false;
        }

        try
        {
            // UseShellExecute hands the URL to the default handler registered with Windows.
            // AbsoluteUri is the normalized text of the parsed URI.
            ShellLauncher.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException
                                              or Win32Exception)
        {
            ShowActionError(
                "The secure link could not be opened in your browser.",
                exception);
            return false;
        }
    }

    internal static bool TryGetTrustedWebLink(
        string? value,
        [NotNullWhen(true)] out Uri? uri)
    {
        if (global::System.Uri.TryCreate(value, global::System.UriKind.Absolute, out var parsed) &&
            parsed.Scheme == global::System.Uri.UriSchemeHttps &&
            parsed.Port == 443 &&
            parsed.UserInfo.Length == 0 &&
            IsTrustedWebHost(parsed.Host))
        {
            uri = parsed;
            return true;
        }

        uri = null;
        return false;
    }

    internal static bool IsTrustedWebHost(string host)
    {
        // Lowercasing makes the match case-insensitive. Because the match is exact, subdomains
        // that are not listed do not pass.
        var normalized = host.ToLowerInvariant();
        return normalized is "clipsite.example" or
               "clips-staging.clipsite.example" or
               "checkout.stripe.com" or
               "billing.stripe.com" or
               "discord.gg";
    }

    internal static bool IsCloudActionFailure(Exception exception)
    {
        // Lists the network, file, parsing, timeout and cancellation exception types that catch
        // filters treat as expected failures of a cloud action. Any other type propagates past
        // those filters.
        return exception is HttpRequestException ||
               exception is IOException ||
               exception is UnauthorizedAccessException ||
               exception is InvalidOperationException ||
               exception is TimeoutException ||
               exception is TaskCanceledException ||
               exception is System.Text.Json.JsonException ||
               exception is InvalidDataException ||
               exception is System.Net.Sockets.SocketException;
    }

    /// <summary>
    /// Returns the file length in bytes, or 0 when the path is invalid or the file cannot be read.
    /// A missing file also lands in the catch, because FileNotFoundException derives from
    /// IOException.
    /// </summary>
    private static long ReadCaptureSize(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch (Exception exception) when (exception is IOException
                                              or UnauthorizedAccessException
                                              or ArgumentException
                                              or NotSupportedException)
        {
            return 0;
        }
    }

    internal static string DescribeUploadWithoutLink(
        string? uploadedAudience,
        CloudClipAudience? requested)
    {
        // The audience reported for the upload wins when it parses; otherwise the requested
        // audience is used. Private and Friends get specific text. Any other value, including null
        // when neither is known, gets the fallback that points to the Cloud library.
        var audience = CloudAudience.TryParse(uploadedAudience, out var value)
            ? value
            : requested;
        return audience switch
        {
            CloudClipAudience.Private =>
                "Uploaded. Only you can see it. Use Create link to share it.",
            CloudClipAudience.Friends =>
                "Uploaded. Your friends can see it in Flashback.",
            _ => "No share link is available. Check the upload's status in the Cloud library."
        };
    }

    internal async System.Threading.Tasks.Task CopyCloudLinkAsync(
        string shareUrl,
        string detail,
        string title = "Share link copied",
        string? failureText = null)
    {
        // Clipboard failures surface as ExternalException, and the copy is tried up to three
        // times. The success toast runs only after Set returns, and break then ends the loop.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                ClipboardText.Set(shareUrl);
                ShowInAppConfirmation(title, detail, ToastTone.Success);
                break;
            }
            catch (ExternalException) when (attempt < 2)
            {
                // The wait grows linearly: attempt 0 waits 40 ms and attempt 1 waits 80 ms. On
                // attempt 2 the filter no longer matches, so the exception falls to the next
                // catch.
                await Task.Delay(40 * (attempt + 1));
            }
            catch (ExternalException exception)
            {
                // failureText lets callers replace the default message, whose wording assumes an
                // upload has just finished.
                ShowActionError(
                    failureText ??
                    "The upload finished, but Windows would not copy the share link. " +
                    "Copy it from the Cloud library.",
                    exception);
                break;
            }
        }
    }

    private async void OnRenameClipClick(object sender, RoutedEventArgs e)
    {
        // The guards run in order before any dialog opens. A clip must be tagged on the sender, no
        // capture mutation may be in progress, the editor must not be loading, and the file must
        // not be a source of a montage being exported.
        if (GetTaggedClip(sender) is not { } clip)
        {
            return;
        }

        if (_captureMutation.IsUnavailable)
        {
            ShowActionError("Wait for the current capture change to finish before renaming another capture.");
            return;
        }

        if (IsCaptureRenameBlocked(Editor.IsLoading))
        {
            ShowActionError("Wait for the current clip to finish opening before renaming a capture.");
            return;
        }

        if (IsMontageSourceInUse(clip.FilePath))
        {
            ShowActionError("Wait for the montage to finish exporting before renaming its clips.");
            return;
        }

        // The guard is taken only after the cheaper checks, so a refused rename never holds it.
        // From here on every path, returns included, reaches the finally block that ends the
        // mutation.
        if (!TryBeginCaptureMutation())
        {
            ShowActionError("Wait for the current Flashback action to finish before renaming another capture.");
            return;
        }

        try
        {
            var fileExtension = Path.GetExtension(clip.FilePath);
            // Passes a validator that receives each candidate name together with the current path
            // and File.Exists. A false result means the prompt was dismissed without a name.
            if (!FlashbackDialog.TryPrompt(
                    this,
                    $"Rename {(clip.IsScreenshot ? "screenshot" : "clip")}",
                    "Give this capture a name that will be easy to find later.",
                    clip.DisplayName,
                    "Rename",
                    out var requestedName,
                    value => LocalClipLibrary.GetRenameValidationError(value, clip.FilePath, File.Exists),
                    DescribeRenameLocation(clip.FilePath, fileExtension),
                    FlashbackDialogTone.Neutral,
                    "Capture name"))
            {
                return;
            }

            // The modal prompt can stay open for a long time, so state is checked again
            // afterwards. A pending exit abandons the rename, and the editor-loading check runs
            // again because loading may have started in the meantime.
            if (IsCaptureMutationExitPending)
            {
                return;
            }

            if (IsCaptureRenameBlocked(Editor.IsLoading))
            {
                ShowActionError("Wait for the current clip to finish opening before renaming a capture.");
                return;
            }

            if (clip.IsVideo)
            {
                // Calls the thumbnail release for this path before the file is renamed. The exit
                // check follows because this is another await.
                await VideoThumbnail.ReleaseAsync(clip.FilePath);
                if (IsCaptureMutationExitPending)
                {
                    return;
                }
            }

            // The montage export check runs again because an export could have started during the
            // prompt or the thumbnail release.
            if (IsMontageSourceInUse(clip.FilePath))
            {
                ShowActionError("Wait for the montage to finish exporting before renaming its clips.");
                return;
            }

            // If the montage uses this file as a source, its preview is suspended before the file
            // changes name.
            if (Editor.Montage.UsesSource(clip.FilePath))
            {
                SuspendMontagePreview();
            }

            var renamed = await _viewModel.RenameClipAsync(clip, requestedName);
            // After the rename, every editor and montage reference to the old path is moved to the
            // new one: the editor source, the montage source entry (which receives the renamed
            // clip), and both last-export records.
            Editor.RelocateSource(clip.FilePath, renamed.FilePath);
            Editor.Montage.RelocateSource(clip.FilePath, renamed.FilePath, renamed);
            Editor.RelocateLastExport(clip.FilePath, renamed.FilePath);
            Editor.Montage.RelocateLastExport(clip.FilePath, renamed.FilePath);
            // The log line names only the capture kind, not the file name.
            await _log.WriteAsync(
                "INFO",
                $"Renamed a {(clip.IsScreenshot ? "screenshot" : "clip")} in the local library.");
        }
        catch (FileNotFoundException exception)
        {
            // Each catch checks for a pending exit first. While the window is closing, failures
            // are only logged as warnings and no dialog is shown.
            if (IsCaptureMutationExitPending)
            {
                await TryWriteLogAsync(
                    "WARN",
                    "A capture disappeared during rename while the window was closing.",
                    exception);
                return;
            }

            // The library is reloaded before the error is shown. The exit check runs again because
            // the reload awaits.
            await RetryLibraryLoadAsync(true);
            if (!IsCaptureMutationExitPending)
            {
                ShowActionError(
                    "The capture was moved or deleted before it could be renamed.",
                    exception);
            }
        }
        catch (ArgumentException exception)
        {
            if (IsCaptureMutationExitPending)
            {
                await TryWriteLogAsync(
                    "WARN",
                    "A capture rename was rejected while the window was closing.",
                    exception);
                return;
            }

            ShowActionError("That name cannot be used.", exception);
        }
        catch (IOException exception)
        {
            if (IsCaptureMutationExitPending)
            {
                await TryWriteLogAsync("WARN", "A capture rename failed while the window was closing.", exception);
                return;
            }

            // Shows the system message together with advice that covers both a file held open by
            // another app and a name that is already taken.
            FlashbackDialog.Show(
                this,
                "Capture could not be renamed",
                exception.Message,
                "Close the capture in any other app, or choose a different name if one already exists.",
                primaryText: "Close",
                tone: FlashbackDialogTone.Error);
        }
        catch (UnauthorizedAccessException exception)
        {
            if (IsCaptureMutationExitPending)
            {
                await TryWriteLogAsync(
                    "WARN",
                    "Windows rejected a capture rename while the window was closing.",
                    exception);
                return;
            }

            ShowActionError(
                "Windows did not allow Flashback to rename this capture.",
                exception);
        }
        catch (InvalidOperationException exception)
        {
            if (IsCaptureMutationExitPending)
            {
                await TryWriteLogAsync(
                    "WARN",
                    "A capture rename stopped safely while the window was closing.",
                    exception);
                return;
            }

            ShowActionError("The capture could not be renamed safely.", exception);
        }
        finally
        {
            // Runs on every path after the guard was begun, including the early returns and every
            // catch, so the capture-mutation guard is always released.
            EndCaptureMutation();
        }
    }

    internal static bool IsCaptureRenameBlocked(bool editorIsLoading)
    {
        // A rename is blocked exactly while the editor is loading. Callers pass the current
        // loading flag in.
        return editorIsLoading;
    }

    private async void OnEditorChooseFromLibraryClick(object sender, RoutedEventArgs e)
    {
        // Opens a single-selection library picker that knows the editor's current clip. A picked
        // clip opens together with its input overlay, and the OpenFile outcome hands over to the
        // file-dialog handler. Any other outcome does nothing.
        if (!Editor.CanChangeSource)
        {
            return;
        }

        if (_captureMutation.IsUnavailable)
        {
            ShowActionError("Wait for the current capture change to finish before opening another clip.");
            return;
        }

        var picker = new LibraryClipPickerViewModel(
            _viewModel.Clips,
            allowMultiple: false,
            currentClipPath: Editor.SourcePath,
            maximumSelection: int.MaxValue);
        var outcome = LibraryClipPickerWindow.Show(
            this,
            picker,
            EditorLibraryPickerTitle,
            EditorLibraryPickerMessage,
            out var selected);
        // The picker is modal. If the window was disposed while it was open, nothing else runs.
        if (_disposed)
        {
            return;
        }

        if (outcome == LibraryClipPickerOutcome.Picked && selected.Count > 0)
        {
            var clip = selected[0];
            await OpenEditorAsync(clip.FilePath, inputOverlay: clip.InputOverlay);
        }
        else if (outcome == LibraryClipPickerOutcome.OpenFile)
        {
            OnEditorBrowseClick(sender, e);
        }
    }

    internal static string DescribeRenameLocation(string capturePath, string extension)
    {
        // Builds the helper text from the parent folder name and the upper-cased extension without
        // its dot. For C:\Clips\Game\a.mp4 with ".mp4", the folder is "Game" and the format is
        // "MP4". For a root path such as C:\a.mp4, the folder name is empty and the wording
        // without a folder is used.
        var folder = Path.GetFileName(Path.GetDirectoryName(capturePath) ?? string.Empty);
        var format = extension.TrimStart('.').ToUpperInvariant();
        return string.IsNullOrEmpty(folder)
            ? $"Only the name changes. The file stays where it is and keeps its {format} format."
            : $"Only the name changes. The file stays in the \"{folder}\" folder and keeps its {format} format.";
    }

    private void OnNamingTemplateFocused(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Remembers the last naming-template box that had focus, so token insertion still targets
        // it after focus moves to the token button.
        if (sender is TextBox box)
        {
            _lastNamingTemplateBox = box;
        }
    }

    private void OnInsertNamingTokenClick(object sender, RoutedEventArgs e)
    {
        // The token comes from the button's Tag, and buttons without a string Tag are ignored.
        // When no box has had focus yet, ClipNameTemplateBox is used.
        if (sender is not FrameworkElement { Tag: string token })
        {
            return;
        }

        var box = _lastNamingTemplateBox ?? ClipNameTemplateBox;
        // The view model returns the new text and caret position, computed from the current
        // selection start and length.
        var (updated, caret) = MainWindowViewModel.InsertNamingToken(
            box.Text, token, box.SelectionStart, box.SelectionLength);
        box.Text = updated;
        // Focus is set before CaretIndex so the caret lands at the computed position in the
        // focused box.
        box.Focus();
        box.CaretIndex = caret;
    }

    private async void OnEditorBrowseClick(object sender, RoutedEventArgs e)
    {
        // Uses the same two guards as the library picker. The dialog starts in the clip directory,
        // or with an empty initial directory when none is set.
        if (!Editor.CanChangeSource)
        {
            return;
        }

        if (_captureMutation.IsUnavailable)
        {
            ShowActionError("Wait for the current capture change to finish before opening another clip.");
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a clip to trim",
            Filter = "Video clips|*.mp4;*.m4v;*.mov;*.mkv;*.webm|All files|*.*",
            CheckFileExists = true,
            Multiselect = false,
            InitialDirectory = _viewModel.ClipDirectory ?? string.Empty
        };
        // The dialog result is a nullable bool, so comparing with true excludes both a cancel
        // (false) and null.
        if (FilePickers.Show(dialog, this) == true)
        {
            await OpenEditorAsync(dialog.FileName);
        }
    }

    private void OnEditorDragEnter(object sender, DragEventArgs e)
    {
        // In montage mode a drag is accepted when clips can be added and at least one dropped path
        // is a video. Otherwise it needs a single supported video path and an editor that can
        // change source. IsDragOver is set only in single-clip mode.
        if (Editor.IsMontageMode)
        {
            e.Effects = Editor.Montage.CanAddClips && GetDroppedVideoPaths(e.Data).Length > 0
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
            return;
        }

        var path = GetDroppedVideoPath(e.Data);
        var supported = Editor.CanChangeSource && ClipEditorViewModel.IsSupportedVideo(path);
        e.Effects = supported ? DragDropEffects.Copy : DragDropEffects.None;
        Editor.IsDragOver = supported;
        e.Handled = true;
    }

    private void OnEditorDragLeave(object sender, DragEventArgs e)
    {
        // Clears the drag-over flag when the drag leaves the editor.
        Editor.IsDragOver = false;
        e.Handled = true;
    }

    private async void OnEditorDrop(object sender, DragEventArgs e)
    {
        // In montage mode the dropped data goes to AddDroppedFilesToMontage. Otherwise the
        // drag-over flag is cleared and the path is checked again, because state may have changed
        // since DragEnter.
        if (Editor.IsMontageMode)
        {
            e.Handled = true;
            AddDroppedFilesToMontage(e.Data);
            return;
        }

        var path = GetDroppedVideoPath(e.Data);
        Editor.IsDragOver = false;
        e.Handled = true;
        if (Editor.CanChangeSource && ClipEditorViewModel.IsSupportedVideo(path))
        {
            await OpenEditorAsync(path);
        }
    }

    private async Task OpenEditorAsync(
        string path,
        bool focusDiscordTools = false,
        InputOverlayTrack? inputOverlay = null)
    {
        // Every rejection happens before any state changes: a disposed window, a refused
        // async-work registration, a capture mutation in progress, the editor still loading, or a
        // trim export running. After that the previous preview is torn down, storage protection
        // begins for the new path, an early preview may be started, and Editor.LoadAsync performs
        // the load.
        if (_disposed)
        {
            return;
        }

        // The registration is held for the whole method through using. A null result means no new
        // interface work is accepted, and the method returns without a message.
        using var pendingEditorWork = _interfaceAsyncWork.TryRegister();
        if (pendingEditorWork is null)
        {
            return;
        }

        if (_captureMutation.IsUnavailable)
        {
            ShowActionError(
                "Wait for the current capture change to finish before opening another clip.");
            return;
        }

        if (Editor.IsLoading)
        {
            ShowActionError("Wait for the current clip to finish opening before choosing another one.");
            return;
        }

        if (Editor.IsTrimExporting)
        {
            ShowActionError("Wait for the current trim to finish before opening another clip.");
            return;
        }

        // Starts protecting the new path from automatic cleanup while keeping the previous source.
        // The attempt is committed only if the editor ends up on this file. The finally block
        // always calls Abandon with the resulting source, and a true result there resumes the
        // preview.
        var storageProtectionAttempt = _editorStorageProtection.BeginLoad(
            Editor.SourcePath,
            ProtectEditorSourceFromAutomaticCleanup(path));
        _pendingEditorSeekSeconds = null;
        _retriedEditorSourcePreview = false;
        _failedEditorPreviewPath = null;
        // The counter is raised while leaving montage mode so that change does not resume a
        // preview. The finally block keeps it balanced even if the setter throws.
        _suppressEditorPreviewResume++;
        try
        {
            Editor.IsMontageMode = false;
        }
        finally
        {
            _suppressEditorPreviewResume--;
        }

        ShowEditorWorkspace();
        PauseEditorPlayback();
        // Invalidate any in-flight deferred attach before the early preview
        // closes itself, so its probe cannot survive the reset underneath.
        _editorPreviewAttachVersion++;
        DetachEditorPreviewAttachHooks();
        _earlyEditorPreviewPath = null;
        // The previous media is closed and its source cleared, the gate is told the source closed,
        // and the swap frame is released, all before the new load begins.
        if (EditorMedia is not null)
        {
            EditorMedia.Close();
            EditorMedia.Source = null;
            _editorSourceGate.Closed();
            PlayerSwapFrame.Release(EditorSwapFrame);
        }

        try
        {
            // Callers that already hold the capture's input overlay pass it;
            // otherwise it is looked up in the library before the preview opens.
            inputOverlay ??= FindLibraryInputOverlay(path);
            // The early preview is requested before LoadAsync, so its background check can run
            // while the clip loads.
            OpenEditorPreviewEarly(path);
            await Editor.LoadAsync(path, inputOverlay);
            if (_disposed)
            {
                return;
            }

            if (PathsReferToSameFile(Editor.SourcePath, path))
            {
                storageProtectionAttempt.Commit();
            }

            AttachEditorPreview();
            UpdateEditorPlaybackButton(_editorIsPlaying);

            if (focusDiscordTools)
            {
                // Scrolling the share card into view is queued at Loaded priority, so it runs
                // after the newly loaded editor has been laid out.
                _ = Dispatcher.BeginInvoke(
                    DispatcherPriority.Loaded,
                    new Action(() => DiscordShareCard.BringIntoView()));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException
                                              or UnauthorizedAccessException
                                              or InvalidOperationException
                                              or NotSupportedException
                                              or TimeoutException
                                              or ArgumentException
                                              or Win32Exception)
        {
            // Errors are shown only while the window is still alive.
            if (!_disposed)
            {
                ShowActionError("The clip could not be opened in the editor.", exception);
            }
        }
        finally
        {
            // Any early preview is always closed here, whatever the outcome of the load.
            CloseEarlyEditorPreview();
            if (storageProtectionAttempt.Abandon(Editor.SourcePath) && !_disposed)
            {
                ResumeEditorPreview();
            }
        }
    }

    /// <summary>
    /// Shows the clip's first frame while the clip is still loading. The player
    /// is attached only after a container-signature probe succeeds.
    /// </summary>
    private void OpenEditorPreviewEarly(string path)
    {
        // The early open is skipped unless the window is live, a media element exists, montage
        // mode is off, resumes are not suppressed, tab index 3 is selected, and the path has a
        // supported extension.
        if (_disposed
            || EditorMedia is null
            || Editor.IsMontageMode
            || _suppressEditorPreviewResume > 0
            || PageTabs?.SelectedIndex != 3
            || !ClipEditorViewModel.IsSupportedVideo(path))
        {
            return;
        }

        string fullPath;
        try
        {
            // The full path is resolved once on the UI thread, so the background check and the
            // later attach use the same absolute path. A malformed path simply skips the early
            // preview.
            fullPath = Path.GetFullPath(path);
        }
        catch (Exception exception) when (exception is ArgumentException
            or NotSupportedException
            or PathTooLongException)
        {
            return;
        }

        // Captures the attach version. Every later reset increments it, and the continuation
        // compares the two before attaching, so a check that has gone stale does not attach.
        var attachVersion = _editorPreviewAttachVersion;
        // The file checks run on the thread pool, reading the signature first. The continuation is
        // scheduled on the captured synchronization context because it touches UI elements.
        _ = Task.Run(() => StartsLikeVideoContainer(fullPath)
            && !EditorPlaybackMedia.HasCachedAv1Preview(fullPath)
            && EditorPlaybackMedia.PlayerCanOpenPath(fullPath)
            && File.Exists(fullPath)).ContinueWith(
            check =>
            {
                // All the earlier conditions are checked again because state may have changed
                // during the background work. In addition, the editor must still be loading and
                // the version must match. A faulted check counts as a no.
                if (check.Exception is not null
                    || !check.Result
                    || _disposed
                    || !Editor.IsLoading
                    || attachVersion != _editorPreviewAttachVersion
                    || EditorMedia is null
                    || Editor.IsMontageMode
                    || _suppressEditorPreviewResume > 0
                    || PageTabs?.SelectedIndex != 3)
                {
                    return;
                }

                try
                {
                    // Attach failures close the early preview instead of propagating.
                    AttachEditorPreviewTo(fullPath, 0, early: true);
                }
                catch (Exception exception) when (exception is IOException
                    or UnauthorizedAccessException
                    or InvalidOperationException
                    or NotSupportedException
                    or ArgumentException)
                {
                    CloseEarlyEditorPreview();
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Reads only the 8-byte container signature (EBML for WebM/MKV, or an
    /// MP4/MOV box type) so the deferred early open is gated on a real video
    /// container rather than an extension or MIME allow-list.
    /// </summary>
    internal static bool StartsLikeVideoContainer(string path)
    {
        try
        {
            // The share flags let the file open even while other handles have it open for writing
            // or deleting. A file shorter than 8 bytes returns false.
            Span<byte> header = stackalloc byte[8];
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 1);
            if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length)
            {
                return false;
            }

            // EBML header (WebM/MKV).
            if (header[0] == 0x1A && header[1] == 0x45 && header[2] == 0xDF && header[3] == 0xA3)
            {
                return true;
            }

            // MP4/MOV ISO base media boxes.
            var boxType = header[4..];
            return boxType.SequenceEqual("ftyp"u8) ||
                   boxType.SequenceEqual("moov"u8) ||
                   boxType.SequenceEqual("mdat"u8) ||
                   boxType.SequenceEqual("free"u8) ||
                   boxType.SequenceEqual("skip"u8) ||
                   boxType.SequenceEqual("wide"u8);
        }
        catch (Exception exception) when (exception is IOException
                                              or UnauthorizedAccessException
                                              or ArgumentException
                                              or NotSupportedException)
        {
            // Any I/O or path problem counts as not a video, so the early preview is skipped.
            return false;
        }
    }

    private void CloseEarlyEditorPreview()
    {
        // Does nothing unless an early preview is active. Otherwise it pauses, forgets the early
        // path, bumps the attach version so pending attach callbacks no longer match, and closes
        // the media element the same way OpenEditorAsync does.
        if (_earlyEditorPreviewPath is null || _disposed)
        {
            return;
        }

        PauseEditorPlayback();
        _earlyEditorPreviewPath = null;
        _editorPreviewAttachVersion++;
        DetachEditorPreviewAttachHooks();
        if (EditorMedia is not null)
        {
            EditorMedia.Close();
            EditorMedia.Source = null;
            _editorSourceGate.Closed();
            PlayerSwapFrame.Release(EditorSwapFrame);
        }
    }

    private void OnEditorClearClick(object sender, RoutedEventArgs e)
    {
        // Clearing is refused while a trim export is running.
        if (Editor.IsTrimExporting)
        {
            return;
        }

        ClearEditorPreviewAndProtection();
    }

    private void ClearEditorPreviewAndProtection()
    {
        // Unlike CloseEarlyEditorPreview, this teardown also drops the pending seek and the
        // removed-source path, clears the editor, and releases storage protection.
        PauseEditorPlayback();
        _pendingEditorSeekSeconds = null;
        _pendingRemovedEditorSourcePath = null;
        _editorPreviewAttachVersion++;
        DetachEditorPreviewAttachHooks();
        _earlyEditorPreviewPath = null;
        EditorMedia.Close();
        EditorMedia.Source = null;
        _editorSourceGate.Closed();
        PlayerSwapFrame.Release(EditorSwapFrame);
        Editor.Clear();
        _editorStorageProtection.Release();
    }

    private void OnEditorMediaOpened(object sender, RoutedEventArgs e)
    {
        if (EditorMedia.Source is null)
        {
            return;
        }

        var openedSource = _editorSourceGate.Generation;
        // When the gate reports a pending source, this open is only paused (unless playback is
        // running) and reported to the gate at Normal priority. None of the normal start-up steps
        // run.
        if (_editorSourceGate.HasPendingSource)
        {
            if (!_editorIsPlaying)
            {
                try
                {
                    EditorMedia.Pause();
                }
                catch (Exception exception) when (exception is InvalidOperationException
                                                      or NotSupportedException)
                {
                }
            }

            _ = Dispatcher.BeginInvoke(
                DispatcherPriority.Normal,
                new Action(() =>
                {
                    if (!_disposed)
                    {
                        _editorSourceGate.Opened(openedSource);
                    }
                }));
            return;
        }

        // _editorMediaOpened lets the play button hide the poster frame. Playback is reported as
        // available only for a normal open, not for the early preview.
        _editorMediaOpened = true;
        if (_earlyEditorPreviewPath is null)
        {
            Editor.ReportPlaybackAvailable();
        }

        // An early preview stays at position zero until the clip has finished
        // loading.
        var openedPosition = _earlyEditorPreviewPath is null
            ? EditorMediaPositionFor(Editor.CurrentSeconds)
            : TimeSpan.Zero;
        EditorMedia.Position = openedPosition;

        if (!_editorIsPlaying)
        {
            try
            {
                // Volume zero keeps the brief Play silent, and the volume is restored right after
                // the Pause.
                var originalVolume = EditorMedia.Volume;
                EditorMedia.Volume = 0;
                EditorMedia.Play();
                EditorMedia.Pause();
                EditorMedia.Volume = originalVolume;
                // Restore the requested start point after the priming pair.
                EditorMedia.Position = openedPosition;
            }
            catch (Exception exception) when (exception is InvalidOperationException
                                                  or NotSupportedException)
            {
                // Manual controls remain available even if the first-frame prime fails.
            }
        }

        // Keep the still poster in place until the player has rendered the
        // requested start frame.
        _ = Dispatcher.BeginInvoke(
            DispatcherPriority.Loaded,
            new Action(() =>
            {
                if (_disposed)
                {
                    return;
                }

                // The poster is hidden only while the gate generation still equals the one
                // captured at open, so a newer source keeps its poster. The gate is notified
                // either way.
                if (_editorSourceGate.Generation == openedSource)
                {
                    EditorInitialFrame.Visibility = Visibility.Collapsed;
                    PlayerSwapFrame.Release(EditorSwapFrame);
                }

                _editorSourceGate.Opened(openedSource);
            }));
    }

    private void OnEditorMediaEnded(object sender, RoutedEventArgs e)
    {
        // At the end of the media, playback pauses and returns to the start. The poster reappears
        // only if the editor has a preview image.
        PauseEditorPlayback(resetToStart: true);
        EditorInitialFrame.Visibility = Editor.PreviewImage is null
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void OnEditorMediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        if (EditorMedia.Source is null)
        {
            return;
        }

        var failedSource = _editorSourceGate.Generation;
        if (_editorSourceGate.HasPendingSource)
        {
            // A stale failure that arrives after a newer source has begun must
            // not replace that source's lifecycle.
            _ = Dispatcher.BeginInvoke(
                DispatcherPriority.Loaded,
                new Action(() =>
                {
                    if (!_disposed)
                    {
                        _editorSourceGate.Failed(failedSource);
                    }
                }));
            return;
        }

        // For the current source, the gate is marked failed, the swap frame is released and
        // playback pauses before the early preview and retry cases are handled.
        _editorSourceGate.Failed(failedSource);
        PlayerSwapFrame.Release(EditorSwapFrame);
        PauseEditorPlayback();
        if (_earlyEditorPreviewPath is not null)
        {
            // The early attempt optimizes startup latency only. When it fails,
            // close it and let the completed load attach its media in the
            // normal way.
            CloseEarlyEditorPreview();
            return;
        }

        if (!_retriedEditorSourcePreview)
        {
            // The failing playback path is recorded only before the single retry, so it keeps the
            // path that failed first.
            _failedEditorPreviewPath = Editor.PlaybackPath;
        }

        // A missing preview is a cache problem, not a broken clip. Try the
        // original exactly once; if that also fails, reveal the poster/error
        // state instead of looping with an unavailable preview file.
        if (!_retriedEditorSourcePreview)
        {
            var source = Editor.SourcePath;
            // A retry needs a source that exists and differs from the playback path. The offset is
            // reset to 0 and the opened flag cleared before the new Source is set, and the gate is
            // marked opening so the next open or failure is tracked against it.
            if (source is not null &&
                File.Exists(source) &&
                !PathsReferToSameFile(Editor.PlaybackPath, source))
            {
                _retriedEditorSourcePreview = true;
                try
                {
                    _editorMediaOffsetSeconds = 0;
                    _editorMediaOpened = false;
                    EditorMedia.Source = new Uri(
                        source,
                        UriKind.Absolute);
                    _editorSourceGate.MarkOpening();
                    return;
                }
                catch (Exception exception) when (exception is ArgumentException
                                                      or NotSupportedException
                                                      or InvalidOperationException)
                {
                }
            }
        }

        // Reached when no retry applies, when the retry has already been used, or when the Uri
        // could not be built. The editor is given the error's message, if there is one.
        Editor.ReportPlaybackUnavailable(e.ErrorException?.Message);
    }

    private void OnEditorPlayPauseClick(object sender, RoutedEventArgs e)
    {
        // If no source is attached, one is attached first, and the click is ignored if that still
        // leaves none. The poster is hidden only once the media has opened.
        if (!Editor.HasClip)
        {
            return;
        }

        if (EditorMedia.Source is null)
        {
            AttachEditorPreview();
            if (EditorMedia.Source is null)
            {
                return;
            }
        }

        if (_editorMediaOpened)
        {
            EditorInitialFrame.Visibility = Visibility.Collapsed;
        }

        if (_editorIsPlaying)
        {
            PauseEditorPlayback();
            return;
        }

        // Restarts from the trim start when the position is before it or within 0.03 s of the trim
        // end. With start 2.0, end 10.0 and current 9.98, 9.98 >= 9.97, so playback seeks to 2.0.
        // A current of 5.0 plays on from 5.0.
        var current = EditorSecondsFromMedia();
        if (current < Editor.StartSeconds || current >= Editor.EndSeconds - 0.03)
        {
            EditorMedia.Position = EditorMediaPositionFor(Editor.StartSeconds);
            Editor.CurrentSeconds = Editor.StartSeconds;
        }

        // The playback timer starts together with Play, and the button switches to its playing
        // state.
        EditorMedia.Play();
        _editorIsPlaying = true;
        _editorPlaybackTimer.Start();
        UpdateEditorPlaybackButton(playing: true);
    }

    private void OnEditorMuteClick(object sender, RoutedEventArgs e)
    {
        // Returns without change if either element is missing. Otherwise it toggles mute and
        // updates the glyph and the tooltip to describe what the next click will do.
        if (EditorMedia is null || EditorMuteButton is null)
        {
            return;
        }

        EditorMedia.IsMuted = !EditorMedia.IsMuted;
        EditorMuteButton.Content = EditorMedia.IsMuted ? "\uE74F" : "\uE767";
        EditorMuteButton.ToolTip = EditorMedia.IsMuted ? "Unmute the preview" : "Mute the preview";
    }
}
