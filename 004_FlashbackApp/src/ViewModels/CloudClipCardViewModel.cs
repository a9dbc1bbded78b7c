using System.Collections.Generic;
using System.Linq;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.ViewModels;

public sealed class CloudClipCardViewModel : ObservableObject
{
    private readonly TimeProvider _time;
    private readonly Uri _apiOrigin;
    private readonly List<CloudReactionToggle> _reactions;
    private CloudClipCard _card;
    private readonly bool _webSignIn;
    private bool _isReacting;

    /// <summary>
    /// Wraps one shared clip for display; only the card and its reaction toggles change after
    /// construction, and always as a copy of the same clip.
    /// </summary>
    public CloudClipCardViewModel(
        CloudClipCard card,
        Uri? apiOrigin = null,
        TimeProvider? time = null,
        bool webSignIn = false)
    {
        ArgumentNullException.ThrowIfNull(card);
        _card = card;
        _apiOrigin = apiOrigin ?? FlashbackCloudClient.DefaultApiOrigin;
        _time = time ?? TimeProvider.System;
        _webSignIn = webSignIn;
        // One toggle per entry in the fixed set, built once, so bindings to a toggle survive every
        // later update of the card.
        _reactions = CloudReactionToggle.All.Select(definition => new CloudReactionToggle(definition)).ToList();
        ApplyReactionState(card.Reactions, card.MyReactions);
    }

    public CloudClipCard Card => _card;

    public string Id => _card.Id;

    public string Title => string.IsNullOrWhiteSpace(_card.Title) ? "Untitled clip" : _card.Title;

    public bool IsImage => _card.IsImage;

    public bool IsVideo => !_card.IsImage;

    public string GameName => _card.GameName;

    public bool HasOwner => _card.Owner is not null;

    public string? OwnerUsername => _card.Owner?.Username;

    /// <summary>"@username", or empty when there is no owner.</summary>
    public string OwnerHandle => _card.Owner is { } owner ? "@" + owner.Username : string.Empty;

    /// <summary>The display name, falling back to the handle, or empty when there is no owner.</summary>
    public string OwnerName => _card.Owner is { } owner
        ? string.IsNullOrWhiteSpace(owner.DisplayName) ? "@" + owner.Username : owner.DisplayName
        : string.Empty;

    /// <summary>True when <see cref="OwnerName"/> is a display name rather than already the handle.</summary>
    public bool ShowsOwnerHandle => _card.Owner is { } owner && !string.IsNullOrWhiteSpace(owner.DisplayName);

    public string? OwnerAvatarUrl => TrustedOrNull(_card.Owner?.AvatarUrl);

    public string OwnerInitial => Initial(_card.Owner?.DisplayName, _card.Owner?.Username);

    public string? PosterUrl => TrustedOrNull(_card.PosterUrl);

    public bool HasPoster => PosterUrl is not null;

    public bool ShowsPlaceholderPoster => PosterUrl is null;

    /// <summary>The endpoint to stream from - see <see cref="MediaExpiresAt"/>.</summary>
    public string? MediaUrl => TrustedOrNull(_card.MediaUrl);

    public DateTimeOffset? MediaExpiresAt => _card.MediaExpiresAt;

    public string PageUrl => _card.PageUrl;

    /// <summary>The short link to share.</summary>
    public string ShareUrl => _card.ShareUrl;

    /// <summary>
    /// Whether the website can show this clip to the person viewing it: everyone for a clip that opens for
    /// anyone with the link, and otherwise only when signing in on the website is available.
    /// </summary>
    public bool CanOpenOnWeb => !string.IsNullOrWhiteSpace(_card.PageUrl) && (Audience is not { } audience || CloudAudience.OpensForAnyoneWithLink(audience) || _webSignIn);

    public string OpenOnWebToolTip => !CanOpenOnWeb
        ? !string.IsNullOrWhiteSpace(_card.PageUrl)
            ? "Friends clips open on clips.example only for signed-in friends, and signing in there isn't open yet. Watch it in Flashback instead."
            : "This clip has no page on clips.example."
        : "Open on clips.example";

    public string WatchMenuText => WatchTextFor(IsImage);

    internal static string WatchTextFor(bool image) => image ? "View in Flashback" : "Watch in Flashback";

    public CloudClipAudience? Audience => CloudAudience.TryParse(_card.Audience, out var parsed) ? parsed : null;

    /// <summary>
    /// The link to copy, or null when there is nothing worth handing around.
    /// </summary>
    public string? LinkUrl
    {
        get
        {
            // Only an audience open to anyone with the link yields a link, and an unparsed
            // audience never does.
            if (Audience is { } audience && CloudAudience.OpensForAnyoneWithLink(audience)
                && !string.IsNullOrWhiteSpace(_card.PageUrl))
            {
                return _card.PageUrl;
            }

            return null;
        }
    }

    public bool CanCopyLink => LinkUrl is not null;

    /// <summary>True when there is a link, or when there is none for a perfectly usable reason that the button explains.</summary>
    public bool ShowsCopyLink => CanCopyLink || Audience == CloudClipAudience.Friends;

    public string CopyLinkToolTip => !CanCopyLink
        ? Audience != CloudClipAudience.Friends
            ? "This clip has no link to share."
            : !HasOwner
                ? "Only the owner's friends can open this clip, so it has no link to share."
                : "Only " + OwnerName + "'s friends can open this clip, so it has no link to share."
        : "Copy this clip's link";

    public string AudienceText => Audience is { } audience ? CloudAudience.DisplayName(audience) : string.Empty;

    public IReadOnlyList<string> Tags => _card.Tags ?? Array.Empty<string>();

    public bool HasTags => Tags.Count > 0;

    public string TagsText => string.Join("  ", Tags.Select(tag => "#" + tag));

    public string TimeAgoText => DescribeAge(_card.SharedAt ?? _card.CreatedAt, _time.GetUtcNow());

    /// <summary>
    /// Screenshots and zero or negative lengths show no duration, so that part is dropped from the
    /// joined detail line.
    /// </summary>
    public string DurationText => !IsImage && _card.DurationMs > 0
        ? FormatDuration(TimeSpan.FromMilliseconds(_card.DurationMs))
        : string.Empty;

    public string DetailText => string.Join(" · ", new[] { GameName, TimeAgoText, DurationText }.Where(part => part.Length > 0));

    public string ViewsText => _card.Views is { } views
        ? views == 1 ? "1 view" : views.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " views"
        : string.Empty;

    /// <summary>
    /// Whether the API attached reactions at all. A disabled clip comes back with null counts - not counts of
    /// zero - and the right thing to say about it is nothing, not "no reactions".
    /// </summary>
    public bool ShowsReactions => _card.ReactionsEnabled == true && _card.Reactions is not null;

    public IReadOnlyList<CloudReactionToggle> Reactions => _reactions;

    /// <summary>True while a change is in flight, so the row does not take a second one over the first.</summary>
    public bool IsReacting
    {
        get => _isReacting;
        internal set
        {
            // Toggles are flipped only when the flag actually changes, so setting the same value
            // twice leaves them alone.
            if (SetProperty(ref _isReacting, value))
            {
                foreach (var toggle in _reactions)
                {
                    toggle.IsEnabled = !value;
                }
            }
        }
    }

    public bool IsMine(string reaction) => _reactions.Any(toggle => toggle.Id == reaction && toggle.IsMine);

    /// <summary>Up to three non-empty reactions in short form - "🔥 2" - for the thumbnail, most used first.</summary>
    public string ReactionSummaryText => ShowsReactions
        ? string.Join("  ·  ", _reactions.Where(reaction => reaction.Count > 0).OrderByDescending(reaction => reaction.Count).Take(3).Select(reaction => reaction.Emoji + " " + reaction.CountText))
        : string.Empty;

    public bool HasReactionSummary => ReactionSummaryText.Length > 0;

    /// <summary>
    /// The non-empty reactions spelled out - "2 Fire, 1 Laughing" - so a screen reader announces what was just
    /// chosen instead of reading the symbols. Most used first, to match the short form next to it.
    /// </summary>
    public string ReactionSummaryName => HasReactionSummary
        ? string.Join(", ",
            _reactions.Where(reaction => reaction.Count > 0)
                .OrderByDescending(reaction => reaction.Count)
                .Select(reaction => reaction.CountText + " " + reaction.Name))
        : string.Empty;

    public string CardMetaText => string.Join(" · ", new[] { GameName, TimeAgoText, ViewsText }.Where(part => part.Length > 0));

    public string PlaceholderLabel => IsImage ? "SCREENSHOT" : Audience == CloudClipAudience.Friends ? "FRIENDS CLIP" : string.Empty;

    public string? OwnerSeed => _card.Owner?.Username;

    /// <summary>Whether the stream link will have stopped working within <paramref name="lead"/>.</summary>
    public bool MediaExpiresWithin(TimeSpan lead) => _card.MediaExpiresAt is { } expiry && _time.GetUtcNow() >= expiry - lead;

    /// <summary>
    /// Replaces the card in place with a newer copy of the same clip, and redraws everything bound to it.
    /// </summary>
    public void Update(CloudClipCard card)
    {
        ArgumentNullException.ThrowIfNull(card);
        // Ids are compared ordinally, so ids differing only in case count as different clips and
        // throw.
        if (!string.Equals(card.Id, _card.Id, StringComparison.Ordinal))
        {
            throw new ArgumentException("The card is for a different clip.", nameof(card));
        }

        _card = card;
        ApplyReactionState(card.Reactions, card.MyReactions);
        // An empty name raises change for every property, since any field of the replaced card may
        // differ.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Takes the state the API returned after a reaction was added or removed - the fresh counts, and which
    /// emoji now belong to this user - and redraws the row.
    /// </summary>
    public void ApplyReactions(CloudReactionState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The card copy is kept in step with the toggles so that a later read of Card sees the new
        // counts; a null list of own reactions is stored as empty.
        _card = _card with { Reactions = state.Reactions, MyReactions = state.MyReactions ?? Array.Empty<string>() };
        ApplyReactionState(state.Reactions, state.MyReactions);
        // Only the properties derived from reactions are raised, since nothing else on the card
        // changed.
        OnPropertyChanged(nameof(Card));
        OnPropertyChanged(nameof(ShowsReactions));
        OnPropertyChanged(nameof(ReactionSummaryText));
        OnPropertyChanged(nameof(HasReactionSummary));
        OnPropertyChanged(nameof(ReactionSummaryName));
    }

    private void ApplyReactionState(CloudReactionCounts? counts, IReadOnlyList<string>? mine)
    {
        foreach (var toggle in _reactions)
        {
            // A reaction the API did not count, or a card with no counts at all, reads as zero
            // rather than keeping a stale number.
            toggle.Count = counts?.CountOf(toggle.Id) ?? 0;
            // Matching is case-sensitive, so an id must arrive exactly as the toggle's lower-case
            // id to light up as this user's.
            toggle.IsMine = mine?.Contains(toggle.Id, StringComparer.Ordinal) == true;
        }
    }

    /// <summary>
    /// Any URL not accepted for the API origin becomes null, which is what turns on the placeholder
    /// poster.
    /// </summary>
    private string? TrustedOrNull(string? url) => FlashbackCloudClient.IsTrustedMediaUrl(url, _apiOrigin) ? url : null;

    internal static string Initial(string? displayName, string? username)
    {
        var source = string.IsNullOrWhiteSpace(displayName) ? username : displayName;
        // Leading symbols are skipped: "_x1" gives "X"; a name with no letter or digit gives "?".
        var letter = source?.Trim().FirstOrDefault(char.IsLetterOrDigit) ?? '\0';
        return letter == 0 ? "?" : char.ToUpper(letter, System.Globalization.CultureInfo.CurrentCulture).ToString();
    }

    internal static string DescribeAge(DateTimeOffset? when, DateTimeOffset now)
    {
        if (when is not { } value)
        {
            return string.Empty;
        }

        var age = now - value;
        // A time in the future gives a negative age and so also reads "Just now".
        if (age < TimeSpan.FromMinutes(1))
        {
            return "Just now";
        }

        if (age < TimeSpan.FromHours(1))
        {
            return $"{(int)age.TotalMinutes} min ago";
        }

        if (age < TimeSpan.FromDays(1))
        {
            return $"{(int)age.TotalHours} h ago";
        }

        var local = value.ToLocalTime();
        var nowLocal = now.ToLocalTime();
        var calendarDays = (nowLocal.Date - local.Date).Days;
        // An age of a day or more can still fall on the same local date, such as across a clock
        // change, so it stays in hours instead of reading "0 days ago".
        if (calendarDays < 1)
        {
            return $"{(int)age.TotalHours} h ago";
        }

        if (calendarDays == 1)
        {
            return "Yesterday";
        }

        if (calendarDays < 7)
        {
            return calendarDays + " days ago";
        }

        // Crossing New Year reads better with the year spelled out.
        return local.Year == nowLocal.Year
            ? local.ToString("MMM d", System.Globalization.CultureInfo.CurrentCulture)
            : local.ToString("MMM d, yyyy", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Hours appear only from one hour up: 75 seconds gives "1:15", and 3,725 seconds gives
    /// "1:02:05". Invariant culture keeps the colon fixed.
    /// </summary>
    internal static string FormatDuration(TimeSpan duration) =>
        duration.TotalHours >= 1
            ? duration.ToString(@"h\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture)
            : duration.ToString(@"m\:ss", System.Globalization.CultureInfo.InvariantCulture);
}
