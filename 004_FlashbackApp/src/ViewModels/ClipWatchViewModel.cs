using System.ComponentModel;
using System.IO;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.ViewModels;

/// <summary>The "Watch a clip" logic, so it can be tested without a window. The playback window reports
/// how far the clip has played and what it could not play; this decides how that window behaves.</summary>
public sealed class ClipWatchViewModel : ObservableObject, IDisposable
{
    /// <summary>A clip always has an address worth trying; this is only for one that could not be read.</summary>
    internal const string UnavailableText = "This clip isn't available anymore.";

    /// <summary>The one reason a fresh address comes back that still will not play, used when it cannot
    /// be refreshed and there is nothing else to open.</summary>
    internal const string PlaybackFailedText = "Flashback can't play this clip here, and it has no page on clipsite.example you can open. Try again later.";

    /// <summary>A clip the viewer owns but cannot play here is still theirs to keep, so the
    /// page points at the save option rather than leaving them nowhere.</summary>
    internal const string OwnPlaybackFailedText = "Flashback can't play this clip here. Download it to watch it on this PC.";

    /// <summary>A clip this viewer does not own but that has a page they can open.</summary>
    internal const string OpenOnWebFailedText = "Flashback can't play this clip here. Open it on clipsite.example to watch it.";

    /// <summary>Refresh once an address is within this many seconds of going stale, so playback is
    /// never interrupted by the address going out from under it.</summary>
    public static readonly TimeSpan RefreshLead = TimeSpan.FromSeconds(60);

    /// <summary>How long to wait before trying a failed refresh again, so a dead address does not turn
    /// into a request for every frame the player asks about.</summary>
    public static readonly TimeSpan RefreshRetryDelay = TimeSpan.FromSeconds(15);

    private readonly string _clipId;
    private readonly Func<string, CancellationToken, Task<CloudClipCard>> _fetchCard;
    private readonly Func<CloudClipCardViewModel, string, CancellationToken, Task>? _toggleReaction;
    private readonly Uri _apiOrigin;
    private readonly TimeProvider _time;
    private readonly bool _isOwnClip;
    private readonly bool _webSignIn;
    private readonly CancellationTokenSource _lifetime = new();

    private CloudClipCardViewModel? _card;
    private Uri? _mediaSource;
    private long _mediaVersion;
    private TimeSpan _resumePosition;
    private bool _isPlaybackStarted;
    private bool _isLoading;
    private bool _isRefreshing;
    private long _nextRefreshAttempt;
    private string? _errorText;
    private string? _reactionError;
    private bool _playbackFailed;
    // Recovering asks the API again, so one clip whose page cannot be played this way does not turn into a
    // flood of requests as it retries and fails the same way.
    private bool _canRecover = true;
    private bool _disposed;

    public ClipWatchViewModel(
        string clipId,
        Func<string, CancellationToken, Task<CloudClipCard>> fetchCard,
        Func<CloudClipCardViewModel, string, CancellationToken, Task>? toggleReaction = null,
        Uri? apiOrigin = null,
        TimeProvider? time = null,
        bool webSignIn = false)
        : this(clipId, fetchCard, toggleReaction, apiOrigin, time, webSignIn, isOwnClip: true)
    {
    }

    /// <summary>Watches a clip from the feed or a search, someone else's: it starts from the card
    /// already shown, without the owner's controls.</summary>
    public ClipWatchViewModel(
        CloudClipCardViewModel card,
        Func<string, CancellationToken, Task<CloudClipCard>> fetchCard,
        Func<CloudClipCardViewModel, string, CancellationToken, Task>? toggleReaction = null,
        Uri? apiOrigin = null,
        TimeProvider? time = null,
        bool webSignIn = false)
        : this(card?.Id ?? throw new ArgumentNullException(nameof(card)), fetchCard, toggleReaction, apiOrigin, time, webSignIn, isOwnClip: false)
    {
        _card = card;
    }

    // The owner's own clip is this engine's first true consumer. A clip they can watch but do not own
    // is the same player and the same media address, just without the controls that belong to owning it.
    private ClipWatchViewModel(
        string clipId,
        Func<string, CancellationToken, Task<CloudClipCard>> fetchCard,
        Func<CloudClipCardViewModel, string, CancellationToken, Task>? toggleReaction,
        Uri? apiOrigin,
        TimeProvider? time,
        bool webSignIn,
        bool isOwnClip)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clipId);

        _clipId = clipId;
        _fetchCard = fetchCard ?? throw new ArgumentNullException(nameof(fetchCard));
        _toggleReaction = toggleReaction;
        _apiOrigin = apiOrigin ?? FlashbackCloudClient.DefaultApiOrigin;
        _time = time ?? TimeProvider.System;
        _webSignIn = webSignIn;
        _isOwnClip = isOwnClip;
    }

    /// <summary>Raised when the player has to be pointed at a new address — a move to a different clip, or
    /// an address refreshed on the clip it is already playing.</summary>
    public event EventHandler? MediaSourceChanged;

    public CloudClipCardViewModel? Card => _card;
    public string ClipId => _clipId;
    public string Title => _card?.Title ?? "Loading clip…";
    public string WindowTitle => _card is not null ? $"{_card.Title} - Flashback" : "Watch - Flashback";

    public bool IsImage => _card?.IsImage == true;

    public bool IsVideo => _card is not null && !_card.IsImage;

    /// <summary>The address to point the player at; null until one is loaded.</summary>
    public Uri? MediaSource => _mediaSource;

    /// <summary>The same address as <see cref="MediaSource"/>, for the window to bind the image to;
    /// null for a video, which <see cref="MediaSource"/> already covers.</summary>
    public string? ImageUrl => IsImage ? _mediaSource?.OriginalString : null;

    /// <summary>Changes with every new address, so the window knows to reload the player
    /// rather than only to re-read the position.</summary>
    public long MediaVersion => _mediaVersion;
    public TimeSpan ResumePosition => _resumePosition;
    public bool CanPlay => _mediaSource is not null && _errorText is null;

    /// <summary>True while there is no card, for a still image, and for a video until playback has started.
    /// Video posters remain visual context only and must not masquerade as the media being watched.</summary>
    public bool IsPosterVisible => _card is null || IsImage || !_isPlaybackStarted;
    public string? PosterUrl => IsVideo && !_isPlaybackStarted ? _card!.PosterUrl : null;

    /// <summary>A still clip delivered without a remote poster still has a viewer-visible image on the
    /// web. Native uses one bundled placeholder, rather than faking a black frame per clip.</summary>
    public bool ShowsPlaceholderPoster => IsPosterVisible && (IsImage ? ImageUrl is null : _card?.PosterUrl is null);

    /// <summary>True only after this instance has observed the player leaving the loading state.</summary>
    public bool IsPlaybackStarted => _isPlaybackStarted;

    /// <summary>The bar shows reactions only for someone who is allowed to react; a clip left without them
    /// is left without the row rather than with buttons that do nothing.</summary>
    public bool ShowsReactions => _card?.ShowsReactions == true && _toggleReaction is not null;

    /// <summary>True when the viewer owns the clip they are watching — the mode this engine was built for.
    /// False when they are watching someone else's, so the chrome shows no owner controls.</summary>
    public bool IsOwnClip => _isOwnClip;

    /// <summary>
    /// The page opens when the card has a non-empty page address and either the audience admits
    /// anyone with the link or the viewer signs in on the web.
    /// </summary>
    public bool CanOpenOnWeb => _card is { PageUrl.Length: > 0 }
        && (_card.Audience is { } audience && CloudAudience.OpensForAnyoneWithLink(audience) || _webSignIn);
    public string? PageUrl => CanOpenOnWeb ? _card!.PageUrl : null;

    /// <summary>The one address worth handing someone: their own first. Unlike the web page's toolbar this
    /// covers every clip and every audience, because the playback window is one surface that opens the
    /// same clips the rest of the app lists.</summary>
    public string? LinkUrl => _isOwnClip ? _card?.ShareUrl : _card?.LinkUrl;
    public bool CanCopyLink => LinkUrl is not null;

    /// <summary>The clips page's own rule, so the two cannot disagree about whether a copy button is shown.</summary>
    public bool ShowsCopyLink => _card is not null && (CanCopyLink || !_isOwnClip && _card.ShowsCopyLink);
    public string CopyLinkToolTip => CanCopyLink ? "Copy this clip's link" : _card?.CopyLinkToolTip ?? string.Empty;

    public string AudienceText => _card?.AudienceText ?? string.Empty;
    public string AudienceGlyph => _card?.Audience is { } audience ? CloudClipRow.GlyphFor(audience) : string.Empty;

    /// <summary>Saving is offered only for the viewer's own clip, and only once the player has failed on it.</summary>
    public bool CanDownload => _isOwnClip && _playbackFailed && _card is not null;

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public string? ErrorText
    {
        get => _errorText;
        private set
        {
            // SetProperty returns false for an unchanged value, so setting the same text twice
            // raises nothing and leaves _playbackFailed as it was.
            if (!SetProperty(ref _errorText, value))
                return;

            // Saving is the one step the page cannot offer for a format it cannot play, so it is only ever
            // available for the player's own error rather than for one the clip simply has gone missing behind.
            _playbackFailed = value is PlaybackFailedText or OwnPlaybackFailedText or OpenOnWebFailedText;
            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(CanPlay));
            OnPropertyChanged(nameof(CanDownload));
        }
    }

    public bool HasError => _errorText is not null;

    /// <summary>Kept off <see cref="ErrorText"/> so a failed reaction save does not overwrite the
    /// playback error, and the two messages can coexist.</summary>
    public string? ReactionError
    {
        get => _reactionError;
        private set
        {
            if (SetProperty(ref _reactionError, value))
                OnPropertyChanged(nameof(HasReactionError));
        }
    }

    public bool HasReactionError => _reactionError is not null;

    /// <summary>True once the current address is close enough to going stale that playback should not be
    /// continued on it. The window checks this on a timer, so playback is handed to a fresh address
    /// before the old one stops working rather than after.</summary>
    public bool NeedsRefresh =>
        !_disposed &&
        _card is not null &&
        !_isRefreshing &&
        _errorText is null &&
        _card.MediaExpiresWithin(RefreshLead) &&
        _time.GetTimestamp() >= _nextRefreshAttempt;

    /// <summary>Loads the clip once; it refreshes its own address from then on. A card that is already
    /// expired is loaded again rather than played from.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // A card still fresh beyond the lead is not fetched again; LoadAsync only reports
        // unavailability if it never got an address.
        if (_card is not null && !_card.MediaExpiresWithin(RefreshLead))
        {
            if (_mediaSource is null)
                ErrorText = UnavailableText;

            return;
        }

        IsLoading = true;

        try
        {
            await RefreshCardAsync(TimeSpan.Zero, cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Refreshes the address if it has gone stale or is about to, keeping the position so playback
    /// carries on from where it was rather than restarting. Returns true when a new address was applied.</summary>
    public async Task<bool> RefreshIfExpiringAsync(TimeSpan position, CancellationToken cancellationToken = default)
    {
        if (!NeedsRefresh)
            return false;

        return await RefreshCardAsync(position, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// A player that refuses the current address is only worth one fresh one: after that, the clip's page
    /// is offered or the failure is shown rather than asking again on every failure.
    /// </summary>
    public async Task<ClipPlaybackRecovery> RecoverFromPlaybackFailureAsync(TimeSpan position, CancellationToken cancellationToken = default)
    {
        // No address, or an error already shown, means there is nothing to recover; the window
        // gets None and does nothing further.
        if (_disposed || _mediaSource is null || _errorText is not null)
            return ClipPlaybackRecovery.None;

        if (_canRecover)
        {
            // Cleared before the await so a second failure reported during the refresh goes
            // straight to the page or error branch instead of fetching again.
            _canRecover = false;

            var refreshed = await RefreshCardAsync(position, cancellationToken, force: true).ConfigureAwait(true);

            // Checked after the await because the window may have closed while the fetch ran.
            if (_disposed)
                return ClipPlaybackRecovery.None;

            // The refresh itself produced an error, such as the clip going private, and that
            // message wins over the playback one.
            if (_errorText is not null)
                return ClipPlaybackRecovery.ShowError;

            // A refresh that did not change the address falls through, since retrying the same
            // address would fail the same way.
            if (refreshed)
                return ClipPlaybackRecovery.Retry;
        }

        // A still-current address that will not play may still have a page behind it where the viewer
        // can watch it, and that is a better answer than telling the viewer it is unavailable.
        if (CanOpenOnWeb)
            return ClipPlaybackRecovery.OpenOnWeb;

        // Reached when recovery was already spent or yielded nothing new and there is no page to
        // open.
        ErrorText = _isOwnClip ? OwnPlaybackFailedText : PlaybackFailedText;
        return ClipPlaybackRecovery.ShowError;
    }

    /// <summary>
    /// The player gave up. What it is worth saying depends on what happened — an address that had gone
    /// stale was handled as expiry before anything raises this, so what is left is the player objecting
    /// to a current address, and offering to refresh a clip that has not actually stopped working points
    /// at the wrong problem.
    /// </summary>
    public void ShowCantPlay()
    {
        if (_disposed || _errorText is not null)
            return;

        // Page first, then ownership: a viewer with a page is sent there even for their own clip,
        // which also leaves CanDownload true for them.
        ErrorText = CanOpenOnWeb ? OpenOnWebFailedText : _isOwnClip ? OwnPlaybackFailedText : PlaybackFailedText;
    }

    /// <summary>
    /// Picks this clip's address up again and re-arms recovery. Used when only the player objected rather
    /// than this instance: every playback window is its own instance, so one window hitting a player whose
    /// decoder does not support the file says nothing to another. The fetch always happens and the
    /// address is applied again even when it has not changed.
    /// </summary>
    public async Task<bool> ReloadAsync(TimeSpan position, CancellationToken cancellationToken = default)
    {
        if (_disposed)
            return false;

        // Re-armed before fetching so the next player failure after this reload gets its own one
        // refresh.
        _canRecover = true;
        return await RefreshCardAsync(position, cancellationToken, force: true).ConfigureAwait(true);
    }

    /// <summary>
    /// Called when the player has opened the current source. A later player failure can restart the
    /// recovery path for this instance.
    /// </summary>
    public void MarkMediaOpened()
    {
        // Recovery is re-armed only once a source actually opens, so an address that never opens
        // cannot loop through refreshes.
        _canRecover = true;
        MarkPlaybackStarted();
    }

    /// <summary>Called once by the native playback window after its player reports readiness.</summary>
    public void MarkPlaybackStarted()
    {
        // Idempotent, so repeated readiness reports raise the poster properties only once.
        if (_isPlaybackStarted)
            return;

        _isPlaybackStarted = true;
        RaisePosterChanged();
    }

    /// <summary>Toggles one of the viewer's own relationships with this clip, the same toggle the clips page
    /// makes: reacting and setting it again takes the reaction back off. A clip left without the row simply
    /// does nothing, so the control need not know whether it was disabled.</summary>
    public async Task ToggleReactionAsync(string reaction, CancellationToken cancellationToken = default)
    {
        if (_card is null || _toggleReaction is null)
            return;

        // Cleared before the attempt so a stale message does not sit beside a toggle that then
        // succeeds.
        ReactionError = null;

        try
        {
            await _toggleReaction(_card, reaction, cancellationToken).ConfigureAwait(true);
        }
        catch (CloudTermsNotAcceptedException)
        {
            // The sign-in flow owns asking for consent and saying so when it is declined; echoing its
            // instruction back here would show the same sentence twice.
        }
        catch (Exception exception) when (CloudViewModel.IsExpectedFailure(exception) && !cancellationToken.IsCancellationRequested)
        {
            ReactionError = CloudViewModel.FriendlyMessage(exception, "Flashback couldn't save your reaction.");
        }
    }

    private async Task<bool> RefreshCardAsync(TimeSpan position, CancellationToken cancellationToken, bool force = false)
    {
        // A second refresh while one is in flight returns false rather than queueing, so a timer
        // tick and a recovery cannot fetch at the same time; a recovery that loses this race
        // reports no new address.
        if (_disposed || _isRefreshing)
            return false;

        _isRefreshing = true;
        // Linked with the instance lifetime, so Dispose cancels a fetch that a caller's token
        // would have let run.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);

        try
        {
            var card = await _fetchCard(_clipId, linked.Token).ConfigureAwait(true);

            // Dispose may have run while awaiting; nothing is applied to a torn-down instance, and
            // the finally still resets the guard.
            if (_disposed)
                return false;

            // The route is the clip; a card that names another one is refused rather than played.
            if (!string.Equals(card.Id, _clipId, StringComparison.Ordinal))
                throw new InvalidDataException("Flashback Cloud returned a different clip.");

            // The first card is built with the sign-in flag and time provider and subscribed once;
            // Dispose unsubscribes it.
            if (_card is null)
            {
                // Only the first of these is rebuilt. The chrome binds to this one instance once, and the
                // window keeps a reference to it, so replacing it after a refresh would orphan every
                // control already bound here while the next refresh quietly began driving a new set.
                _card = new CloudClipCardViewModel(card, _apiOrigin, _time, _webSignIn);
                _card.PropertyChanged += OnCardChanged;
            }
            else
            {
                _card.Update(card);
            }

            // An address outside the trusted rule is handled exactly like a missing one.
            var source = TrustedSource(_card.MediaUrl);
            if (source is null)
            {
                // Nothing to play something else onto: a page may still carry an image or a teaser a card
                // can show, but it cannot stand in for the media itself.
                SetSource(null, position);
                ErrorText = UnavailableText;
                return false;
            }

            // A forced refresh re-applies the same address, bumping MediaVersion so the player
            // reloads even when the server hands back the identical string.
            var changed = force || !string.Equals(source.OriginalString, _mediaSource?.OriginalString, StringComparison.Ordinal);
            if (changed)
                SetSource(source, position);

            // Any successful load clears an earlier error, including a playback failure text,
            // which also withdraws CanDownload.
            ErrorText = null;
            RaiseCardChanged();
            return changed;
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
            return false;
        }
        catch (FlashbackCloudClient.CloudRequestException exception)
            when (exception.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound)
        {
            // Someone else's clip can go private, or stop being reachable, after we listed it. Playback
            // keeps the page's own word for that rather than looking like a network fault.
            SetSource(null, position);
            ErrorText = UnavailableText;
            RaiseCardChanged();
            return false;
        }
        catch (Exception exception) when (CloudViewModel.IsExpectedFailure(exception))
        {
            // A clip that has played is left playing rather than erased by a failed refresh, because the
            // unplayed stretch can still be read from where it is.
            if (_card is null || _mediaSource is null)
                ErrorText = CloudViewModel.FriendlyMessage(exception, "Flashback couldn't load this clip.");

            return false;
        }
        finally
        {
            // The next refresh is allowed 15 seconds of timestamp ticks from now, e.g. 15 × a
            // frequency of 10,000,000 adds 150,000,000 ticks; this runs after every attempt,
            // successful or not, so NeedsRefresh stays false for that stretch either way.
            _nextRefreshAttempt = _time.GetTimestamp() + (long)(RefreshRetryDelay.TotalSeconds * _time.TimestampFrequency);
            // Cleared only after the retry time is set, so the re-announced NeedsRefresh below
            // already sees both the new time and the freed guard.
            _isRefreshing = false;
            OnPropertyChanged(nameof(NeedsRefresh));
        }
    }

    private void SetSource(Uri? source, TimeSpan position)
    {
        _mediaSource = source;
        // A negative position is clamped to zero so the player is never asked to seek before the
        // start.
        _resumePosition = position < TimeSpan.Zero ? TimeSpan.Zero : position;
        // Bumped on every call, including a clear, so each distinct application is visible to the
        // window even with an equal address.
        _mediaVersion++;

        OnPropertyChanged(nameof(MediaSource));
        OnPropertyChanged(nameof(ImageUrl));
        OnPropertyChanged(nameof(MediaVersion));
        OnPropertyChanged(nameof(ResumePosition));
        OnPropertyChanged(nameof(CanPlay));

        // Kept narrow on purpose: this fires for a refresh as well as a change of clip, and the only thing
        // that has to be told about a new source is the player — the version above triggers that. Reacting
        // to it like a move to another clip would reset the seek and reach back into the window that owns
        // this instance as an ordinary one.
        if (source is not null)
            MediaSourceChanged?.Invoke(this, EventArgs.Empty);
    }

    // The same rule the clips page uses before it will open an address: a trusted media address only. A
    // source outside it is never bound to the player, even though the card itself is still shown.
    private Uri? TrustedSource(string? url)
    {
        if (!FlashbackCloudClient.IsTrustedMediaUrl(url, _apiOrigin))
            return null;

        return Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri : null;
    }

    // Any change on the card re-announces whether the reaction row is shown, so the bar reflects it
    // without waiting for the next refresh.
    private void OnCardChanged(object? sender, PropertyChangedEventArgs e) => OnPropertyChanged(nameof(ShowsReactions));

    private void RaiseCardChanged()
    {
        OnPropertyChanged(nameof(Card));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(WindowTitle));
        OnPropertyChanged(nameof(IsImage));
        OnPropertyChanged(nameof(IsVideo));
        OnPropertyChanged(nameof(ShowsReactions));
        OnPropertyChanged(nameof(CanOpenOnWeb));
        OnPropertyChanged(nameof(PageUrl));
        OnPropertyChanged(nameof(LinkUrl));
        OnPropertyChanged(nameof(CanCopyLink));
        OnPropertyChanged(nameof(ShowsCopyLink));
        OnPropertyChanged(nameof(CopyLinkToolTip));
        OnPropertyChanged(nameof(CanDownload));
        OnPropertyChanged("ShowsVisibility");
        OnPropertyChanged(nameof(AudienceText));
        OnPropertyChanged(nameof(AudienceGlyph));
        RaisePosterChanged();
    }

    private void RaisePosterChanged()
    {
        OnPropertyChanged(nameof(IsPlaybackStarted));
        OnPropertyChanged(nameof(IsPosterVisible));
        OnPropertyChanged(nameof(PosterUrl));
        OnPropertyChanged(nameof(ShowsPlaceholderPoster));
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        // Cancelling first aborts any fetch in flight through the linked token before the source
        // is disposed.
        _lifetime.Cancel();
        _lifetime.Dispose();

        if (_card is not null)
            _card.PropertyChanged -= OnCardChanged;
    }
}
