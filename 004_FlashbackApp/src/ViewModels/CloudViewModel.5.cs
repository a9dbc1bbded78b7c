/*
 * Runs a manual cloud upload, keeps the view model's account and clip state in step with the
 * client session, and rebuilds the clip rows and groups the views bind to. RunUploadAsync links
 * the caller's token into _operationCancellation and reports progress into bindable properties.
 * After a successful upload it refreshes the account and clips; on cancellation or failure it
 * reads the pending-upload state back from the client. Refreshes are guarded by
 * _accountGeneration: ClearAccount increments it, and fetched results are applied on the
 * dispatcher thread only while their generation is still current. RaiseAccountStateChanged fans
 * out the notifications and then syncs social state and clip rows, which are rebuilt only when the
 * clip version or row abilities change.
 */
using System.ComponentModel;
using System.Diagnostics;
using Flashback.App.Cloud;
using Flashback.App.Services;
using Flashback.Infrastructure.Cloud;
using Flashback.Infrastructure.Logging;
using System.Windows.Threading;

namespace Flashback.App.ViewModels;

public sealed partial class CloudViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Runs one manual upload, where `action` receives the progress sink and the linked token. On
    /// success it returns the result even if the follow-up library refresh fails. On cancellation
    /// or an expected failure it updates the status text and rethrows. The finally block clears
    /// transfer state on every path.
    /// </summary>
    private async Task<CloudUploadResult> RunUploadAsync(
        Func<IProgress<CloudUploadProgress>, CancellationToken, Task<CloudUploadResult>> action,
        CancellationToken externalCancellation)
    {
        SetUploadBusy(true);
        IsTransferring = true;
        LastError = null;
        ProgressPercent = 0;
        ProgressText = "Preparing a safe upload copy…";
        StatusText = UploadingStatusText;
        // The linked source lets either the caller's token or a cancel through the
        // _operationCancellation field stop the transfer. It is disposed and nulled in the finally
        // block.
        _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(externalCancellation);
        // Progress<T> posts callbacks to the synchronization context captured here, so when it is
        // created on the UI thread the setters run there. Percent is treated as a fraction: 0.42
        // becomes 42.
        var progress = new Progress<CloudUploadProgress>(value =>
        {
            ProgressPercent = value.Percent * 100d;
            ProgressText = value.Message;
        });

        try
        {
            var result = await _host.RunTransferAsync<CloudUploadResult>(CloudUploadOrigin.Manual,
                token => action(progress, token), _operationCancellation.Token);
            // The transfer completed, so nothing is left to resume.
            HasPendingUpload = false;
            var compressionNote = CloudCompressionNotes.Describe(result.Compression, result.OriginalBytes, result.UploadedBytes);
            StatusText = compressionNote is not null
                ? $"Upload complete. {compressionNote} Your original stays on this PC."
                : "Upload complete. Your original stays on this PC.";
            await _log.WriteAsync("INFO", "Finished a Flashback Cloud upload.", (Exception?)null);

            // The refresh has its own try so that a failed library refresh does not turn a
            // finished upload into a thrown error. The result is still returned.
            try
            {
                await RefreshAccountAndClipsAsync(externalCancellation);
                // This check runs after the refresh because RefreshAccountAndClipsAsync rewrites
                // StatusText when it applies its results.
                if (result.ShareUrl is null)
                    StatusText = "Upload complete. No share link is available; check its status in the Cloud library.";
            }
            catch (Exception exception) when (IsExpectedFailure(exception))
            {
                ClearAccountIfSessionEnded();
                LastError = result.ShareUrl is null
                    ? "The upload finished without a share link, but the Cloud library could not refresh. Refresh it to check the upload's status."
                    : "The upload finished, but the Cloud library could not refresh. Your share link is still ready.";
                StatusText = "Upload complete. Refresh the Cloud library when your connection is ready.";
                await _log.WriteAsync("WARN", "Flashback Cloud upload finished before the library refresh failed.", exception);
            }

            return result;
        }
        catch (OperationCanceledException) when (_operationCancellation.IsCancellationRequested)
        {
            // The client records whether a resumable upload was queued before the cancel. Reading
            // it back here chooses between the paused message and the canceled message.
            ReadPendingUpload();
            StatusText = HasPendingUpload
                ? PendingUploadBlockedText ?? "Upload paused safely. Resume it from this page when you are ready."
                : "Upload canceled before anything was queued.";
            ProgressText = HasPendingUpload ? "Paused and ready to resume." : "Nothing is uploading.";
            throw;
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            ClearAccountIfSessionEnded();
            ReadPendingUpload();
            LastError = FriendlyMessage(exception, "The upload could not finish.");
            StatusText = HasPendingUpload
                ? PendingUploadBlockedText ?? "The upload is paused safely. Fix the issue, then resume it."
                : "Your original on this PC was not changed.";
            await _log.WriteAsync("WARN", "Flashback Cloud upload failed.", exception);
            if (SupportsScreenshotUploads && !_client.Value.ServerAcceptsImages)
                await ReloadPolicyAsync(externalCancellation);
            throw;
        }
        finally
        {
            // The field is nulled after disposal so it never holds a disposed source.
            _operationCancellation.Dispose();
            _operationCancellation = null;
            IsTransferring = false;
            SetUploading(null, null);
            SetUploadBusy(false);
        }
    }

    /// <summary>
    /// Loads the policy once and reuses it afterwards. The release gate is checked on every call,
    /// even when a policy is cached. If InitializeAsync leaves _policy null, its LastError becomes
    /// the exception message.
    /// </summary>
    private async Task EnsurePolicyAsync(CancellationToken cancellationToken)
    {
        CloudReleaseGate.EnsureEnabled();
        if (_policy is not null)
            return;

        await InitializeAsync(cancellationToken);
        if (_policy is null)
            throw new InvalidOperationException(LastError ?? "Flashback Cloud is not available right now.");
    }

    /// <summary>
    /// Precondition for account actions: the policy is loaded, and either an account is already
    /// loaded or a stored session lets one be fetched. A false refresh result means the account
    /// generation moved during the fetch.
    /// </summary>
    private async Task EnsureReadyForAccountActionAsync(CancellationToken cancellationToken)
    {
        await EnsurePolicyAsync(cancellationToken);
        if (_account is not null)
            return;

        if (!_client.Value.HasStoredSession)
            throw new InvalidOperationException("Connect Flashback Cloud first.");
        if (!await RefreshAccountAndClipsAsync(cancellationToken))
            throw new InvalidOperationException("The Cloud account changed. Try again.");
    }

    /// <summary>
    /// Fetches the account and clips concurrently and applies them only if no clear happened in
    /// between, as tracked by _accountGeneration. Returns true only when the results were applied.
    /// Failures while the generation is still current propagate to the caller.
    /// </summary>
    private async Task<bool> RefreshAccountAndClipsAsync(CancellationToken cancellationToken)
    {
        var generation = Volatile.Read(ref _accountGeneration);
        var accountTask = _client.Value.GetAccountAsync(cancellationToken);
        var clipsTask = _client.Value.GetClipsAsync(cancellationToken);
        try
        {
            await Task.WhenAll(accountTask, clipsTask);
        }
        catch (Exception exception) when (IsExpectedFailure(exception) && !IsCurrentAccountGeneration(generation))
        {
            return false;
        }

        if (!IsCurrentAccountGeneration(generation))
            return false;

        // WhenAll has already completed both tasks, so these awaits only take their results.
        var account = await accountTask;
        var clips = await clipsTask;
        // The pending-upload state is read before the dispatcher hop and copied into fields inside
        // the callback.
        var pendingUploadAccountId = _client.Value.PendingUploadAccountId;
        var hasPendingUpload = _client.Value.HasPendingUpload;
        var applied = false;
        // The generation and session are checked again on the UI thread because ClearAccount may
        // have run between the fetch and this callback.
        await RunOnInterfaceThreadAsync(() =>
        {
            if (!IsCurrentAccountGeneration(generation) || !_client.Value.HasStoredSession)
                return;

            _account = account;
            _accountRefreshedAt = Stopwatch.GetTimestamp();
            ApplyClips(clips);
            _pendingUploadAccountId = pendingUploadAccountId;
            HasPendingUpload = hasPendingUpload;
            // Status priority: a background upload, then a foreground transfer, then a paused
            // upload, then idle.
            StatusText = IsBackgroundUploadRunning ? BackgroundUploadText
                : IsTransferring ? UploadingStatusText
                : HasPendingUpload ? PendingUploadBlockedText ?? "A paused upload is ready to resume."
                : IdleStatusText;
            // SetProperty raises IsInitialized only when the value actually changes, so only the
            // first successful refresh notifies.
            SetProperty(ref _initialized, true, nameof(IsInitialized));
            applied = true;
            RaiseAccountStateChanged();
        });
        return applied;
    }

    /// <summary>
    /// Synchronous counterpart of the pending-upload copy in RefreshAccountAndClipsAsync, used
    /// after a canceled or failed upload. It raises CanResumeUpload explicitly.
    /// </summary>
    private void ReadPendingUpload()
    {
        _pendingUploadAccountId = _client.Value.PendingUploadAccountId;
        HasPendingUpload = _client.Value.HasPendingUpload;
        OnPropertyChanged(nameof(CanResumeUpload));
    }

    /// <summary>
    /// Also returns false once the view model is disposed, so late fetch results are dropped.
    /// </summary>
    private bool IsCurrentAccountGeneration(long generation) =>
        !_disposed && generation == Volatile.Read(ref _accountGeneration);

    /// <summary>
    /// Unlike RefreshAccountAndClipsAsync, this performs no generation or thread check before
    /// applying.
    /// </summary>
    private void ApplyAccount(CloudAccount account)
    {
        _account = account;
        _accountRefreshedAt = Stopwatch.GetTimestamp();
        RaiseAccountStateChanged();
    }

    /// <summary>
    /// Runs the action inline when there is no WPF application or the caller is already on the UI
    /// thread. Otherwise it queues the action on the dispatcher, and the returned task completes
    /// once the action has run.
    /// </summary>
    private static Task RunOnInterfaceThreadAsync(Action action)
    {
        Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return dispatcher.InvokeAsync(action).Task;
    }

    private void ClearAccount()
    {
        // The generation is bumped first so any in-flight refresh fails its generation check and
        // cannot repopulate the cleared state.
        Interlocked.Increment(ref _accountGeneration);
        CancelDownload();
        _account = null;
        _clips.Clear();
        // Bumping the version makes the next SyncClipRows rebuild the rows against the emptied
        // clip list.
        _clipsVersion++;
        _clipPosterRefused = false;
        _selectedClipIds.Clear();
        RaiseAccountStateChanged();
    }

    private void ClearAccountIfSessionEnded()
    {
        // Acts only when the lazy client exists, has lost its stored session, and an account is
        // still loaded. An uncreated client means there is no session to have ended.
        if (!_client.IsValueCreated || _client.Value.HasStoredSession || _account is null)
            return;

        CancelBillingWatch();
        ClearAccount();
        StatusText = "Your Cloud session ended. Sign in again to continue.";
    }

    /// <summary>
    /// Policy changes can alter what account-derived text shows, so this ends with the full account
    /// notification fan-out.
    /// </summary>
    private void RaisePolicyStateChanged()
    {
        OnPropertyChanged(nameof(Policy));
        OnPropertyChanged(nameof(AvailabilityText));
        OnPropertyChanged(nameof(CanConnect));
        OnPropertyChanged(nameof(CanRetryConnection));
        OnPropertyChanged(nameof(BillingStatusText));
        OnPropertyChanged(nameof(PlanChoiceText));
        OnPropertyChanged(nameof(PlusPlanText));
        OnPropertyChanged(nameof(ProPlanText));
        OnPropertyChanged(nameof(CreatorPlanText));
        OnPropertyChanged(nameof(SupportsScreenshotUploads));
        OnPropertyChanged(nameof(UploadHintText));
        OnPropertyChanged(nameof(NoClipsText));
        RaiseAccountStateChanged();
    }

    /// <summary>
    /// Besides the notifications, this pushes state into the social view model, syncs the clip
    /// rows, and refreshes the friend-request properties, in that order.
    /// </summary>
    private void RaiseAccountStateChanged()
    {
        OnPropertyChanged(nameof(Account));
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(IsSignedOut));
        OnPropertyChanged(nameof(CanDownloadClips));
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(DisplayInitial));
        OnPropertyChanged(nameof(PlanName));
        OnPropertyChanged(nameof(HasPaidPlan));
        OnPropertyChanged(nameof(HasLiveSubscription));
        OnPropertyChanged(nameof(HasDisputeHold));
        OnPropertyChanged(nameof(PlanLabel));
        OnPropertyChanged(nameof(PlanEndsText));
        OnPropertyChanged(nameof(PlanChoiceText));
        OnPropertyChanged(nameof(IsOwnerAccount));
        OnPropertyChanged(nameof(ComplimentaryGrant));
        OnPropertyChanged(nameof(PlusPlanToolTip));
        OnPropertyChanged(nameof(ProPlanToolTip));
        OnPropertyChanged(nameof(CreatorPlanToolTip));
        OnPropertyChanged(nameof(StorageText));
        OnPropertyChanged(nameof(StorageNoticeText));
        OnPropertyChanged(nameof(HasStorageNotice));
        OnPropertyChanged(nameof(StoragePercent));
        OnPropertyChanged(nameof(PlanLimitsText));
        OnPropertyChanged(nameof(ClipCountText));
        OnPropertyChanged(nameof(ReservedStorageText));
        OnPropertyChanged(nameof(DailyLimitText));
        OnPropertyChanged(nameof(MaxFileText));
        OnPropertyChanged(nameof(HasClips));
        OnPropertyChanged(nameof(HasNoClips));
        OnPropertyChanged(nameof(SupportsAudienceControls));
        OnPropertyChanged(nameof(SupportsClipTags));
        OnPropertyChanged(nameof(IsSocialServer));
        OnPropertyChanged(nameof(CanSearchFriends));
        OnPropertyChanged(nameof(CurrentNotice));
        OnPropertyChanged(nameof(HasNotice));
        OnPropertyChanged(nameof(NoticeText));
        OnPropertyChanged(nameof(NoticeReasonText));
        OnPropertyChanged(nameof(HasNoticeReason));
        RaiseOverviewChanged();
        RaiseActionStateChanged();
        ApplySocialState();
        SyncClipRows();
        RaisePendingFriendRequestsChanged();
    }

    private void RaiseOverviewChanged()
    {
        foreach (var propertyName in OverviewProperties)
            OnPropertyChanged(propertyName);
    }

    private void RaiseQueueChanged()
    {
        OnPropertyChanged(nameof(QueueSummaryText));
        OnPropertyChanged(nameof(IsUploadActive));
        OnPropertyChanged(nameof(QueueStatusLine));
        OnPropertyChanged(nameof(HasQueueStatusLine));
        OnPropertyChanged(nameof(IsQueueEmpty));
    }

    /// <summary>
    /// The social view model is optional. When social features become unavailable while Friends or
    /// Feed is shown, the section falls back to MyClips.
    /// </summary>
    private void ApplySocialState()
    {
        var social = _social;
        if (social is null || _disposed)
            return;

        social.ApplyAccountState(_policy, _account);
        if (!social.IsSocialAvailable && social.Section is CloudSocialSection.Friends or CloudSocialSection.Feed)
            social.Section = CloudSocialSection.MyClips;
    }

    private CloudSocialViewModel CreateSocial()
    {
        // The generation getter lets the social view model read the current _accountGeneration
        // when it needs it.
        var social = new CloudSocialViewModel(_client.Value, () => Volatile.Read(ref _accountGeneration), _log, null);
        // When already disposed, the new instance is disposed and returned without event wiring,
        // so callers still receive a non-null object.
        if (_disposed)
        {
            social.Dispose();
            return social;
        }

        social.ConfirmTermsAsync = _confirmTerms;
        social.AccountChanged += OnSocialAccountChanged;
        social.SessionEnded += OnSocialSessionEnded;
        social.PropertyChanged += OnSocialPropertyChanged;
        social.ApplyAccountState(_policy, _account);
        return social;
    }

    /// <summary>
    /// Accepts an account update from the social view model only when it has the same id as the
    /// loaded account. A different id, or no loaded account, is ignored. The reload is started and
    /// not awaited.
    /// </summary>
    private void OnSocialAccountChanged(object? sender, EventArgs e)
    {
        if (_disposed || _social?.Account is not { } account || _account is not { } current ||
            !string.Equals(account.Id, current.Id, StringComparison.Ordinal))
            return;

        _account = account;
        RaiseAccountStateChanged();
        ReloadAccountAsync(CancellationToken.None);
    }

    private void OnSocialSessionEnded(object? sender, EventArgs e)
    {
        if (!_disposed)
            ClearAccountIfSessionEnded();
    }

    /// <summary>
    /// Friend-request changes are forwarded. Switching to the MyClips section while the page is
    /// open starts a staleness refresh that is not awaited.
    /// </summary>
    private void OnSocialPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "PendingFriendRequests" or "HasPendingFriendRequests")
        {
            RaisePendingFriendRequestsChanged();
            return;
        }

        if (e.PropertyName == "Section" && !_disposed && _social is { IsMyClipsSection: true, IsPageOpen: true })
            RefreshIfStaleAsync(default);
    }

    private void RaisePendingFriendRequestsChanged()
    {
        OnPropertyChanged(nameof(HasPendingFriendRequests));
        OnPropertyChanged(nameof(PendingFriendRequestsText));
    }

    private void RaiseSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedClipCount));
        OnPropertyChanged(nameof(HasSelectedClips));
        OnPropertyChanged(nameof(SelectedClipsText));
        OnPropertyChanged(nameof(SelectedClips));
        OnPropertyChanged(nameof(CanSelectAllShown));
        OnPropertyChanged(nameof(SelectAllShownText));
    }

    private void SyncClipRows()
    {
        // Rows are rebuilt only when the clips changed, as shown by the version counters, or the
        // row abilities differ.
        if (_rowsVersion != _clipsVersion || CurrentRowAbilities() != _rowAbilities)
            RebuildClipRows();
    }

    private CloudClipRowAbilities CurrentRowAbilities()
    {
        // Returns default, with every ability false, when signed out or when no policy is loaded.
        if (!IsSignedIn || _policy is not { } policy)
            return default;

        var allowsSocial = policy.AllowsSocial();
        return new CloudClipRowAbilities(
            policy.Supports("clip-audience"),
            policy.Supports("clip-tags"),
            policy.Supports("social"),
            allowsSocial && _account?.Profile is not null,
            policy.Social is not null,
            policy.Supports("web-signin"));
    }

    /// <summary>
    /// Rebuilds the rows, groups and flattened group list from _clips, the selection and the
    /// current query. Existing row objects are reused by id only when the abilities are unchanged,
    /// because abilities are fixed when a row is constructed. Each bound collection is replaced
    /// only when its contents actually differ.
    /// </summary>
    private void RebuildClipRows()
    {
        if (_disposed)
            return;

        var abilities = CurrentRowAbilities();
        var sameAbilities = abilities == _rowAbilities;
        _rowAbilities = abilities;
        _rowsVersion = _clipsVersion;
        var selectedBefore = _selectedClipIds.Count;
        // Without audience controls the selection is cleared; otherwise ids of clips that are gone
        // are dropped. For example, a selection of {a,b} with clips {b,c} becomes {b}.
        if (!abilities.AudienceControls)
            _selectedClipIds.Clear();
        else
            _selectedClipIds.IntersectWith(_clips.Select(clip => clip.Id));

        var resolver = _localClipResolver;
        var localCopies = new Dictionary<string, CloudLocalCopy>(StringComparer.Ordinal);
        var shownClips = ShowClips(resolver, localCopies);
        var query = CurrentClipQuery;
        var filter = CloudClipFilter.Parse(query.Text);
        IReadOnlyList<CloudClip> matchingClips = filter.IsEmpty ? shownClips : shownClips.Where(filter.Matches).ToList();
        // The text part of the query is already applied through CloudClipFilter, so the blanked
        // copy is what RebuildClipChoices and Apply receive.
        var choiceQuery = query with { Text = string.Empty };
        RebuildClipChoices(shownClips, matchingClips, choiceQuery);

        var existingRows = new Dictionary<string, CloudClipRow>(StringComparer.Ordinal);
        // When abilities changed, existingRows stays empty and every row is recreated. TryAdd
        // keeps the first row when old rows share an id.
        if (sameAbilities)
        {
            foreach (var row in _clipRows)
                existingRows.TryAdd(row.Id, row);
        }

        var rows = new List<CloudClipRow>();
        foreach (var clip in choiceQuery.Apply(matchingClips, DateTimeOffset.UtcNow))
        {
            var selected = _selectedClipIds.Contains(clip.Id);
            var localCopy = localCopies.GetValueOrDefault(clip.Id);
            // Remove ensures an existing row is reused at most once. A repeated clip id therefore
            // gets a fresh row for its second occurrence.
            if (existingRows.Remove(clip.Id, out var row))
            {
                row.Update(clip);
                row.SetLocalCopy(localCopy);
                row.SetSelected(selected);
            }
            else
            {
                row = new CloudClipRow(clip, abilities, selected, OnClipRowSelectionChanged, localCopy);
            }

            rows.Add(row);
        }

        // The rows are compared by reference, so ReplaceAll runs only when the order or the row
        // instances changed.
        if (!rows.SequenceEqual<object>(_clipRows, ReferenceEqualityComparer.Instance))
            _clipRows.ReplaceAll(rows);

        RebuildActiveFilters(query);

        var groups = new List<CloudClipGroup>();
        if (_groupByGame)
        {
            // Rows are grouped case-insensitively by GameName, and groups whose clips all lack a
            // server game name sort last. Because OrderBy is stable, the other groups keep their
            // first-seen order. Each group takes its name from its first row, and only the first
            // group gets the index-0 flag.
            groups.AddRange(_clipRows
                .GroupBy(row => row.GameName, StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => group.All(row => string.IsNullOrWhiteSpace(row.Clip.Game?.Name)) ? 1 : 0)
                .Select((group, index) => new CloudClipGroup(group.First().GameName, [.. group], abilities, index == 0)));
        }

        // SameContent keeps the existing group objects when nothing relevant changed.
        if (!groups.SequenceEqual(_clipGroups, CloudClipGroup.SameContent))
        {
            _clipGroups.Clear();
            foreach (var group in groups)
                _clipGroups.Add(group);
        }

        // Flattens the groups into one list of each header followed by its rows.
        var groupItems = new List<object>();
        foreach (var group in _clipGroups)
        {
            groupItems.Add(group);
            groupItems.AddRange(group.Rows);
        }

        if (!groupItems.SequenceEqual(_clipGroupItems, ReferenceEqualityComparer.Instance))
            _clipGroupItems.ReplaceAll(groupItems);

        OnPropertyChanged(nameof(ShowsFlatClipList));
        OnPropertyChanged(nameof(ShowsClipRowList));
        OnPropertyChanged(nameof(ShowsClipGrid));
        OnPropertyChanged(nameof(ShowsGroupedClipList));
        OnPropertyChanged(nameof(HasNoMatchingClips));
        OnPropertyChanged(nameof(ClipResultText));
        OnPropertyChanged(nameof(ShowsClipToolbar));
        // If pruning changed the selection count, the full set of selection notifications is
        // raised. Otherwise only these three are.
        if (selectedBefore != _selectedClipIds.Count)
        {
            RaiseSelectionChanged();
            return;
        }

        OnPropertyChanged(nameof(HasSelectedClips));
        OnPropertyChanged(nameof(CanSelectAllShown));
        OnPropertyChanged(nameof(SelectAllShownText));
    }

    /// <summary>
    /// Builds the displayed clip list and fills `locals` with the resolved local copies. A clip
    /// with no server game name but a local copy carrying a game name is shown as a copy with that
    /// game set. The _localGameClips cache keeps the same substituted instance across rebuilds
    /// while the source clip instance and game name are unchanged. The cache is replaced on each
    /// call, so entries for removed clips are dropped.
    /// </summary>
    private List<CloudClip> ShowClips(Func<CloudClip, CloudLocalCopy>? resolver, Dictionary<string, CloudLocalCopy> locals)
    {
        var shown = new List<CloudClip>(_clips.Count);
        var gameClips = new Dictionary<string, (CloudClip, string, CloudClip)>(StringComparer.Ordinal);
        foreach (var clip in _clips)
        {
            var localCopy = resolver?.Invoke(clip);
            if (localCopy is not null)
                locals[clip.Id] = localCopy;

            // A server game name takes precedence. A clip with no local game name is shown
            // unchanged.
            if (!string.IsNullOrWhiteSpace(clip.Game?.Name) || localCopy?.GameName is not { } gameName)
            {
                shown.Add(clip);
                continue;
            }

            var entry = _localGameClips.TryGetValue(clip.Id, out var cached) &&
                        ReferenceEquals(cached.Item1, clip) &&
                        string.Equals(cached.Item2, gameName, StringComparison.Ordinal)
                ? cached
                : (clip, gameName, clip with { Game = new CloudGameRef(null, gameName) });
            gameClips[clip.Id] = entry;
            shown.Add(entry.Item3);
        }

        _localGameClips = gameClips;
        return shown;
    }
}
