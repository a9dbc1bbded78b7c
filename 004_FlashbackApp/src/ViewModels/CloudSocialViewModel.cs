using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using Flashback.Infrastructure.Cloud;
using Flashback.Infrastructure.Logging;

namespace Flashback.App.ViewModels;

/// <summary>
/// Profiles, friends and the friends-only clip feed behind the home page's Feed
/// tab.
///
/// Nothing here loads until social is available: the cloud's policy must allow
/// it, an account must be connected, and each section is fetched when its tab
/// is opened on an open page.  Sign-out and disposal release everything this
/// holds.
///
/// Loads cancel each other: opening another tab, refreshing or searching again
/// supersedes the previous request, and every continuation re-checks which
/// account and which generation was live when it started before it writes
/// anything back.
///
/// When the server answers <c>legal_acceptance_required</c>, the user is asked
/// to review the updated Terms; accepted, the action retries once.
/// </summary>
public sealed class CloudSocialViewModel : ObservableObject, IDisposable
{
    public const string FeedEmptyText = "Clips your friends share show up here";

    public const string RequestsEmptyText = "No friend requests";

    public const string FriendsEmptyText = "You haven't added friends yet";

    public const string BlockedEmptyText = "You haven't blocked anyone";

    public const string SearchEmptyText = "No clips match. Try #tag or game:valorant.";

    public const string TermsReviewText = "Review the updated Terms to use profiles and friends";

    internal const string LegalAcceptanceRequiredCode = "legal_acceptance_required";

    private const string DefaultWebOrigin = "https://clips.example";

    private const int MaximumSearchLength = 100;

    private readonly FlashbackCloudClient _client;
    private readonly Func<long> _accountGeneration;
    private readonly AppLog? _log;
    private readonly TimeProvider _time;

    private readonly LoadSlot _feedLoad = new();
    private readonly LoadSlot _friendsLoad = new();
    private readonly LoadSlot _searchLoad = new();

    private CloudPolicy? _policy;

    private CloudAccount? _account;

    private CloudSocialSection _section;

    private bool _sectionChosen;

    private bool _isPageOpen;

    private string? _feedNext;

    private string? _friendsNext;

    private string? _searchNext;

    private string? _searchQuery;

    private bool _feedLoaded;

    private bool _friendsLoaded;

    private bool _blocksLoaded;

    private bool _hasSearched;

    private bool _isLoadingFeed;

    private bool _isLoadingFriends;

    private bool _showsWelcome;

    private bool _isSearching;

    private int _busyCount;

    private string? _statusText;

    private string _addFriendUsername = string.Empty;

    private string _blockUsername = string.Empty;

    private string _searchText = string.Empty;

    private Task<bool>? _termsPrompt;

    private bool _disposed;

    public ObservableCollection<CloudSocialPerson> Friends { get; } = new();

    public ObservableCollection<CloudSocialPerson> IncomingRequests { get; } = new();

    public ObservableCollection<CloudSocialPerson> OutgoingRequests { get; } = new();

    public ObservableCollection<CloudSocialPerson> Blocked { get; } = new();

    public ObservableCollection<CloudClipCardViewModel> Feed { get; } = new();

    public ObservableCollection<CloudClipCardViewModel> SearchResults { get; } = new();

    public CloudSocialViewModel(FlashbackCloudClient client, Func<long> accountGeneration, AppLog? log = null, TimeProvider? time = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _accountGeneration = accountGeneration ?? throw new ArgumentNullException(nameof(accountGeneration));
        _log = log;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Asks the user to review and accept the updated documents, returning the
    /// answer.  The page supplies this.  Null declines every review.
    /// </summary>
    public Func<Task<bool>>? ConfirmTermsAsync { get; set; }

    /// <summary>
    /// The signed-in account changed shape — profile, legal documents, or its
    /// pending-request count — and the window's copy of it is stale.
    /// </summary>
    public event EventHandler? AccountChanged;

    /// <summary>
    /// The cloud refused the session while working in the page and the social
    /// state has been cleared.  The window must sign the user out.
    /// </summary>
    public event EventHandler? SessionEnded;

    /// <summary>
    /// The cloud's published policy: the web origin, and whether its
    /// capabilities allow social at all.  Null until the first refresh.
    /// </summary>
    public CloudPolicy? Policy => _policy;

    public CloudAccount? Account => _account;

    public bool IsSignedIn => _account is not null;

    /// <summary>
    /// Whether the cloud's policy allows profiles, friends and comments for a
    /// connected account.
    /// </summary>
    public bool IsSocialAvailable => _account is not null && (_policy?.AllowsSocial() ?? false);

    /// <summary>
    /// Whether the account's accepted documents are the published ones.  False
    /// means the next social action is refused and review comes first.  With
    /// no account, or no known legal state, this reads as current.
    /// </summary>
    public bool IsTermsCurrent => _account?.Legal?.Current != false;

    /// <summary>
    /// Social is available but the documents are outdated: the page shows a
    /// review note.
    /// </summary>
    public bool NeedsTermsReview => IsSocialAvailable && !IsTermsCurrent;

    /// <summary>
    /// Social content the user may act on: the capability is on and the
    /// documents are current.
    /// </summary>
    public bool CanUseSocial => IsSocialAvailable && IsTermsCurrent;

    /// <summary>
    /// The account's public profile, or null when none has been chosen yet.
    /// </summary>
    public CloudProfile? Profile => _account?.Profile;

    public bool HasProfile => Profile is not null;

    /// <summary>
    /// A profile must exist before posting, friends or following work: the
    /// page asks for one instead of rendering the empty feed tabs.
    /// </summary>
    public bool NeedsProfile => IsSocialAvailable && Profile is null;

    /// <summary>
    /// What the page headline greets the user with: the display name when one
    /// has been set, otherwise the username.
    /// </summary>
    public string ProfileTitle
    {
        get
        {
            CloudProfile? profile = Profile;
            if (profile is null)
            {
                return string.Empty;
            }

            return string.IsNullOrWhiteSpace(profile.DisplayName)
                ? "@" + profile.Username
                : profile.DisplayName;
        }
    }

    /// <summary>
    /// The @username shown under the headline; empty with no profile.
    /// </summary>
    public string ProfileHandle => Profile is { } profile ? "@" + profile.Username : string.Empty;

    public string? ProfileBio => string.IsNullOrWhiteSpace(Profile?.Bio) ? null : Profile!.Bio;

    /// <summary>
    /// The avatar image: null unless the profile has one <i>and</i> it is a
    /// trusted media URL under the API's origin.  Anything else falls back to
    /// the generated image like any other missing avatar.
    /// </summary>
    public string? ProfileAvatarUrl =>
        FlashbackCloudClient.IsTrustedMediaUrl(Profile?.AvatarUrl, _client.ApiOrigin) ? Profile!.AvatarUrl : null;

    /// <summary>
    /// A letter for avatar fallbacks.
    /// </summary>
    public string ProfileInitial => CloudClipCardViewModel.Initial(Profile?.DisplayName, Profile?.Username);

    /// <summary>
    /// Stable per account for generated avatars — the username.
    /// </summary>
    public string? ProfileSeed => Profile?.Username;

    public bool IsProfileHidden => Profile?.Hidden ?? false;

    /// <summary>
    /// The "can't change yet" note shown beside the edit button, or null when
    /// there is no lock or it has passed.
    /// </summary>
    public string? ProfileLockedText
    {
        get
        {
            // With no profile or no lock, this is the default value, which is always in the past,
            // so no note shows.
            DateTimeOffset until = Profile?.LockedUntil ?? default;
            return until > _time.GetUtcNow()
                ? "Your profile can't be changed until " + until.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.CurrentCulture) + "."
                : null;
        }
    }

    /// <summary>
    /// Whether the user may set a custom image: the cloud offers the capability
    /// <i>and</i> the account's own avatar preference hasn't been locked.
    /// </summary>
    public bool CanChangePicture =>
        HasProfile && Profile is not null && !Profile.AvatarLocked && (_policy?.Supports("custom-avatar") ?? false);

    /// <summary>
    /// The website's origin — not the API's.  Profile pages open here.  A
    /// policy that lists a web origin that is not plain HTTPS falls back to the
    /// default.
    /// </summary>
    public string WebOrigin => NormalizeWebOrigin(_policy?.Social?.WebOrigin);

    /// <summary>
    /// The shareable profile page, or null with no profile.
    /// </summary>
    public string? ProfileUrl => Profile is { } profile
        ? WebOrigin + "/u/" + Uri.EscapeDataString(profile.Username)
        : null;

    public string CollectionsUrl => WebOrigin + "/account/collections";

    /// <summary>
    /// Incoming friend requests awaiting an answer: the "you have requests"
    /// badge on the page header.  Once the Friends section has loaded, its own
    /// request list counts; before that, the cached account's count.
    /// </summary>
    public int PendingFriendRequests => !IsSocialAvailable
        ? 0
        : _friendsLoaded ? IncomingRequests.Count : Math.Max(0, _account?.PendingFriendRequests ?? 0);

    public bool HasPendingFriendRequests => PendingFriendRequests > 0;

    /// <summary>
    /// "99+" rather than an unbounded count on the narrow badge.
    /// </summary>
    public string PendingFriendRequestsText => PendingFriendRequests >= 99
        ? "99+"
        : PendingFriendRequests.ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// Opening the page loads the current section in the background; closing
    /// it cancels the loads.
    /// </summary>
    public bool IsPageOpen
    {
        get => _isPageOpen;
        set
        {
            // Writing the same value returns early, so repeated writes don't start duplicate loads
            // or cancellations.
            if (!SetProperty(ref _isPageOpen, value))
            {
                return;
            }

            if (value)
            {
                _ = LoadQuietlyAsync(_section);
            }
            else
            {
                CancelLoads();
            }
        }
    }

    /// <summary>
    /// Selecting a tab loads its section.  Consumers that need the load itself
    /// call <see cref="OpenSectionAsync"/>.
    /// </summary>
    public CloudSocialSection Section
    {
        get => _section;
        set
        {
            // Any write marks the tab as the user's choice, even when it doesn't change the
            // section, so ApplyAccountState stops moving it to Feed.
            _sectionChosen = true;
            if (SetSection(value) && _isPageOpen)
            {
                _ = LoadQuietlyAsync(value);
            }
        }
    }

    // One bool per tab for binding: selecting a tab writes true.
    public bool IsMyClipsSection
    {
        get => _section == CloudSocialSection.MyClips;
        set
        {
            if (value)
            {
                Section = CloudSocialSection.MyClips;
            }
        }
    }

    public bool IsFeedSection
    {
        get => _section == CloudSocialSection.Feed;
        set
        {
            if (value)
            {
                Section = CloudSocialSection.Feed;
            }
        }
    }

    public bool IsFriendsSection
    {
        get => _section == CloudSocialSection.Friends;
        set
        {
            if (value)
            {
                Section = CloudSocialSection.Friends;
            }
        }
    }

    public bool IsAccountSection
    {
        get => _section == CloudSocialSection.Account;
        set
        {
            if (value)
            {
                Section = CloudSocialSection.Account;
            }
        }
    }

    public bool IsLoadingFeed
    {
        get => _isLoadingFeed;
        private set => SetProperty(ref _isLoadingFeed, value);
    }

    public bool IsLoadingFriends
    {
        get => _isLoadingFriends;
        private set
        {
            if (SetProperty(ref _isLoadingFriends, value))
            {
                OnPropertyChanged(nameof(ShowsFriendsSkeleton));
            }
        }
    }

    /// <summary>
    /// The welcome shown on the page once asked for, while a profile exists,
    /// until it is dismissed.
    /// </summary>
    public bool ShowsWelcome => _showsWelcome && HasProfile;

    /// <summary>
    /// The welcome's friend step has content: the user already has friends or
    /// requests going out.
    /// </summary>
    public bool HasFriendStep => HasFriends || HasOutgoingRequests;

    public void ShowWelcome()
    {
        _showsWelcome = true;
        OnPropertyChanged(nameof(ShowsWelcome));
        // The jump to Feed goes through the Section setter, so it counts as the user's choice and
        // loads Feed when the page is open.
        if (IsSocialAvailable)
        {
            Section = CloudSocialSection.Feed;
        }
    }

    public void DismissWelcome()
    {
        _showsWelcome = false;
        OnPropertyChanged(nameof(ShowsWelcome));
    }

    /// <summary>
    /// Rows to show while the Friends tab loads with nothing on it yet.
    /// </summary>
    public bool ShowsFriendsSkeleton =>
        _isLoadingFriends && Friends.Count == 0 && IncomingRequests.Count == 0 && OutgoingRequests.Count == 0;

    public bool IsSearching
    {
        get => _isSearching;
        private set => SetProperty(ref _isSearching, value);
    }

    /// <summary>
    /// Whether an action is running: the page disables its buttons on this.
    /// </summary>
    public bool IsBusy => _busyCount > 0;

    /// <summary>
    /// Whether the page's actions are available: social on, and no action in
    /// flight.
    /// </summary>
    public bool CanAct => IsSocialAvailable && !IsBusy;

    /// <summary>
    /// The most recent load result, null when there is nothing to say.
    /// </summary>
    public string? StatusText
    {
        get => _statusText;
        private set
        {
            if (!SetProperty(ref _statusText, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasStatus));
        }
    }

    public bool HasStatus => !string.IsNullOrWhiteSpace(_statusText);

    public string AddFriendUsername
    {
        get => _addFriendUsername;
        set => SetProperty(ref _addFriendUsername, value ?? string.Empty);
    }

    public string BlockUsername
    {
        get => _blockUsername;
        set => SetProperty(ref _blockUsername, value ?? string.Empty);
    }

    public string SearchText
    {
        get => _searchText;
        set => SetProperty(ref _searchText, value ?? string.Empty);
    }

    public bool HasMoreFeed => _feedNext is not null;

    public bool HasMoreFriends => _friendsNext is not null;

    public bool HasMoreSearchResults => _searchNext is not null;

    public bool IsFeedEmpty => _feedLoaded && Feed.Count == 0;

    public bool HasNoRequests => _friendsLoaded && IncomingRequests.Count == 0 && OutgoingRequests.Count == 0;

    public bool HasNoFriends => _friendsLoaded && Friends.Count == 0;

    /// <summary>
    /// The Friends tab with nobody on it gets one welcome card instead of the
    /// add-friend card.
    /// </summary>
    public bool ShowsFriendsWelcome => HasNoFriends && HasNoRequests;

    public bool ShowsAddFriendCard => !ShowsFriendsWelcome;

    public bool ShowsNoRequestsLine => HasNoRequests && !HasNoFriends;

    public bool HasIncomingRequests => IncomingRequests.Count > 0;

    public bool HasOutgoingRequests => OutgoingRequests.Count > 0;

    public bool HasFriends => Friends.Count > 0;

    /// <summary>
    /// The friends shown, with "+" while more pages remain.
    /// </summary>
    public string FriendsCountText =>
        $"{Friends.Count.ToString(CultureInfo.CurrentCulture)}{(HasMoreFriends ? "+" : string.Empty)}";

    public string IncomingCountText => IncomingRequests.Count.ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// The profile headline: on the Feed and Friends sections once a profile
    /// exists; without one, on every section but My Clips (which shows the
    /// profile prompt) and Account.
    /// </summary>
    public bool ShowsProfileCard => IsSocialAvailable && (NeedsProfile
        ? _section is not (CloudSocialSection.MyClips or CloudSocialSection.Account)
        : _section is CloudSocialSection.Feed or CloudSocialSection.Friends);

    /// <summary>
    /// The My Clips empty state that asks for a profile before anything else:
    /// posting, friends and following all stay unavailable until one exists.
    /// </summary>
    public bool ShowsProfilePrompt => NeedsProfile && _section == CloudSocialSection.MyClips;

    public bool HasNoBlocks => _blocksLoaded && Blocked.Count == 0;

    /// <summary>
    /// Whether the last search ran and found nothing.
    /// </summary>
    public bool HasNoSearchResults => _hasSearched && !IsSearching && SearchResults.Count == 0;

    public bool HasSearchResults => SearchResults.Count > 0;

    /// <summary>
    /// Copies the account's social state into this view model.
    ///
    /// No account, a first or different account, or social being unavailable
    /// cancels the loads and clears the lists; outstanding terms clear the
    /// gated lists only.
    /// </summary>
    public void ApplyAccountState(CloudPolicy? policy, CloudAccount? account)
    {
        if (_disposed)
        {
            return;
        }

        CloudAccount? previous = _account;
        // This is read before the fields change, so the transition check below compares the old
        // state with the new.
        bool wasCurrent = CanUseSocial;

        _policy = policy;
        _account = account;

        // A first account, a change of account id, a sign-out or social turning off all reset
        // everything. The same account with the terms outstanding keeps its blocks and input
        // fields.
        if (account is null || previous is null || !string.Equals(previous.Id, account.Id, StringComparison.Ordinal)
            || !IsSocialAvailable)
        {
            CancelLoads();
            ClearLists();
        }
        else if (!CanUseSocial)
        {
            // Social on but the terms are outstanding: the friend content is
            // gone until they're accepted.
            ClearGatedLists();
        }

        // First account state with a profile, and no tab chosen yet: open on
        // the Feed.
        if (!_sectionChosen && previous is null && account?.Profile is not null && IsSocialAvailable)
        {
            SetSection(CloudSocialSection.Feed);
        }

        RaiseAccountStateChanged();

        // The load runs only on the transition into usable social, for example after the terms are
        // accepted elsewhere. That avoids a reload on every account refresh.
        if (_isPageOpen && CanUseSocial && !wasCurrent)
        {
            _ = LoadQuietlyAsync(_section);
        }
    }

    /// <summary>
    /// Makes <paramref name="section"/> current and fetches its content.  The
    /// setter's load is fire-and-forget; this returns the load.
    /// </summary>
    public Task OpenSectionAsync(CloudSocialSection section, CancellationToken cancellationToken = default)
    {
        _sectionChosen = true;
        SetSection(section);
        return LoadSectionAsync(section, cancellationToken);
    }

    /// <summary>
    /// Re-fetches the current section from the first page.
    /// </summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default) =>
        LoadSectionAsync(_section, cancellationToken);

    public Task LoadMoreFeedAsync(CancellationToken cancellationToken = default) =>
        _feedNext is null ? Task.CompletedTask : LoadFeedAsync(append: true, cancellationToken);

    public Task LoadMoreFriendsAsync(CancellationToken cancellationToken = default) =>
        _friendsNext is null ? Task.CompletedTask : LoadMoreFriendsCoreAsync(cancellationToken);

    private Task LoadSectionAsync(CloudSocialSection section, CancellationToken cancellationToken)
    {
        return section switch
        {
            CloudSocialSection.Feed => LoadFeedAsync(append: false, cancellationToken),
            CloudSocialSection.Friends => LoadFriendsAsync(cancellationToken),
            _ => Task.CompletedTask,
        };
    }

    /// <summary>
    /// Loads a section in the background, swallowing the expected failures so
    /// none goes unobserved.
    /// </summary>
    private async Task LoadQuietlyAsync(CloudSocialSection section)
    {
        if (!CanLoad)
        {
            return;
        }

        try
        {
            await LoadSectionAsync(section, CancellationToken.None);
        }
        catch (Exception exception) when (exception is OperationCanceledException or FlashbackCloudClient.CloudRequestException or OperationRefusedException or CloudTermsNotAcceptedException)
        {
            // Expected outcomes, not faults.
            if (exception is OperationCanceledException or OperationRefusedException)
            {
                return;
            }

            // A session-level cancellation or a missing stored session ends the session, so a
            // background load never leaves a revoked account's page up.
            if (FlashbackCloudClient.IsSessionCancellation(exception))
            {
                EndSession();
                return;
            }

            if (!_client.HasStoredSession)
            {
                EndSession();
                return;
            }

            if (_log is not null)
            {
                await _log.WriteAsync("ERROR", "Flashback couldn't refresh your cloud page.", exception);
            }
        }
    }

    private bool CanLoad => !_disposed && _isPageOpen && IsSocialAvailable;

    private async Task LoadFeedAsync(bool append, CancellationToken cancellationToken)
    {
        if (!CanLoad || !IsTermsCurrent)
        {
            return;
        }

        string? cursor = append ? _feedNext : null;
        if (append && cursor is null)
        {
            return;
        }

        long generation = _accountGeneration();
        string accountId = _account!.Id;
        Load load = _feedLoad.Begin(cancellationToken);
        IsLoadingFeed = true;

        try
        {
            CloudFeedPage page = await _client.LoadFeedAsync(cursor, load.Token);
            // Both checks are needed. The generation and id catch a sign-out or a switch of
            // account during the await, and the token catches a newer feed load that replaced this
            // one. Writing without them would put one account's or one request's clips into
            // another's list.
            if (!IsCurrent(generation, accountId) || load.IsCancellationRequested)
            {
                return;
            }

            // A first-page load replaces the list only after the response arrives, so a failed
            // refresh leaves the earlier cards on screen.
            if (!append)
            {
                Feed.Clear();
            }

            foreach (CloudClipCard card in page.Clips)
            {
                // A card is already rendered (the refreshed head of the list
                // overlapping a later page): never show the clip twice.
                if (Feed.Any(existing => string.Equals(existing.Id, card.Id, StringComparison.Ordinal)))
                {
                    continue;
                }

                Feed.Add(new CloudClipCardViewModel(card, _client.ApiOrigin, _time, WebSignInOpen));
            }

            // An empty cursor is treated the same as none, so HasMoreFeed turns false rather than
            // asking for a page with an empty cursor.
            _feedNext = string.IsNullOrEmpty(page.Next) ? null : page.Next;
            _feedLoaded = true;
            StatusText = null;
        }
        catch (OperationCanceledException) when (load.IsCancellationRequested)
        {
            // Superseded: the loader that replaced this one owns the state now.
        }
        catch (Exception exception) when (CloudViewModel.IsExpectedFailure(exception))
        {
            await HandleLoadFailureAsync(exception, generation, "Flashback couldn't load your friends' clips.");
        }
        finally
        {
            // Only the load still holding the slot lowers the spinner; a superseded load finishing
            // late must not hide the spinner of the load that replaced it.
            if (_feedLoad.End(load))
            {
                IsLoadingFeed = false;
            }

            // This runs even for a superseded or failed load, so the bound empty and more flags
            // are raised again on every exit.
            RaiseFeedStateChanged();
        }
    }

    private async Task LoadFriendsAsync(CancellationToken cancellationToken)
    {
        if (!CanLoad)
        {
            return;
        }

        // With the terms outstanding the server would refuse the friend reads,
        // so only the blocks are fetched and the review text is shown.
        bool gated = IsTermsCurrent;

        long generation = _accountGeneration();
        string accountId = _account!.Id;
        Load load = _friendsLoad.Begin(cancellationToken);
        IsLoadingFriends = true;

        try
        {
            // All three reads start before any is awaited, so they run concurrently on one token;
            // cancelling the slot stops all of them.
            Task<IReadOnlyList<CloudBlock>> blocksTask = _client.GetBlocksAsync(load.Token);
            Task<CloudFriendsPage>? friendsTask = gated ? _client.LoadFriendsAsync(cursor: null, load.Token) : null;
            Task<CloudFriendRequests>? requestsTask = gated ? _client.GetFriendRequestsAsync(load.Token) : null;

            // The reads left null by the terms gate are filtered out before WhenAll. If any read
            // fails, the whole load takes the catch below and no list is replaced.
            await Task.WhenAll(new Task?[] { blocksTask, friendsTask, requestsTask }.OfType<Task>());
            if (!IsCurrent(generation, accountId) || load.IsCancellationRequested)
            {
                return;
            }

            // Blocks are fetched and replaced even while the terms are outstanding, because only
            // the friend reads sit behind the gate.
            Replace(Blocked, (await blocksTask).Select(CloudSocialPerson.FromBlock));
            _blocksLoaded = true;

            if (friendsTask is not null && requestsTask is not null)
            {
                CloudFriendsPage friends = await friendsTask;
                CloudFriendRequests requests = await requestsTask;

                Replace(Friends, friends.Friends.Select(friend => CloudSocialPerson.FromFriend(friend, _client.ApiOrigin)));
                Replace(IncomingRequests, requests.Incoming.Select(request => CloudSocialPerson.FromRequest(
                    CloudSocialPersonKind.Incoming, request, _client.ApiOrigin)));
                Replace(OutgoingRequests, requests.Outgoing.Select(request => CloudSocialPerson.FromRequest(
                    CloudSocialPersonKind.Outgoing, request, _client.ApiOrigin)));
                _friendsNext = string.IsNullOrEmpty(friends.Next) ? null : friends.Next;
                _friendsLoaded = true;
            }
            else
            {
                // With the terms outstanding, whatever friend content remains is cleared, so
                // nothing from before the gate stays on screen.
                ClearGatedLists();
            }

            StatusText = gated ? null : TermsReviewText;
        }
        catch (OperationCanceledException) when (load.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (CloudViewModel.IsExpectedFailure(exception))
        {
            await HandleLoadFailureAsync(exception, generation, "Flashback couldn't load your friends.");
        }
        finally
        {
            if (_friendsLoad.End(load))
            {
                IsLoadingFriends = false;
            }

            RaiseFriendsStateChanged();
        }
    }

    private async Task LoadMoreFriendsCoreAsync(CancellationToken cancellationToken)
    {
        // Paging needs a cursor from an earlier first-page load; with none there is nothing
        // further to fetch.
        if (!CanLoad || !IsTermsCurrent || _friendsNext is not { } cursor)
        {
            return;
        }

        long generation = _accountGeneration();
        string accountId = _account!.Id;
        // This shares the slot with LoadFriendsAsync, so a full refresh cancels a page that is
        // still loading, and the reverse.
        Load load = _friendsLoad.Begin(cancellationToken);
        IsLoadingFriends = true;

        try
        {
            CloudFriendsPage page = await _client.LoadFriendsAsync(cursor, load.Token);
            if (!IsCurrent(generation, accountId) || load.IsCancellationRequested)
            {
                return;
            }

            foreach (CloudFriend friend in page.Friends)
            {
                // Friends are deduplicated by user id, so pages that shift between requests never
                // list the same person twice.
                if (!Friends.Any(existing =>
                        string.Equals(existing.UserId, friend.User.UserId, StringComparison.Ordinal)))
                {
                    Friends.Add(CloudSocialPerson.FromFriend(friend, _client.ApiOrigin));
                }
            }

            _friendsNext = string.IsNullOrEmpty(page.Next) ? null : page.Next;
        }
        catch (OperationCanceledException) when (load.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (CloudViewModel.IsExpectedFailure(exception))
        {
            await HandleLoadFailureAsync(exception, generation, "Flashback couldn't load more friends.");
        }
        finally
        {
            if (_friendsLoad.End(load))
            {
                IsLoadingFriends = false;
            }

            RaiseFriendsStateChanged();
        }
    }

    /// <summary>
    /// Searches friends-only clips from the first page.
    /// </summary>
    public async Task SearchFriendsAsync(string query, CancellationToken cancellationToken = default)
    {
        string trimmed = query?.Trim() ?? string.Empty;
        // The query is trimmed before the check: "   " is length 0 and is refused, and 101
        // characters after trimming is refused too.
        if (trimmed.Length is < 1 or > MaximumSearchLength)
        {
            throw new InvalidOperationException($"Search for 1 to {MaximumSearchLength} characters.");
        }

        RequireSocial();
        await SearchCoreAsync(trimmed, cursor: null, cancellationToken);
    }

    public Task LoadMoreSearchResultsAsync(CancellationToken cancellationToken = default)
    {
        if (_searchQuery is not { } query || _searchNext is not { } cursor)
        {
            return Task.CompletedTask;
        }

        return SearchCoreAsync(query, cursor, cancellationToken);
    }

    public void ClearSearch()
    {
        // Cancelling first means a search still in flight cannot refill the results after they are
        // cleared.
        _searchLoad.Cancel();
        SearchResults.Clear();
        _searchQuery = null;
        _searchNext = null;
        _hasSearched = false;
        IsSearching = false;
        RaiseSearchStateChanged();
    }

    private async Task SearchCoreAsync(string query, string? cursor, CancellationToken cancellationToken)
    {
        long generation = _accountGeneration();
        string accountId = _account!.Id;
        Load load = _searchLoad.Begin(cancellationToken);
        IsSearching = true;

        try
        {
            // A search goes through RunActionAsync rather than the plain load path, so it raises
            // busy and can prompt for the terms and retry once.
            CloudSearchPage page = await RunActionAsync(
                token => _client.SearchAsync(query, CloudSearchScope.Friends, cursor, token),
                retryAfterTerms: true,
                load.Token);
            if (!IsCurrent(generation, accountId) || load.IsCancellationRequested)
            {
                return;
            }

            if (cursor is null)
            {
                SearchResults.Clear();
            }

            foreach (CloudClipCard card in page.Clips)
            {
                if (!SearchResults.Any(existing => string.Equals(existing.Id, card.Id, StringComparison.Ordinal)))
                {
                    SearchResults.Add(new CloudClipCardViewModel(card, _client.ApiOrigin, _time, WebSignInOpen));
                }
            }

            // The query is stored only after a page succeeds, so LoadMoreSearchResultsAsync always
            // pages the query that produced the current results.
            _searchQuery = query;
            _searchNext = string.IsNullOrEmpty(page.Next) ? null : page.Next;
            _hasSearched = true;
        }
        catch (OperationCanceledException) when (load.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Superseded by a newer search; its loader owns the state.
        }
        finally
        {
            if (_searchLoad.End(load))
            {
                IsSearching = false;
            }

            RaiseSearchStateChanged();
        }
    }

    public async Task<string> SendFriendRequestAsync(string username, CancellationToken cancellationToken = default)
    {
        RequireSocial();

        CloudFriendRequestResult result = await RunActionAsync(
            token => _client.SendFriendRequestAsync(username, token),
            retryAfterTerms: true,
            cancellationToken);

        // The input box is cleared only when it still holds the name just sent. Comparison is
        // canonical, so "@Alice " matches "alice", and text typed during the request is kept.
        if (MatchesUsername(AddFriendUsername, username))
        {
            AddFriendUsername = string.Empty;
        }

        await RefreshAfterActionAsync();

        // The server's name is preferred. Otherwise the typed name in canonical form is used, and
        // "that person" when the input was blank.
        string name = result.User?.Username ?? result.Request?.User.Username ?? SafeUsername(username);
        return result.BecameFriends
            ? $"You and @{name} are now friends."
            : $"Friend request sent to @{name}.";
    }

    public async Task<string> AcceptRequestAsync(CloudSocialPerson request, CancellationToken cancellationToken = default)
    {
        RequireKind(request, CloudSocialPersonKind.Incoming);

        CloudUserSummary friend = await RunActionAsync(
            token => _client.AcceptFriendRequestAsync(request.Id, token),
            retryAfterTerms: true,
            cancellationToken);
        await RefreshAfterActionAsync();
        return $"You and @{friend.Username} are now friends.";
    }

    public async Task DeclineRequestAsync(CloudSocialPerson request, CancellationToken cancellationToken = default)
    {
        RequireKind(request, CloudSocialPersonKind.Incoming);
        await RunActionAsync(token => _client.DeclineFriendRequestAsync(request.Id, token), retryAfterTerms: false, cancellationToken);
        await RefreshAfterActionAsync();
    }

    public async Task CancelRequestAsync(CloudSocialPerson request, CancellationToken cancellationToken = default)
    {
        RequireKind(request, CloudSocialPersonKind.Outgoing);
        await RunActionAsync(token => _client.CancelFriendRequestAsync(request.Id, token), retryAfterTerms: false, cancellationToken);
        await RefreshAfterActionAsync();
    }

    public async Task RemoveFriendAsync(CloudSocialPerson friend, CancellationToken cancellationToken = default)
    {
        RequireKind(friend, CloudSocialPersonKind.Friend);
        // A friend row without a user id can't be removed, because the call takes the user id
        // rather than the row id.
        string userId = friend.UserId
            ?? throw new InvalidOperationException("This friend can't be removed right now. Refresh and try again.");

        await RunActionAsync(token => _client.RemoveFriendAsync(userId, token), retryAfterTerms: false, cancellationToken);
        // The person's cards are removed locally before the refresh, so their clips disappear at
        // once even though the page may be closed and the refresh skipped.
        RemoveCardsBy(friend.Username);
        await RefreshAfterActionAsync();
    }

    /// <summary>
    /// Blocks the person: declines and blocks when they sent a request,
    /// otherwise blocks by username.  The caller confirms first.
    /// </summary>
    public async Task BlockAsync(CloudSocialPerson person, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(person);

        // An incoming request is blocked by its request id, which declines it in the same call;
        // friends and outgoing requests are blocked by username. Blocked rows, and any other kind,
        // throw.
        switch (person.Kind)
        {
            case CloudSocialPersonKind.Incoming:
                await RunActionAsync(token => _client.DeclineAndBlockAsync(person.Id, token), retryAfterTerms: false, cancellationToken);
                break;
            case CloudSocialPersonKind.Friend:
            case CloudSocialPersonKind.Outgoing:
                await RunActionAsync(token => _client.BlockAsync(person.Username, token), retryAfterTerms: false, cancellationToken);
                break;
            default:
                throw new InvalidOperationException($"@{person.Username} is already blocked.");
        }

        RemoveCardsBy(person.Username);
        await RefreshAfterActionAsync();
    }

    public Task DeclineAndBlockAsync(CloudSocialPerson request, CancellationToken cancellationToken = default)
    {
        RequireKind(request, CloudSocialPersonKind.Incoming);
        return BlockAsync(request, cancellationToken);
    }

    /// <summary>
    /// Blocks someone by username — no row needs to exist.
    /// </summary>
    public async Task<string> BlockByUsernameAsync(string username, CancellationToken cancellationToken = default)
    {
        // This checks only for sign-in, not social availability, so blocking works even when
        // social is off.
        if (!IsSignedIn)
        {
            throw new InvalidOperationException("Connect Flashback Cloud first.");
        }

        // The name is canonicalised before the call and used to remove cards, so a typed "@Bob"
        // removes cards owned by "bob". Cards are matched ordinally, so an owner name with
        // different case stays.
        string name = SafeUsername(username);
        await RunActionAsync(token => _client.BlockAsync(username, token), retryAfterTerms: false, cancellationToken);

        if (MatchesUsername(BlockUsername, username))
        {
            BlockUsername = string.Empty;
        }

        RemoveCardsBy(name);
        await RefreshAfterActionAsync();
        return $"@{name} is blocked.";
    }

    public async Task UnblockAsync(CloudSocialPerson blocked, CancellationToken cancellationToken = default)
    {
        RequireKind(blocked, CloudSocialPersonKind.Blocked);
        await RunActionAsync(token => _client.UnblockAsync(blocked.Id, token), retryAfterTerms: false, cancellationToken);
        await RefreshAfterActionAsync();
    }

    /// <summary>
    /// Reports a person's profile to the moderation queue.
    /// </summary>
    public Task<CloudReportStatus> ReportPersonAsync(
        CloudSocialPerson person,
        string reason,
        string? details = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(person);
        return ReportAsync(CloudReportTarget.Profile, person.Username, reason, details, cancellationToken);
    }

    /// <summary>
    /// Reports a clip to the moderation queue.
    /// </summary>
    public Task<CloudReportStatus> ReportClipAsync(
        CloudClipCardViewModel card,
        string reason,
        string? details = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(card);
        return ReportAsync(CloudReportTarget.Clip, card.Id, reason, details, cancellationToken);
    }

    private async Task<CloudReportStatus> ReportAsync(
        CloudReportTarget target,
        string targetId,
        string? reason,
        string? details,
        CancellationToken cancellationToken)
    {
        if (!IsSignedIn)
        {
            throw new InvalidOperationException("Connect Flashback Cloud first.");
        }

        // The reason is checked locally, so a report with an unknown reason never reaches the
        // server.
        if (!CloudReportReasons.IsKnown(reason))
        {
            throw new ArgumentException("Choose a reason for the report.", nameof(reason));
        }

        return await RunActionAsync(
            token => _client.ReportAsync(target, targetId, reason, details, token),
            retryAfterTerms: false,
            cancellationToken);
    }

    /// <summary>
    /// Adds the named reaction for the signed-in account, or removes it when
    /// already present.  The card is marked busy for the round trip so a double
    /// click cannot fire two opposite writes, and the response is applied to
    /// the card.
    /// </summary>
    public async Task ToggleReactionAsync(CloudClipCardViewModel card, string reaction, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(card);
        if (!CloudReactionCounts.Known.Contains(reaction, StringComparer.Ordinal))
        {
            throw new ArgumentException("Unknown reaction.", nameof(reaction));
        }

        // A second toggle while one is in flight is dropped, so two opposite writes never race.
        if (card.IsReacting)
        {
            return;
        }

        RequireSocial();

        long generation = _accountGeneration();
        // The direction is decided from the card's own state before the request, so the call sets
        // an explicit on or off rather than asking the server to toggle.
        bool on = !card.IsMine(reaction);
        card.IsReacting = true;
        try
        {
            CloudReactionState state = await RunActionAsync(
                token => _client.SetReactionAsync(card.Id, reaction, on, token),
                retryAfterTerms: true,
                cancellationToken);

            // A response that outlived its account belongs to nobody now.
            if (IsCurrentGeneration(generation))
            {
                card.ApplyReactions(state);
            }
        }
        finally
        {
            card.IsReacting = false;
        }
    }

    /// <summary>
    /// Fetches the editable profile state.  The state is not cached here; the
    /// caller holds and applies it.
    /// </summary>
    public Task<CloudProfileState> GetProfileStateAsync(CancellationToken cancellationToken = default)
    {
        if (!IsSignedIn)
        {
            throw new InvalidOperationException("Connect Flashback Cloud first.");
        }

        return RunActionAsync(_client.GetProfileAsync, retryAfterTerms: false, cancellationToken);
    }

    /// <summary>
    /// Whether profile editing may proceed: at once when the terms are current;
    /// otherwise the user is asked to review them, and declining still allows
    /// editing a profile that already exists.
    /// </summary>
    public async Task<bool> PrepareProfileEditAsync(CancellationToken cancellationToken = default)
    {
        if (!IsSocialAvailable)
        {
            return false;
        }

        if (IsTermsCurrent)
        {
            return true;
        }

        // Declining the review still allows an edit when a profile already exists. Without a
        // profile the edit is refused, because creating one needs accepted terms.
        return await AcceptTermsAsync(cancellationToken) || HasProfile;
    }

    /// <summary>
    /// Checks a username's availability against the cloud's rules.  Refused
    /// while the terms are outstanding.
    /// </summary>
    public async Task<CloudUsernameCheck> CheckUsernameAsync(string username, CancellationToken cancellationToken = default)
    {
        // The refusal is thrown locally with the server's own code, so callers handle a
        // known-outdated state and a server refusal the same way.
        if (!IsTermsCurrent)
        {
            throw TermsRefusal();
        }

        try
        {
            return await _client.CheckUsernameAsync(username, cancellationToken);
        }
        catch (FlashbackCloudClient.CloudRequestException exception) when (exception.Code == LegalAcceptanceRequiredCode)
        {
            // Refused mid-flight: record that so the next prepare pass offers
            // the review.
            MarkTermsOutdated();
            throw;
        }
    }

    /// <summary>
    /// The refusal handed back when the documents are known to be outdated:
    /// the same code the server's own gate reports.
    /// </summary>
    private static FlashbackCloudClient.CloudRequestException TermsRefusal() => new(
        HttpStatusCode.Forbidden,
        TermsReviewText,
        LegalAcceptanceRequiredCode,
        "legal",
        null);

    /// <summary>
    /// Saves the profile changes and applies the saved profile.
    /// </summary>
    public async Task<CloudProfile> SaveProfileAsync(CloudProfileChanges changes, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(changes);
        RequireSocial();

        long generation = _accountGeneration();

        CloudProfile saved = await RunActionAsync(
            token => _client.SaveProfileAsync(changes, token),
            retryAfterTerms: true,
            cancellationToken);

        if (IsCurrentGeneration(generation))
        {
            ApplyProfile(saved);
        }

        return saved;
    }

    /// <summary>
    /// Uploads the picture at <paramref name="path"/> as the account's avatar
    /// and applies the result.
    /// </summary>
    public async Task<string> UploadAvatarAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!CanChangePicture)
        {
            throw new InvalidOperationException("Custom pictures aren't available for this profile right now.");
        }

        long generation = _accountGeneration();

        string avatarUrl = await RunActionAsync(
            token => _client.UploadAvatarAsync(path, token),
            retryAfterTerms: false,
            cancellationToken);

        // The avatar result is applied to the profile held locally rather than fetched again;
        // AvatarKind "custom" matches what the upload set.
        if (IsCurrentGeneration(generation) && Profile is { } profile)
        {
            ApplyProfile(profile with { AvatarUrl = avatarUrl, AvatarKind = "custom" });
        }

        return avatarUrl;
    }

    /// <summary>
    /// Clears the account's avatar: <paramref name="toNone"/> shows none at
    /// all, otherwise back to the generated image.
    /// </summary>
    public async Task RemoveAvatarAsync(bool toNone, CancellationToken cancellationToken = default)
    {
        if (!HasProfile)
        {
            throw new InvalidOperationException("Choose a @username first.");
        }

        await RunActionAsync(
            token => _client.RemoveAvatarAsync(toNone, token),
            retryAfterTerms: false,
            cancellationToken);

        // Rather than fabricating the avatar fields locally, tell the window
        // its account copy is stale.
        AccountChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Deletes the account's profile, after which posting, friends and
    /// following stop working until a new username is chosen.
    /// </summary>
    public async Task DeleteProfileAsync(CancellationToken cancellationToken = default)
    {
        if (!HasProfile)
        {
            return;
        }

        long generation = _accountGeneration();
        await RunActionAsync(_client.DeleteProfileAsync, retryAfterTerms: false, cancellationToken);

        if (IsCurrentGeneration(generation))
        {
            if (_account is { } account)
            {
                // With no profile there are no friends, so the pending count is zeroed and the
                // badge drops to 0 before the next account refresh.
                _account = account with { Profile = null, PendingFriendRequests = 0 };
            }

            ClearGatedLists();
            RaiseAccountStateChanged();
            AccountChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Asks the user to review and accept the cloud's updated Terms and
    /// Privacy, records the accepted versions and reloads the open section.
    /// Returns whether the accepted documents are current: false when the user
    /// declined or the account changed meanwhile.
    ///
    /// Overlapping calls share the prompt that is still in flight.
    /// </summary>
    public Task<bool> AcceptTermsAsync(CancellationToken cancellationToken = default)
    {
        Task<bool>? prompt = _termsPrompt;
        // Reusing an unfinished prompt means several refusals arriving together show one dialog,
        // and every caller gets the same answer. A finished prompt is never reused, so a later
        // refusal asks again.
        if (prompt is not null && !prompt.IsCompleted)
        {
            return prompt;
        }

        Task<bool> accepted = AcceptTermsCoreAsync(cancellationToken);
        _termsPrompt = accepted;
        return accepted;
    }

    private async Task<bool> AcceptTermsCoreAsync(CancellationToken cancellationToken)
    {
        if (!IsSignedIn)
        {
            throw new InvalidOperationException("Connect Flashback Cloud first.");
        }

        // The versions sent are the ones the policy publishes, so without a policy there is
        // nothing to accept.
        CloudPolicy policy = _policy
            ?? throw new InvalidOperationException("Flashback Cloud is still loading. Try again in a moment.");
        Func<Task<bool>>? confirm = ConfirmTermsAsync;
        if (confirm is null || !await confirm())
        {
            return false;
        }

        // The generation is read after the user answers, so time spent on the dialog is not
        // treated as an account change. Only the accept request itself is guarded.
        long generation = _accountGeneration();
        CloudLegalState legal = await _client.AcceptLegalAsync(
            policy.Legal.TermsVersion,
            policy.Legal.PrivacyVersion,
            cancellationToken);
        // If the account changed during the accept request, its answer belongs to the old account
        // and is not applied.
        if (!IsCurrentGeneration(generation))
        {
            return false;
        }

        if (_account is { } account)
        {
            // Only the four returned fields are replaced in the legal state; anything else in it
            // is kept.
            _account = account with
            {
                Legal = account.Legal with
                {
                    TermsVersion = legal.TermsVersion,
                    PrivacyVersion = legal.PrivacyVersion,
                    Current = legal.Current,
                    AcceptedAt = legal.AcceptedAt,
                },
            };
        }

        StatusText = null;
        RaiseAccountStateChanged();
        AccountChanged?.Invoke(this, EventArgs.Empty);

        // Reload whatever is on screen so it recovers from the gate.
        if (_isPageOpen)
        {
            // This reload is awaited inside the prompt, so callers sharing the prompt see true
            // only after the page has reloaded.
            await LoadSectionAsync(_section, CancellationToken.None);
        }

        // The server's Current flag decides the result: accepting versions that were outdated
        // again meanwhile returns false, and the action is not retried.
        return legal.Current;
    }

    /// <summary>
    /// Opens one clip's own page for watching.
    /// </summary>
    public ClipWatchViewModel CreateWatchViewModel(CloudClipCardViewModel card) => new(
        card,
        _client.GetClipCardAsync,
        ToggleReactionAsync,
        _client.ApiOrigin,
        _time,
        WebSignInOpen);

    /// <summary>
    /// Same as <see cref="CreateWatchViewModel(CloudClipCardViewModel)"/> for
    /// when only the clip's id is known.
    /// </summary>
    public ClipWatchViewModel CreateWatchViewModel(string clipId) => new(
        clipId,
        _client.GetClipCardAsync,
        ToggleReactionAsync,
        _client.ApiOrigin,
        _time,
        WebSignInOpen);

    private bool WebSignInOpen => _policy?.Supports("web-signin") ?? false;

    /// <summary>
    /// Runs one action with the busy flag raised.  A legal-acceptance refusal
    /// may prompt for the terms and retry once; a failure after the session
    /// has gone ends the session here.
    /// </summary>
    private async Task<T> RunActionAsync<T>(
        Func<CancellationToken, Task<T>> action,
        bool retryAfterTerms,
        CancellationToken cancellationToken)
    {
        SetBusy(1);
        try
        {
            try
            {
                return await action(cancellationToken);
            }
            catch (FlashbackCloudClient.CloudRequestException exception) when (retryAfterTerms && exception.Code == LegalAcceptanceRequiredCode)
            {
                // The refusal means the published documents outdated what the
                // account has accepted — record that before the user decides,
                // so the page speaks review instead of the refused action's
                // own error.
                MarkTermsOutdated();

                if (!await AcceptTermsAsync(cancellationToken))
                {
                    // A declined review becomes its own exception type, so LoadQuietlyAsync and
                    // callers can tell it from a server error.
                    throw new CloudTermsNotAcceptedException(exception);
                }

                return await action(cancellationToken);
            }
        }
        catch (Exception exception) when (CloudViewModel.IsExpectedFailure(exception) && !_client.HasStoredSession)
        {
            // The session was revoked while the action ran.
            EndSession();
            throw;
        }
        finally
        {
            // The busy count goes down on every path, retries and session ends included, so a
            // failed action never leaves the buttons disabled.
            SetBusy(-1);
        }
    }

    private Task RunActionAsync(
        Func<CancellationToken, Task> action,
        bool retryAfterTerms,
        CancellationToken cancellationToken) =>
        RunActionAsync(
            async token =>
            {
                await action(token);
                return true;
            },
            retryAfterTerms,
            cancellationToken);

    /// <summary>
    /// Re-fetches the current section after an action changed its shape, so
    /// the page reflects the server rather than a guessed local mutation.
    /// </summary>
    private Task RefreshAfterActionAsync()
    {
        // With the page closed nothing is fetched; the next open loads the section anyway.
        return !_isPageOpen
            ? Task.CompletedTask
            : LoadSectionAsync(_section, CancellationToken.None);
    }

    /// <summary>
    /// A load failed: the session may have ended, the terms may be outdated,
    /// or the error is worth showing.
    /// </summary>
    private async Task HandleLoadFailureAsync(Exception exception, long generation, string fallback)
    {
        // Failures from an older account are dropped, so they cannot end a newer session or show
        // its status.
        if (!IsCurrentGeneration(generation))
        {
            return;
        }

        // The session was revoked while the request was in flight: there is
        // only the sign-out state to show.
        if (!_client.HasStoredSession)
        {
            EndSession();
            return;
        }

        if (exception is FlashbackCloudClient.CloudRequestException cloud && cloud.Code == LegalAcceptanceRequiredCode)
        {
            MarkTermsOutdated();
            StatusText = TermsReviewText;
            return;
        }

        StatusText = CloudViewModel.FriendlyMessage(exception, fallback);

        if (_log is not null)
        {
            await _log.WriteAsync("WARN", fallback, exception);
        }
    }

    private void MarkTermsOutdated()
    {
        // The pattern matches only when a legal state exists and Current is true or null. An
        // unknown legal state is marked outdated too, and an already-false one is left alone, so
        // events aren't raised twice.
        if (_account?.Legal is not { Current: not false } legal)
        {
            return;
        }

        _account = _account with { Legal = legal with { Current = false } };
        RaiseAccountStateChanged();
        AccountChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The cloud refused the session: cancel the loads, clear the account
    /// state — in that order, so no load can repopulate the cleared lists after
    /// the clear — and let the host sign the user out.
    /// </summary>
    private void EndSession()
    {
        CancelLoads();
        ClearLists();
        RaiseAccountStateChanged();
        SessionEnded?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyProfile(CloudProfile profile)
    {
        if (_account is { } account)
        {
            _account = account with { Profile = profile };
        }

        RaiseAccountStateChanged();
        AccountChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RemoveCardsBy(string username)
    {
        foreach (ObservableCollection<CloudClipCardViewModel> source in new[] { Feed, SearchResults })
        {
            foreach (CloudClipCardViewModel card in source.Where(card => string.Equals(card.OwnerUsername, username, StringComparison.Ordinal)).ToList())
            {
                source.Remove(card);
            }
        }

        RaiseFeedStateChanged();
        RaiseSearchStateChanged();
    }

    private void RequireSocial()
    {
        if (!IsSignedIn)
        {
            throw new InvalidOperationException("Connect Flashback Cloud first.");
        }

        if (!IsSocialAvailable)
        {
            throw new InvalidOperationException("Profiles and friends aren't available right now.");
        }
    }

    private void RequireKind(CloudSocialPerson person, CloudSocialPersonKind kind)
    {
        ArgumentNullException.ThrowIfNull(person);

        if (person.Kind != kind)
        {
            throw new ArgumentException("That action doesn't apply to this row.", nameof(person));
        }

        RequireSocial();
    }

    /// <summary>
    /// Returns whether the section actually changed; a page opening on its
    /// current tab is a no-op.
    /// </summary>
    private bool SetSection(CloudSocialSection section)
    {
        // The explicit name is needed because the backing field's name is not the property the
        // page binds to.
        if (!SetProperty(ref _section, section, nameof(Section)))
        {
            return false;
        }

        OnPropertyChanged(nameof(IsMyClipsSection));
        OnPropertyChanged(nameof(IsFeedSection));
        OnPropertyChanged(nameof(IsFriendsSection));
        OnPropertyChanged(nameof(IsAccountSection));
        OnPropertyChanged(nameof(ShowsProfileCard));
        OnPropertyChanged(nameof(ShowsProfilePrompt));
        return true;
    }

    private bool IsCurrentGeneration(long generation) => !_disposed && generation == _accountGeneration();

    /// <summary>
    /// On top of the generation, this also checks the account id and social availability, so loads
    /// are dropped when the policy turns social off even if the account stays the same.
    /// </summary>
    private bool IsCurrent(long generation, string accountId) =>
        IsCurrentGeneration(generation)
        && string.Equals(_account?.Id, accountId, StringComparison.Ordinal)
        && IsSocialAvailable;

    private void SetBusy(int change)
    {
        // The count is clamped at zero, so an unmatched decrement can never leave it negative and
        // make IsBusy go wrong.
        _busyCount = Math.Max(0, _busyCount + change);
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CanAct));
    }

    private void CancelLoads()
    {
        _feedLoad.Cancel();
        _friendsLoad.Cancel();
        _searchLoad.Cancel();
        // Poster refreshes are cancelled along with the loads; their queue is cleared only with
        // the gated lists.
        _posterLoad.Cancel();
        IsLoadingFeed = false;
        IsLoadingFriends = false;
        IsSearching = false;
    }

    private void ClearLists()
    {
        Blocked.Clear();
        _blocksLoaded = false;
        ClearGatedLists();
        StatusText = null;
        AddFriendUsername = string.Empty;
        BlockUsername = string.Empty;
        SearchText = string.Empty;
    }

    /// <summary>
    /// Feed, friends and search content — everything behind the accepted
    /// terms.  Blocks stay and the action fields stay, so a refresh after
    /// accepting resumes where the user left off.
    /// </summary>
    private void ClearGatedLists()
    {
        Friends.Clear();
        IncomingRequests.Clear();
        OutgoingRequests.Clear();
        Feed.Clear();
        SearchResults.Clear();
        // The poster bookkeeping clears with the cards it was for, so the attempt limit and gone
        // set start fresh for the next account or after the terms are accepted.
        _posterRefreshQueue.Clear();
        _posterRefreshAttempts.Clear();
        _posterRefreshGone.Clear();
        _feedNext = null;
        _friendsNext = null;
        _searchNext = null;
        _searchQuery = null;
        _feedLoaded = false;
        _friendsLoaded = false;
        _hasSearched = false;

        RaiseFeedStateChanged();
        RaiseFriendsStateChanged();
        RaiseSearchStateChanged();
    }

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (T item in items)
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// Whether the typed name is the one an action ran with.
    /// </summary>
    private static bool MatchesUsername(string? typed, string? username) =>
        string.Equals(Canonical(typed), Canonical(username), StringComparison.Ordinal);

    /// <summary>
    /// Usernames are matched lower-cased; a "@" a user typed doesn't count as
    /// part of the name.
    /// </summary>
    private static string Canonical(string? value)
    {
        string trimmed = value?.Trim() ?? string.Empty;
        // Only one leading "@" is stripped: "@@bob" becomes "@bob". The result is lower-cased with
        // the invariant culture, so "Bob" and "bob" match everywhere.
        return (trimmed.StartsWith('@') ? trimmed[1..].TrimStart() : trimmed).ToLowerInvariant();
    }

    private static string SafeUsername(string? value)
    {
        return Canonical(value) is { Length: > 0 } name ? name : "that person";
    }

    /// <summary>
    /// Reduces a policy's website origin to <c>scheme://authority</c> for URL
    /// building: only plain HTTPS with no login part, path, query or fragment
    /// is kept; anything else falls back to the default.
    /// </summary>
    internal static string NormalizeWebOrigin(string? value) =>
        !string.IsNullOrWhiteSpace(value)
        && Uri.TryCreate(value.Trim(), UriKind.Absolute, out Uri? origin)
        && origin.Scheme == Uri.UriSchemeHttps
        && origin.UserInfo.Length == 0
        && origin.AbsolutePath.Length <= 1
        && origin.Query.Length == 0
        && origin.Fragment.Length == 0
            ? origin.GetLeftPart(UriPartial.Authority)
            : DefaultWebOrigin;

    private void RaiseAccountStateChanged()
    {
        OnPropertyChanged(nameof(Policy));
        OnPropertyChanged(nameof(Account));
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(IsSocialAvailable));
        OnPropertyChanged(nameof(IsTermsCurrent));
        OnPropertyChanged(nameof(NeedsTermsReview));
        OnPropertyChanged(nameof(CanUseSocial));
        OnPropertyChanged(nameof(CanAct));
        OnPropertyChanged(nameof(Profile));
        OnPropertyChanged(nameof(HasProfile));
        OnPropertyChanged(nameof(NeedsProfile));
        OnPropertyChanged(nameof(ProfileTitle));
        OnPropertyChanged(nameof(ProfileHandle));
        OnPropertyChanged(nameof(ProfileBio));
        OnPropertyChanged(nameof(ProfileAvatarUrl));
        OnPropertyChanged(nameof(ProfileInitial));
        OnPropertyChanged(nameof(IsProfileHidden));
        OnPropertyChanged(nameof(ProfileLockedText));
        OnPropertyChanged(nameof(CanChangePicture));
        OnPropertyChanged(nameof(WebOrigin));
        OnPropertyChanged(nameof(ProfileUrl));
        OnPropertyChanged(nameof(CollectionsUrl));
        OnPropertyChanged(nameof(ShowsProfileCard));
        OnPropertyChanged(nameof(ShowsProfilePrompt));
        OnPropertyChanged(nameof(ProfileSeed));
        OnPropertyChanged(nameof(ShowsWelcome));
        RaisePendingRequestsChanged();
    }

    private void RaisePendingRequestsChanged()
    {
        OnPropertyChanged(nameof(PendingFriendRequests));
        OnPropertyChanged(nameof(HasPendingFriendRequests));
        OnPropertyChanged(nameof(PendingFriendRequestsText));
    }

    private void RaiseFeedStateChanged()
    {
        OnPropertyChanged(nameof(IsFeedEmpty));
        OnPropertyChanged(nameof(HasMoreFeed));
    }

    private void RaiseFriendsStateChanged()
    {
        OnPropertyChanged(nameof(HasNoFriends));
        OnPropertyChanged(nameof(HasNoRequests));
        OnPropertyChanged(nameof(HasNoBlocks));
        OnPropertyChanged(nameof(HasMoreFriends));
        OnPropertyChanged(nameof(ShowsFriendsWelcome));
        OnPropertyChanged(nameof(ShowsAddFriendCard));
        OnPropertyChanged(nameof(ShowsNoRequestsLine));
        OnPropertyChanged(nameof(HasIncomingRequests));
        OnPropertyChanged(nameof(HasOutgoingRequests));
        OnPropertyChanged(nameof(HasFriends));
        OnPropertyChanged(nameof(HasFriendStep));
        OnPropertyChanged(nameof(FriendsCountText));
        OnPropertyChanged(nameof(IncomingCountText));
        RaisePendingRequestsChanged();
    }

    private void RaiseSearchStateChanged()
    {
        OnPropertyChanged(nameof(HasNoSearchResults));
        OnPropertyChanged(nameof(HasSearchResults));
        OnPropertyChanged(nameof(HasMoreSearchResults));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before the clear, so generation checks on loads still running already
        // fail and they write nothing back.
        _disposed = true;

        CancelLoads();
        ClearLists();
    }

    private sealed class LoadSlot
    {
        private CancellationTokenSource? _current;

        public Load Begin(CancellationToken outer)
        {
            CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(outer);
            // Begin cancels whatever load held the slot before, so a second Begin on the same slot
            // supersedes the first; the caller's own token is linked, so cancelling it cancels
            // this load too.
            Cancel(Interlocked.Exchange(ref _current, source));
            return new Load(source);
        }

        /// <summary>
        /// Releases the load's source; returns whether it was still current.
        /// </summary>
        public bool End(Load load)
        {
            // Only the load still in the slot clears it; a superseded load's End leaves the newer
            // source in place and returns false, so the loading flag stays raised for the newer
            // load.
            bool current = Interlocked.CompareExchange(ref _current, null, load.Source) == load.Source;
            // The source is disposed even when it was superseded: its replacement already
            // cancelled it, and nothing reads this token after End.
            load.Source.Dispose();
            return current;
        }

        public void Cancel()
        {
            // Swapping null in first means a load ending afterwards finds its source gone and
            // reports itself as no longer current.
            Cancel(Interlocked.Exchange(ref _current, null));
        }

        private static void Cancel(CancellationTokenSource? source)
        {
            try
            {
                source?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // A concurrent End() released it first, which is the same
                // outcome as winning the exchange.
            }
        }
    }

    private readonly record struct Load(CancellationTokenSource Source)
    {
        public CancellationToken Token => Source.Token;

        public bool IsCancellationRequested => Source.IsCancellationRequested;
    }

    private readonly Dictionary<string, long> _posterRefreshAttempts = new(StringComparer.Ordinal);

    private readonly HashSet<string> _posterRefreshGone = new(StringComparer.Ordinal);

    private readonly Queue<string> _posterRefreshQueue = new();

    private bool _isRefreshingPosters;

    private Task _posterRefresh = Task.CompletedTask;

    private readonly LoadSlot _posterLoad = new();

    internal const int MaximumPosterRefreshes = 30;

    internal static readonly TimeSpan PosterRefreshMinimumInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// This is called when a card's poster URL is refused, to fetch a fresh card. Every card
    /// showing that URL is refreshed, whether in the feed or in search.
    /// </summary>
    public Task RefreshRefusedPosterAsync(string? url)
    {
        if (!CanLoad || !IsTermsCurrent || string.IsNullOrWhiteSpace(url))
        {
            return Task.CompletedTask;
        }

        List<string> cards = Feed.Concat(SearchResults)
            .Where(card => string.Equals(card.PosterUrl, url, StringComparison.Ordinal))
            .Select(card => card.Id)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (cards.Count == 0)
        {
            return Task.CompletedTask;
        }

        long now = _time.GetTimestamp();
        // Attempts older than five minutes expire first, so a clip can be retried after the
        // interval. At most 30 clips stay in the attempt window, and the rest are skipped until
        // entries expire.
        foreach (string clipId in _posterRefreshAttempts
                     .Where(attempt => _time.GetElapsedTime(attempt.Value, now) >= PosterRefreshMinimumInterval)
                     .Select(attempt => attempt.Key).ToList())
        {
            _posterRefreshAttempts.Remove(clipId);
        }

        foreach (string clipId in cards)
        {
            // Clips the server answered 403 or 404 for are never retried until the gated lists are
            // cleared.
            if (_posterRefreshGone.Contains(clipId)
                || _posterRefreshAttempts.ContainsKey(clipId)
                || _posterRefreshAttempts.Count >= MaximumPosterRefreshes)
            {
                continue;
            }

            _posterRefreshAttempts[clipId] = now;
            _posterRefreshQueue.Enqueue(clipId);
        }

        // Only one drain runs at a time. Later calls just add to the queue and get the task that
        // is already running.
        if (_posterRefreshQueue.Count > 0 && !_isRefreshingPosters)
        {
            _posterRefresh = RefreshQueuedPostersAsync();
        }

        return _posterRefresh;
    }

    private async Task RefreshQueuedPostersAsync()
    {
        _isRefreshingPosters = true;
        Load load = _posterLoad.Begin(CancellationToken.None);

        try
        {
            // The loop rechecks before every clip, so a closed page, outdated terms or a cancelled
            // slot stops it without fetching more.
            while (_posterRefreshQueue.TryDequeue(out string? clipId) && CanLoad && IsTermsCurrent && !load.IsCancellationRequested)
            {
                long generation = _accountGeneration();
                string accountId = _account!.Id;
                CloudClipCard fresh;
                try
                {
                    fresh = await _client.GetClipCardAsync(clipId, load.Token);
                }
                catch (OperationCanceledException) when (load.IsCancellationRequested)
                {
                    return;
                }
                catch (FlashbackCloudClient.CloudRequestException exception) when (exception.Code == LegalAcceptanceRequiredCode)
                {
                    if (IsCurrentGeneration(generation))
                    {
                        MarkTermsOutdated();
                    }

                    return;
                }
                catch (FlashbackCloudClient.CloudRequestException exception) when (exception.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
                {
                    if (IsCurrent(generation, accountId))
                    {
                        _posterRefreshGone.Add(clipId);
                    }

                    continue;
                }
                catch (Exception exception) when (CloudViewModel.IsExpectedFailure(exception))
                {
                    if (!IsCurrentGeneration(generation))
                    {
                        break;
                    }

                    if (!_client.HasStoredSession)
                    {
                        EndSession();
                        return;
                    }

                    if (_log is not null)
                    {
                        await _log.WriteAsync("WARN", "Flashback couldn't refresh a friend's clip preview.", exception);
                    }

                    return;
                }

                if (!IsCurrent(generation, accountId) || load.IsCancellationRequested)
                {
                    break;
                }

                // A response for a different id is ignored, so a card is only updated with its own
                // clip.
                if (string.Equals(fresh.Id, clipId, StringComparison.Ordinal))
                {
                    foreach (CloudClipCardViewModel card in Feed.Concat(SearchResults).Where(card => string.Equals(card.Id, clipId, StringComparison.Ordinal)).ToList())
                    {
                        card.Update(fresh);
                    }
                }
            }
        }
        finally
        {
            // Whatever is still queued when the drain stops is dropped. Its attempt stamps remain,
            // so those clips wait out the interval before trying again.
            _posterRefreshQueue.Clear();
            _posterLoad.End(load);
            _isRefreshingPosters = false;
        }
    }
}
