/*
 * Sends authorized requests to Flashback Cloud and runs resumable multipart video uploads. Each
 * request method opens a RequestCancellation scope that joins the caller's token with a timeout.
 * It passes SendAuthorizedAsync a factory that builds the request from a token, then checks or
 * parses the response. CompleteUploadAsync checks the upload plan and the local checkpoint, and
 * keeps parts already stored with matching digests. It uploads the rest at most four at a time,
 * reports combined progress, and confirms only when no part failed. A rejected plan or checkpoint
 * aborts the upload, and a successful abort deletes the local checkpoint.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;

namespace Flashback.Infrastructure.Cloud;

public sealed partial class FlashbackCloudClient : IDisposable
{
    /// <summary>
    /// SendAuthorizedAsync receives a factory rather than a finished request, so the request is
    /// built from whatever token it supplies.
    /// </summary>
    private async Task<AvatarResponse> GetAvatarAsync(
        CancellationToken cancellationToken = default
    )
    {
        using var operation = RequestCancellation.Begin(
            cancellationToken, RequestTimeout);
        using var response = await
            SendAuthorizedAsync(
                    token => AuthorizedRequest(HttpMethod.Get, "/v1/avatar", token),
                    operation.Token)
                .ConfigureAwait(false);
        return await ReadJsonAsync<AvatarResponse>(response, operation.Token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// There is no body and no idempotency key, so SendJsonAsync takes its plain AuthorizedRequest
    /// branch.
    /// </summary>
    public async Task<CloudDeletionPreview> PreviewDeletionAsync(
        CancellationToken cancellationToken = default
    ) => await SendJsonAsync<CloudDeletionPreview>(
        HttpMethod.Get, "/v1/account/deletion", null, null,
        cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// A null body sends a bare request; anything else is sent as JSON. The method returns true
    /// only after EnsureSuccessAsync returns, so in this code it never yields false.
    /// </summary>
    private async Task<bool> SendAsync(
        HttpMethod method,
        string path,
        object? body,
        CancellationToken cancellationToken
    )
    {
        using var operation = RequestCancellation.Begin(
            cancellationToken, RequestTimeout);
        using var response = await
            SendAuthorizedAsync(
                    token => body == null
                        ? AuthorizedRequest(method, path, token, null)
                        : AuthorizedJsonRequest(method, path, token, body, null),
                    operation.Token)
                .ConfigureAwait(false);
        await EnsureSuccessAsync(response, operation.Token).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The expected session identity is checked twice: once by SendAuthorizedAsync when sending,
    /// and again by RequireSession after the body has been parsed.
    /// </summary>
    private async Task<T> SendJsonAsync<T>(
        HttpMethod method,
        string path,
        object? body,
        string? idempotencyKey,
        CancellationToken cancellationToken,
        Guid? expectedSessionIdentity = null
    )
    {
        using var operation = RequestCancellation.Begin(
            cancellationToken, RequestTimeout);
        using var response = await
            SendAuthorizedAsync(
                    token => body == null
                        ? AuthorizedRequest(method, path, token, idempotencyKey)
                        : AuthorizedJsonRequest(
                            method, path, token, body, idempotencyKey),
                    operation.Token,
                    expectedSessionIdentity)
                .ConfigureAwait(false);
        T result = await ReadJsonAsync<T>(response, operation.Token)
            .ConfigureAwait(false);
        // A parsed result is returned only if RequireSession does not throw after the read.
        RequireSession(expectedSessionIdentity);
        return result;
    }

    internal async Task<CloudClip> CompleteUploadAsync(
        UploadInstructions instructions,
        IProgress<CloudUploadProgress>? progress = null,
        CancellationToken cancellationToken = default
    )
    {
        ValidateInstructions(instructions);
        // Maps each part number to its Content-MD5 header, matched case-insensitively. A repeated
        // part number keeps its first entry, and a part without the header maps to null.
        IReadOnlyDictionary<int, string> partDigests = instructions.SignedParts
            .GroupBy(part => part.PartNumber)
            .Select(group => group.First())
            .ToDictionary(
                part => part.PartNumber,
                part => part.Headers
                    .FirstOrDefault(header =>
                        header.Key.Equals(
                            "Content-MD5",
                            StringComparison.OrdinalIgnoreCase))
                    .Value);

        // The plan must have exactly PartCount signed parts numbered 1 through PartCount with no
        // repeats. Each digest, with quotes trimmed, must be 32 hex characters. For example,
        // PartCount 3 with parts 1, 2, 2 passes the first count but leaves only 2 dictionary
        // entries, so it is rejected.
        if (instructions.SignedParts.Count != instructions.PartCount ||
            partDigests.Count != instructions.PartCount ||
            Enumerable.Range(1, instructions.PartCount)
                .Any(part => !partDigests.ContainsKey(part)) ||
            partDigests.Any(part =>
                part.Key is < 1 ||
                part.Key > instructions.PartCount ||
                part.Value.Trim('"').Length != 32 ||
                !part.Value.Trim('"').All(Uri.IsHexDigit))) {
            // CancellationToken.None keeps caller cancellation from cutting the abort short.
            await AbortUploadAsync(
                instructions.UploadId, CancellationToken.None).ConfigureAwait(false);
            throw new InvalidOperationException(
                "Flashback Cloud returned an invalid upload plan.");
        }

        CloudUploadCheckpoint checkpoint;
        try {
            // Only InvalidOperationException from reading or validating the checkpoint aborts the
            // upload; other exceptions propagate without an abort.
            checkpoint = ValidateCheckpoint(
                instructions, await ReadCheckpointAsync(instructions.UploadId)
                .ConfigureAwait(false), CancellationToken.None);
        } catch (InvalidOperationException) {
            await AbortUploadAsync(
                instructions.UploadId, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        var completed = new Dictionary<int, string>();
        // A checkpointed part is kept only if its number is in range and its stored ContentMd5
        // equals the plan's digest exactly. Any other part is uploaded again.
        if (checkpoint != null) foreach (
            var part in checkpoint.CompletedParts
        ) if (part.PartNumber >= 1 &&
              part.PartNumber <= instructions.PartCount &&
              partDigests.ContainsKey(part.PartNumber) &&
              string.Equals(
                  part.ContentMd5, partDigests[part.PartNumber],
                  StringComparison.Ordinal))
                completed[part.PartNumber] = part.ETag;

        const int maxParallel = 4;
        long inFlightBytes = 0;
        var reportOrder = new Lock();
        // Seeds progress with the summed PartLength of every resumed part, so reported bytes start
        // where the earlier attempt stopped.
        long completedBytes = checkpoint == null ? 0 :
            completed.Keys.Sum(part => PartLength(
                part, instructions.PartBytes,
                checkpoint.VideoSizeBytes));
        var reports = new TransferProgressGate(TransferProgressInterval);
        // Reports the resumed fraction once, before any new bytes are sent.
        if (completed.Count > 0) progress?.Report(new CloudUploadProgress(
            CloudUploadStage.UploadingVideo,
            (double)completedBytes / checkpoint!.VideoSizeBytes,
            "Resuming upload, " + CloudClip.FormatBytes(completedBytes) +
            " of " + CloudClip.FormatBytes(checkpoint.VideoSizeBytes)));
        int stalled = 0;
        var limiter = new UploadRateLimiter(MaximumPartsPerSecond);

        // The file is opened to confirm that its length still matches the checkpoint. Unlike a
        // rejected plan, a size mismatch throws without aborting the upload.
        await using var file = new FileStream(
            checkpoint!.VideoPath, FileMode.Open,
            FileAccess.Read, FileShare.Read);
        if (file.Length != checkpoint.VideoSizeBytes) throw
            new InvalidOperationException(
                "The recording changed before upload could finish.");

        // Only signed parts whose numbers are not yet completed are uploaded.
        var pending = new HashSet<int>(Enumerable.Range(1,
            instructions.PartCount).Where(part => !completed.ContainsKey(part)));
        var parts = instructions.SignedParts.ToList();
        parts.RemoveAll(part => !pending.Contains(part.PartNumber));
        // Seeded with the resumed parts so workers can add ETags concurrently.
        ConcurrentDictionary<int, string> successes = new(completed);
        ConcurrentBag<int> failures = [];
        var partsReceivedAt = Stopwatch.GetTimestamp();
        // 1L keeps the offset multiplication in 64-bit. With PartBytes of 8 MiB and a 20 MiB
        // video, part 3 starts at 16 MiB, and its length is min(8, 4) = 4 MiB.
        Func<SignedPart, CancellationToken, ValueTask> send = async (part, token) => {
            long offset = (part.PartNumber - 1L) *
                instructions.PartBytes;
            long length = Math.Min(
                instructions.PartBytes,
                checkpoint.VideoSizeBytes - offset);
            long partUploaded = 0;
            bool succeeded = false;
            try {
                string etag = await UploadSignedAsync(
                    new SignedUpload(part.Url, part.Headers), partsReceivedAt,
                    checkpoint.VideoPath, offset, length,
                    partDigests[part.PartNumber],
                    bytes => {
                        // The callback receives this part's cumulative bytes, so the exchange
                        // turns it into a delta. Reports of 3 MiB and then 5 MiB add 3 and then 2
                        // to the shared in-flight total.
                        long previous = Interlocked.Exchange(
                            ref partUploaded, bytes);
                        Interlocked.Add(ref inFlightBytes,
                            bytes - previous);
                        // The lock serializes reports so concurrent parts don't interleave them.
                        // The gate throttles updates, but a report at the full video size always
                        // goes through.
                        lock (reportOrder) {
                            long reported = Math.Clamp(
                                completedBytes +
                                Interlocked.Read(
                                    in inFlightBytes), 0,
                                checkpoint.VideoSizeBytes);
                            if (reported < checkpoint.VideoSizeBytes &&
                                !reports.ShouldReport()) {
                                return;
                            }
                            progress?.Report(new CloudUploadProgress(
                                CloudUploadStage.UploadingVideo,
                                (double)reported /
                                checkpoint.VideoSizeBytes,
                                "Uploading " +
                                CloudClip.FormatBytes(reported) +
                                " of " +
                                CloudClip.FormatBytes(
                                    checkpoint.VideoSizeBytes)));
                        }
                    },
                    token,
                    () => Interlocked.Exchange(ref stalled, 1),
                    null,
                    null,
                    limiter).ConfigureAwait(false);
                // A blank ETag counts as a failed part, since there would be nothing to confirm.
                if (string.IsNullOrWhiteSpace(etag)) throw
                    new InvalidOperationException(
                        "Cloud storage did not confirm an uploaded part.");
                successes[part.PartNumber] = etag;
                succeeded = true;
            } catch (HttpRequestException) { failures.Add(part.PartNumber); }
            catch (InvalidOperationException) {
                failures.Add(part.PartNumber);
            } finally {
                // Removes a failed part's partial bytes so progress no longer counts them.
                if (!succeeded) Interlocked.Add(ref inFlightBytes, -partUploaded);
            }
        };

        // At most four parts are sent at once, and the caller's token stops scheduling and cancels
        // parts that are running.
        await Parallel.ForEachAsync(
            parts,
            new ParallelOptions {
                MaxDegreeOfParallelism = maxParallel,
                CancellationToken = cancellationToken
            },
            send).ConfigureAwait(false);
        // Merges every stored ETag, old and new, into the completed map.
        foreach (var (number, tag) in successes) completed[number] = tag;
        // Any failed part prevents confirmation. The message names a stall if any part's stall
        // callback fired, and CompareExchange with equal values serves as an atomic read.
        if (!failures.IsEmpty) {
            throw new FlashbackCloudRequestException(
                Interlocked.CompareExchange(ref stalled, 0, 0) != 0
                    ? "The upload connection stalled; Flashback will attempt the same encrypted upload again."
                    : "A video upload part could not be stored.",
                retryable: true);
        }

        // Reached only when every pending part returned a non-blank ETag.
        return await ConfirmUploadAsync(
            instructions.UploadId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The upload id is escaped into the path. The local checkpoint is deleted only after
    /// EnsureSuccessAsync accepts the response, so a failed abort leaves it in place.
    /// </summary>
    public async Task<bool> AbortUploadAsync(
        string uploadId,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(uploadId);
        using var operation = RequestCancellation.Begin(
            cancellationToken, ConfirmationTimeout);
        using var response = await
            SendAuthorizedAsync(
                    token => AuthorizedRequest(
                        HttpMethod.Delete,
                        "/v1/uploads/" +
                            Uri.EscapeDataString(uploadId),
                        token),
                    operation.Token)
                .ConfigureAwait(false);
        await EnsureSuccessAsync(response, operation.Token).ConfigureAwait(false);
        DeleteCheckpoint(uploadId);
        return true;
    }
}
