/*
 * Builds the My clips filter choices and active-filter chips, extends a clip selection across a
 * range of rows, and sorts exceptions into expected failures, unconfirmed plan changes and
 * messages for the user. It also follows the host's automatic uploads and dismisses moderation
 * notices. The filter builders run from the current query and notify a property only when the
 * visible options change, which keeps bound controls stable. Dispose bumps the account generation,
 * cancels pending work and unsubscribes before it clears the collections.
 */
using System.IO;
using System.Net.Http;
using System.Windows.Threading;
using Flashback.Core.Models;
using Flashback.Core.Services;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.ViewModels;

public sealed partial class CloudViewModel : ObservableObject, IDisposable
{
    internal static readonly TimeSpan BillingFastPollInterval = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan BillingFastPollWindow = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan BillingSlowPollInterval = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan BillingSyncAfter = TimeSpan.FromSeconds(60);

    /// <summary>
    /// RunInitializeAsync reloads the policy once it is older than this; IsOlderThan treats a zero
    /// timestamp as aged out.
    /// </summary>
    private static readonly TimeSpan PolicyMaximumAge = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A stored session's account is read again at initialize once it is older than this.
    /// </summary>
    private static readonly TimeSpan AccountMaximumAge = TimeSpan.FromSeconds(30);
    /// <summary>
    /// RefreshIfStaleAsync reloads the list only when it is older than this and the previous
    /// attempt is older than ClipReloadMinimumInterval.
    /// </summary>
    internal static readonly TimeSpan ClipListMaximumAge = TimeSpan.FromMinutes(60);
    internal static readonly TimeSpan ClipReloadMinimumInterval = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan LinkCopiedFor = TimeSpan.FromSeconds(2.5);
    /// <summary>
    /// Written with nameof, so renaming any of these properties keeps the list in step at compile
    /// time.
    /// </summary>
    private static readonly string[] OverviewProperties =
    [
        nameof(PlanPillText), nameof(PlanTone), nameof(PlanHeroTitle), nameof(PlanPriceText),
        nameof(HasPlanPrice), nameof(PlanRenewalText), nameof(PlanInfoTitle), nameof(PlanInfoText),
        nameof(StorageUsedText), nameof(StorageQuotaText), nameof(StoragePercentText),
        nameof(StorageMeterValue), nameof(StorageLevel), nameof(StorageFootnote), nameof(StorageInfoText),
        nameof(ClipCountValueText), nameof(ProfileStatsText), nameof(ClipCountOfText), nameof(ClipCountPercent),
        nameof(ClipCountFootnote), nameof(ClipsInfoText), nameof(DailyResetLocalText), nameof(DailyValueText),
        nameof(DailyOfText), nameof(DailyFootnote), nameof(DailyInfoText), nameof(MaxFileValueText),
        nameof(MaxFileOfText), nameof(MaxFileFootnote), nameof(MaxFileInfoText), nameof(HasReservedStorage),
        nameof(ReservedChipText), nameof(QueueSummaryText), nameof(IsUploadActive), nameof(ClipResultText),
        nameof(ShowsClipToolbar), nameof(PlusPlanLimitsText), nameof(ProPlanLimitsText),
        nameof(CreatorPlanLimitsText), nameof(IsPlusCurrent), nameof(IsProCurrent), nameof(IsCreatorCurrent),
        nameof(PlanOptions), nameof(PlanPickerNoteText), nameof(HasPlanPickerNote)
    ];

    /// <summary>
    /// Each game's count is taken from matching with the game filter removed, but the names come
    /// from all loaded clips, so a game that the other filters hide still appears, with a count of
    /// 0.
    /// </summary>
    private void RebuildClipChoices(
        IReadOnlyList<CloudClip> clips,
        IReadOnlyList<CloudClip> matching,
        CloudClipQuery query)
    {
        var dateReferenceUtc = DateTimeOffset.UtcNow;
        // The game filter is ignored here, so picking one game leaves the counts of the other
        // games intact.
        var gameQuery = query with { Game = null };
        var gameCounts = gameQuery.Filter(matching, dateReferenceUtc)
            .GroupBy(clip => clip.GameName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(),
                StringComparer.OrdinalIgnoreCase);
        // Games are grouped case-insensitively and shown under the spelling of the group's first
        // clip. A group counts as untitled only when every clip in it has a blank game name.
        var games = clips
            .GroupBy(clip => clip.GameName, StringComparer.OrdinalIgnoreCase)
            .Select(group => (
                Name: group.First().GameName,
                Count: group.Count(),
                Untitled: group.All(clip => string.IsNullOrWhiteSpace(clip.Game?.Name))))
            // A real title always sorts above an untitled group, whatever its count.
            .OrderBy(game => game.Untitled ? 1 : 0)
            .ThenByDescending(game => game.Count)
            .ThenBy(game => game.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(game => new CloudClipChoice(game.Name, game.Name, gameCounts.GetValueOrDefault(game.Name)))
            .ToList();
        // The total is the sum of the per-game counts: 3 matching clips from one game and 2 from
        // another give "All games" a count of 5.
        games.Insert(0, new CloudClipChoice(string.Empty, "All games", gameCounts.Values.Sum()));
        // A selected game that no longer appears in any loaded clip is appended with a count of 0,
        // so the combo box can still show the current selection.
        if (_clipGameFilter.Length > 0 && games.All(
            game => !string.Equals((string?)game.Value, _clipGameFilter, StringComparison.OrdinalIgnoreCase)))
        {
            games.Add(new CloudClipChoice(_clipGameFilter, _clipGameFilter, 0));
        }

        // Don't rebuild/notify when the options are unchanged: ComboBoxes observe ItemsSource
        // instance changes.
        var gamesChanged = !games.Select(game => game.Text)
            .SequenceEqual(_gameChoices.Select(game => game.Text));
        if (gamesChanged)
        {
            _gameChoices = games;
            OnPropertyChanged(nameof(ClipGameChoices));
        }

        // Audience counts follow the same rule as games: every filter applies except the audience
        // filter.
        var visibilityQuery = query with { Audience = null };
        var visible = visibilityQuery.Filter(matching, dateReferenceUtc).ToList();
        var audiences = new List<CloudClipChoice>
        {
            new(string.Empty, "Any visibility", visible.Count, "\uE890")
        };
        foreach (var audience in Enum.GetValues<CloudClipAudience>())
        {
            // An audience is offered only if some loaded clip has it, or if it is the active
            // filter, compared by its wire value.
            if (!clips.Any(clip => clip.AudienceValue == audience) &&
                !string.Equals(
                    _clipAudienceFilter,
                    Flashback.Infrastructure.Cloud.CloudAudience.ToWire(audience),
                    StringComparison.Ordinal))
            {
                continue;
            }
            var count = visible.Count(clip => clip.AudienceValue == audience);
            audiences.Add(new CloudClipChoice(
                Flashback.Infrastructure.Cloud.CloudAudience.ToWire(audience),
                CloudClipQuery.FilterLabel(audience),
                count,
                CloudClipRow.GlyphFor(audience)));
        }

        var audiencesChanged = !audiences.Select(choice => choice.Text)
            .SequenceEqual(_audienceChoices.Select(choice => choice.Text));
        if (audiencesChanged)
        {
            _audienceChoices = audiences;
            OnPropertyChanged(nameof(ClipAudienceChoices));
        }
    }

    /// <summary>
    /// Adds one chip per filter that differs from its default, always in the order text, game,
    /// audience, type, date.
    /// </summary>
    private void RebuildActiveFilters(CloudClipQuery query)
    {
        var chips = new List<CloudClipActiveFilter>();
        if (!string.IsNullOrWhiteSpace(query.Text))
        {
            chips.Add(new CloudClipActiveFilter("text", $"“{query.Text.Trim()}”"));
        }
        if (query.Game is { } game)
        {
            chips.Add(new CloudClipActiveFilter("game", game));
        }
        if (query.Audience is { } audience)
        {
            chips.Add(new CloudClipActiveFilter(
                "audience",
                Flashback.Infrastructure.Cloud.CloudAudience.DisplayName(audience)));
        }
        if (query.Type != CloudClipTypeFilter.All)
        {
            chips.Add(new CloudClipActiveFilter(
                "type",
                query.Type == CloudClipTypeFilter.Clips ? "Clips only" : "Screenshots only"));
        }
        if (query.Date != CloudClipDateFilter.AnyTime)
        {
            // First throws if DateChoices has no entry for query.Date, so every date filter other
            // than AnyTime needs a choice in that list.
            chips.Add(new CloudClipActiveFilter(
                "date",
                CloudClipQuery.DateChoices.First(choice =>
                    Equals(choice.Value, query.Date)).Label));
        }
        // When the chips match the current ones, the collection is left as it is and bound
        // controls keep their items.
        if (chips.SequenceEqual(_activeFilters))
        {
            return;
        }
        _activeFilters.Clear();
        foreach (var chip in chips)
        {
            _activeFilters.Add(chip);
        }
        OnPropertyChanged(nameof(HasActiveClipFilters));
    }

    public bool ShowsClipToolbar => HasClips;

    /// <summary>
    /// Each single-row toggle moves the anchor that SelectRangeTo later extends from.
    /// </summary>
    private void OnClipRowSelectionChanged(CloudClipRow row, bool selected)
    {
        _selectionAnchorId = row.Id;
        SelectClip(row.Clip, selected);
    }

    /// <summary>
    /// Selects the rows between the anchor row and <paramref name="row"/>, replacing
    /// nothing already selected. Only rows <see cref="CloudClipRow.CanSelect"/> allows are added.
    /// </summary>
    public void SelectRangeTo(CloudClipRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Range selection does nothing unless audience controls are supported.
        if (!SupportsAudienceControls)
        {
            return;
        }
        var to = _clipRows.IndexOf(row);
        var anchor = _selectionAnchorId;
        // The anchor is found by id, not by reference, and is -1 when no anchor exists or its row
        // is gone.
        var from = anchor is not null
            ? _clipRows.ToList().FindIndex(candidate => candidate.Id == anchor)
            : -1;
        if (to < 0)
        {
            return;
        }
        // With no usable anchor, the range is only the clicked row.
        if (from < 0)
        {
            from = to;
        }
        var changed = false;
        // The range is walked in list order whichever end is lower: from 5 and to 2 give
        // Skip(2).Take(4), rows 2 through 5.
        foreach (var candidate in _clipRows.Skip(Math.Min(from, to)).Take(Math.Abs(to - from) + 1)
            .Where(candidate => candidate.CanSelect))
        {
            // Add reports whether the id was new, so changed stays false when the whole range was
            // already selected and no event is raised.
            changed |= _selectedClipIds.Add(candidate.Id);
            candidate.SetSelected(true);
        }
        // The clicked row becomes the new anchor, so the next range starts from it.
        _selectionAnchorId = row.Id;
        if (changed)
        {
            RaiseSelectionChanged();
        }
    }

    private void RaiseActionStateChanged()
    {
        OnPropertyChanged(nameof(CanUseAccountActions));
        OnPropertyChanged(nameof(CanManageBilling));
        OnPropertyChanged(nameof(CanChoosePlan));
        OnPropertyChanged(nameof(CanChangePlan));
        OnPropertyChanged(nameof(CanChoosePlus));
        OnPropertyChanged(nameof(CanChoosePro));
        OnPropertyChanged(nameof(CanChooseCreator));
        OnPropertyChanged(nameof(CanStartUpload));
        OnPropertyChanged(nameof(CanResumeUpload));
        OnPropertyChanged(nameof(CanDiscardUpload));
        OnPropertyChanged(nameof(CanExportData));
        OnPropertyChanged(nameof(AreAccountActionsHeldForUpload));
    }

    /// <summary>
    /// Catch filters throughout the view model rely on this list: exceptions outside it propagate.
    /// An OperationCanceledException that is not a TaskCanceledException does not match.
    /// </summary>
    internal static bool IsExpectedFailure(Exception exception)
    {
        return exception is HttpRequestException or
            IOException or
            UnauthorizedAccessException or
            InvalidOperationException or
            TimeoutException or
            TaskCanceledException or
            System.Text.Json.JsonException or
            InvalidDataException or
            System.Net.Sockets.SocketException;
    }

    /// <summary>
    /// True when a plan change was attempted but the outcome is unknown or failed (transport
    /// errors, timeouts, or 5xx responses other than the known billing rejections).
    /// </summary>
    internal static bool IsUnconfirmedPlanChange(Exception exception)
    {
        // A server rejection counts as unconfirmed only for status 500 and above when the code is
        // none of the four billing codes. A 503 with "billing_paused" gives false, a 502 with any
        // other code gives true, and any 4xx gives false.
        if (exception is FlashbackCloudClient.CloudRequestException rejection)
        {
            return (int)rejection.StatusCode >= 500 && rejection.Code is not (
                "billing_paused" or
                "billing_not_configured" or
                "billing_price_mismatch" or
                "plan_change_unavailable");
        }
        // Transport failures and timeouts leave the outcome unknown, so they count as unconfirmed.
        return exception is TimeoutException or TaskCanceledException or
            HttpRequestException or IOException or System.Net.Sockets.SocketException;
    }

    internal static string FriendlyMessage(Exception exception, string fallback)
    {
        // The first arm that matches wins. An HttpRequestException whose HttpRequestError is
        // Unknown skips the first arm and shows its own message, unless that message is blank.
        return exception switch
        {
            HttpRequestException { HttpRequestError: not HttpRequestError.Unknown } or HttpIOException => UnreachableMessage,
            InvalidDataException => "Flashback Cloud sent a reply this app couldn't read. A network filter may be in the way; try another connection.",
            System.Net.Sockets.SocketException => fallback,
            TaskCanceledException => fallback,
            _ when string.IsNullOrWhiteSpace(exception.Message) => fallback,
            _ => exception.Message
        };
    }

    private void OnHostTransferStateChanged(object? sender, EventArgs e)
    {
        if (_disposed)
        {
            return;
        }
        // The event can arrive off the interface thread, so the work is queued there and not
        // awaited.
        RunOnInterfaceThreadAsync(ApplyHostTransferState);
    }

    private void ApplyHostTransferState()
    {
        // Checked again because Dispose can run between queuing the work and running it.
        if (_disposed)
        {
            return;
        }
        var running = IsBackgroundUploadRunning;
        if (running)
        {
            ProgressPercent = 0;
            ProgressText = BackgroundUploadText;
            if (!IsTransferring)
            {
                StatusText = BackgroundUploadText;
            }
        }
        else if (_showingBackgroundUpload)
        {
            ProgressPercent = 0;
            ProgressText = "Nothing is uploading.";
            ReadPendingUpload();
            // The refresh is not awaited; RefreshAfterBackgroundUploadAsync catches and logs
            // expected failures itself.
            if (_initialized && IsSignedIn && !IsBusy)
            {
                _ = RefreshAfterBackgroundUploadAsync();
            }
        }
        _showingBackgroundUpload = running;
        OnPropertyChanged(nameof(IsBackgroundUploadRunning));
        RaiseQueueChanged();
        RaiseActionStateChanged();
    }

    /// <summary>
    /// A failure here is logged and not shown, because no user action started this refresh.
    /// </summary>
    private async Task RefreshAfterBackgroundUploadAsync()
    {
        try
        {
            await RefreshAccountAndClipsAsync(CancellationToken.None);
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            ClearAccountIfSessionEnded();
            await _log.WriteAsync("WARN", "Flashback Cloud could not refresh after an automatic upload.", exception);
        }
    }

    public void Dispose()
    {
        // Repeated calls return at once, so teardown runs only once.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Raising the generation makes account loads still in flight fail their
        // IsCurrentAccountGeneration check and drop their results.
        Interlocked.Increment(ref _accountGeneration);
        CancelBillingWatch();
        _signInCancellation?.Cancel();
        _downloadCancellation?.Cancel();
        _operationCancellation?.Cancel();
        // Only the operation source is disposed here; SignInAsync's using block disposes the
        // sign-in source.
        _operationCancellation?.Dispose();
        // Unsubscribing stops the host and the social service from calling back into a disposed
        // view model.
        _host.TransferStateChanged -= OnHostTransferStateChanged;
        if (_social is { } social)
        {
            social.AccountChanged -= OnSocialAccountChanged;
            social.SessionEnded -= OnSocialSessionEnded;
            social.PropertyChanged -= OnSocialPropertyChanged;
            social.Dispose();
        }
        StopUploadQueue();
        _lease.Dispose();
        _clips.Clear();
        _clipRows.Clear();
        _clipGroups.Clear();
        _clipGroupItems.Clear();
        _selectedClipIds.Clear();
        GC.SuppressFinalize(this);
    }

    public async Task DismissNoticeAsync(CloudModerationNotice notice, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(notice);
        await EnsureReadyForAccountActionAsync(cancellationToken);
        try
        {
            await _client.Value.DismissNoticeAsync(notice.Id, cancellationToken);
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            // The account is cleared only if the session has ended, and then the failure is
            // rethrown to the caller.
            ClearAccountIfSessionEnded();
            throw;
        }
        // The notice is removed from the local account first, so it disappears at once even before
        // ReloadAccountAsync returns.
        if (_account is { Notices: { } notices } account)
        {
            _account = account with
            {
                Notices = [.. notices.Where(candidate =>
                    !string.Equals(candidate.Id, notice.Id, StringComparison.Ordinal))]
            };
            RaiseAccountStateChanged();
        }
        await ReloadAccountAsync(cancellationToken);
    }
}
