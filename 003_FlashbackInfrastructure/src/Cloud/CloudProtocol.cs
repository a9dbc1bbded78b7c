using Flashback.Core.Models;

namespace Flashback.Infrastructure.Cloud;

/// <summary>
/// The audience uses the exact server vocabulary on the wire.
/// </summary>
public static class CloudAudience
{
    public const string Private = "private";
    public const string Friends = "friends";
    public const string Unlisted = "unlisted";
    public const string Public = "public";

    /// <summary>
    /// Throws for undefined enum values rather than sending an unknown audience string to the
    /// server.
    /// </summary>
    public static string ToWire(CloudClipAudience audience) => audience switch
    {
        CloudClipAudience.Private => Private,
        CloudClipAudience.Friends => Friends,
        CloudClipAudience.Unlisted => Unlisted,
        CloudClipAudience.Public => Public,
        _ => throw new ArgumentOutOfRangeException(
            nameof(audience),
            audience,
            "Unknown clip audience."),
    };

    public static bool TryParse(
        string? value,
        out CloudClipAudience audience)
    {
        // Matching is exact and case-sensitive; null or any other spelling yields false with
        // audience left as Private's default.
        switch (value)
        {
            case Private:
                audience = CloudClipAudience.Private;
                return true;
            case Friends:
                audience = CloudClipAudience.Friends;
                return true;
            case Unlisted:
                audience = CloudClipAudience.Unlisted;
                return true;
            case Public:
                audience = CloudClipAudience.Public;
                return true;
            default:
                audience = default;
                return false;
        }
    }

    /// <summary>
    /// Private and Friends return false because they need a signed-in viewer, not just the link.
    /// </summary>
    public static bool OpensForAnyoneWithLink(CloudClipAudience audience) =>
        audience is CloudClipAudience.Unlisted or
                    CloudClipAudience.Public;

    /// <summary>
    /// Text for the UI only; use ToWire for anything sent to the server.
    /// </summary>
    public static string DisplayName(CloudClipAudience audience) => audience switch
    {
        CloudClipAudience.Private => "Only me",
        CloudClipAudience.Friends => "Friends",
        CloudClipAudience.Unlisted => "Anyone with the link",
        CloudClipAudience.Public => "Public on my profile",
        _ => throw new ArgumentOutOfRangeException(
            nameof(audience),
            audience,
            "Unknown clip audience."),
    };
}

/// <param name="Key">Stable cross-device identity, or null for an uncovered game.</param>
/// <param name="Name">Display name. The canonical <see cref="OtherName"/> for the other bucket.</param>
public sealed record CloudGameRef(string? Key, string Name)
{
    /// <summary>
    /// Uncovered games share this one bucket name with a null Key, so Name alone identifies them as
    /// other.
    /// </summary>
    public const string OtherName = "Other";
}

/// <summary>
/// Unknown counts read as zero rather than failing: a client must keep working when
/// the backend grows a new reaction, and zero is the truthful answer for "no one has
/// reacted like that yet".
/// </summary>
public sealed record CloudReactionCounts(
    long Fire,
    long Skull,
    long Laugh,
    long Wow,
    long Clap)
{
    public const string FireReaction = "fire";
    public const string SkullReaction = "skull";
    public const string LaughReaction = "laugh";
    public const string WowReaction = "wow";
    public const string ClapReaction = "clap";

    /// <summary>The catalog, in display order.</summary>
    public static IReadOnlyList<string> Known { get; } =
    [
        FireReaction, SkullReaction, LaughReaction, WowReaction, ClapReaction,
    ];

    /// <summary>
    /// For example CountOf("fire") returns Fire, while CountOf("heart") or a differently cased
    /// "Fire" returns 0.
    /// </summary>
    public long CountOf(string reaction) => reaction switch
    {
        FireReaction => Fire,
        SkullReaction => Skull,
        LaughReaction => Laugh,
        WowReaction => Wow,
        ClapReaction => Clap,
        _ => 0,
    };
}

/// <param name="ScheduledPurgeAt">Undo is forwarded to the server as exactly this instant, never recomputed locally.</param>
/// <param name="RestoreUntil">The last moment account data can be restored, or null when it was never archivable.</param>
/// <param name="SubscriptionCancelled">
/// True when the lifecycle request also cancelled the Stripe subscription.
/// </param>
public sealed record CloudAccountDeletion(
    DateTimeOffset ScheduledPurgeAt,
    DateTimeOffset? RestoreUntil,
    bool SubscriptionCancelled);

/// <param name="Allowed">False while the account is still inside its post-delete hold.</param>
/// <param name="AllowedAt">Null when allowed, otherwise when the hold expires.</param>
public sealed record CloudDeletionNewAccount(
    bool Allowed,
    DateTimeOffset? AllowedAt);

/// <param name="ConfirmationToken">Null where the server ignores it.</param>
/// <param name="Typed">Always the email account's verified address.</param>
/// <param name="IdempotencyKey">A fresh key per logical deletion, reused on its one retry.</param>
public sealed record CloudDeletionConfirmation(
    string? ConfirmationToken,
    string Typed,
    string IdempotencyKey);
