/*
 * Deletes Library captures from the main window, either one capture at a time from its delete
 * button or as a reviewed batch, and reports how it went. Both paths share one pattern: check the
 * editor and montage guards, build a deletion plan through the clip library on a worker thread,
 * confirm with the user, check the guards again, release video thumbnails, suspend previews,
 * delete, then update the view model, the editor and the selection. After each await or modal
 * dialog the code checks IsCaptureMutationExitPending, so a closing window stops further UI work
 * and outcomes are only logged. The single-capture path wraps its work in TryBeginCaptureMutation
 * and EndCaptureMutation. These disable the main surface, re-enable it afterwards, apply a
 * deferred editor-source removal, and may post a deferred window close.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Flashback.Core.Models;
using Flashback.Infrastructure.Persistence;
using Forms = System.Windows.Forms;
using Flashback.App.Services;
using Flashback.App.ViewModels;
using Flashback.App.Windows;
using Flashback.Infrastructure.Logging;
using WinPoint = System.Windows.Point;

namespace Flashback.App;

public partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Runs the batch flow in this order: guard check, planning, review dialog, guard check,
    /// typed-phrase prompt, guard check, thumbnail release, preview suspension, deletion, UI
    /// reconciliation. Any failed check, cancel or pending exit returns before anything is deleted.
    /// </summary>
    private async Task DeleteCaptureBatchCoreAsync(
        IReadOnlyCollection<ClipItem> requestedCaptures,
        LibraryBatchDeletionKind deletionKind)
    {
        // The first check uses the requested paths because no plan exists yet. Later checks use
        // plan.Targets, and they are repeated after every modal because editor loading, export or
        // montage use can start while a dialog is open.
        var editorDeletion = PlanEditorSourcesDeletion(
            Editor.SourcePath,
            requestedCaptures.Select(clip => clip.FilePath),
            Editor.IsTrimExporting,
            Editor.IsLoading);
        if (!CanContinueBatchDeletion(
                editorDeletion,
                requestedCaptures.Select(clip => clip.FilePath)))
        {
            return;
        }

        CaptureDeletionPlan plan;
        try
        {
            // Planning runs on the thread pool to keep the UI thread free. CancellationToken.None
            // means it is not cancelled midway; a closing window is handled by the exit check
            // after the await.
            plan = await Task.Run(
                () => _clipLibrary.CreateDeletionPlanAsync(
                    requestedCaptures,
                    CancellationToken.None),
                CancellationToken.None);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Reconciliation is requested even though nothing was deleted. The error is only
            // logged when the window is closing and shown to the user otherwise.
            _viewModel.RequestLibraryReconciliation();
            if (IsCaptureMutationExitPending)
            {
                await TryWriteLogAsync(
                    "WARN",
                    "Flashback could not prepare a Library batch while the window was closing. Nothing was deleted.",
                    exception);
                return;
            }

            ShowActionError(
                "Flashback could not safely prepare those captures for deletion. Nothing was deleted.",
                exception);
            return;
        }

        if (IsCaptureMutationExitPending)
        {
            return;
        }

        // An empty plan has nothing to review, so the user sees no dialog and only reconciliation
        // is requested.
        if (plan.Count == 0)
        {
            _viewModel.RequestLibraryReconciliation();
            return;
        }

        // Dialog texts depend on the deletion kind. For example, AllScreenshots with plan.Count 1
        // gives "Review the 1 screenshot selected…" and the phrase DELETE ALL SCREENSHOTS. Every
        // other kind, Selected included, takes the default branch.
        var (
            reviewTitle,
            reviewDescription,
            reviewedLabel,
            confirmationPhrase) = deletionKind switch
            {
                LibraryBatchDeletionKind.AllClips => (
                    "Delete every video clip?",
                    $"Review the {plan.Count} video clip{(plan.Count == 1 ? string.Empty : "s")} selected from the full Library. Screenshots will stay untouched.",
                    GetBatchDeletionReviewedLabel(deletionKind, plan.Count),
                    "DELETE ALL CLIPS"),
                LibraryBatchDeletionKind.AllScreenshots => (
                    "Delete every screenshot?",
                    $"Review the {plan.Count} screenshot{(plan.Count == 1 ? string.Empty : "s")} selected from the full Library. Video clips will stay untouched.",
                    GetBatchDeletionReviewedLabel(deletionKind, plan.Count),
                    "DELETE ALL SCREENSHOTS"),
                _ => (
                    $"Delete {plan.Count} selected capture{(plan.Count == 1 ? string.Empty : "s")}?",
                    "Check the captures below before you continue. Captures saved after this step aren't included.",
                    GetBatchDeletionReviewedLabel(deletionKind, plan.Count),
                    "DELETE SELECTED")
            };
        string reviewDetail = BuildDeletionReviewDetail(plan, deletionKind);
        // A false result means the user cancelled. An exit that began while the dialog was open
        // also stops the batch here.
        if (!FlashbackDialog.Show(
                this,
                reviewTitle,
                reviewDescription,
                reviewDetail,
                "Continue",
                "Cancel",
                FlashbackDialogTone.Danger) || IsCaptureMutationExitPending)
        {
            return;
        }

        // Rechecks against the planned targets, because state may have changed while the review
        // dialog was open.
        editorDeletion = PlanEditorSourcesDeletion(
            Editor.SourcePath,
            plan.Targets.Select(target => target.FilePath),
            Editor.IsTrimExporting,
            Editor.IsLoading);
        if (!CanContinueBatchDeletion(
                editorDeletion,
                plan.Targets.Select(target => target.FilePath)))
        {
            return;
        }

        // The validator keeps the prompt open until the phrase matches. Both the wording and the
        // button depend on whether the plan moves files to the Recycle Bin or deletes them
        // permanently.
        if (!FlashbackDialog.TryPrompt(
                this,
                "Final deletion confirmation",
                plan.MovesToRecycleBin
                    ? $"Type {confirmationPhrase} to move the {reviewedLabel} you just reviewed to the Recycle Bin."
                    : $"Type {confirmationPhrase} to permanently delete the {reviewedLabel} you just reviewed.",
                string.Empty,
                plan.MovesToRecycleBin ? "Move to Recycle Bin" : "Delete permanently",
                out var confirmation,
                value => ValidateDeletionConfirmationPhrase(value, confirmationPhrase),
                plan.MovesToRecycleBin
                    ? "You can restore them from the Recycle Bin until it is emptied. Anything saved after the review step stays untouched."
                    : "This folder has no Recycle Bin, so this cannot be undone. Anything saved after the review step stays untouched.",
                FlashbackDialogTone.Danger,
                "Confirmation phrase",
                "Deletion confirmation phrase",
                $"Type {confirmationPhrase} exactly.")
            || IsCaptureMutationExitPending)
        {
            return;
        }

        // Third check, because the typed-phrase prompt is also modal.
        editorDeletion = PlanEditorSourcesDeletion(
            Editor.SourcePath,
            plan.Targets.Select(target => target.FilePath),
            Editor.IsTrimExporting,
            Editor.IsLoading);
        if (!CanContinueBatchDeletion(
                editorDeletion,
                plan.Targets.Select(target => target.FilePath)))
        {
            return;
        }

        // A failed thumbnail release is only logged and the batch goes on. The exit check runs
        // after each video, so closing the window stops the loop between files.
        foreach (var target in plan.Targets.Where(target => target.Clip.IsVideo))
        {
            try
            {
                await VideoThumbnail.ReleaseAsync(target.FilePath).ConfigureAwait(true);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                await TryWriteLogAsync(
                    "WARN",
                    "Flashback could not release a thumbnail before deleting a clip.",
                    exception);
            }

            if (IsCaptureMutationExitPending)
            {
                return;
            }
        }

        // Previews are suspended only once every confirmation has passed, so any earlier return
        // leaves them running.
        if (editorDeletion.UsesEditorSource)
        {
            SuspendEditorPreview();
        }

        if (plan.Targets.Any(target => Editor.Montage.UsesSource(target.FilePath)))
        {
            SuspendMontagePreview();
        }

        CaptureDeletionBatchResult result;
        try
        {
            // A thrown exception means the batch as a whole failed. Per-file failures come back
            // inside the result instead.
            result = await Task.Run(
                () => _clipLibrary.DeleteManyAsync(plan, CancellationToken.None),
                CancellationToken.None);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Only the editor preview is resumed here. Reconciliation follows because some files
            // may already have been removed before the exception.
            if (editorDeletion.UsesEditorSource)
            {
                ResumeEditorPreview();
            }

            _viewModel.RequestLibraryReconciliation();
            if (IsCaptureMutationExitPending)
            {
                await TryWriteLogAsync(
                    "WARN",
                    "Flashback stopped a Library batch safely while the window was closing.",
                    exception);
                return;
            }

            ShowActionError(
                "Flashback stopped the batch because it could not prove that the reviewed capture folder was still safe. Refresh the Library and review the captures again.",
                exception);
            return;
        }

        // Records whether an exit was already pending as soon as the delete returned, before the
        // UI updates below. The final check combines it with the current value.
        var captureMutationExitHasCompleted = IsCaptureMutationExitPending;

        // DeletedOrMissing covers both deleted files and files already gone, so both are dropped
        // from the view model and the montage sources.
        var removedPaths = result.DeletedOrMissing
            .Select(outcome => outcome.Item.FilePath)
            .ToArray();
        _viewModel.ApplyDeletedClips(removedPaths);
        RemoveDeletedMontageSources(removedPaths);

        var editorSourcePath = Editor.SourcePath;
        // Editor.SourcePath is read again after the await. If that file was removed, the editor is
        // cleared; otherwise a suspended preview is resumed.
        if (editorSourcePath is not null
            && result.DeletedOrMissing.Any(outcome =>
                PathsReferToSameFile(editorSourcePath, outcome.Item.FilePath)))
        {
            ClearEditorPreviewAndProtection();
        }
        else if (editorDeletion.UsesEditorSource)
        {
            ResumeEditorPreview();
        }

        _viewModel.RequestLibraryReconciliation();
        // Selection entries whose captures no longer exist are pruned. An empty selection leaves
        // selection mode and restores focus; otherwise the list and the selection UI are
        // resynchronised.
        if (_librarySelection.IsActive)
        {
            _librarySelection.Prune(_viewModel.Clips);
            if (_librarySelection.Count == 0)
            {
                ExitLibrarySelectionMode(restoreFocus: true);
            }
            else
            {
                SynchronizeLibraryListSelection();
                UpdateLibrarySelectionPresentation();
            }
        }
        RequestLibraryFocusFallback(preferSearchOrFirstCapture: false);

        // While the window is closing, only a summary is logged and no toast or dialog is shown.
        if (captureMutationExitHasCompleted || IsCaptureMutationExitPending)
        {
            await TryWriteLogAsync(
                result.FailureCount == 0 ? "INFO" : "WARN",
                $"Library batch deletion finished while the window was closing: {result.DeletedCount} deleted, {result.AlreadyMissingCount} already missing, {result.FailureCount} left untouched.");
            return;
        }

        await ReportBatchDeletionResultAsync(result, plan.MovesToRecycleBin);
    }

    /// <summary>
    /// Checks loading, then a running export, then montage use, and shows only the first reason
    /// that applies. Returns true when none apply.
    /// </summary>
    private bool CanContinueBatchDeletion(
        (bool UsesEditorSource, bool ExportRunning, bool IsLoading) editorDeletion,
        IEnumerable<string> deletedPaths)
    {
        if (editorDeletion.IsLoading)
        {
            ShowActionError("Wait for the current clip to finish opening before deleting captures.");
            return false;
        }

        if (editorDeletion.ExportRunning)
        {
            ShowActionError("Wait for the current editor export to finish before deleting its source clip.");
            return false;
        }

        if (deletedPaths.Any(IsMontageSourceInUse))
        {
            ShowActionError(MontageSourceDeletionBlockedMessage);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Pure helper. With editor source a.mp4, paths [a.mp4, b.png] and exporting true, it returns
    /// (true, true, loading). If the source is not among the paths, ExportRunning is false even
    /// during an export, while IsLoading never depends on the paths.
    /// </summary>
    internal static (bool UsesEditorSource, bool ExportRunning, bool IsLoading) PlanEditorSourcesDeletion(
        string? editorSourcePath,
        IEnumerable<string> deletedPaths,
        bool editorIsExporting,
        bool editorIsLoading)
    {
        ArgumentNullException.ThrowIfNull(deletedPaths);

        bool usesEditorSource = deletedPaths.Any(path => PathsReferToSameFile(editorSourcePath, path));
        return (
            UsesEditorSource: usesEditorSource,
            ExportRunning: usesEditorSource && editorIsExporting,
            IsLoading: editorIsLoading);
    }

    /// <summary>
    /// Returns null to accept the input, otherwise the message to show. The input is trimmed and
    /// compared ordinally, so "  DELETE SELECTED " passes and "delete selected" fails.
    /// </summary>
    internal static string? ValidateDeletionConfirmationPhrase(string value, string expectedPhrase)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedPhrase);

        return string.Equals(value.Trim(), expectedPhrase, StringComparison.Ordinal)
            ? null
            : $"Type {expectedPhrase} exactly to continue.";
    }

    /// <summary>
    /// A negative count throws. A count of 0 uses the plural form, the same as counts above 1.
    /// </summary>
    internal static string GetBatchDeletionReviewedLabel(
        LibraryBatchDeletionKind deletionKind,
        int captureCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(captureCount);

        return deletionKind switch
        {
            LibraryBatchDeletionKind.AllClips => captureCount == 1 ? "video clip" : "video clips",
            LibraryBatchDeletionKind.AllScreenshots => captureCount == 1
                ? "screenshot"
                : "screenshots",
            _ => captureCount == 1 ? "selected capture" : "selected captures"
        };
    }

    /// <summary>
    /// Negative sizes count as zero, and the sum stops at long.MaxValue instead of wrapping. For
    /// example, a total of long.MaxValue − 10 plus a size of 20 gives long.MaxValue, because 20
    /// &gt; 10.
    /// </summary>
    internal static long SaturatingCaptureSizeSum(IEnumerable<ClipItem> captures)
    {
        ArgumentNullException.ThrowIfNull(captures);

        long totalBytes = 0;
        foreach (var capture in captures)
        {
            var size = Math.Max(0L, capture.SizeBytes);
            totalBytes = size > long.MaxValue - totalBytes
                ? long.MaxValue
                : totalBytes + size;
        }

        return totalBytes;
    }

    /// <summary>
    /// The first line summarises counts and size, such as "1 clip · 3 screenshots · size", followed
    /// by the root path. Targets that are neither videos nor screenshots are counted in neither.
    /// </summary>
    private static string BuildDeletionReviewDetail(
        CaptureDeletionPlan plan,
        LibraryBatchDeletionKind deletionKind)
    {
        var videoCount = plan.Targets.Count(target => target.Clip.IsVideo);
        var screenshotCount = plan.Targets.Count(target => target.Clip.IsScreenshot);
        var lines = new List<string>
        {
            $"{videoCount} clip{(videoCount == 1 ? string.Empty : "s")} · {screenshotCount} screenshot{(screenshotCount == 1 ? string.Empty : "s")} · {FormatStorageBytes(plan.TotalBytes)}",
            plan.RootPath
        };

        // Only a Selected batch lists names: up to five. With plan.Count 8 it adds five names and
        // then "• and 3 more".
        if (deletionKind == LibraryBatchDeletionKind.Selected)
        {
            lines.Add(string.Empty);
            lines.AddRange(plan.Targets.Take(5)
                .Select(target => $"• {target.Clip.DisplayName}"));
            if (plan.Count > 5)
            {
                lines.Add($"• and {plan.Count - 5} more");
            }
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The outcome is always logged first, even during exit. After that, a fully successful batch
    /// gets a success toast and any failure opens an error dialog.
    /// </summary>
    private async Task ReportBatchDeletionResultAsync(
        CaptureDeletionBatchResult result,
        bool movedToRecycleBin)
    {
        await TryWriteLogAsync(
            result.FailureCount == 0 ? "INFO" : "WARN",
            $"Library batch deletion finished: {result.DeletedCount} deleted, {result.AlreadyMissingCount} already missing, {result.FailureCount} left untouched.");

        if (IsCaptureMutationExitPending)
        {
            return;
        }

        if (result.FailureCount == 0)
        {
            var (message, detail) = DescribeBatchDeletion(
                result.DeletedCount,
                result.AlreadyMissingCount,
                result.DeletedBytes,
                movedToRecycleBin);
            ShowInAppConfirmation(message, detail, ToastTone.Success);
            return;
        }

        // Lists at most six failures. With FailureCount 9, six lines are followed by "• and 3
        // more".
        var details = result.Failures.Take(6)
            .Select(outcome => $"• {outcome.Item.Clip.DisplayName}: {DescribeDeletionFailure(outcome)}");
        var remainingFailures = result.FailureCount > 6
            ? $"{Environment.NewLine}• and {result.FailureCount - 6} more"
            : string.Empty;
        FlashbackDialog.Show(
            this,
            "Some captures were left untouched",
            DescribeBatchDeletionFailure(
                result.DeletedCount,
                result.AlreadyMissingCount,
                result.FailureCount,
                movedToRecycleBin),
            string.Join(Environment.NewLine, details) + remainingFailures,
            "Close",
            tone: FlashbackDialogTone.Error);
    }

    /// <summary>
    /// ConfigureAwait(true) resumes on the captured context, so callers on the UI thread continue
    /// there and can touch controls after awaiting this.
    /// </summary>
    internal async Task TryWriteLogAsync(
        string level,
        string message,
        Exception? exception = null)
    {
        try
        {
            await _log.WriteAsync(level, message, exception).ConfigureAwait(true);
        }
        catch (Exception logging) when (logging is not OutOfMemoryException)
        {
            // Logging is diagnostic only. Never allow it to mask the user's
            // capture outcome or escape from these async void event handlers.
        }
    }

    /// <summary>
    /// Known failure kinds get fixed wording. Any other kind shows the outcome's own error message,
    /// or a generic fallback when that is null.
    /// </summary>
    private static string DescribeDeletionFailure(CaptureDeletionOutcome outcome)
        => outcome.Kind switch
        {
            CaptureDeletionOutcomeKind.ChangedSinceConfirmation => "the file changed after you reviewed it",
            CaptureDeletionOutcomeKind.Locked => "the file is open or locked by another app",
            CaptureDeletionOutcomeKind.AccessDenied => "Windows denied permission",
            _ => outcome.ErrorMessage ?? "the file could not be deleted safely"
        };

    /// <summary>
    /// Two lines: the name, then the game name or "Desktop" when the game name is null. The
    /// duration is appended only when it is known.
    /// </summary>
    internal static string DescribeCaptureForDeletion(ClipItem clip)
    {
        var detail = $"{clip.DisplayName}{Environment.NewLine}{clip.GameName ?? "Desktop"}";
        return clip.HasKnownDuration ? detail + "  •  " + clip.DurationText : detail;
    }

    /// <summary>
    /// Single-capture delete. The cheap guards run before the mutation is claimed, so a rejected
    /// click never disables the surface. Once the claim succeeds, every exit path goes through the
    /// finally block and EndCaptureMutation.
    /// </summary>
    private async void OnDeleteClipClick(object sender, RoutedEventArgs e)
    {
        var clip = GetTaggedClip(sender);
        if (clip is null)
        {
            return;
        }

        if (_captureMutation.IsUnavailable)
        {
            ShowActionError("Wait for the current capture change to finish before deleting another capture.");
            return;
        }

        // The same guard order as the batch path (opening, export, montage use), repeated after
        // the confirmation dialog.
        var editorDeletion = PlanEditorSourceDeletion(
            Editor.SourcePath,
            clip.FilePath,
            Editor.IsTrimExporting,
            Editor.IsLoading);
        if (editorDeletion.ClearEditor)
        {
            ShowActionError("Wait for the current clip to finish opening before deleting a capture.");
            return;
        }
        if (editorDeletion.WarnExportRemoved)
        {
            ShowActionError("Wait for the current editor export to finish before deleting its source clip.");
            return;
        }

        if (IsMontageSourceInUse(clip.FilePath))
        {
            ShowActionError(MontageSourceDeletionBlockedMessage);
            return;
        }

        // Claimed only after the guards pass. A refusal here means another Flashback action or
        // mutation is in progress.
        if (!TryBeginCaptureMutation())
        {
            ShowActionError("Wait for the current Flashback action to finish before deleting another capture.");
            return;
        }

        // Tells the finally block whether the editor preview may need resuming.
        var previewSuspended = false;
        try
        {
            var mediaName = clip.IsScreenshot ? "screenshot" : "clip";
            var plan = await Task.Run(() => _clipLibrary.CreateDeletionPlanAsync(clip));
            if (IsCaptureMutationExitPending)
            {
                return;
            }

            // A single-capture plan has one target. A planning failure stops the delete before any
            // dialog, with a message chosen by AccessDenied versus every other kind.
            if (plan.Targets[0].PlanningFailureKind is { } planningFailure)
            {
                ShowActionError(planningFailure == CaptureDeletionOutcomeKind.AccessDenied
                    ? "Windows denied access to this capture. Check its permissions, then review it again. Nothing was deleted."
                    : "This capture is open or unavailable. Close the app using it, then review it again. Nothing was deleted.");
                return;
            }

            var reviewedCapture = DescribeCaptureForDeletion(clip);
            if (!FlashbackDialog.Show(
                    this,
                    $"Delete this {mediaName}?",
                    plan.MovesToRecycleBin
                        ? $"The {mediaName} will be moved to the Recycle Bin."
                        : $"The {mediaName} will be permanently removed from this PC.",
                    reviewedCapture,
                    $"Delete {mediaName}",
                    "Cancel",
                    FlashbackDialogTone.Danger)
                || IsCaptureMutationExitPending)
            {
                return;
            }

            // Rechecks after the modal, because the editor or montage may have started using this
            // file while the dialog was open.
            editorDeletion = PlanEditorSourceDeletion(
                Editor.SourcePath,
                clip.FilePath,
                Editor.IsTrimExporting,
                Editor.IsLoading);
            if (editorDeletion.ClearEditor)
            {
                ShowActionError("Wait for the current clip to finish opening before deleting a capture.");
                return;
            }
            if (editorDeletion.WarnExportRemoved)
            {
                ShowActionError("Wait for the current editor export to finish before deleting its source clip.");
                return;
            }
            if (IsMontageSourceInUse(clip.FilePath))
            {
                ShowActionError(MontageSourceDeletionBlockedMessage);
                return;
            }

            if (clip.IsVideo)
            {
                // Unlike the batch path, there is no local catch here, so a failed release reaches
                // the outer catch and nothing is deleted.
                await VideoThumbnail.ReleaseAsync(clip.FilePath);
                if (IsCaptureMutationExitPending)
                {
                    return;
                }
            }

            if (editorDeletion.MatchesEditorSource)
            {
                SuspendEditorPreview();
                previewSuspended = true;
            }

            if (Editor.Montage.UsesSource(clip.FilePath))
            {
                SuspendMontagePreview();
            }

            // Only the IOException branch can loop; "Try again" re-runs the whole delete with the
            // same plan. Every other outcome breaks out.
            while (true)
            {
                try
                {
                    // The editor check is passed as a lambda, so Editor.SourcePath is read when it
                    // is invoked rather than at this point.
                    await DeleteClipAndClearEditorAsync(
                        () => PathsReferToSameFile(Editor.SourcePath, clip.FilePath),
                        () => _viewModel.DeleteClipAsync(plan),
                        ClearEditorPreviewAndProtection);
                    if (!IsCaptureMutationExitPending)
                    {
                        RequestLibraryFocusFallback(preferSearchOrFirstCapture: false);
                    }

                    break;
                }
                catch (IOException exception)
                {
                    // An IOException is treated as the file still being held open by another
                    // process. During exit it is only logged.
                    if (IsCaptureMutationExitPending)
                    {
                        await TryWriteLogAsync(
                            "WARN",
                            $"A {mediaName} remained locked while the window was closing.",
                            exception);
                        break;
                    }

                    // Capitalises the media name for the title, so "clip" becomes "Clip is still
                    // open".
                    var retry = FlashbackDialog.Show(
                        this,
                        $"{char.ToUpperInvariant(mediaName[0])}{mediaName[1..]} is still open",
                        $"Close the {mediaName} in the app using it, then try again. Flashback has already released its own preview and library handles.",
                        clip.DisplayName,
                        "Try again",
                        "Cancel",
                        FlashbackDialogTone.Neutral);
                    if (!retry || IsCaptureMutationExitPending)
                    {
                        break;
                    }
                }
                catch (UnauthorizedAccessException exception)
                {
                    // A permission failure is reported once and never retried.
                    if (IsCaptureMutationExitPending)
                    {
                        await TryWriteLogAsync(
                            "WARN",
                            $"Windows rejected a {mediaName} deletion while the window was closing.",
                            exception);
                        break;
                    }

                    FlashbackDialog.Show(
                        this,
                        "Permission needed",
                        $"Windows did not allow Flashback to remove this {mediaName}. Check the folder permissions and try again.",
                        clip.FilePath,
                        "Close",
                        tone: FlashbackDialogTone.Error);
                    break;
                }
                catch (InvalidOperationException exception)
                {
                    // Reported as an unsafe delete, with no retry.
                    if (IsCaptureMutationExitPending)
                    {
                        await TryWriteLogAsync(
                            "WARN",
                            $"A {mediaName} deletion stopped safely while the window was closing.",
                            exception);
                        break;
                    }

                    ShowActionError($"The {mediaName} could not be deleted safely.", exception);
                    break;
                }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Catches failures from planning, dialogs or thumbnail release. OutOfMemoryException
            // is left to propagate.
            if (IsCaptureMutationExitPending)
            {
                await TryWriteLogAsync(
                    "WARN",
                    "A capture deletion stopped safely while the window was closing.",
                    exception);
                return;
            }

            ShowActionError(
                "The capture could not be prepared or deleted safely. Review it again before deleting.",
                exception);
        }
        finally
        {
            try
            {
                // Resumes only if the editor still shows this capture and the window is not
                // closing. If the source was cleared or changed, the preview stays suspended.
                if (previewSuspended
                    && !IsCaptureMutationExitPending
                    && PathsReferToSameFile(Editor.SourcePath, clip.FilePath))
                {
                    ResumeEditorPreview();
                }
            }
            finally
            {
                // The nested finally makes sure the mutation ends even if ResumeEditorPreview
                // throws.
                EndCaptureMutation();
            }
        }
    }

    /// <summary>
    /// Refuses when the window is disposed, the view model is busy, the insight flag is nonzero, or
    /// the mutation is already taken. Because of short-circuiting, _captureMutation.TryBegin is
    /// attempted only after the other checks pass.
    /// </summary>
    private bool TryBeginCaptureMutation()
    {
        if (_disposed || _viewModel.IsBusy || Volatile.Read(ref _insightBusy) != 0
            || !_captureMutation.TryBegin())
        {
            return false;
        }

        MainInteractiveSurface.IsEnabled = false;
        return true;
    }

    /// <summary>
    /// True when a stop was requested or a window close was deferred until the current mutation
    /// finishes.
    /// </summary>
    private bool IsCaptureMutationExitPending => _captureMutation.IsStopRequested
        || _pendingCloseAfterCaptureMutation;

    /// <summary>
    /// Releases the mutation, then re-enables the surface only if the window is alive and the
    /// mutation is available again. The deferred editor-source path is cleared before it is
    /// reconciled, so it is handled once.
    /// </summary>
    private void EndCaptureMutation()
    {
        _captureMutation.End();
        if (!_disposed && !_captureMutation.IsUnavailable)
        {
            MainInteractiveSurface.IsEnabled = true;
            TryScheduleLibraryFocusFallback();
        }

        if (!_disposed)
        {
            var pendingEditorSourcePath = _pendingRemovedEditorSourcePath;
            if (pendingEditorSourcePath is not null)
            {
                _pendingRemovedEditorSourcePath = null;
                ReconcileRemovedEditorSource(pendingEditorSourcePath);
            }
        }

        // A stop request drops every deferred close and focus flag. Otherwise a deferred close or
        // a quit posts Close at Send priority instead of calling it directly.
        if (_captureMutation.IsStopRequested)
        {
            _pendingCloseAfterCaptureMutation = false;
            _pendingLibraryFocusFallback = false;
            _preferLibraryContentFocusFallback = false;
        }
        else if (ConsumePendingWindowClose(
                     ref _pendingCloseAfterCaptureMutation,
                     _quitting,
                     _disposed))
        {
            // Do not re-enter the close lifecycle while the capture deletion
            // that just completed is still unwinding.
            Dispatcher.BeginInvoke(DispatcherPriority.Send, () =>
            {
                if (!_disposed)
                {
                    Close();
                }
            });
        }
    }

    /// <summary>
    /// Always clears the pending flag and returns whether to close now. For example, pending false,
    /// quitting true and disposed false returns true, while disposed true always returns false.
    /// </summary>
    internal static bool ConsumePendingWindowClose(
        ref bool pendingCloseAfterCaptureMutation,
        bool quitting,
        bool disposed)
    {
        var closeNow = !disposed && (pendingCloseAfterCaptureMutation || quitting);
        pendingCloseAfterCaptureMutation = false;
        return closeNow;
    }

    /// <summary>
    /// The Library is marked for reconciliation on the next activation only when the folder
    /// actually opened.
    /// </summary>
    private void OnOpenClipFolderClick(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.OpenClipDirectory())
        {
            ShowActionError("The capture folder could not be opened.");
            return;
        }

        _reconcileLibraryOnNextActivation = true;
    }

    /// <summary>
    /// Reloads the Library with its loading state visible.
    /// </summary>
    private async void OnRetryLibraryClick(object sender, RoutedEventArgs e)
    {
        await RetryLibraryLoadAsync(showLoadingState: true);
    }
}
