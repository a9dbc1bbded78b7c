using System.Threading;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows;
using Flashback.App.Cloud;
using Flashback.App.Services;
using Flashback.Core.Models;
using Flashback.Infrastructure;
using Flashback.Infrastructure.Cloud;
using Flashback.Infrastructure.Logging;

namespace Flashback.App.ViewModels;

public sealed partial class CloudViewModel : ObservableObject, IDisposable
{
    public Task SetClipReactionsEnabledAsync(
        CloudClip clip,
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(clip);
        // A Preview without social capability has no route for this request.
        if (_policy?.Supports("social") != true)
        {
            throw new InvalidOperationException(
                "Reactions aren't available on Flashback Cloud yet. Nothing was changed.");
        }

        return RunClipActionAsync(
            token => _client.Value.UpdateClipAsync(
                clip.Id, null, null, null, enabled, newLink: false, token),
            cancellationToken);
    }

    public Task SetClipPinnedAsync(
        CloudClip clip,
        bool pinned,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(clip);

        // The account snapshot knows the current replacement list, so do
        // not make a pin from the other page round-trip merely to learn
        // the same value again.
        var pins = _clips.Where(candidate => candidate.Pinned)
            .Select(candidate => candidate.Id).ToList();
        // When the clip is already in the requested state, no request is sent. Unpinning a clip
        // that isn't pinned is also a no-op.
        if (pinned == pins.Contains(clip.Id, StringComparer.Ordinal)) return Task.CompletedTask;
        if (pinned)
        {
            int maximum = MaximumPins;
            // The pin limit applies only when adding. Unpinning always goes through, even if the
            // list is already over the limit.
            if (pins.Count >= maximum)
            {
                throw new InvalidOperationException(
                    $"You can pin up to {maximum} clips. Unpin one first.");
            }
            // The whole replacement list is sent, not a single pin. For example, with pins [a, b],
            // pinning c sends [a, b, c].
            pins.Add(clip.Id);
        }
        else
        {
            pins.Remove(clip.Id);
        }
        return RunClipActionAsync(
            token => _client.Value.SetPinsAsync(pins, token), cancellationToken);
    }

    public Task<CloudBulkAudienceResult> SetAudienceForClipsAsync(
        IReadOnlyList<CloudClip> clips,
        CloudClipAudience audience,
        bool newLink = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(clips);

        // The grid can own a stale page object. Sending only its IDs keeps
        // its other properties from becoming input to a visibility mutation.
        string[] ids = clips.Select(clip => clip.Id).Distinct(StringComparer.Ordinal).ToArray();
        if (ids.Length == 0)
        {
            throw new InvalidOperationException("Choose at least one clip.");
        }
        return RunClipActionAsync(
            token => SetAudienceInBatchesAsync(ids, audience, newLink, token),
            cancellationToken, clearSelection: true);
    }

    public Task<CloudBulkAudienceResult> SetAudienceForGroupAsync(CloudClipGroup group,
        CloudClipAudience audience, bool newLink = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(group);
        // Browse rows are page-local and immutable. Using their loaded IDs
        // preserves the batch ceiling.
        string[] ids = group.Rows.Select(row => row.Id).Distinct(StringComparer.Ordinal).ToArray();
        if (ids.Length == 0)
        {
            throw new InvalidOperationException("This group has no clips to change.");
        }

        // Use the server's group-wide, ownership-bound scope for an exact
        // game. The captured ID list remains the path for uncategorized
        // clips, where no scalar route exists.
        if (group.GameKey is { } key && !HasClipFilter)
        {
            return RunClipActionAsync(
                token => _client.Value.SetAudienceForGameAsync(key, audience, newLink, token),
                cancellationToken, clearSelection: true);
        }

        return RunClipActionAsync(
            token => SetAudienceInBatchesAsync(ids, audience, newLink, token),
            cancellationToken, clearSelection: true);
    }

    private async Task<CloudBulkAudienceResult> SetAudienceInBatchesAsync(
        IReadOnlyList<string> ids,
        CloudClipAudience audience,
        bool newLink,
        CancellationToken cancellationToken)
    {
        int changed = 0;
        var skipped = new List<CloudBulkAudienceSkip>();
        const int batchSize = BulkAudienceBatchSize;
        // Each batch is a separate request. For example, with a batch size of 100, 250 IDs go as
        // 100, 100 and 50. If a later batch throws, the earlier batches have already changed on
        // the server and their counts are not returned.
        foreach (var batch in ids.Chunk(batchSize))
        {
            var result = await _client.Value
                .SetAudienceBulkAsync(batch, audience, newLink, cancellationToken);
            changed += result.Changed;
            // A batch that reports no skips is treated as an empty list.
            skipped.AddRange(result.Skipped ?? Array.Empty<CloudBulkAudienceSkip>());
        }

        return new CloudBulkAudienceResult(changed, skipped);
    }

    public static string DescribeBulkResult(
        CloudBulkAudienceResult result, CloudClipAudience audience)
    {
        ArgumentNullException.ThrowIfNull(result);
        string name = CloudAudience.DisplayName(audience);

        string changedLine = result.Changed == 1
            ? "1 clip is now " + name + "."
            : $"{result.Changed:N0} clips are now {name}.";
        var skipped = result.Skipped ?? Array.Empty<CloudBulkAudienceSkip>();
        if (skipped.Count == 0) return changedLine;

        // One phrase per cause, in a fixed order: a run that failed the
        // same way reads as one count, never as a repetition.
        var details = skipped
            .GroupBy(skip => SkipReasonKind(skip.Code)).OrderBy(group => group.Key)
            .Select(group => DescribeSkips(group.Key, group.Count(), name));

        // When nothing changed, the changed line is dropped and only the reasons are listed.
        return result.Changed == 0
            ? "None of these clips changed: " + string.Join(", ", details) + "."
            : changedLine + " Not changed: " + string.Join(", ", details) + ".";
    }
    /// <summary>
    /// Any unrecognised skip code falls into the last, generic bucket.
    /// </summary>
    private static int SkipReasonKind(string code) => code switch
    {
        "audience_unavailable" => 0,
        "clip_not_ready" => 1,
        "clip_restricted" => 2,
        "clip_not_found" => 3,
        _ => 4
    };
    private static string DescribeSkips(int kind, int count, string audienceName)
    {
        bool plural = count != 1;
        // Counts are formatted with N0, so 1200 appears as "1,200" in an English culture.
        string noun = plural ? $"{count:N0} clips" : "1 clip";
        return kind switch
        {
            0 => plural
                ? $"{count:N0} screenshots can't be {audienceName} yet"
                : $"1 screenshot can't be {audienceName} yet",
            1 => $"{noun} {(plural ? "are" : "is")} still uploading or being removed",
            2 => $"{noun} {(plural ? "are" : "is")} under review",
            3 => $"{noun} {(plural ? "were" : "was")} already deleted",
            _ => $"{noun} {(plural ? "aren't" : "isn't")} available right now"
        };
    }

    public void SelectClip(CloudClip clip, bool selected)
    {
        ArgumentNullException.ThrowIfNull(clip);
        // When audience controls are unsupported, a select request takes the removal branch. If
        // the set did not change, no row update or event follows.
        if (!(selected && SupportsAudienceControls
            ? _selectedClipIds.Add(clip.Id)
            : _selectedClipIds.Remove(clip.Id)))
        {
            return;
        }

        // Every row with the same ID is updated, since one clip can appear in more than one row.
        foreach (var row in _clipRows.Where(
            row => string.Equals(row.Id, clip.Id, StringComparison.Ordinal)))
        {
            row.SetSelected(selected);
        }
        RaiseSelectionChanged();
    }

    public void ClearClipSelection()
    {
        // Nothing is raised when there was no selection.
        if (_selectedClipIds.Count == 0)
        {
            return;
        }

        _selectedClipIds.Clear();
        foreach (var row in _clipRows)
        {
            row.SetSelected(false);
        }
        RaiseSelectionChanged();
    }

    private int MaximumPins
    {
        get
        {
            var limits = _policy?.Social?.Limits;
            // Six pins when the policy states no limit.
            return limits?.Pins is > 0 ? limits.Pins : 6;
        }
    }

    // Clip-grid mutations: one action at a time, followed by a fresh
    // account and clip read.
    private async Task<T> RunClipActionAsync<T>(
        Func<CancellationToken, Task<T>> action,
        CancellationToken cancellationToken,
        bool clearSelection = false)
    {
        CloudReleaseGate.EnsureEnabled();
        await EnsureReadyForAccountActionAsync(cancellationToken);
        // This busy check comes after the readiness await, so it sees the state at the moment the
        // action would start.
        if (IsBusy)
        {
            throw new InvalidOperationException(
                "Wait for the current Cloud action to finish, then try again.");
        }

        IsBusy = true;
        LastError = null;
        try
        {
            T result;
            try
            {
                result = await action(cancellationToken);
            }
            catch (FlashbackCloudClient.CloudRequestException error) when (IsLegalRefusal(error))
            {
                // The server rejects a mutation while a renewal rule is
                // current and unanswered. Acknowledge that rule, then run
                // the caller's original selection once.
                if (!await ConfirmTermsAfterRefusalAsync(cancellationToken))
                {
                    throw new CloudTermsNotAcceptedException(error);
                }
                // The action delegate runs again with the same captured IDs or pins. It is not
                // rebuilt from the current rows.
                result = await action(cancellationToken);
            }

            // Its selector is the original, visible rows. Clear it only
            // after acknowledgement and before the reload.
            if (clearSelection) ClearClipSelection();

            // Refresh once the action has ended so the rows show the
            // server's state.
            await RefreshAccountAndClipsAsync(cancellationToken);
            return result;
        }
        catch (Exception error) when (IsExpectedFailure(error))
        {
            // An expected failure may mean the session ended. The account is cleared in that case,
            // and the error still reaches the caller.
            ClearAccountIfSessionEnded();
            throw;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // The server has just refused this account for unaccepted terms, so a
    // local snapshot that still calls them current is stale. Mark it, then
    // ask the user before the action is retried.
    private async Task<bool> ConfirmTermsAfterRefusalAsync(CancellationToken cancellationToken)
    {
        var account = _account;
        var legal = account?.Legal;
        if (legal is not null && legal.Current != false)
        {
            // The stale snapshot is replaced with a copy whose terms are marked not current, so
            // the UI shows the renewal as outstanding while the user is asked. A snapshot already
            // marked false is left as is.
            _account = account! with { Legal = legal with { Current = false } };
            RaiseAccountStateChanged();
        }

        return await Social.AcceptTermsAsync(cancellationToken);
    }
    internal static bool IsLegalRefusal(Exception exception)
        => exception is FlashbackCloudClient.CloudRequestException
        {
            Code: "legal_acceptance_required"
        };

    public async Task<string> CreateCheckoutAsync(
        string plan,
        string renewalTermsVersion,
        bool replacesComplimentary = false,
        CancellationToken cancellationToken = default)
    {
        await EnsureReadyForAccountActionAsync(cancellationToken);
        if (_isActionBusy)
        {
            throw new InvalidOperationException(
                "Flashback is still opening the last billing page.");
        }
        IsBusy = true;
        try
        {
            return await _client.Value.CreateCheckoutAsync(
                plan, renewalTermsVersion, replacesComplimentary,
                cancellationToken);
        }
        catch (Exception error) when (IsExpectedFailure(error))
        {
            // An expired session or a changed plan must not leave the
            // visible tier stale. The server always validates the requested
            // tier and the current account, so the local copy is advisory only.
            ClearAccountIfSessionEnded();
            // The policy is reloaded before the account, so plan names and limits match the
            // account that follows.
            await ReloadPolicyAsync(cancellationToken);
            await ReloadAccountAsync(cancellationToken);
            throw;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Changes the plan without a checkout page, then applies the returned
    // account only if it is still the one signed in.
    public async Task<CloudPlanChange> ChangePlanAsync(
        string plan,
        string renewalTermsVersion,
        bool replacesComplimentary = false,
        CancellationToken cancellationToken = default)
    {
        await EnsureReadyForAccountActionAsync(cancellationToken);
        if (_isActionBusy)
        {
            throw new InvalidOperationException(
                "Flashback is still changing your Cloud plan.");
        }

        // This captures the account generation before the request. If a sign-out or deletion bumps
        // it meanwhile, the returned account is not applied over the newer state.
        var generation = Volatile.Read(ref _accountGeneration);
        IsBusy = true;
        try
        {
            var change = await _client.Value.ChangePlanAsync(
                plan, renewalTermsVersion, replacesComplimentary, cancellationToken);
            await RunOnInterfaceThreadAsync(() =>
            {
                // The returned account is applied only if no sign-out or deletion happened during
                // the request.
                if (IsCurrentAccountGeneration(generation) && IsSignedIn)
                {
                    ApplyAccount(change.Account);
                }
            });
            await _log.WriteAsync("INFO", change.IsUpgrade
                ? "Upgraded the Flashback Cloud plan."
                : "Switched to a smaller Flashback Cloud plan.", null);
            // Only announce the new plan once the account shows it is in
            // effect; otherwise the caller's own message stands.
            if (IsSignedIn && !HasPendingUpload && !IsTransferring &&
                string.Equals(
                    CurrentPlan?.Id, change.Plan, StringComparison.OrdinalIgnoreCase))
            {
                StatusText = "Cloud " + PlanName + " is active. Your new limits apply now.";
            }
            return change;
        }
        catch (Exception error) when (IsExpectedFailure(error))
        {
            ClearAccountIfSessionEnded();
            await ReloadPolicyAsync(cancellationToken);
            await ReloadAccountAsync(cancellationToken);
            throw;
        }
        finally
        {
            IsBusy = false;
        }
    }
    // Generation-guarded: this read yields, and the account may change
    // before its write-back on the owning thread.
    private async Task ReloadAccountAsync(CancellationToken cancellationToken)
    {
        // When no account is loaded, there is nothing to reload and no request is made.
        if (_account is null)
        {
            return;
        }
        var generation = Volatile.Read(ref _accountGeneration);
        try
        {
            var account = await _client.Value.GetAccountAsync(cancellationToken);
            await RunOnInterfaceThreadAsync(() =>
            {
                if (IsCurrentAccountGeneration(generation) && IsSignedIn &&
                    _client.Value.HasStoredSession)
                {
                    ApplyAccount(account);
                }
            });
        }
        catch (Exception error) when (IsExpectedFailure(error))
        {
            // A failure that belongs to a superseded account is dropped without clearing or
            // logging.
            if (!IsCurrentAccountGeneration(generation)) return;
            ClearAccountIfSessionEnded();
            await _log.WriteAsync("WARN", "Flashback Cloud account could not be reloaded.", error);
        }
    }

    private async Task ReloadPolicyAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Only updates which plans are offered, never who is signed in.
            ApplyPolicy(await _client.Value.GetPolicyAsync(cancellationToken));
            RaisePolicyStateChanged();
        }
        catch (Exception error) when (IsExpectedFailure(error))
        {
            await _log.WriteAsync("WARN", "Flashback Cloud policy could not be reloaded.", error);
        }
    }

    private void ApplyPolicy(CloudPolicy policy)
    {
        _policy = policy;
        // The load time comes from the monotonic Stopwatch, so clock changes do not affect the
        // policy's age.
        _policyLoadedAt = Stopwatch.GetTimestamp();
        CloudFeatureState.Remember(_paths, policy);
    }

    // Serialized with the other billing actions: two URL-opening actions
    // must not overlap.
    public async Task<string> CreateBillingPortalAsync(
        CancellationToken cancellationToken = default)
    {
        await EnsureReadyForAccountActionAsync(cancellationToken);
        if (_isActionBusy)
        {
            throw new InvalidOperationException(
                "Flashback is still opening the last billing page.");
        }
        IsBusy = true;
        try
        {
            return await _client.Value.CreateBillingPortalAsync(cancellationToken);
        }
        catch (Exception error) when (IsExpectedFailure(error))
        {
            ClearAccountIfSessionEnded();
            throw;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Short reconciliation after the customer returns from the external
    /// billing pages: polls the account until its billing changes or the
    /// window ends. A new watch cancels the previous one.
    /// </summary>
    public async Task WatchForBillingChangeAsync(
        TimeSpan window,
        CancellationToken cancellationToken = default)
    {
        // The baseline is the account as loaded before the watch. Any billing difference from it
        // ends the watch.
        if (!IsFeatureAvailable || _disposed || _account is not { } baseline) return;

        using var watch = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Installing this watch and cancelling whichever one it replaced happen in a single swap,
        // so two watches started close together cannot both keep polling.
        Interlocked.Exchange(ref _billingWatch, watch)?.Cancel();
        try
        {
            // A null result means the window ran out with no billing change. Cancellation or
            // disposal during the wait also ends the watch quietly, before any refresh.
            if (await WaitForBillingChangeAsync(
                CloudBillingSnapshot.From(baseline),
                window,
                ReadAccountForBillingWatchAsync,
                token => _client.Value.SyncBillingAsync(token),
                Task.Delay,
                watch.Token) is null
                || watch.IsCancellationRequested || _disposed)
            {
                return;
            }
            // Nothing is logged or announced unless the refresh itself reports success.
            if (!await RefreshAccountAndClipsAsync(watch.Token)) return;
            await _log.WriteAsync(
                "INFO", "Flashback Cloud picked up a billing change.", null);
            if (HasPaidPlan && !HasPendingUpload)
            {
                StatusText = DescribeBillingChange(
                    Account?.Subscription, PlanName, SupportsScreenshotUploads);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception error) when (IsExpectedFailure(error))
        {
            ClearAccountIfSessionEnded();
            await _log.WriteAsync("WARN",
                "Flashback Cloud could not finish watching for a billing change.", error);
        }
        finally
        {
            // This clears the field only if it still holds this watch. A newer watch that has
            // already replaced it stays registered and cancellable.
            Interlocked.CompareExchange(ref _billingWatch, null, watch);
        }
    }

    private async Task<CloudAccount?> ReadAccountForBillingWatchAsync(
        CancellationToken cancellationToken)
    {
        if (_disposed || !_client.Value.HasStoredSession)
        {
            // Throwing cancellation here ends the watch through its OperationCanceledException
            // handler, without a warning being logged.
            throw new OperationCanceledException(cancellationToken);
        }

        // Skip this read while another Cloud action is running; the
        // watcher must not wait behind it.
        return _isActionBusy ? null
            : await _client.Value.GetAccountAsync(cancellationToken);
    }

    // Pure enough for deterministic tests: callers supply the account read,
    // the optional one-time billing sync, timing, and cancellation.
    internal static async Task<CloudAccount?> WaitForBillingChangeAsync(
        CloudBillingSnapshot baseline,
        TimeSpan window,
        Func<CancellationToken, Task<CloudAccount?>> readAccount,
        Func<CancellationToken, Task<CloudAccount>>? syncBilling,
        Func<TimeSpan, CancellationToken, Task> delay,
        CancellationToken cancellationToken)
    {
        var elapsed = TimeSpan.Zero;
        var synced = syncBilling is null;
        // The elapsed time is the sum of the requested waits, not wall-clock time, so slow reads
        // stretch the real duration past the window. A zero or negative window returns null
        // without any read.
        while (elapsed < window)
        {
            var wait = GetBillingPollInterval(elapsed);
            await delay(wait, cancellationToken);
            elapsed += wait;

            CloudAccount? account = null;
            try
            {
                // The billing sync runs at most once: on the first poll at or after
                // BillingSyncAfter. When no sync delegate is given, synced starts true and the
                // sync never runs.
                if (!synced && elapsed >= BillingSyncAfter)
                {
                    synced = true;
                    account = await syncBilling!(cancellationToken);
                }
                // This falls back to a plain read when the sync did not run this round or returned
                // null. A null from readAccount, such as a read skipped while another action is
                // busy, counts as "no change yet".
                account ??= await readAccount(cancellationToken);
            }
            catch (Exception error) when (IsExpectedFailure(error)
                && !cancellationToken.IsCancellationRequested)
            {
                // A retained session may be temporarily unreachable after the
                // customer returns. Keep watching until the ordinary bound.
            }

            if (account is not null &&
                CloudBillingSnapshot.From(account) != baseline)
            {
                return account;
            }
            account = null;
        }
        return null;
    }

    internal static TimeSpan GetBillingPollInterval(TimeSpan elapsed)
        => elapsed < BillingFastPollWindow
            ? BillingFastPollInterval : BillingSlowPollInterval;

    private void CancelBillingWatch()
        => Interlocked.Exchange(ref _billingWatch, null)?.Cancel();
    public async Task ExportAccountAsync(
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        await EnsureReadyForAccountActionAsync(cancellationToken);
        if (_isActionBusy)
        {
            throw new InvalidOperationException(
                "Wait for the current Cloud action to finish, then try again.");
        }
        IsBusy = true;
        LastError = null;
        try
        {
            // The path is reset first so that a failed export never leaves the previous file's
            // path showing.
            ExportedFilePath = null;
            await _client.Value.ExportAccountAsync(destinationPath, cancellationToken);
            ExportedFilePath = destinationPath;
        }
        catch (Exception error) when (IsExpectedFailure(error))
        {
            ClearAccountIfSessionEnded();
            throw;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Information only: a preview neither creates nor changes a deletion.
    public async Task<CloudDeletionPreview> GetAccountDeletionPreviewAsync(
        CancellationToken cancellationToken = default)
    {
        await EnsureReadyForAccountActionAsync(cancellationToken);
        return await _client.Value.DeletionPreviewAsync(cancellationToken);
    }

    // Wait for this application's own in-flight upload/download first; an
    // already-paused interrupted upload is checked only once transfers are
    // held, so one which had just paused is still discarded.
    public async Task<CloudAccountDeletion> RequestAccountDeletionAsync(
        CloudDeletionConfirmation confirmation, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(confirmation);
        await EnsureReadyForAccountActionAsync(cancellationToken);
        if (IsBusy)
        {
            throw new InvalidOperationException(
                "Wait for the current Cloud action to finish before deleting the account.");
        }

        // This fences not only this window's later work but any prior
        // reload continuation waiting at its post-request write-back.
        Interlocked.Increment(ref _accountGeneration);
        // The billing watch would otherwise keep reading an account that is about to be deleted.
        CancelBillingWatch();
        IsBusy = true;
        LastError = null;
        try
        {
            // Hold transfers through every account-ownership read, discard
            // and destructive request.
            using (await _host.HoldTransfersAsync(cancelRunning: true, cancellationToken))
            {
                ReadPendingUpload();
                // Only a pending upload owned by this account is discarded. Another account's
                // pending file is left in place.
                if (HasPendingUpload && !PendingUploadBelongsToAnotherAccount)
                {
                    // Discard any remaining temp bytes within the same held
                    // interval. A pending file owned by someone else is
                    // outside this account's deletion and is left alone.
                    await _client.Value.DiscardPendingUploadAsync(cancellationToken);
                    // This re-reads the pending upload after the discard so HasPendingUpload
                    // reflects the removal before the status text changes.
                    ReadPendingUpload();
                    ProgressPercent = 0;
                    ProgressText = "Nothing is uploading.";
                    StatusText =
                        "The paused upload was removed. Your original stays on this PC, untouched.";
                }
                var requested = await _client.Value
                    .RequestAccountDeletionAsync(confirmation, cancellationToken);

                // Clear local account state immediately without another
                // authenticated read.
                ClearAccount();
                StatusText = "Your Cloud account is being deleted. Its clips are off the web, and everything is deleted on " +
                    $"{requested.ScheduledPurgeAt.LocalDateTime:d} unless you sign in again before then and keep it.";
                return requested;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    public DeleteAccountSummary CreateDeleteAccountSummary()
    {
        // Capture the not-yet-cleared account once now.
        var profile = _account?.Profile;
        // A blank profile name falls back to the view's DisplayName.
        string name = string.IsNullOrWhiteSpace(profile?.DisplayName)
            ? DisplayName : profile.DisplayName!;
        return new DeleteAccountSummary(
            name,
            profile?.Username,
            _social?.ProfileAvatarUrl,
            CloudClipCardViewModel.Initial(profile?.DisplayName ?? _account?.DisplayName,
                profile?.Username),
            PlanName);
    }

    public void CancelTransfer()
    {
        _operationCancellation?.Cancel();
    }

    public static string? GetTitleValidationError(string value)
        => CloudUploadTitle.GetValidationError(value);

    private CloudPlan CurrentPlan =>
        _policy?.Plans.FirstOrDefault(plan =>
            string.Equals(plan.Id, _account?.Plan, StringComparison.OrdinalIgnoreCase));
}
