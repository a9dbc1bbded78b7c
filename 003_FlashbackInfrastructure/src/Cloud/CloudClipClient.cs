using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Flashback.Core.Models;

namespace Flashback.Infrastructure.Cloud;

/// <summary>
/// Phase progress the uploader reports while a recording leaves this machine.
/// </summary>
public sealed record CloudUploadProgress(
    CloudUploadStage Stage,
    /// <summary>How far the upload has come, as a percentage.</summary>
    double Percent,
    string Message);

/// <summary>What an upload produced — the id the cloud assigned and the link the clip lives behind.</summary>
public sealed record CloudUploadResult(
    string CloudClipId,
    string ShareUrl,
    /// <summary>Who can open ShareUrl, as the cloud reported it; null when the server did not say.</summary>
    string? Audience = null,
    /// <summary>The clip's page on the site, where ShareUrl is a raw file; null when there is none.</summary>
    string? PageUrl = null)
{
    /// <summary>What happened to the file before it was sent.</summary>
    public CloudCompressionOutcome Compression { get; init; }

    /// <summary>Where the file that was actually sent was read from.</summary>
    public string? SourcePath { get; init; }

    /// <summary>Byte length of the clip before any compression.</summary>
    public long OriginalBytes { get; init; }

    /// <summary>Byte length of the file that was sent.</summary>
    public long UploadedBytes { get; init; }
}

/// <summary>
/// An authenticated session: the server-issued pair. The access token is short lived and
/// refreshed transparently; the refresh token is what the DPAPI store persists at rest.
/// </summary>
internal sealed record CloudSession(
    [property: JsonPropertyName("accessToken")] string AccessToken,
    [property: JsonPropertyName("refreshToken")] string RefreshToken,
    [property: JsonPropertyName("accessExpiresAt")] DateTimeOffset AccessExpiresAt,
    [property: JsonIgnore] Guid SessionIdentity = default,
    [property: JsonPropertyName("accountId")] string? AccountId = null)
{
    // Tokens are credentials; keep them out of diagnostics, breakpoints, and test failure output.
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Every token is masked, so printing or comparing this record in logs and test output
        // never shows a credential; expiry, identity and account stay visible for diagnosis.
        builder.Append("AccessToken = <hidden>, RefreshToken = <hidden>, AccessExpiresAt = ")
            .Append(AccessExpiresAt.ToString("O", System.Globalization.CultureInfo.InvariantCulture))
            .Append(", SessionIdentity = ")
            .Append(SessionIdentity)
            .Append(", AccountId = ")
            .Append(AccountId);
        // Returning true tells the generated ToString that members were written, so it closes the
        // braces around them.
        return true;
    }
}

/// <summary>
/// One page of listed clips; Next is the cursor for the following page, and null means this page is
/// the last.
/// </summary>
internal sealed record CloudClipListResponse(
    [property: JsonPropertyName("clips")] IReadOnlyList<CloudClip> Clips,
    [property: JsonPropertyName("next")] string? Next);
