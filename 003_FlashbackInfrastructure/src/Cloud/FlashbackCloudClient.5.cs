/*
 * Records give the shapes of the cloud upload service's JSON payloads. A create response carries
 * upload instructions, which hold signed video and poster targets and may hold signed parts. A
 * part-URLs response supplies more signed parts, and error bodies wrap a single CloudError.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flashback.Infrastructure.Cloud;

public sealed partial class FlashbackCloudClient : IDisposable
{
    private sealed record CompleteUploadResponse(
        string State,
        string ShareUrl,
        string Audience,
        string PageUrl);

    /// <summary>
    /// Audience and PageUrl default to null, so a response built without them leaves both unset.
    /// </summary>
    private sealed record CreateUploadResponse(
        string UploadId,
        string ClipId,
        string State,
        string ShareUrl,
        UploadInstructions Instructions,
        string Audience = null,
        string PageUrl = null);

    /// <summary>
    /// Image, UploadId and SignedParts default to null when absent.
    /// </summary>
    internal sealed record UploadInstructions(
        string Mode,
        int PartBytes,
        int PartCount,
        string PartsEndpoint,
        SignedUpload Video,
        SignedUpload Poster,
        SignedUpload Image = null,
        string? UploadId = null,
        IReadOnlyList<SignedPart>? SignedParts = null);

    internal sealed record SignedUpload(
        string Url,
        IReadOnlyDictionary<string, string> Headers);

    /// <summary>
    /// PartBytes gives the size of each part that the listed URLs expect.
    /// </summary>
    private sealed record PartUrlsResponse(
        int PartBytes,
        IReadOnlyList<SignedPart> Parts);

    internal sealed record SignedPart(
        int PartNumber,
        string Url,
        IReadOnlyDictionary<string, string> Headers);

    /// <summary>
    /// The error details sit under one Error property rather than at the top level.
    /// </summary>
    private sealed record CloudErrorResponse(CloudError Error);

    private sealed partial record CloudError(
        string Code,
        string Message,
        string RequestId,
        string Field = null,
        string RetryAfter = null);
}
