/*
 * Records that carry cloud data: a token reply read from camelCase JSON, and a preview of an
 * account deletion that lists what it removes and what it keeps, along with subscription state and
 * confirmation details.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Flashback.Infrastructure;

namespace Flashback.Infrastructure.Cloud;

internal sealed record CloudTokenResponse(
    [property: JsonPropertyName("accessToken")] string AccessToken,
    [property: JsonPropertyName("refreshToken")] string RefreshToken,
    [property: JsonPropertyName("expiresIn")] int ExpiresIn)
{
    /// <summary>
    /// Replaces the record's default member list used by ToString, so both tokens print as
    /// &lt;hidden&gt; and only ExpiresIn shows its real value.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("AccessToken = <hidden>, RefreshToken = <hidden>, ExpiresIn = ").Append(ExpiresIn);
        return true;
    }
}

public sealed record CloudDeletionPreview(
    string ConfirmationPhrase,
    string ConfirmationToken,
    DateTimeOffset ConfirmationExpiresAt,
    DateTimeOffset ScheduledPurgeAt,
    int RestoreDays,
    CloudDeletionCounts Deletes,
    IReadOnlyList<CloudDeletionKept> Kept,
    CloudDeletionSubscription Subscription,
    CloudDeletionNewAccount NewAccount);

public sealed record CloudDeletionCounts(
    int Clips,
    int Screenshots,
    long StorageBytes,
    int UploadsInProgress,
    bool Profile,
    string? Username,
    int Collections,
    int Friends,
    int FriendRequests,
    int Reactions,
    int Blocks);

public sealed record CloudDeletionKept(string Kind, int? Count, string Reason)
{
    /// <summary>
    /// Kind value for the kept entry that covers local clips.
    /// </summary>
    public const string LocalClipsKind = "local_clips";
}

public sealed record CloudDeletionSubscription(
    string Plan,
    string Status,
    DateTimeOffset? PaidThrough);
