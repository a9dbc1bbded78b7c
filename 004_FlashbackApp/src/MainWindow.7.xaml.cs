/*
 * Handles main-window actions outside capture itself: changing the library folder, the read-only
 * storage review, diagnostics, updates, the AV1 offer, help links and the custom window frame. The
 * folder change takes the shared capture-mutation lock with TryBeginCaptureMutation and releases
 * it in a finally block. It re-checks IsCaptureMutationExitPending after each dialog or await, so
 * a pending exit ends the flow. The storage review is bracketed by BeginInsight and EndInsight:
 * BeginInsight claims the _insightBusy flag, shows the overlay and disables the main surface, and
 * EndInsight undoes that only for the token source it handed out. Text builders such as
 * DescribeBatchDeletion and FormatStorageBytes are static and internal, so they need no window
 * instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Flashback.App.ViewModels;
using Flashback.App.Windows;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Documents;
using Flashback.Core.Models;
using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Keyboard = System.Windows.Input.Keyboard;
using FormsApplication = System.Windows.Forms.Application;

namespace Flashback.App;

public partial class MainWindow
{
    /// <summary>
    /// Lets the user pick a new capture folder, applies it through the full settings path and
    /// reloads the Library. Once the mutation has begun, every return still reaches
    /// EndCaptureMutation in the finally block.
    /// </summary>
    private async void OnChooseLibraryFolderClick(object sender, RoutedEventArgs e)
    {
        // Checked before trying the lock, so a capture change in progress gets its own message
        // instead of the generic busy one.
        if (_captureMutation.IsUnavailable)
        {
            ShowActionError("Wait for the current capture change to finish before changing the library folder.");
            return;
        }
        if (!TryBeginCaptureMutation())
        {
            ShowActionError("Wait for the current Flashback action to finish before changing the library folder.");
            return;
        }
        try
        {
            // Applying the folder also saves all pending settings, so unrelated unsaved edits must
            // be confirmed first. Choosing Cancel leaves everything untouched.
            if (_viewModel.HasUnsavedChanges &&
                !FlashbackDialog.Show(this,
                    "Other settings are ready to apply",
                    "Changing the active capture folder also saves the other changes waiting in Settings.",
                    "Review those changes first if you are not ready to apply them yet.",
                    primaryText: "Apply all changes",
                    secondaryText: "Cancel"))
            {
                return;
            }
            // Re-checked after each modal dialog or await because the window may start exiting
            // while the user is choosing. Returning hands the lock back through the finally block.
            if (IsCaptureMutationExitPending)
            {
                return;
            }

            if (!TryChooseClipFolder(out var selectedPath))
            {
                return;
            }
            if (IsCaptureMutationExitPending)
            {
                return;
            }
            // The chosen path may be replaced by the result of
            // OfferFlashbackSubfolderIfSharedAsync before anything is applied.
            selectedPath = await OfferFlashbackSubfolderIfSharedAsync(selectedPath);
            if (IsCaptureMutationExitPending)
            {
                return;
            }

            // The old folder is kept so that a failed apply can roll the view model back.
            var previousFolder = _viewModel.ClipDirectory;
            _viewModel.ClipDirectory = selectedPath;
            // Passes captureMutationOwned: true because this handler already holds the lock it
            // took above.
            if (!await ApplySettingsFromInterfaceCoreAsync(captureMutationOwned: true))
            {
                // Rolls back only if the window is still alive and the field still holds the path
                // set here. If something else has changed it in the meantime, that newer value is
                // left alone.
                if (!_disposed &&
                    string.Equals(_viewModel.ClipDirectory, selectedPath, StringComparison.Ordinal))
                {
                    _viewModel.ClipDirectory = previousFolder;
                }
                return;
            }
            if (IsCaptureMutationExitPending)
            {
                return;
            }
            // Reloads with the visible loading state so that the Library reflects the newly
            // applied folder.
            await RetryLibraryLoadAsync(showLoadingState: true);
        }
        finally
        {
            EndCaptureMutation();
        }
    }

    /// <summary>
    /// Reloads the clip list, either with the loading state or quietly, and absorbs failures from
    /// the refresh itself. Read problems are logged, and unexpected errors are logged and also
    /// shown to the user.
    /// </summary>
    private async Task RetryLibraryLoadAsync(bool showLoadingState = true)
    {
        // Cancellation and disposal exceptions are swallowed silently only once the window is
        // disposed. During normal operation they fall through to the unexpected-failure branch
        // below.
        try
        {
            if (showLoadingState)
            {
                await _viewModel.RefreshClipsAsync();
            }
            else
            {
                await _viewModel.RefreshClipsQuietlyAsync();
            }
        }
        catch (OperationCanceledException) when (_disposed)
        {
        }
        catch (ObjectDisposedException) when (_disposed)
        {
        }
        catch (Exception exception) when (
            exception is IOException || exception is UnauthorizedAccessException ||
            exception is ArgumentException)
        {
            // I/O, access and bad-path argument failures are logged only as a warning, because the
            // Library already offers recovery options. No dialog is raised for them.
            await _log.WriteAsync(
                "WARN",
                "The capture library could not be read. Recovery options remain available in the Library.",
                exception);
        }
        catch (Exception exception)
        {
            // Any other failure is logged as an error and also reported in an error dialog.
            await _log.WriteAsync(
                "ERROR",
                "The capture library refresh failed unexpectedly.",
                exception);
            ShowActionError("The capture library could not be refreshed.", exception);
        }
    }

    /// <summary>
    /// Runs the read-only storage scan under the insight overlay. It then summarizes the largest
    /// items, exact duplicates, old captures and unreadable files in one dialog that can also open
    /// the capture folder.
    /// </summary>
    private async void OnReviewStorageClick(object sender, RoutedEventArgs e)
    {
        var insight = BeginInsight(
            "Reviewing capture storage",
            "Flashback is checking file sizes, ages, and exact duplicates. This read-only review never deletes a capture.");
        // Null means the window is disposed or another insight is already running, so the click is
        // ignored.
        if (insight is null)
        {
            return;
        }
        // Registers this work with _interfaceAsyncWork for the handler's lifetime. If registration
        // is refused, the overlay that was just opened must be closed again before returning.
        using var pendingInsight = _interfaceAsyncWork.TryRegister();
        if (pendingInsight is null)
        {
            EndInsight(insight);
            return;
        }
        // The previous override cursor is saved so that the finally block restores exactly that
        // cursor, even if it was already set to something else.
        var previousCursor = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
        // The Progress<T> is created here on the UI thread, so OnStorageScanProgress runs on that
        // thread's synchronization context.
        var progress = new Progress<StorageScanProgress>(OnStorageScanProgress);
        try
        {
            var report = await _storageIntelligenceService.ScanAsync(progress: progress, cancellationToken: insight.Token);
            // If the user cancelled or the window was disposed during the scan, the result is
            // dropped without showing a dialog.
            if (_disposed || insight.IsCancellationRequested)
            {
                return;
            }
            // Each duplicate group keeps one file as the original, so a group of 3 counts as 2
            // duplicates. Math.Max stops an empty group from counting as -1.
            var duplicateFileCount = report.ExactDuplicateGroups.Sum(group => Math.Max(0, group.Items.Count - 1));
            // Negative item sizes count as zero in the old-capture total.
            var oldBytes = report.OldItems.Sum(item => Math.Max(0L, item.SizeBytes));
            // Lists at most four of the largest items, numbered from 1, for example "1. name · 1.5
            // GB".
            var largest = report.LargestItems.Count == 0
                ? "No available capture files."
                : string.Join(Environment.NewLine, report.LargestItems.Take(4).Select((item, index) =>
                    $"{index + 1}. {item.Clip.DisplayName} · {FormatStorageBytes(item.SizeBytes)}"));
            var duplicates = duplicateFileCount == 0
                ? "No byte-for-byte duplicates found."
                : $"{duplicateFileCount} duplicate file{(duplicateFileCount == 1 ? string.Empty : "s")} · up to {FormatStorageBytes(report.EstimatedExactDuplicateSavingsBytes)} recoverable";
            var old = report.OldItems.Count == 0
                ? "No captures older than 90 days."
                : $"{report.OldItems.Count} capture{(report.OldItems.Count == 1 ? string.Empty : "s")} older than 90 days · {FormatStorageBytes(oldBytes)}";
            // Appended only when some files could not be inspected. It carries its own leading
            // newline, so nothing extra is added when the count is zero.
            var incomplete = report.FilesUnavailable == 0
                ? string.Empty
                : $"{Environment.NewLine}{report.FilesUnavailable} file{(report.FilesUnavailable == 1 ? string.Empty : "s")} could not be fully inspected.";
            var message = $"Largest captures{Environment.NewLine}{largest}{Environment.NewLine}{Environment.NewLine}{duplicates}{Environment.NewLine}{old}{incomplete}{Environment.NewLine}{Environment.NewLine}Nothing was removed. Flashback only reports exact matches and leaves every cleanup decision to you.";
            // The folder opens only if the user chose the primary button and the insight was
            // neither cancelled nor the window disposed while the dialog was open. If
            // OpenClipDirectory returns false, an error is shown.
            if (FlashbackDialog.Show(this,
                    "Storage intelligence",
                    $"{FormatStorageBytes(report.TotalBytes)} across {report.FilesConsidered} capture{(report.FilesConsidered == 1 ? string.Empty : "s")}",
                    message,
                    primaryText: "Open capture folder",
                    secondaryText: "Close") &&
                !_disposed &&
                !insight.IsCancellationRequested &&
                !_viewModel.OpenClipDirectory())
            {
                ShowActionError("The capture folder could not be opened.");
            }
        }
        catch (OperationCanceledException) when (insight.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Cancellation requested through the insight is handled silently by the filter above.
            // I/O, access and invalid-operation failures show an error, unless the user already
            // cancelled or the window has closed.
            if (!_disposed && !insight.IsCancellationRequested)
            {
                ShowActionError("Flashback could not finish the storage review. Nothing was changed.", exception);
            }
        }
        finally
        {
            // Runs on every exit path, including the early return after a cancelled scan, so the
            // cursor and overlay are always restored.
            Mouse.OverrideCursor = previousCursor;
            EndInsight(insight);
        }
    }

    /// <summary>
    /// Claims the single insight slot and puts up the busy overlay. It returns the token source
    /// that the caller must later pass to EndInsight, or null when the window is disposed or an
    /// insight is already busy.
    /// </summary>
    private CancellationTokenSource? BeginInsight(string title, string detail)
    {
        if (_disposed)
        {
            return null;
        }
        // Interlocked.Exchange makes checking and setting the flag one step, so only the caller
        // that sees 0 proceeds. EndInsight clears the flag again.
        if (Interlocked.Exchange(ref _insightBusy, 1) != 0)
        {
            return null;
        }
        // Linked to _insightCancellation, so cancelling that parent also cancels this insight,
        // while the overlay's Cancel button cancels only this child.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_insightCancellation.Token);
        _activeInsightCancellation = cancellation;
        InsightActivityTitle.Text = title;
        InsightActivityDetail.Text = detail;
        // Starts indeterminate with no text. OnStorageScanProgress switches the bar to determinate
        // once a positive total arrives.
        InsightProgressBar.IsIndeterminate = true;
        InsightProgressBar.Value = 0;
        InsightProgressText.Text = string.Empty;
        InsightProgressText.Visibility = Visibility.Collapsed;
        InsightCancelButton.IsEnabled = true;
        // Remembers where focus was, resolving context-menu items to their placement target, so
        // focus can go back there after the overlay closes.
        _insightFocusOrigin = ResolveInsightFocusOrigin(Keyboard.FocusedElement);
        // Records whether the surface is enabled right now, so that EndInsight re-enables only a
        // surface it disabled itself.
        _insightDisabledSurface = MainInteractiveSurface.IsEnabled;
        if (_insightDisabledSurface)
        {
            MainInteractiveSurface.IsEnabled = false;
        }
        InsightBusyOverlay.Visibility = Visibility.Visible;
        // Focus moves into the overlay because the rest of the window is now disabled.
        InsightCancelButton.Focus();
        return cancellation;
    }

    /// <summary>
    /// Undoes BeginInsight for the given token source. Whether or not that source is still the
    /// active one, it is disposed and the busy flag is released.
    /// </summary>
    private void EndInsight(CancellationTokenSource cancellation)
    {
        // UI state is reset only while this source is still the active one. A stale source is
        // simply disposed.
        if (ReferenceEquals(_activeInsightCancellation, cancellation))
        {
            _activeInsightCancellation = null;
            var origin = _insightFocusOrigin;
            _insightFocusOrigin = null;
            if (!_disposed)
            {
                InsightBusyOverlay.Visibility = Visibility.Collapsed;
                InsightCancelButton.IsEnabled = true;
                // The surface stays disabled while a capture mutation is unavailable. Only
                // otherwise is it re-enabled and a Library focus fallback scheduled.
                if (_insightDisabledSurface && !_captureMutation.IsUnavailable)
                {
                    MainInteractiveSurface.IsEnabled = true;
                    TryScheduleLibraryFocusFallback();
                }
                RestoreFocusAfterInsight(origin);
            }
            _insightDisabledSurface = false;
        }
        // Disposal and the release of _insightBusy happen even for a source that is no longer
        // active, so BeginInsight can succeed again afterwards.
        cancellation.Dispose();
        Interlocked.Exchange(ref _insightBusy, 0);
    }

    // Keyboard operations (context menu or Applications key within capture cards) focus menu items,
    // so resolve their PlacementTarget instead of treating the item as the restore origin.
    internal static UIElement? ResolveInsightFocusOrigin(IInputElement? focused)
    {
        // Walks up the logical tree, falling back to the visual parent for visuals without a
        // logical parent. It stops at the first ContextMenu or when it runs out of parents.
        for (var current = focused as DependencyObject; current is not null;
             current = LogicalTreeHelper.GetParent(current) ?? (current is Visual ? VisualTreeHelper.GetParent(current) : null))
        {
            if (current is ContextMenu menu)
            {
                return menu.PlacementTarget;
            }
        }
        // Without an enclosing context menu, the focused element itself is the origin, or null if
        // it is not a UIElement, such as a ContentElement.
        return focused as UIElement;
    }

    // Leave an explicitly chosen destination (for example storage-review buttons that opened a
    // dialog or Explorer window) unchanged once the overlay closes; restore only stale local focus.
    internal static bool ShouldRestoreInsightFocus(IInputElement? current, Visual root, UIElement overlay)
    {
        // Focus that is lost entirely or parked on the window itself counts as stale and gets
        // restored.
        if (current is null || ReferenceEquals(current, root))
        {
            return true;
        }
        // Focus still inside the overlay is also stale. Focus anywhere else is treated as
        // deliberately moved and is kept.
        return current is Visual visual && overlay.IsAncestorOf(visual);
    }

    /// <summary>
    /// Returns the origin only if it is visible, enabled and focusable and still sits inside this
    /// window. Otherwise it returns null, which makes the caller choose a fallback.
    /// </summary>
    internal static UIElement? ChooseInsightFocusTarget(UIElement? origin, Visual root)
    {
        return origin is not null && origin.IsVisible && origin.IsEnabled && origin.Focusable && root.IsAncestorOf(origin)
            ? origin
            : null;
    }

    private void RestoreFocusAfterInsight(UIElement? origin)
    {
        // Queued on the dispatcher at Input priority rather than run inline. By the time it runs,
        // a new insight may already have started, which the check below detects.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            // Skips restoring focus if the window has closed, a new insight has begun, or focus
            // has already moved somewhere deliberate.
            if (_disposed ||
                _activeInsightCancellation is not null ||
                !ShouldRestoreInsightFocus(Keyboard.FocusedElement, this, InsightBusyOverlay))
            {
                return;
            }
            var target = ChooseInsightFocusTarget(origin, this);
            if (target is not null)
            {
                target.Focus();
                return;
            }
            // When tab index 1 is selected, the workspace's own fallback is used. On any other
            // tab, focus moves to the first focusable element inside the tabs.
            if (PageTabs?.SelectedIndex == 1)
            {
                // The workspace decides whether to land in the current page or switch to Library.
                RequestLibraryFocusFallback(preferSearchOrFirstCapture: false);
            }
            else
            {
                PageTabs?.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            }
        }));
    }

    private void OnCancelInsightClick(object sender, RoutedEventArgs e)
    {
        CancelActiveInsight();
    }

    /// <summary>
    /// Cancels the active insight only once. Repeated clicks, or clicks with no active insight, do
    /// nothing.
    /// </summary>
    private void CancelActiveInsight()
    {
        var cancellation = _activeInsightCancellation;
        if (cancellation is null || cancellation.IsCancellationRequested)
        {
            return;
        }
        InsightActivityTitle.Text = "Canceling safely";
        InsightActivityDetail.Text = "Stopping the read-only analysis. Nothing was changed.";
        InsightProgressText.Text = string.Empty;
        InsightProgressText.Visibility = Visibility.Collapsed;
        // Focus is handed to the overlay before the button is disabled, so keyboard focus is not
        // left on a disabled control.
        if (InsightCancelButton.IsKeyboardFocusWithin)
        {
            InsightBusyOverlay.Focus();
        }
        InsightCancelButton.IsEnabled = false;
        // Cancelling only signals the token. The overlay closes when the running handler reaches
        // EndInsight.
        cancellation.Cancel();
    }

    private void OnStorageScanProgress(StorageScanProgress progress)
    {
        // A non-positive total is ignored, so the bar keeps whatever mode it already has.
        if (_disposed || progress.Total <= 0)
        {
            return;
        }
        InsightProgressBar.IsIndeterminate = false;
        InsightProgressBar.Maximum = progress.Total;
        // Completed is clamped to Total, so a report of 12 of 10 shows a full bar rather than
        // overflowing.
        InsightProgressBar.Value = Math.Min(progress.Completed, progress.Total);
        // An unrecognized phase clears the text but still updates the bar value.
        InsightProgressText.Text = progress.Phase switch
        {
            StorageScanPhase.Inventory => $"Checking {progress.Completed:N0} of {progress.Total:N0} captures",
            StorageScanPhase.DuplicateSamples => $"Comparing sizes · {progress.Completed:N0} of {progress.Total:N0}",
            StorageScanPhase.DuplicateHashes => $"Verifying exact duplicates · {progress.Completed:N0} of {progress.Total:N0}",
            _ => string.Empty
        };
        InsightProgressText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Reads the ClipItem stored in a control's Tag. It returns null for senders that are not
    /// FrameworkElements or whose Tag holds another type.
    /// </summary>
    private static ClipItem? GetTaggedClip(object? sender)
    {
        return sender is FrameworkElement element ? element.Tag as ClipItem : null;
    }

    /// <summary>
    /// Any state not listed here, including undefined enum values, reads as "Not enough evidence".
    /// </summary>
    private static string DescribeHealthState(CaptureHealthState state)
    {
        return state switch
        {
            CaptureHealthState.Healthy => "Looks good",
            CaptureHealthState.NeedsAttention => "Needs attention",
            CaptureHealthState.NotApplicable => "Not applicable",
            _ => "Not enough evidence"
        };
    }

    /// <summary>
    /// Builds the title and detail shown after a batch delete; with nothing deleted, only the
    /// already-missing count is reported. For example, (3, 1, 2048, false) gives "Captures deleted"
    /// with "3 captures · 1 already gone · 2 KB freed".
    /// </summary>
    internal static (string Title, string Detail) DescribeBatchDeletion(
        int deletedCount, int alreadyMissingCount, long deletedBytes, bool movedToRecycleBin)
    {
        if (deletedCount == 0)
        {
            return ("Already gone", $"{alreadyMissingCount} capture{(alreadyMissingCount == 1 ? " had" : "s had")} already been removed.");
        }

        var removedSummary = $"{deletedCount} capture{(deletedCount == 1 ? string.Empty : "s")}";
        var alreadyMissingSummary = alreadyMissingCount == 0
            ? string.Empty
            : $" · {alreadyMissingCount} already gone";
        // Only permanent deletion adds "freed" to the size. Moves to the Recycle Bin report the
        // size alone.
        if (!movedToRecycleBin)
        {
            var title = deletedCount == 1 ? "Capture deleted" : "Captures deleted";
            return (title,
                $"{removedSummary}{alreadyMissingSummary} · {FormatStorageBytes(deletedBytes)} freed");
        }
        return ("Moved to the Recycle Bin",
            $"{removedSummary}{alreadyMissingSummary} · {FormatStorageBytes(deletedBytes)}");
    }

    /// <summary>
    /// Joins the successful outcomes before the failure sentence and names "capture(s)" only in the
    /// first clause. For example, (2, 1, 1, true) gives "2 captures moved to the Recycle Bin and 1
    /// was already gone. 1 couldn't be deleted safely.", while (0, 0, 3, false) gives "3 captures
    /// couldn't be deleted safely."
    /// </summary>
    internal static string DescribeBatchDeletionFailure(
        int deletedCount,
        int alreadyMissingCount,
        int failureCount,
        bool movedToRecycleBin)
    {
        static string Captures(int count)
        {
            return $"{count} capture{(count == 1 ? string.Empty : "s")}";
        }

        static string Were(int count)
        {
            return count == 1 ? "was" : "were";
        }

        var outcomes = new List<string>();
        if (deletedCount > 0)
        {
            outcomes.Add($"{Captures(deletedCount)} {(movedToRecycleBin ? "moved to the Recycle Bin" : "deleted")}");
        }
        if (alreadyMissingCount > 0)
        {
            outcomes.Add(outcomes.Count == 0
                ? $"{Captures(alreadyMissingCount)} {Were(alreadyMissingCount)} already gone"
                : $"{alreadyMissingCount} {Were(alreadyMissingCount)} already gone");
        }
        var problem = outcomes.Count == 0
            ? $"{Captures(failureCount)} couldn't be deleted safely."
            : $"{failureCount} couldn't be deleted safely.";
        return outcomes.Count == 0
            ? problem
            : string.Join(" and ", outcomes) + ". " + problem;
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB, then prints at most
    /// one decimal. For example, 1536 gives "1.5 KB", 1048576 gives "1 MB", and negative input
    /// prints "0 B".
    /// </summary>
    internal static string FormatStorageBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = Math.Max(0L, bytes);
        var unit = 0;
        // Stops at the last unit, so values beyond terabytes are shown as large TB numbers.
        while (value >= 1024d && unit < units.Length - 1)
        {
            value /= 1024d;
            unit++;
        }
        return $"{value:0.#} {units[unit]}";
    }

    private void OnClearClipFiltersClick(object sender, RoutedEventArgs e)
    {
        // Clears the search text and resets both filter pickers to index 0.
        _viewModel.ClipSearchText = string.Empty;
        _viewModel.SelectedGameFilterIndex = 0;
        _viewModel.SelectedMediaFilterIndex = 0;
        // The empty-filter button disappears as soon as the collection is cleared.
        RequestLibraryFocusFallback(preferSearchOrFirstCapture: true);
    }

    private void OnClearClipSearchClick(object sender, RoutedEventArgs e)
    {
        _viewModel.ClipSearchText = string.Empty;
        LibrarySearchBox.Focus();
    }

    /// <summary>
    /// Disables the clicked button while the report is built so it cannot be started twice. The
    /// finally block re-enables it on every path.
    /// </summary>
    private async void OnSupportDiagnosticsClick(object sender, RoutedEventArgs e)
    {
        var button = sender as Button;
        if (button is not null)
        {
            button.IsEnabled = false;
        }
        try
        {
            var report = await _viewModel.CreateSupportDiagnosticsAsync(Updates.CurrentVersion);
            // The window may have closed or begun exiting while the report was gathered, in which
            // case the result is discarded.
            if (_disposed || IsCaptureMutationExitPending)
            {
                return;
            }

            SupportDiagnosticsWindow.Show(
                this,
                report,
                _viewModel.OpenDataDirectory);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any failure except running out of memory becomes an error dialog.
            ShowActionError(
                "Flashback could not prepare diagnostics safely. Nothing was copied or saved.",
                exception);
        }
        finally
        {
            if (button is not null)
            {
                button.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Drives the update button. Depending on the state, it opens the download page, runs the
    /// current non-install step, or confirms a restart, prepares the install and quits.
    /// </summary>
    private async void OnUpdateActionClick(object sender, RoutedEventArgs e)
    {
        if (_captureMutation.IsUnavailable)
        {
            ShowUpdateNotice(
                "One moment",
                "Flashback is finishing a change to your Library. Try the update again when it is done.");
            return;
        }

        if (Updates.OpensInstallerDownload)
        {
            OpenExternalUrl("https://vendor.example/update-repair", "The Flashback download page could not be opened.");
            return;
        }

        // When the update is not yet ready to install, this delegates whatever primary step
        // Updates offers and stops there.
        if (!Updates.IsReadyToInstall)
        {
            await Updates.RunPrimaryActionAsync();
            return;
        }

        var repair = Updates.IsInstallerRepair;
        var confirmText = repair ? "Restart and repair" : "Restart and update";
        // A running upload takes precedence over an export in the warning. With neither running,
        // the plain restart dialog appears, and its footnote depends on whether settings are
        // unsaved.
        var restartPrompt = DescribeWorkStoppedByRestart(Cloud.IsTransferring, Editor.IsExporting);
        var confirmed = restartPrompt is { } prompt
            ? FlashbackDialog.Show(this,
                prompt.Title,
                prompt.Message,
                "The update stays ready, so you can also restart once it finishes.",
                confirmText,
                prompt.KeepText)
            : FlashbackDialog.Show(this,
                repair
                    ? "Restart and repair Flashback?"
                    : "Restart and update Flashback?",
                repair
                    ? "The replay buffer will stop cleanly and the verified installer will open. Choose Update when it asks, and Flashback will reopen minimized."
                    : "The replay buffer will stop cleanly, the verified update will install, and Flashback will reopen automatically. It usually takes less than a minute.",
                _viewModel.HasUnsavedChanges
                    ? "Settings you have not applied will stay unchanged. Saved clips are never removed."
                    : "Saved clips, settings, and startup preferences remain in place.",
                confirmText,
                "Cancel");
        if (!confirmed)
        {
            return;
        }

        // If preparation fails, nothing quits. The branch below explains why: an error
        // (connectivity errors as a notice), a switch to installer repair, or a newer version
        // replacing the downloaded one.
        if (!await Updates.TryPrepareInstallAsync())
        {
            if (_disposed)
            {
                return;
            }
            if (Updates.State == AppUpdateState.Error)
            {
                if (Updates.LastFailureWasConnectivity)
                {
                    ShowUpdateNotice(Updates.Title, Updates.Detail);
                }
                else
                {
                    ShowActionError(Updates.Detail);
                }
            }
            else if (Updates.IsInstallerRepair)
            {
                ShowUpdateNotice("One more step",
                    "The built-in update did not start, so Flashback prepared the signed installer repair. Use the update button once more; your current installation was not changed.");
            }
            else if (Updates.State == AppUpdateState.Available &&
                FlashbackDialog.Show(this,
                    "A newer update is available",
                    $"Flashback {Updates.AvailableVersion} was published after this update downloaded, so it replaces it. Nothing was installed yet.",
                    primaryText: "Download it now",
                    secondaryText: "Later"))
            {
                await Updates.RunPrimaryActionAsync();
            }
            return;
        }

        // Marks the update as prepared before quitting. QuitAsync is reached only after a
        // successful preparation.
        _updatePrepared = true;
        await QuitAsync();
    }

    /// <summary>
    /// Dialog text for a restart that would interrupt running work. KeepText labels the button that
    /// declines the restart.
    /// </summary>
    internal readonly record struct RestartBlockingWork(
        string Title,
        string Message,
        string KeepText);

    /// <summary>
    /// Returns null when nothing would be interrupted.
    /// </summary>
    internal static RestartBlockingWork? DescribeWorkStoppedByRestart(bool uploading, bool exporting)
    {
        if (uploading)
        {
            return new RestartBlockingWork(
                "Restart during upload?",
                "An upload is in progress. Restarting now pauses it; it can resume after the update.",
                "Keep uploading");
        }
        if (exporting)
        {
            return new RestartBlockingWork(
                "Restart during export?",
                "An export is still running. Restarting now stops it and removes the unfinished copy; your original clip stays as it is.",
                "Keep exporting");
        }
        return null;
    }

    private void ShowUpdateNotice(string title, string message)
    {
        // Suppressed while the window is exiting or disposed. Otherwise a single-button notice is
        // shown.
        if (IsCaptureMutationExitPending || _disposed)
        {
            return;
        }
        FlashbackDialog.Show(this,
            title,
            message,
            primaryText: "OK",
            secondaryText: null);
    }

    private void OnOpenAv1VideoExtensionClick(object sender, RoutedEventArgs e)
    {
        // Records that the Store page was requested before trying to open it, so the flag is set
        // even if opening then fails.
        _av1StoreOpened = true;
        OpenExternalUrl(
            "ms-windows-store://pdp/?ProductId=9MVZQVXJBQ9V",
            "The Microsoft Store could not be opened.");
    }

    /// <summary>
    /// Accepts the AV1 codec offer. A thrown error points the user to the manual Settings route,
    /// and a failed result shows its message; a failed result without a message shows nothing.
    /// </summary>
    private async void OnUseAv1Click(object sender, RoutedEventArgs e)
    {
        SettingsApplyResult result;
        try
        {
            result = await _viewModel.AcceptAv1OfferAsync();
        }
        catch (Exception exception) when (exception is not ObjectDisposedException)
        {
            ShowActionError(
                "Flashback could not switch to AV1. Choose AV1 under Video codec in Settings instead.",
                exception);
            return;
        }
        if (!result.Succeeded && result.Message is { } message)
        {
            ShowActionError(message);
        }
    }

    /// <summary>
    /// Declining is best-effort: failures other than disposal are ignored.
    /// </summary>
    private async void OnDeclineAv1OfferClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await _viewModel.DeclineAv1OfferAsync();
        }
        catch (Exception exception) when (exception is not ObjectDisposedException)
        {
        }
    }

    private void OnOpenChangelogClick(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl("https://vendor.example/changelog", "The Flashback changelog could not be opened.");
    }

    private void OnReportBugClick(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl(
            BuildBugReportUrl(Updates.CurrentVersion),
            "The Flashback support page could not be opened.");
    }

    /// <summary>
    /// The guide is expected to sit next to the application binaries.
    /// </summary>
    internal static string AudioTroubleshootingGuidePath =>
        System.IO.Path.Combine(AppContext.BaseDirectory, "AUDIO_TROUBLESHOOTING.md");

    /// <summary>
    /// Tries Notepad first, then revealing the file in the file browser. It falls back to the
    /// support page when the guide is missing or both attempts fail.
    /// </summary>
    private void OnShowAudioTroubleshootingGuideClick(object sender, RoutedEventArgs e)
    {
        var guide = AudioTroubleshootingGuidePath;
        if (System.IO.File.Exists(guide))
        {
            try
            {
                // A null result counts as failure and moves on to revealing the file. Any returned
                // handle is disposed when the scope ends, without waiting for Notepad.
                using var notepad = ShellLauncher.Start(CreateAudioTroubleshootingGuideStartInfo(guide));
                if (notepad is not null)
                {
                    return;
                }
            }
            catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
            {
            }
            if (FileExplorerLauncher.TryRevealFile(guide))
            {
                return;
            }
        }
        OpenExternalUrl("https://vendor.example/support", "The Flashback support page could not be opened.");
    }

    /// <summary>Notepad receives the exact packaged guide path as a discrete argument; that path
    /// must never depend on search behavior of the working directory or command-line handling.</summary>
    internal static ProcessStartInfo CreateAudioTroubleshootingGuideStartInfo(string guide)
    {
        // Notepad is started from an absolute path under the system directory without the shell.
        // ArgumentList passes the guide path as one argument, even when it contains spaces.
        var startInfo = new ProcessStartInfo(
            System.IO.Path.Combine(Environment.SystemDirectory, "notepad.exe"))
        {
            UseShellExecute = false
        };
        startInfo.ArgumentList.Add(guide);
        return startInfo;
    }

    private void OnOpenMicrophoneHelpClick(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl("https://vendor.example/support", "The Flashback support page could not be opened.");
    }

    private void OnJoinDiscordClick(object sender, RoutedEventArgs e)
    {
        OpenTrustedWebLink(DiscordInviteUrl);
    }

    /// <summary>Builds a bug-report link that matches the installed version.</summary>
    internal static string BuildBugReportUrl(string version)
    {
        const string baseUrl = "https://vendor.example/support?type=bug";
        // Unrecognized versions fall back to the generic report link.
        var match = System.Text.RegularExpressions.Regex.IsMatch(version ?? string.Empty, @"^[0-9A-Za-z.+-]{1,40}$")
            ? version
            : null;
        // Only versions of 1 to 40 letters, digits, dots, plus or minus signs are appended, and
        // they are escaped. For example, "2.1.0" is appended unchanged, while "2.1 beta" or null
        // yields the base link.
        return match is null
            ? baseUrl
            : baseUrl + "&version=" + Uri.EscapeDataString(match);
    }

    /// <summary>
    /// Hands the target to the shell, so its default handler opens it. Launch failures show the
    /// given message.
    /// </summary>
    private void OpenExternalUrl(string url, string failureMessage)
    {
        try
        {
            ShellLauncher.Start(new ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or Win32Exception)
        {
            ShowActionError(failureMessage, exception);
        }
    }

    private void OnPreviewSoundClick(object sender, RoutedEventArgs e)
    {
        _viewModel.PreviewSound();
    }

    private void OnResetSystemAudioVolumeClick(object sender, RoutedEventArgs e)
    {
        _viewModel.ResetSystemAudioVolume();
    }

    private void OnResetMicrophoneVolumeClick(object sender, RoutedEventArgs e)
    {
        _viewModel.ResetMicrophoneVolume();
    }

    private void OnOverlayPlacementClick(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is a string apply a placement, and that string goes to the view
        // model unchanged.
        if (sender is Button { Tag: string placement })
        {
            _viewModel.ApplyInputOverlayPlacement(placement);
        }
    }

    private void OnOverlayDragHintClick(object sender, RoutedEventArgs e)
    {
        OverlayPlacementPreview.Focus();
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnMaximizeClick(object sender, RoutedEventArgs e)
    {
        ToggleMaximizedState();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnWindowSourceInitialized(object? sender, EventArgs e)
    {
        // Unsubscribes itself, so this handler applies the frame once, when the native handle
        // first exists. Later refreshes come from callers such as OnWindowEdgeBrushChanged.
        SourceInitialized -= OnWindowSourceInitialized;
        ApplyWindowFrame();
    }

    /// <summary>
    /// Has WindowFrame.Apply style the native frame from the window state, the outline settings and
    /// the edge brush color. The result is then mirrored in the WindowOutline shape.
    /// </summary>
    private void ApplyWindowFrame()
    {
        if (_disposed)
        {
            return;
        }
        var handle = new WindowInteropHelper(this).Handle;
        // Before the native window exists there is nothing to style yet. OnWindowSourceInitialized
        // applies the frame later.
        if (handle == IntPtr.Zero)
        {
            return;
        }
        // An edge brush that is missing or not a SolidColorBrush falls back to black.
        var background = GetValue(WindowEdgeBrushProperty) as SolidColorBrush;
        var outcome = Windows.WindowFrame.Apply(
            handle,
            WindowState,
            _viewModel.WindowOutlineEnabled,
            _viewModel.WindowOutlineDisplayColor,
            background?.Color ?? Colors.Black);

        WindowOutline.IsRounded = outcome.Rounded;
        if (outcome.ShowsOutline)
        {
            var current = (WindowOutline.Fill as SolidColorBrush)?.Color;
            // A new frozen brush is created only when the outline color has actually changed, so
            // repeated calls with the same color keep the existing brush.
            if (current is not { } color || color != outcome.OutlineColor)
            {
                var brush = new SolidColorBrush(outcome.OutlineColor);
                brush.Freeze();
                WindowOutline.Fill = brush;
            }
        }
        WindowOutline.Visibility = outcome.ShowsOutline ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Property-changed callback for the edge brush. It reapplies the frame so the native edge
    /// follows the new color.
    /// </summary>
    private static void OnWindowEdgeBrushChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is MainWindow window)
        {
            window.ApplyWindowFrame();
        }
    }
}
