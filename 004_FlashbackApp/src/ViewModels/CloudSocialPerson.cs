using System.Globalization;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.ViewModels;

/// <summary>
/// One row in the Friends pane or a request group: a friend, someone
/// asking to be one, a request you sent, or someone you blocked.
/// </summary>
/// <remarks>
/// Friendship state lives on Flashback Cloud alone, keyed by user.
/// This is a display snapshot, taken when the pane is read.
/// </remarks>
public sealed class CloudSocialPerson
{
    /// <summary>A snapshot of a friend, someone who asked, or a block.</summary>
    private CloudSocialPerson(
        CloudSocialPersonKind kind,
        string id,
        string? userId,
        string username,
        string? displayName,
        string? avatarUrl,
        string? badge,
        bool limited,
        DateTimeOffset? since)
    {
        Kind = kind;
        Id = id;
        UserId = userId;
        Username = username;
        // Blank or whitespace names become null, so Title falls back to the @username and
        // HasDisplayName stays false for them.
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName;
        AvatarUrl = avatarUrl;
        Badge = badge;
        IsLimited = limited;
        Since = since;
    }

    /// <summary>What this row is: a friend, a request, or a block.</summary>
    public CloudSocialPersonKind Kind { get; }

    /// <summary>The friendship or block id; requests answer to the request's id.</summary>
    public string Id { get; }

    /// <summary>The person's account; absent on a limited block.</summary>
    public string? UserId { get; }

    /// <summary>The current exact @username.</summary>
    public string Username { get; }

    /// <summary>The cached exact name, if any; names are locally searchable only.</summary>
    public string? DisplayName { get; }

    /// <summary>A trusted avatar image URL, if one is set.</summary>
    public string? AvatarUrl { get; }

    /// <summary>"staff", or null.</summary>
    public string? Badge { get; }

    /// <summary>The account is limited (deleted or suspended).</summary>
    public bool IsLimited { get; }

    /// <summary>The instant of the state this row shows.</summary>
    public DateTimeOffset? Since { get; }

    /// <summary>The exact @username.</summary>
    public string Handle => "@" + Username;

    /// <summary>The cached name, or the @username, for lists and search.</summary>
    public string Title => DisplayName ?? Handle;

    /// <summary>A cached exact name; never remote fuzzy search.</summary>
    public bool HasDisplayName => DisplayName is not null;

    /// <summary>The letter a monogram shows; follows <see cref="Title"/>.</summary>
    public string Initial => CloudClipCardViewModel.Initial(DisplayName, Username);

    /// <summary>A Flashback account staff badge.</summary>
    public bool IsStaff =>
        string.Equals(Badge, "staff", StringComparison.Ordinal);

    /// <summary>You and this person are friends.</summary>
    public bool IsFriend => Kind == CloudSocialPersonKind.Friend;

    /// <summary>This person asked to be your friend.</summary>
    public bool IsIncoming => Kind == CloudSocialPersonKind.Incoming;

    /// <summary>You asked to be friends with this person.</summary>
    public bool IsOutgoing => Kind == CloudSocialPersonKind.Outgoing;

    /// <summary>You blocked this person.</summary>
    public bool IsBlocked => Kind == CloudSocialPersonKind.Blocked;

    /// <summary>How long the current state has held, for the pane's status line.</summary>
    public string StateText => Kind switch
    {
        CloudSocialPersonKind.Friend => Since is { } since
            ? "Friends since " + FormatDate(since)
            : "Friend",
        CloudSocialPersonKind.Incoming => "Wants to be friends",
        CloudSocialPersonKind.Outgoing => "Requested",
        _ => Since is { } since2 ? "Blocked " + FormatDate(since2) : "Blocked",
    };

    /// <summary>The sentence beside an incoming request's accept and decline.</summary>
    public string RequestText => Title + " wants to be friends";

    /// <summary>The sentence on an incoming request's offer.</summary>
    public string RequestMetaText => Since is { } since
        ? (HasDisplayName ? Handle + " · " + FormatDate(since) : FormatDate(since))
        : (HasDisplayName ? Handle : string.Empty);

    /// <summary>The sentence on a request you sent.</summary>
    public string SentText => Since is { } since
        ? "Waiting for " + Handle + " · sent " + FormatDate(since)
        : "Waiting for " + Handle;

    /// <summary>Snapshots a friend, trusting only an in-origin avatar.</summary>
    public static CloudSocialPerson FromFriend(
        CloudFriend friend,
        Uri? apiOrigin = null)
    {
        ArgumentNullException.ThrowIfNull(friend);
        var user = friend.User;
        // A friend row uses the user id as its Id, while a request row uses the request's own id;
        // actions keyed on Id differ by kind.
        return new CloudSocialPerson(
            CloudSocialPersonKind.Friend, user.UserId, user.UserId,
            user.Username, user.DisplayName,
            Trusted(user.AvatarUrl, apiOrigin), user.Badge, user.Limited,
            friend.Since);
    }

    /// <summary>Snapshots a request, trusting only an in-origin avatar.</summary>
    public static CloudSocialPerson FromRequest(
        CloudSocialPersonKind kind,
        CloudFriendRequest request,
        Uri? apiOrigin = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Friend and Blocked are rejected here so a request row never claims a kind the request
        // data cannot back.
        if (kind is not (CloudSocialPersonKind.Incoming or CloudSocialPersonKind.Outgoing))
        {
            throw new ArgumentOutOfRangeException(
                nameof(kind), kind, "A request is incoming or outgoing.");
        }

        var user = request.User;
        // Since comes from the request's creation time, so the status and sent lines show when the
        // request was made.
        return new CloudSocialPerson(
            kind, request.Id, user.UserId, user.Username, user.DisplayName,
            Trusted(user.AvatarUrl, apiOrigin), user.Badge, user.Limited,
            request.CreatedAt);
    }

    /// <summary>Snapshots a blocked account; blocks carry no avatar or badge.</summary>
    public static CloudSocialPerson FromBlock(CloudBlock block)
    {
        ArgumentNullException.ThrowIfNull(block);
        // A block row has no UserId, display name, avatar or badge and is always marked limited;
        // its Title is therefore always the @username.
        return new CloudSocialPerson(
            CloudSocialPersonKind.Blocked, block.BlockId, null, block.Username,
            null, null, null, true, block.Since);
    }

    /// <summary>An avatar URL that may be shown; otherwise none.</summary>
    private static string? Trusted(string? url, Uri? apiOrigin) =>
        FlashbackCloudClient.IsTrustedMediaUrl(url, apiOrigin) ? url : null;

    /// <summary>A date in the user's culture and time zone.</summary>
    private static string FormatDate(DateTimeOffset value) =>
        value.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.CurrentCulture);
}
