/*
 * Handles the actions on the main window's clip cards and Cloud clips: checking a capture's timing
 * health, copying a clip's path, opening the editor, uploading to Flashback Cloud, changing who
 * can see a Cloud clip, playing Cloud clips and downloading them. Uploading is the longest path.
 * It checks that the feature is available, initializes Cloud, confirms screenshot policy, signs in
 * if needed and checks upload eligibility. It then collects a title, audience, tags and a
 * compression choice, uploads (retrying in full quality if compression fails), copies the share
 * link or reports the outcome, and records the Cloud copy on the local clip. Most handlers read
 * the shared `Cloud` service and `_viewModel`, and several return early once `_disposed` is set.
 * Confirmations go to in-window toast cards when the window is visible, active and not minimized,
 * and to the tray otherwise.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Flashback.App.ViewModels;
using Flashback.App.Windows;
using Flashback.Core.Models;
using Flashback.Infrastructure.Logging;
using Flashback.Infrastructure.Media;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using RadioButton = System.Windows.Controls.RadioButton;
using Screen = System.Windows.Forms.Screen;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using Path = System.IO.Path;
using Flashback.Infrastructure.Cloud;


namespace Flashback.App;

public partial class MainWindow
{
    #region Cloud clip cards

    /// <summary>
    /// Only video clips are analyzed; a sender without a tagged clip, or a tagged screenshot, ends
    /// the handler without any message.
    /// </summary>
    private async void OnCaptureHealthClick(object sender, RoutedEventArgs e)
    {
        if (GetTaggedClip(sender) is not { IsVideo: true } clip)
        {
            return;
        }

        // A null insight means no analysis is started and nothing needs to be undone.
        var insight = BeginInsight("Checking capture health", "Flashback is reading timing and audio information from this clip. The file will not be changed.");
        if (insight is null)
        {
            return;
        }

        // The registration is disposed when the method ends. If it can't be taken, the insight is
        // closed here, because the `finally` below that normally closes it is not reached on this
        // early return.
        using var pendingInsight = _interfaceAsyncWork.TryRegister();
        if (pendingInsight is null)
        {
            EndInsight(insight);
            return;
        }

        // The current override cursor is saved so the `finally` block can put it back whether the
        // scan succeeds, fails or is cancelled.
        Cursor? previousCursor = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // The insight's token is passed in, so cancelling the insight cancels the scan;
            // `forceRefresh: false` is passed on every call from this handler.
            CaptureHealthReport report = await _captureHealthService.AnalyzeAsync(
                clip,
                forceRefresh: false,
                insight.Token);
            // The window may have closed or the insight may have been cancelled while awaiting; in
            // either case the report is dropped without showing anything.
            if (_disposed || insight.IsCancellationRequested)
            {
                return;
            }

            // With a score of 87 this yields "87 / 100". Without a score, a NeedsAttention state
            // reads as an issue on an incomplete scan, and any other state as not enough evidence.
            string score = report.Score is { } calculatedScore
                ? $"{calculatedScore} / 100"
                : report.OverallState is CaptureHealthState.NeedsAttention ? "Issue detected · incomplete scan" : "Not enough evidence";
            CaptureHealthMetrics metrics = report.Metrics;
            string cadenceState = DescribeHealthState(report.CadenceState);
            string audioSyncState = DescribeHealthState(report.AudioSyncState);
            // The `0.##` format keeps at most two decimals, so a gap of 33.333 ms shows as "33.33
            // ms" and 40 ms shows as "40 ms".
            string gap = metrics.MaximumFrameGap is { } gapValue
                ? $"{gapValue.TotalMilliseconds:0.##} ms"
                : "Not available";
            string timelineDifference = metrics.AudioVideoTimelineDifference is { } differenceValue
                ? $"{differenceValue.TotalMilliseconds:0.##} ms"
                : "Not available";
            CaptureAudioContinuityHealth? microphoneContinuity = report.AudioContinuity;
            // A null continuity record means the clip carries no microphone data; otherwise the
            // state, dropout count and lost milliseconds are combined into one line.
            string microphoneSummary = microphoneContinuity is null
                ? "Microphone continuity: not recorded for this clip"
                : $"Microphone continuity: {DescribeHealthState(microphoneContinuity.MicrophoneState)} "
                  + $"({microphoneContinuity.MicrophoneDropouts:N0} device-reported dropouts, "
                  + $"{microphoneContinuity.MicrophoneAudioLost.TotalMilliseconds:N0} ms lost)";
            // Penalties are listed only when a score exists, since deductions are shown against
            // that score.
            string penalties = report.Score is { }
                ? $"Timing deductions: cadence −{metrics.CadencePenalty}, audio alignment −{metrics.AudioSyncPenalty}"
                : "Timing score: waiting for complete evidence";
            // The empty string inserts a blank line between the report's summary and the metric
            // lines that follow.
            string detail = string.Join(
                Environment.NewLine,
                report.Summary,
                string.Empty,
                $"Frame cadence: {cadenceState}",
                $"Audio sync: {audioSyncState}",
                microphoneSummary,
                penalties,
                $"Frames inspected: {metrics.InspectedVideoFrames:N0}",
                $"Estimated missing frames: {metrics.EstimatedMissingFrameCount:N0}",
                $"Duplicate timestamps: {metrics.DuplicateTimestampCount:N0}",
                $"Longest frame gap: {gap}",
                $"Audio/video timeline difference: {timelineDifference}",
                $"Analyzed: {report.AnalyzedAt.LocalDateTime:g}");
            // The warning tone is used only when there is no score and the state is
            // NeedsAttention; a scored report is shown in the neutral tone whatever its value.
            FlashbackDialog.Show(
                this,
                "Capture health",
                report.Score is null ? $"{score}" : $"Diagnostic timing score · {score}",
                detail,
                primaryText: "Done",
                tone: report.Score is null && report.OverallState == CaptureHealthState.NeedsAttention
                    ? FlashbackDialogTone.Warning
                    : FlashbackDialogTone.Neutral);
        }
        catch (OperationCanceledException) when (insight.IsCancellationRequested)
        {
            // Only cancellation coming from the insight is swallowed silently here.
            return;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Failures are reported only while the window is alive and the insight is still
            // active, so a closed or cancelled check stays quiet.
            if (!_disposed && !insight.IsCancellationRequested)
            {
                ShowActionError("Flashback could not inspect this capture. The video was not changed.", exception);
            }
        }
        finally
        {
            // Runs for every outcome once the `try` has been entered, restoring the cursor and
            // closing the insight.
            Mouse.OverrideCursor = previousCursor;
            EndInsight(insight);
        }
    }

    /// <summary>
    /// Copies the clip's full file path to the clipboard and confirms it with the clip's display
    /// name.
    /// </summary>
    private async void OnCopyClipPathClick(object sender, RoutedEventArgs e)
    {
        if (GetTaggedClip(sender) is not { } clip)
        {
            return;
        }

        // The clipboard can be held by another program for an instant; retry briefly before describing it as failed.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                ClipboardText.Set(clip.FilePath);
                // The confirmation appears only after the clipboard write succeeds, and `break`
                // ends the retry loop.
                ShowInAppConfirmation("File path copied", clip.DisplayName);
                break;
            }
            catch (ExternalException) when (attempt < 2)
            {
                // Attempts 0 and 1 wait 40 ms and then 80 ms before retrying. A failure on attempt
                // 2 falls through to the next catch, so the path is tried three times in all
                // before an error is shown.
                await Task.Delay(40 * (attempt + 1));
            }
            catch (ExternalException exception)
            {
                ShowActionError("Windows could not copy the file path.", exception);
                break;
            }
        }
    }

    /// <summary>
    /// Opens the editor for a video clip with its input overlay; this differs from the share
    /// handler only in passing `false` as the second argument.
    /// </summary>
    private async void OnEditClipClick(object sender, RoutedEventArgs e)
    {
        if (GetTaggedClip(sender) is { IsVideo: true } clip)
        {
            await OpenEditorAsync(clip.FilePath, false, clip.InputOverlay);
        }
    }

    /// <summary>
    /// Same as the edit handler but passes `true` as the second argument to `OpenEditorAsync`.
    /// </summary>
    private async void OnShareClipClick(object sender, RoutedEventArgs e)
    {
        if (GetTaggedClip(sender) is { IsVideo: true } clip)
        {
            await OpenEditorAsync(clip.FilePath, true, clip.InputOverlay);
        }
    }

    /// <summary>
    /// Uploads a video or screenshot to Flashback Cloud. Any other clip kind, or a sender without a
    /// tagged clip, is ignored.
    /// </summary>
    private async void OnUploadClipClick(object sender, RoutedEventArgs e)
    {
        if (GetTaggedClip(sender) is not { } clip
            || !clip.IsVideo && !clip.IsScreenshot)
        {
            return;
        }

        // When the feature is unavailable, the Cloud tab is opened so its own state explains why,
        // and no upload starts.
        if (!Cloud.IsFeatureAvailable)
        {
            CloudNav.IsChecked = true;
            return;
        }

        // Initialization is awaited before the policy, sign-in and error state below are read.
        await Cloud.InitializeAsync();

        // Screenshot sharing is confirmed against the live policy before anything else is prepared.
        if (clip.IsScreenshot && Cloud.Policy is not null)
        {
            bool screenshotsAllowed;
            try
            {
                // `ConfigureAwait(true)` resumes on the UI thread, which the dialogs shown
                // afterwards need.
                screenshotsAllowed = await Cloud.ConfirmScreenshotUploadsAsync().ConfigureAwait(true);
            }
            catch (Exception exception) when (IsCloudActionFailure(exception))
            {
                ShowCloudActionError(
                    "This screenshot can't be uploaded yet. Your screenshot is untouched.",
                    exception);
                return;
            }

            if (!screenshotsAllowed)
            {
                ShowActionError("Screenshot sharing isn't available on Flashback Cloud yet. Your screenshot was not changed.");
                return;
            }
        }

        // From this point the Cloud tab is selected, even if one of the following checks ends the
        // upload.
        CloudNav.IsChecked = true;
        if (Cloud.Policy is null)
        {
            // The service's last error is shown when it has one, otherwise a generic
            // unavailability message.
            ShowActionError(Cloud.LastError ?? "Flashback Cloud is not available right now.");
            return;
        }

        // The connect flow runs only when signed out; declining or failing to connect stops the
        // upload.
        if (!Cloud.IsSignedIn && !await ConfirmAndConnectCloudAsync())
        {
            return;
        }

        try
        {
            // Eligibility is checked before any dialog is shown, so a refused upload fails without
            // asking for a title first.
            await Cloud.EnsureCanUploadAsync(clip, CancellationToken.None);
        }
        catch (Exception exception) when (IsCloudActionFailure(exception))
        {
            ShowCloudActionError(
                clip.IsScreenshot
                    ? "This screenshot can't be uploaded yet. Your screenshot is untouched."
                    : "This clip can't be uploaded yet. Your local clip is untouched.",
                exception);
            return;
        }

        // Audience and tags stay null unless the options dialog supplies them, and are passed to
        // the upload as null in that case.
        CloudClipAudience? audience = null;
        IReadOnlyList<string>? tags = null;

        // Measured once: it gates the compression offer and sizes the estimate shown with it.
        long captureSize = clip.IsVideo ? ReadCaptureSize(clip.FilePath) : 0L;

        // The setting and the estimate decide whether compression is used or offered.
        CloudUploadCompressionDecision compressionDecision = clip.IsVideo
            ? CloudUploadCompressionRules.Decide(
                _viewModel.UploadCompression,
                manualUpload: true,
                worthCompressing: CloudUploadCompressionRules.IsWorthCompressing(captureSize, clip.Duration))
            : CloudUploadCompressionDecision.FullQuality;

        // This starts as true only for a Compress decision. The options dialog or the one-off
        // question below may replace it.
        bool compress = compressionDecision == CloudUploadCompressionDecision.Compress;
        string? title;
        // When audience controls are supported, one options dialog gathers title, audience, tags
        // and compression together.
        if (Cloud.SupportsAudienceControls)
        {
            UploadOptionsResult? uploadOptions = UploadOptionsDialog.Show(
                this,
                clip,
                Cloud.Policy,
                Cloud.Account,
                _viewModel.CloudDefaultAudience,
                Cloud.SupportsClipTags,
                compressionDecision,
                captureSize);
            if (uploadOptions is null)
            {
                // A null result means the dialog was cancelled, so nothing is uploaded.
                return;
            }

            title = uploadOptions.Title;
            audience = uploadOptions.Audience;
            tags = uploadOptions.Tags;
            // The dialog's compression answer replaces the decision computed from the setting.
            compress = uploadOptions.CompressFirst;

            // Remember the compression choice when the dialog returned one.
            if (uploadOptions.RememberedCompression is { } remembered)
            {
                _viewModel.UploadCompression = remembered;
            }
        }
        else
        {
            // Without audience controls, only a title is asked for; `GetTitleValidationError`
            // validates it, and cancelling returns false, which stops the upload.
            if (!FlashbackDialog.TryPrompt(
                    this,
                    clip.IsScreenshot ? "Upload screenshot" : "Upload clip",
                    clip.IsScreenshot
                        ? "Name the screenshot people will see when you share it."
                        : "Name the clip people will see when you share it.",
                    clip.DisplayName,
                    "Prepare and upload",
                    out title,
                    CloudViewModel.GetTitleValidationError,
                    clip.IsScreenshot
                        ? "Flashback uploads a copy with hidden file details such as text notes and camera data removed. Your original screenshot is never changed."
                        : "Flashback makes a browser-ready upload copy only if needed. Your original local clip is never replaced.",
                    FlashbackDialogTone.Neutral,
                    "Capture name"))
            {
                return;
            }

            // Without the options dialog, the one-off compression question is asked here.
            if (compressionDecision == CloudUploadCompressionDecision.FullQualityFallback)
            {
                // A null estimate makes the question show the full capture size as the compressed
                // figure too. Choosing "Compress first" returns true and turns compression on.
                long? estimated = CloudUploadCompressionRules.EstimateCompressedBytes(captureSize, clip.Duration);
                compress = FlashbackDialog.Show(
                    this,
                    "Upload quality",
                    $"Compress this clip first ({CloudClip.FormatBytes(captureSize)}, about {CloudClip.FormatBytes(estimated ?? captureSize)} or less compressed)?",
                    "Compressing uses less of your Cloud storage and daily upload limit, uploads faster and uses less data on capped internet. "
                    + "The trade-off: slightly lower quality, and it takes a moment on this PC first. Your original clip is never changed.",
                    "Compress first (smaller)",
                    "Upload full quality");
            }
        }

        try
        {
            CloudUploadResult result;
            try
            {
                // Uploads with the chosen title, the game resolved for this clip, and the
                // audience, tags and compression choice gathered above.
                result = await Cloud.UploadAsync(
                    clip,
                    title,
                    _viewModel.ResolveCloudClipGame(clip),
                    audience,
                    tags,
                    compress);
            }
            catch (CloudCompressionException exception) when (compress)
            {
                // Compression could not produce a smaller upload copy; the user may still share the clip in full quality.
                await TryWriteLogAsync("WARN", "Compressing a clip before upload failed.", exception);
                // Choosing Cancel ends the upload quietly after the failure has been logged.
                if (!FlashbackDialog.Show(
                        this,
                        "Compressing didn't work",
                        "Upload the clip in full quality instead?",
                        $"{exception.Message} Your original clip is untouched.",
                        primaryText: "Upload full quality",
                        secondaryText: "Cancel"))
                {
                    return;
                }

                // The retry reuses the same title, game, audience and tags, with compression
                // turned off.
                result = await Cloud.UploadAsync(clip, title, _viewModel.ResolveCloudClipGame(clip), audience, tags, compress: false);
            }

            // A share link is copied when the result has one; otherwise a tray message describes
            // the upload from the returned audience and the audience that was requested.
            string? shareUrl = result.ShareUrl;
            if (shareUrl is not null)
            {
                await CopyCloudLinkAsync(
                    shareUrl,
                    title,
                    "Share link copied");
            }
            else
            {
                ShowTrayInformation(
                    "Upload complete",
                    DescribeUploadWithoutLink(result.Audience, audience));
            }

            // Skipped when compression was never requested. `Describe` returns null when there is
            // nothing to explain, and then no note is shown.
            if (result.Compression is not CloudCompressionOutcome.NotRequested)
            {
                // When the upload went out in full quality, a quiet note explains why.
                string? compressionNote = CloudCompressionNotes.Describe(
                    result.Compression,
                    result.OriginalBytes,
                    result.UploadedBytes);
                if (compressionNote is not null)
                {
                    ShowTrayInformation("Uploaded in full quality", compressionNote);
                }
            }

            // The Cloud copy is recorded only after a successful upload, once the link or message
            // has been shown.
            await RecordCloudCopyAsync(clip, result);
        }
        catch (OperationCanceledException)
        {
        }
        catch (CloudTermsNotAcceptedException)
        {
            // Shown when the server refuses the upload until the updated Terms are accepted.
            ShowActionError(
                "Accept the updated Terms to upload for friends or on your profile. The prepared upload is paused in the Cloud tab.");
        }
        catch (Exception exception) when (IsCloudActionFailure(exception))
        {
            // Other Cloud failures get a message that names the clip kind and says the local file
            // was not changed.
            ShowCloudActionError(
                clip.IsScreenshot
                    ? "The cloud upload could not finish. Your screenshot is untouched."
                    : "The cloud upload could not finish. Your local clip is untouched.",
                exception);
        }
    }

    /// <summary>
    /// Stores a record of the uploaded copy on the local clip. Failures are logged as warnings and
    /// never surfaced, because the upload itself has already finished.
    /// </summary>
    private async Task RecordCloudCopyAsync(ClipItem clip, CloudUploadResult result)
    {
        // The Cloud copy is recorded against the signed-in account only.
        if (Cloud.Account?.Id is not { Length: > 0 } accountId)
        {
            return;
        }

        // The record combines the Cloud clip id, the account id and the current UTC time; one that
        // fails `HasValidShape` is discarded without writing anything.
        var copyInfo = new CloudCopyInfo(result.CloudClipId, accountId, DateTimeOffset.UtcNow);
        if (!copyInfo.HasValidShape)
        {
            return;
        }

        try
        {
            // Only the listed I/O, argument, state, support and JSON exception types are caught
            // and logged; any other exception propagates to the caller.
            await _viewModel.SetClipCloudCopyAsync(clip, copyInfo);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException or System.Text.Json.JsonException)
        {
            // The upload finished; only recording its Cloud copy failed.
            await TryWriteLogAsync(
                "WARN",
                "An upload finished, but its Cloud copy could not be written into the capture's details.",
                exception);
        }
    }

    /// <summary>
    /// Records a Cloud copy for a resumed upload, using the matching clip from this window's list
    /// when there is one.
    /// </summary>
    internal Task RecordResumedCloudCopyAsync(CloudUploadResult result)
    {
        // A result with a null or empty source path has nothing to match, so nothing is recorded.
        if (result.SourcePath is not { Length: > 0 } sourcePath)
        {
            return Task.CompletedTask;
        }

        ClipItem? clip = _viewModel.Clips.FirstOrDefault(
                candidate => string.Equals(candidate.FilePath, sourcePath, StringComparison.OrdinalIgnoreCase))
            ?? new ClipItem(
                string.Empty,
                sourcePath,
                DateTimeOffset.UtcNow,
                TimeSpan.Zero,
                0,
                Path.GetFileNameWithoutExtension(sourcePath));

        return RecordCloudCopyAsync(clip, result);
    }

    /// <summary>
    /// Shows the consent-first connection flow, including the one-time legal agreement the server
    /// requires before the account can be used. Returns whether a session is now available.
    /// </summary>
    internal async Task<bool> ConfirmAndConnectCloudAsync()
    {
        // With the feature unavailable, the Cloud tab is shown and the caller is told no session
        // exists.
        if (!Cloud.IsFeatureAvailable)
        {
            CloudNav.IsChecked = true;
            return false;
        }

        // An existing session is reported as available without asking again.
        if (Cloud.IsSignedIn)
        {
            return true;
        }

        // Choosing "Not now" returns false without opening the browser.
        if (!FlashbackDialog.Show(
                this,
                "Connect Flashback Cloud",
                "Continue in your browser to sign in?",
                "Your browser will first ask for your date of birth and agreement to the current Terms and Privacy Notice. The date is used once to check eligibility and is not stored. Nothing uploads automatically.",
                "Continue in browser",
                "Not now"))
        {
            return false;
        }

        try
        {
            // Returning true here means sign-in completed. A cancelled sign-in returns false
            // silently, and other Cloud failures are shown before returning false.
            await Cloud.SignInAsync(CancellationToken.None);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception exception) when (IsCloudActionFailure(exception))
        {
            ShowCloudActionError("Flashback Cloud sign-in could not be completed.", exception);
            return false;
        }
    }

    /// <summary>
    /// Clicking a tag chip on a library clip searches for that tag, so a pile of captures can be narrowed to one game
    /// without typing it out. Skipped while selecting, because there the click means “tick this clip” rather than “filter”.
    /// </summary>
    private void OnLibraryTagChipClick(object sender, RoutedEventArgs e)
    {
        // A tag that is not a string, or is blank, is ignored just like a click made in selection
        // mode.
        string? tag = (sender as FrameworkElement)?.Tag as string;
        if (tag is null || string.IsNullOrWhiteSpace(tag) || _viewModel.IsLibrarySelectionMode)
        {
            return;
        }

        // The tag is normalized to exactly one leading '#': " #apex " trims to "#apex", drops the
        // '#' to "apex", and becomes "#apex". Marking the event handled keeps parent elements from
        // also handling the click.
        _viewModel.ClipSearchText = $"#{tag.Trim().TrimStart('#')}";
        e.Handled = true;
    }

    private void OnLibraryRemoveSearchTagClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string tag)
        {
            // Removes the tag held on the clicked element from the current search.
            _viewModel.RemoveSearchTag(tag);
        }
    }

    /// <summary>
    /// Opens the Cloud tab, and its upload settings when signed in.
    /// </summary>
    private void OnOpenCloudUploadSettingsClick(object sender, RoutedEventArgs e)
    {
        // The Cloud tab opens in all cases; the Account section and upload settings are opened
        // only for a signed-in user.
        CloudNav.IsChecked = true;
        if (Cloud.IsSignedIn)
        {
            Cloud.Social.Section = CloudSocialSection.Account;
            _viewModel.IsCloudUploadSettingsOpen = true;
        }
    }

    #endregion

    #region Clip Library (All clips tab)

    /// <summary>
    /// Returns whether the toast card was shown, so a caller can route the notice elsewhere when it
    /// returns false.
    /// </summary>
    internal bool TryShowSavedClipToast(
        string title,
        string detail,
        ClipItem clip)
    {
        // The saved-clip card is shown only while this window is visible, active and not minimized.
        if (_disposed || !IsVisible || !IsActive || WindowState == WindowState.Minimized)
        {
            return false;
        }

        Toasts.ShowClip(title, detail, clip);
        return true;
    }

    internal void ShowInAppConfirmation(
        string title,
        string message,
        ToastTone tone = ToastTone.Success)
    {
        // In-app cards are only meaningful while the shell is actually visible and focused; otherwise
        // the confirmation goes to the tray.
        if (_disposed)
        {
            return;
        }

        // Otherwise the same title and message go to the tray.
        if (IsVisible && IsActive && WindowState != WindowState.Minimized)
        {
            Toasts.Show(title, message, tone);
            return;
        }

        ShowTrayInformation(title, message);
    }

    /// <summary>
    /// Shows the agreement synchronously and wraps its answer in a completed task; a disposed
    /// window answers false without showing anything.
    /// </summary>
    private Task<bool> ConfirmCloudTermsAsync()
    {
        if (_disposed)
        {
            return Task.FromResult(false);
        }

        // The dialog is owned by whichever application window is active, falling back to this
        // window when none is active or no application is current.
        Window parent =
            Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)
            ?? this;
        // The web origin is used to build the `/terms` and `/privacy` addresses shown in the text.
        string origin = Cloud.Social.WebOrigin;
        return Task.FromResult(FlashbackDialog.ShowAgreement(
            parent,
            "Updated Terms and Privacy Policy",
            "Flashback updated its Terms and Privacy Policy for profiles and friends.",
            $"Read them at {origin}/terms and {origin}/privacy. Your clips and links keep working whether or not you agree now.",
            "I agree to the updated Terms of Service and Privacy Policy.",
            "Agree"));
    }

    /// <summary>
    /// Asks who may see a clip and applies the chosen audience.
    /// </summary>
    /// <returns>True when the visibility was changed.</returns>
    internal async Task<bool> ChangeCloudClipVisibilityAsync(CloudClip clip, Window owner)
    {
        // Returns false in every case except a completed audience change.
        if (_disposed)
        {
            return false;
        }

        // When the audience is locked, the service's reason is shown instead of the choice.
        if (Cloud.AudienceLockReason(clip) is { } locked)
        {
            // The lock reason is shown as the dialog's detail text, and the audience is left
            // unchanged.
            FlashbackDialog.Show(owner, "Visibility", "Who can see this can't change right now", locked);
            return false;
        }

        // Images are offered as screenshots and everything else as video. The current audience and
        // whether a share link exists are passed in; a null choice means cancelled.
        AudienceChoice? choice = AudienceDialog.Show(
            owner,
            Cloud.Policy,
            Cloud.Account,
            isVideo: !clip.IsImage,
            isScreenshot: clip.IsImage,
            currentAudience: clip.AudienceValue,
            clipTitle: clip.Title,
            hasShareLink: clip.HasShareUrl);
        if (choice is null)
        {
            return false;
        }

        try
        {
            // Whether a new link is requested comes from the dialog's choice.
            await Cloud.ChangeAudienceAsync(clip, choice.Audience, choice.NewLink);
            ShowInAppConfirmation(
                "Visibility changed",
                $"{clip.Title} · {CloudAudience.DisplayName(choice.Audience)}");
            return true;
        }
        catch (CloudTermsNotAcceptedException)
        {
            // Terms refusal returns false without a message from this method.
            return false;
        }
        catch (Exception exception) when (IsCloudActionFailure(exception))
        {
            ShowCloudActionError("Who can see this clip couldn't be changed.", exception);
            return false;
        }
    }

    /// <summary>
    /// Plays a Cloud clip in the built-in player, or brings that clip's already-open player forward
    /// rather than opening a second copy.
    /// </summary>
    internal void PlayCloudClip(CloudClipRow row)
    {
        // Opens a new player only when no open player already shows this clip id.
        if (_disposed || ActivateCloudPlayer(row.Id))
        {
            return;
        }

        OpenCloudPlayer(Cloud.Social.CreateWatchViewModel(row.Id));
    }

    /// <summary>
    /// Brings forward the open player for a clip that already has one.
    /// </summary>
    internal bool ActivateCloudPlayer(string clipId)
    {
        // Only windows owned by this window are searched; ids are compared ordinally, so they must
        // match exactly.
        foreach (Window owned in OwnedWindows)
        {
            if (owned is ClipWatchWindow player
                && player.DataContext is ClipWatchViewModel model
                && string.Equals(model.ClipId, clipId, StringComparison.Ordinal))
            {
                // A minimized player is restored first so that activating it actually brings it
                // into view.
                if (player.WindowState == WindowState.Minimized)
                {
                    player.WindowState = WindowState.Normal;
                }

                player.Activate();
                return true;
            }
        }

        return false;
    }

    /// <summary>Opens the built-in player with its link, download and visibility actions.</summary>
    internal void OpenCloudPlayer(ClipWatchViewModel model)
    {
        if (_disposed)
        {
            return;
        }

        // Link opening and copying are always wired up; download and visibility actions are passed
        // as null for clips the account doesn't own.
        ClipWatchWindow.Open(
            this,
            model,
            new ClipWatchActions(
                OpenTrustedWebLink,
                link => CopyCloudLinkAsync(link, model.Title, "Link copied", CopyLinkFailedText),
                model.IsOwnClip ? clipId => DownloadOwnCloudClipAsync(clipId, PlayerWindowFor(clipId)) : null,
                model.IsOwnClip ? clipId => ChangeOwnClipVisibilityFromPlayerAsync(clipId) : null));
    }

    /// <summary>The player that owns this clip, or this window, to own the message being raised.</summary>
    private Window PlayerWindowFor(string clipId) =>
        (Window?)OwnedWindows.OfType<ClipWatchWindow>().FirstOrDefault(player => string.Equals(player.Model.ClipId, clipId, StringComparison.Ordinal))
        ?? this;

    /// <summary>
    /// Dialogs are owned by the clip's player when one is open. A clip no longer found in My clips
    /// gets a refresh hint and returns false.
    /// </summary>
    private async Task<bool> ChangeOwnClipVisibilityFromPlayerAsync(string clipId)
    {
        Window owner = PlayerWindowFor(clipId);
        if (Cloud.FindClip(clipId) is not { } clip)
        {
            FlashbackDialog.Show(owner, "Visibility", "This clip isn't in My clips anymore", "Refresh My clips, then try again.");
            return false;
        }

        return await ChangeCloudClipVisibilityAsync(clip, owner);
    }

    /// <summary>Downloads one of the account's own clips, or points at the list if it is no longer there.</summary>
    private async Task DownloadOwnCloudClipAsync(string clipId, Window owner)
    {
        // A clip missing from My clips gets a refresh hint instead of a download.
        if (Cloud.FindClip(clipId) is { } ownClip)
        {
            await DownloadCloudClipAsync(ownClip, owner);
        }
        else
        {
            FlashbackDialog.Show(owner, "Download", "This clip isn't in My clips anymore", "Refresh My clips, then try again.");
        }
    }

    /// <summary>
    /// Saves a Flashback Cloud clip to a file chosen on this PC. Only one download runs at a time.
    /// </summary>
    internal async Task DownloadCloudClipAsync(CloudClip clip, Window owner)
    {
        // A disposed window, or a download already running, stops this before the save dialog
        // opens.
        if (_disposed || !EnsureNoCloudDownload(owner))
        {
            return;
        }

        // The title, filter, suggested name and extension depend on the clip kind; existing files
        // prompt before being overwritten.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = clip.IsImage ? "Save screenshot" : "Save clip",
            Filter = CloudClipDownloads.FilterFor(clip),
            FileName = CloudClipDownloads.SuggestFileName(clip),
            DefaultExt = CloudClipDownloads.ExtensionFor(clip),
            AddExtension = true,
            OverwritePrompt = true
        };

        // `!= true` treats both a cancelled dialog (false) and no result (null) as cancellation.
        if (FilePickers.Show(dialog, owner) != true)
        {
            return;
        }

        // The chosen clip is wrapped as a single-item download list with its destination path and
        // the flag set to `true`.
        await RunCloudDownloadsAsync([new CloudClipDownload(clip, dialog.FileName, true)]);
    }

    /// <summary>
    /// While a download is running, the owner is shown a message and false is returned; otherwise
    /// true.
    /// </summary>
    internal bool EnsureNoCloudDownload(Window owner)
    {
        if (Cloud.IsDownloading)
        {
            FlashbackDialog.Show(owner, "Download", "A download is already running", "Wait for it to finish, or stop it from My clips, then try again.");
            return false;
        }

        return true;
    }

    #endregion
}
