using System.Windows;
using Flashback.App.Cloud;
using Flashback.App.Windows;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.ViewModels;

/// <summary>
/// Manual uploads from the Library, and the paused upload the page can resume or discard.
/// </summary>
public sealed partial class CloudViewModel
{
    /// <summary>
    /// Refuses, with the reason as the message, an upload the account can't take: uploads closed,
    /// a paused upload waiting, screenshots not accepted, no plan, no room or no clips left.
    /// Nothing is prepared or sent.
    /// </summary>
    public async Task EnsureCanUploadAsync(ClipItem clip, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(clip);
        await EnsureReadyForAccountActionAsync(cancellationToken, requireNoCheckpoint: true);
        if (clip.IsScreenshot && !SupportsScreenshotUploads)
        {
            throw new InvalidOperationException(ScreenshotUploadsUnavailableMessage);
        }

        var refusal = CloudUploadEligibility.Check(_account, _policy, clip)
            ?? CloudUploadEligibility.CheckClipCount(CurrentPlan!, _clips.Count, clip);
        if (refusal is not null)
        {
            throw new InvalidOperationException(refusal.Message);
        }
    }

    /// <summary>Asks the live policy whether screenshots are accepted; a failed read keeps the last answer.</summary>
    public async Task<bool> ConfirmScreenshotUploadsAsync(CancellationToken cancellationToken = default)
    {
        await ReloadPolicyAsync(cancellationToken);
        return SupportsScreenshotUploads;
    }

    /// <summary>
    /// Uploads one capture from the Library. When the server first wants the updated Terms
    /// accepted, they are asked for once; declining leaves the upload paused at its checkpoint.
    /// </summary>
    public async Task<CloudUploadResult> UploadAsync(
        ClipItem clip,
        string title,
        CloudClipGame? game,
        CloudClipAudience? audience,
        IReadOnlyList<string>? tags,
        bool compress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(clip);
        await EnsureCanUploadAsync(clip, cancellationToken);
        if (IsBusy)
        {
            throw new InvalidOperationException("Wait for the current Cloud action to finish, then try again.");
        }

        Task<CloudUploadResult> Upload() =>
            RunUploadAsync(
                (progress, token) => UploadCloudClipAsync(clip, title, game, audience, tags ?? [], compress, token, progress),
                cancellationToken);

        SetUploading(clip, title);
        try
        {
            return await Upload();
        }
        catch (FlashbackCloudClient.CloudRequestException error) when (IsLegalRefusal(error))
        {
            if (!await ConfirmTermsAfterRefusalAsync(cancellationToken))
            {
                throw new CloudTermsNotAcceptedException(error);
            }

            // The accepted Terms let the same upload go on: from its checkpoint when it left one.
            ReadPendingUpload();
            SetUploading(clip, title);
            return HasPendingUpload ? await ResumeUploadAsync(cancellationToken) : await Upload();
        }
    }

    /// <summary>Continues the paused upload from its checkpoint.</summary>
    public async Task<CloudUploadResult> ResumeUploadAsync(CancellationToken cancellationToken = default)
    {
        await EnsureReadyForAccountActionAsync(cancellationToken);
        ReadPendingUpload();
        if (!HasPendingUpload)
        {
            throw new InvalidOperationException("There's no paused upload to resume.");
        }
        if (PendingUploadBlockedText is { } blocked)
        {
            throw new InvalidOperationException(blocked);
        }
        if (IsBusy)
        {
            throw new InvalidOperationException("Wait for the current Cloud action to finish, then try again.");
        }

        return await RunUploadAsync(
            (progress, token) => _client.Value.ResumePendingUploadAsync(progress, token),
            cancellationToken);
    }

    /// <summary>Removes the paused upload's temporary files and its reservation; the original is untouched.</summary>
    public async Task DiscardPendingUploadAsync(CancellationToken cancellationToken = default)
    {
        if (IsBusy)
        {
            throw new InvalidOperationException("Wait for the current Cloud action to finish, then try again.");
        }

        IsBusy = true;
        try
        {
            // Held so no upload can start or resume while the pending one is removed.
            using (await _host.HoldTransfersAsync(cancelRunning: false, cancellationToken))
            {
                await _client.Value.DiscardPendingUploadAsync(cancellationToken);
            }
            ReadPendingUpload();
            ProgressPercent = 0;
            ProgressText = "Nothing is uploading.";
            StatusText = "The paused upload was removed. Your original stays on this PC, untouched.";
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            ClearAccountIfSessionEnded();
            throw;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Asks whether a clip the server already holds should be replaced by this upload.</summary>
    private async Task<bool> ConfirmReplaceDuplicateUploadAsync(FlashbackCloudClient.CloudRequestException conflict)
    {
        var replace = false;
        await RunOnInterfaceThreadAsync(() => replace = FlashbackDialog.Show(
            System.Windows.Application.Current?.MainWindow,
            "Already in Cloud",
            "This capture is already in Flashback Cloud. Replace it?",
            conflict.Message + " Replacing keeps its link; your original on this PC is never changed.",
            "Replace",
            "Keep the one in Cloud",
            FlashbackDialogTone.Neutral));
        return replace;
    }
}
