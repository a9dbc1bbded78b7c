using System.Diagnostics;
using System.Globalization;
using System.Web;

namespace Flashback.Infrastructure.Cloud;

/// <summary>
/// Upload bookkeeping: whose session an upload runs under, the stored checkpoint and its files, the
/// signed storage addresses, and the multipart transfer that records each finished part.
/// </summary>
public sealed partial class FlashbackCloudClient
{
    /// <summary>Parts signed per request: few enough that each batch starts well inside the URLs' lifetime.</summary>
    private const int PartUrlBatchSize = 8;
    private const int MaximumParallelParts = 4;
    private const double MaximumPartsPerSecond = 4;
    private const long MaximumSignedUploadSeconds = 7 * 24 * 60 * 60;

    /// <summary>
    /// Limits loose enough that the avatar's own checks (size, sides) give their specific messages.
    /// </summary>
    private static readonly CloudImagePolicy AvatarPreparationPolicy = new(
        [CloudImagePreparer.PngMimeType, CloudImagePreparer.JpegMimeType],
        MaximumAvatarBytes * 16, 1, 1, ushort.MaxValue, ushort.MaxValue, long.MaxValue);

    private static readonly CloudPlan AvatarPreparationPlan = new(
        "avatar", "Avatar", 0, MaximumAvatarBytes * 16, MaximumAvatarBytes * 16, MaximumAvatarBytes * 16, 1);

    private Guid CaptureUploadSession() =>
        _session?.SessionIdentity ?? throw new InvalidOperationException("Sign in to Flashback Cloud before uploading.");

    /// <summary>The verified account an upload is filed under, asked of the service when this session doesn't know it yet.</summary>
    private async Task<string> ReadUploadAccountIdAsync(Guid sessionIdentity, CancellationToken cancellationToken)
    {
        if (_session is { } session && session.SessionIdentity == sessionIdentity
            && !string.IsNullOrWhiteSpace(session.AccountId))
        {
            return session.AccountId;
        }
        CloudAccount account = await GetAccountAsync(sessionIdentity, cancellationToken).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(account.Id)
            ? throw new InvalidDataException("Flashback Cloud returned no account.")
            : account.Id;
    }

    /// <summary>Refuses a paused upload whose prepared files are gone or no longer hold the bytes it recorded.</summary>
    private async Task VerifyCheckpointFilesAsync(CloudUploadCheckpoint checkpoint, CancellationToken cancellationToken)
    {
        await VerifyFileAsync(checkpoint.VideoPath, checkpoint.VideoSizeBytes, checkpoint.VideoSha256).ConfigureAwait(false);
        if (!checkpoint.IsImage && !checkpoint.PosterUploaded)
        {
            await VerifyFileAsync(checkpoint.PosterPath, checkpoint.PosterSizeBytes, checkpoint.PosterSha256)
                .ConfigureAwait(false);
        }

        async Task VerifyFileAsync(string path, long size, string sha256)
        {
            FileInfo file = new(path);
            if (!file.Exists || file.Length != size
                || !string.Equals((await CloudMediaPreparer.HashFileAsync(path, 0, false, cancellationToken)
                    .ConfigureAwait(false)).Sha256, sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "The file of this paused upload changed or is missing. Discard it and upload again from your original file.");
            }
        }
    }

    /// <summary>Removes the prepared copies a checkpoint owns; a source file the user keeps is never touched.</summary>
    private void DeleteCheckpointFiles(CloudUploadCheckpoint? checkpoint)
    {
        if (checkpoint is null || !_checkpoints.IsSafeForCleanup(checkpoint)) return;
        if (!string.IsNullOrEmpty(checkpoint.PosterPath)) TryDelete(checkpoint.PosterPath);
        if (checkpoint.VideoIsTemporary) TryDelete(checkpoint.VideoPath);
    }

    /// <summary>The upload is over: its files and the checkpoint go.</summary>
    private void CompleteCheckpoint(CloudUploadCheckpoint checkpoint)
    {
        DeleteCheckpointFiles(checkpoint);
        _checkpoints.Delete();
    }

    /// <summary>Bytes in a 1-based part: whole parts, then the remainder in the last one.</summary>
    internal static long PartLength(int partNumber, int partBytes, long totalBytes) =>
        Math.Clamp(totalBytes - (partNumber - 1L) * partBytes, 0, partBytes);

    /// <summary>
    /// Sends the parts that aren't stored yet. Their addresses are signed a batch at a time, and each
    /// part's ETag goes into the checkpoint as soon as it lands, so a resume sends only what is missing.
    /// </summary>
    private async Task UploadMultipartAsync(CloudUploadCheckpoint checkpoint, UploadInstructions instructions,
        Dictionary<int, string> parts, IProgress<CloudUploadProgress>? progress, Guid sessionIdentity,
        UploadRateLimiter? limiter, CancellationToken cancellationToken)
    {
        long size = checkpoint.VideoSizeBytes;
        int partBytes = instructions.PartBytes;
        // The part digests were taken with the checkpoint's part size; another size can't be signed.
        if (partBytes < 1 || partBytes != checkpoint.PartDigestBytes
            || instructions.PartCount != (size + partBytes - 1) / partBytes || checkpoint.PartMd5Base64 is null
            || Enumerable.Range(1, instructions.PartCount).Any(part => !checkpoint.PartMd5Base64.ContainsKey(part)))
        {
            throw new InvalidOperationException("Flashback Cloud asked for upload parts that don't match this clip.");
        }
        int[] pending = Enumerable.Range(1, instructions.PartCount).Where(part => !parts.ContainsKey(part)).ToArray();
        long uploaded = parts.Keys.Sum(part => PartLength(part, partBytes, size));
        var reports = new TransferProgressGate(TransferProgressInterval);
        var record = new Lock();
        foreach (int[] batch in pending.Chunk(PartUrlBatchSize))
        {
            // Each part is signed for its own Content-MD5, so storage refuses bytes other than these.
            PartUrlsResponse signed = await SendAuthorizedJsonAsync<PartUrlsResponse>(
                HttpMethod.Post, instructions.PartsEndpoint,
                new { parts = batch.Select(part => new { partNumber = part, contentMd5 = checkpoint.PartMd5Base64[part] }) },
                cancellationToken, clientSessionIdentity: sessionIdentity).ConfigureAwait(false);
            long receivedAt = Stopwatch.GetTimestamp();
            if (signed.PartBytes != partBytes || signed.Parts is null
                || !signed.Parts.Select(part => part.PartNumber).Order().SequenceEqual(batch))
            {
                throw new InvalidOperationException("Flashback Cloud returned upload parts that don't match this clip.");
            }
            await RunPartsAsync(signed.Parts, MaximumParallelParts, () => limiter?.LimitNow == true,
                async (part, token) =>
                {
                    long sent = 0;
                    string? etag = await UploadSignedAsync(
                        new SignedUpload(part.Url, part.Headers), receivedAt, checkpoint.VideoPath,
                        (part.PartNumber - 1L) * partBytes, PartLength(part.PartNumber, partBytes, size),
                        checkpoint.PartMd5Base64[part.PartNumber],
                        bytes =>
                        {
                            long total = Interlocked.Add(ref uploaded, bytes - Interlocked.Exchange(ref sent, bytes));
                            if (total < size && !reports.ShouldReport()) return;
                            progress?.Report(new CloudUploadProgress(CloudUploadStage.UploadingVideo,
                                Math.Clamp((double)total / size, 0, 1),
                                $"Uploading {CloudClip.FormatBytes(total)} of {CloudClip.FormatBytes(size)}"));
                        },
                        token, limiter: limiter).ConfigureAwait(false);
                    lock (record)
                    {
                        parts[part.PartNumber] = etag!;
                        _checkpoints.Save(checkpoint with { UploadedParts = new Dictionary<int, string>(parts) });
                    }
                },
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Checks a signed storage address before any bytes go to it: HTTPS on the upload host under
    /// this build's path prefix, a lifetime the signature states, and the headers this file needs.
    /// Returns the address and how long it stays valid from when it was received.
    /// </summary>
    internal static (Uri Uri, TimeSpan Lifetime) ValidateSignedUpload(string url,
        IReadOnlyDictionary<string, string> headers, string expectedContentMd5, string uploadHost, string pathPrefix,
        string? expectedContentType, string? expectedDisposition)
    {
        if (headers is null || !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps
            || !uri.IsDefaultPort || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0
            || !string.Equals(uri.Host, uploadHost, StringComparison.OrdinalIgnoreCase)
            || !uri.AbsolutePath.StartsWith(pathPrefix, StringComparison.Ordinal)
            || uri.AbsolutePath.Length <= pathPrefix.Length || uri.AbsolutePath.Contains("..", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Flashback Cloud returned an invalid upload address.");
        }
        if (!long.TryParse(HttpUtility.ParseQueryString(uri.Query)["X-Amz-Expires"], NumberStyles.None,
                CultureInfo.InvariantCulture, out long seconds) || seconds is < 1 or > MaximumSignedUploadSeconds)
        {
            throw new InvalidOperationException("Flashback Cloud returned an upload address without a valid lifetime.");
        }
        if (!HasHeader("Content-MD5", expectedContentMd5)
            || expectedContentType is not null && !HasHeader("Content-Type", expectedContentType)
            || expectedDisposition is not null && !HasHeader("Content-Disposition", expectedDisposition))
        {
            throw new InvalidOperationException("Flashback Cloud returned upload details that don't match this file.");
        }
        return (uri, TimeSpan.FromSeconds(seconds));

        bool HasHeader(string name, string value) => headers.Any(header =>
            string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase)
            && string.Equals(header.Value, value, StringComparison.Ordinal));
    }

    internal static void ValidateInstructions(UploadInstructions instructions)
    {
        if (instructions is null || instructions.Mode != "multipart" || string.IsNullOrWhiteSpace(instructions.UploadId)
            || instructions.PartCount < 1 || instructions.PartBytes < 1 || instructions.SignedParts is null)
        {
            throw new InvalidOperationException("Flashback Cloud returned an invalid upload plan.");
        }
    }

    /// <summary>The stored checkpoint of this upload, or null when the store holds another or none.</summary>
    private Task<CloudUploadCheckpoint?> ReadCheckpointAsync(string uploadId) =>
        Task.Run(() => _checkpoints.Load() is { } checkpoint
            && string.Equals(checkpoint.UploadId, uploadId, StringComparison.Ordinal) ? checkpoint : null);

    /// <summary>A checkpoint that can carry this plan: a clip whose size splits into exactly the plan's parts.</summary>
    private static CloudUploadCheckpoint ValidateCheckpoint(UploadInstructions instructions,
        CloudUploadCheckpoint? checkpoint, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (checkpoint is null || checkpoint.IsImage
            || (checkpoint.VideoSizeBytes + instructions.PartBytes - 1) / instructions.PartBytes != instructions.PartCount)
        {
            throw new InvalidOperationException("This upload has no matching saved state. Discard it and try again.");
        }
        return checkpoint;
    }

    /// <summary>Asks the service to assemble the uploaded parts, and returns the finished clip.</summary>
    private async Task<CloudClip> ConfirmUploadAsync(string uploadId, CancellationToken cancellationToken)
    {
        using var operation = RequestCancellation.Begin(cancellationToken, ConfirmationTimeout);
        using HttpResponseMessage response = await SendAuthorizedAsync(
            token => AuthorizedRequest(HttpMethod.Post, "/v1/uploads/" + Uri.EscapeDataString(uploadId) + "/complete", token),
            operation.Token).ConfigureAwait(false);
        CloudClip clip = ValidateCloudClip(await ReadJsonAsync<CloudClip>(response, operation.Token).ConfigureAwait(false));
        DeleteCheckpoint(uploadId);
        return clip;
    }

    /// <summary>Ends the stored checkpoint when it belongs to this upload.</summary>
    private void DeleteCheckpoint(string uploadId)
    {
        if (_checkpoints.Load() is { } checkpoint && string.Equals(checkpoint.UploadId, uploadId, StringComparison.Ordinal))
        {
            CompleteCheckpoint(checkpoint);
        }
    }
}
