/*
 * Prepares and runs Flashback Cloud uploads for the view model: a readiness check gates account
 * actions, and the upload path retries once after an authorization refresh or asks the user before
 * replacing a duplicate. The records below carry bulk-delete outcomes, checkout wording, a
 * flattened billing view of an account and per-row feature flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Resources;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.ViewModels;

public sealed partial class CloudViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Runs the general account check first, then adds upload-specific gates in order: uploads
    /// open, no paused upload when requested, and a loaded plan.
    /// </summary>
    private async Task EnsureReadyForAccountActionAsync(
        CancellationToken cancellationToken,
        bool requireNoCheckpoint)
    {
        await EnsureReadyForAccountActionAsync(cancellationToken);

        // Comparing with true makes a missing policy or availability count as closed.
        if (_policy?.Availability?.UploadsEnabled != true)
        {
            throw new InvalidOperationException(
                "Flashback Cloud uploads are not open yet. Your original on this PC was not changed.");
        }

        // The pending-upload state is read before HasPendingUpload is tested.
        ReadPendingUpload();
        if (requireNoCheckpoint && HasPendingUpload)
        {
            throw new InvalidOperationException(
                "Resume or discard the paused upload on the Cloud page before starting another one.");
        }
        if (CurrentPlan is null)
        {
            throw new InvalidOperationException(
                "Flashback Cloud could not load this account's plan limits.");
        }
    }

    /// <summary>
    /// Exceptions thrown inside one catch handler are not caught by the sibling handlers. So a
    /// second 401, 403 or 409 on a retry propagates without another refresh or prompt.
    /// </summary>
    private async Task<CloudUploadResult> UploadCloudClipAsync(
        ClipItem clip,
        string title,
        CloudClipGame game,
        CloudClipAudience? audience,
        IReadOnlyList<string> tags,
        bool compressFirst,
        CancellationToken cancellationToken,
        IProgress<CloudUploadProgress>? progress = null)
    {
        try
        {
            return await _client.Value.UploadClipAsync(
                clip.FilePath,
                new CloudUploadCopy(title, game, audience, tags),
                fileName: System.IO.Path.GetFileName(clip.FilePath),
                compressFirst: compressFirst,
                progress: progress,
                cancellationToken: cancellationToken);
        }
        catch (FlashbackCloudClient.CloudRequestException cloudError)
            when (cloudError.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // Only cancellation and timeout escape the refresh. Any other refresh failure is
            // ignored, and the upload is retried once anyway.
            try { await WithTimeoutAsync(RefreshSessionAsync(clearOnFailure: false), cancellationToken); }
            catch (OperationCanceledException) { throw; }
            catch (CloudOperationTimeoutException) { throw; }
            catch { }

            return await _client.Value.UploadClipAsync(
                clip.FilePath,
                new CloudUploadCopy(title, game, audience, tags),
                fileName: System.IO.Path.GetFileName(clip.FilePath),
                compressFirst: compressFirst,
                progress: progress,
                cancellationToken: cancellationToken);
        }
        catch (FlashbackCloudClient.CloudRequestException cloudError)
            when (cloudError.StatusCode == HttpStatusCode.Conflict)
        {
            // The same clip is sent again with replaceDuplicate set only if the user confirms the
            // replacement.
            if (await ConfirmReplaceDuplicateUploadAsync(cloudError))
            {
                return await _client.Value.UploadClipAsync(
                    clip.FilePath,
                    new CloudUploadCopy(title, game, audience, tags),
                    fileName: System.IO.Path.GetFileName(clip.FilePath),
                    compressFirst: compressFirst,
                    replaceDuplicate: true,
                    progress: progress,
                    cancellationToken: cancellationToken);
            }

            // If the user declines after cancellation was requested, the caller sees a
            // cancellation rather than the conflict error.
            cancellationToken.ThrowIfCancellationRequested();
            throw;
        }
    }
}

/// <summary>
/// Deleted counts the successful deletes. Failed keeps each failure's title and message.
/// </summary>
public sealed record CloudBulkDeleteResult(
    int Deleted,
    IReadOnlyList<CloudBulkDeleteFailure> Failed);

public sealed record CloudBulkDeleteFailure(string Title, string Message);

internal sealed record CloudCheckoutTerms(
    string Version,
    string Title,
    string Renewal,
    string Detail,
    string Agreement,
    bool ReplacesComplimentary = false);

internal sealed record CloudBillingSnapshot(
    string Plan,
    string Status,
    string Hold,
    bool CanManageBilling,
    bool? CancelAtPeriodEnd,
    string? GrantPlan = null)
{
    /// <summary>
    /// GrantPlan is null when the account has no grant.
    /// </summary>
    public static CloudBillingSnapshot From(CloudAccount account) => new(
        account.Plan,
        account.Subscription.Status,
        account.Subscription.Hold,
        account.CanManageBilling,
        account.Subscription.CancelAtPeriodEnd,
        account.Grant?.Plan);
}

/// <summary>
/// WebSignin defaults to false, so callers that leave it out get the flag off.
/// </summary>
internal readonly record struct CloudClipRowAbilities(
    bool AudienceControls,
    bool Tags,
    bool Reactions,
    bool Pins,
    bool Watch,
    bool WebSignin = false);
