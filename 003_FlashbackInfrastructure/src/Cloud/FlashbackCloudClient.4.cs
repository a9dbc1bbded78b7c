/*
 * Resumes a saved cloud upload from its checkpoint and finishes it. It reserves the upload with
 * the server and checks the returned instructions. It then sends the screenshot, or the poster and
 * clip, through signed PUT requests, and asks the server to confirm the upload. The checkpoint is
 * saved after each durable step (server ids, poster sent, multipart parts), so an interrupted run
 * can resume without resending finished pieces. Each signed upload validates its URL and headers,
 * retries within the permission's remaining lifetime, and compares the storage ETag with the local
 * MD5. RunPartsAsync runs capped parallel work that stops at the first failure.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Flashback.Core.Models;

namespace Flashback.Infrastructure.Cloud;

public sealed partial class FlashbackCloudClient : IDisposable
{
    /// <summary>
    /// Drives one resume from reservation to completion. A "complete" reservation returns at once.
    /// A reservation with no instructions either replays completion ("completing") or fails:
    /// expired, cancelled and failed states raise CloudReservationExpiredException, and any other
    /// state raises a generic error. Otherwise it uploads what the instructions call for and then
    /// completes.
    /// </summary>
    private async Task<CloudUploadResult> ContinueReservedUploadAsync(
        CloudUploadCheckpoint checkpoint,
        IProgress<CloudUploadProgress>? progress,
        Guid sessionIdentity,
        UploadRateLimiter? limiter,
        CancellationToken cancellationToken)
    {
        progress?.Report(new CloudUploadProgress(CloudUploadStage.Reserving, 0, "Checking cloud storage"));
        CreateUploadResponse reservation;
        try
        {
            // The request carries the checkpoint's idempotency key and the current server
            // capability flags, built in CreateReservationAsync.
            reservation = await CreateReservationAsync(checkpoint, sessionIdentity, cancellationToken).ConfigureAwait(false);
        }
        catch (CloudRequestException exception) when (checkpoint.IsImage && IsScreenshotUploadsPaused(exception))
        {
            // Server policy changed after this screenshot was saved. Cancel the reservation
            // instead of replaying it.
            _serverAcceptsImages = false;
            // A paused-screenshot response for an image marks images as refused for this client,
            // cancels the saved reservation and closes the checkpoint before failing, so the
            // upload is not retried on the next resume.
            await TryCancelReservationAsync(checkpoint.UploadId, cancellationToken).ConfigureAwait(false);
            CompleteCheckpoint(checkpoint);
            throw new InvalidOperationException(
                "Screenshot uploads are paused on Flashback Cloud. Your screenshot was not changed.",
                exception);
        }
        // Taken as soon as the reservation arrives. Every signed upload in this run measures its
        // remaining permission lifetime from here, so time spent on the poster also counts against
        // the clip's budget.
        var reservationReceivedAt = Stopwatch.GetTimestamp();
        // The server already holds the finished upload, so nothing is sent and the checkpoint is
        // simply closed.
        if (reservation.State == "complete")
        {
            return FinishCheckpoint(checkpoint, CompletedUploadResult(
                reservation.ClipId,
                reservation.ShareUrl,
                reservation.Audience,
                reservation.PageUrl));
        }
        // Without instructions there is nothing to upload. The state decides whether the run can
        // still finish.
        if (reservation.Instructions is null)
        {
            if (reservation.State == "completing")
            {
                // The server is mid-completion, so completion is replayed with whatever parts the
                // checkpoint recorded, which may be null.
                progress?.Report(VerifyingProgress(checkpoint));
                return await CompleteUploadAsync(
                    checkpoint,
                    reservation,
                    checkpoint.UploadedParts,
                    progress,
                    sessionIdentity,
                    cancellationToken).ConfigureAwait(false);
            }
            if (reservation.State is "expired" or "cancelled" or "failed")
            {
                throw new CloudReservationExpiredException();
            }
            throw new InvalidOperationException("The saved cloud upload can no longer continue. Discard it and try again.");
        }
        // Validation runs before the save below, so instructions that don't fit this checkpoint
        // are never persisted.
        ValidateUploadInstructions(checkpoint, reservation.Instructions);
        // The server's upload and clip ids replace the saved ones and are stored, so a later
        // resume refers to this reservation.
        checkpoint = checkpoint with
        {
            UploadId = reservation.UploadId,
            ClipId = reservation.ClipId
        };
        _checkpoints.Save(checkpoint);
        // A mutable copy that the multipart step can fill with part ETags. It is empty when the
        // checkpoint recorded no parts.
        var parts = checkpoint.UploadedParts?.ToDictionary(pair => pair.Key, pair => pair.Value)
            ?? [];

        if (checkpoint.IsImage)
        {
            progress?.Report(new CloudUploadProgress(
                CloudUploadStage.UploadingImage, 0, "Uploading the screenshot"));
            // Screenshots reuse the checkpoint's video path, size and MD5 fields. Image is
            // non-null here because ValidateUploadInstructions requires it for images.
            await UploadSignedAsync(
                    reservation.Instructions.Image!,
                    reservationReceivedAt,
                    checkpoint.VideoPath,
                    0,
                    checkpoint.VideoSizeBytes,
                    checkpoint.VideoMd5Base64,
                    Paced(checkpoint.VideoSizeBytes, bytes => progress?.Report(new CloudUploadProgress(
                        CloudUploadStage.UploadingImage,
                        Math.Clamp((double)bytes / checkpoint.VideoSizeBytes, 0, 1),
                        $"Uploading {CloudClip.FormatBytes(bytes)} of {CloudClip.FormatBytes(checkpoint.VideoSizeBytes)}"))),
                    cancellationToken,
                    expectedContentType: checkpoint.MimeType,
                    expectedDisposition: ScreenshotDisposition(checkpoint.MimeType),
                    limiter: limiter)
                .ConfigureAwait(false);
        }
        else
        {
            // The poster is skipped once flagged. The flag is saved right after the poster PUT
            // succeeds, so a failure during the clip does not resend it. Poster is non-null
            // because validation requires it for clips.
            if (!checkpoint.PosterUploaded)
            {
                progress?.Report(new CloudUploadProgress(
                    CloudUploadStage.UploadingPoster, 0, "Uploading the share preview"));
                await UploadSignedAsync(
                        reservation.Instructions.Poster!,
                        reservationReceivedAt,
                        checkpoint.PosterPath,
                        0,
                        checkpoint.PosterSizeBytes,
                        checkpoint.PosterMd5Base64,
                        _ => { },
                        cancellationToken,
                        expectedContentType: "image/jpeg",
                        expectedDisposition: PosterDisposition,
                        limiter: limiter)
                    .ConfigureAwait(false);
                checkpoint = checkpoint with { PosterUploaded = true };
                _checkpoints.Save(checkpoint);
            }

            // Validation does not check the Video URL for clips, so single mode checks it here.
            if (reservation.Instructions.Mode == "single")
            {
                if (reservation.Instructions.Video is null)
                {
                    throw new InvalidOperationException("The cloud upload URL is missing.");
                }
                progress?.Report(new CloudUploadProgress(
                    CloudUploadStage.UploadingVideo, 0, "Uploading the clip"));
                await UploadSignedAsync(
                        reservation.Instructions.Video,
                        reservationReceivedAt,
                        checkpoint.VideoPath,
                        0,
                        checkpoint.VideoSizeBytes,
                        checkpoint.VideoMd5Base64,
                        Paced(checkpoint.VideoSizeBytes, bytes => progress?.Report(new CloudUploadProgress(
                            CloudUploadStage.UploadingVideo,
                            Math.Clamp((double)bytes / checkpoint.VideoSizeBytes, 0, 1),
                            $"Uploading {CloudClip.FormatBytes(bytes)} of {CloudClip.FormatBytes(checkpoint.VideoSizeBytes)}"))),
                        cancellationToken,
                        expectedContentType: "video/mp4",
                        expectedDisposition: ClipDisposition,
                        limiter: limiter)
                    .ConfigureAwait(false);
            }
            else
            {
                // Afterwards the stored checkpoint is reloaded, falling back to the in-memory one,
                // and its parts replace the local dictionary when present. This picks up whatever
                // the multipart step saved.
                await UploadMultipartAsync(
                        checkpoint, reservation.Instructions, parts, progress, sessionIdentity, limiter, cancellationToken)
                    .ConfigureAwait(false);
                checkpoint = _checkpoints.Load() ?? checkpoint;
                parts = checkpoint.UploadedParts?.ToDictionary(pair => pair.Key, pair => pair.Value) ?? parts;
            }
        }

        progress?.Report(VerifyingProgress(checkpoint));
        // Part ETags are sent only in multipart mode. Single-mode and screenshot completions send
        // an empty object.
        return await CompleteUploadAsync(
                checkpoint,
                reservation,
                reservation.Instructions.Mode == "multipart" ? parts : null,
                progress,
                sessionIdentity,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Verification is reported at a fixed 0.96 share of progress, just short of the Complete
    /// stage's 1.
    /// </summary>
    private static CloudUploadProgress VerifyingProgress(CloudUploadCheckpoint checkpoint) => new(
        CloudUploadStage.Verifying,
        0.96,
        checkpoint.IsImage ? "Verifying the stored screenshot" : "Verifying the stored clip");

    /// <summary>
    /// Asks the server to confirm the upload and closes the checkpoint. Parts are sorted by part
    /// number into {partNumber, etag} entries; for example {2:"b", 1:"a"} becomes [{1,"a"},
    /// {2,"b"}]. A null or empty map sends an empty object. Any final state but "complete" throws.
    /// The result takes its clip id from the reservation and its share details from the completion
    /// reply.
    /// </summary>
    private async Task<CloudUploadResult> CompleteUploadAsync(
        CloudUploadCheckpoint checkpoint,
        CreateUploadResponse reservation,
        IReadOnlyDictionary<int, string>? parts,
        IProgress<CloudUploadProgress>? progress,
        Guid sessionIdentity,
        CancellationToken cancellationToken)
    {
        var orderedParts = parts is not null && parts.Count > 0
            ? new
            {
                parts = parts.OrderBy(pair => pair.Key)
                    .Select(pair => new { partNumber = pair.Key, etag = pair.Value })
                    .ToArray()
            }
            : (object)new { };
        var completing = await SendCompletionAsync(
                reservation.UploadId,
                orderedParts,
                sessionIdentity,
                cancellationToken)
            .ConfigureAwait(false);
        if (!string.Equals(completing.State, "complete", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Flashback Cloud did not confirm the uploaded " +
                (checkpoint.IsImage ? "screenshot" : "clip") + ".");
        }
        var result = CompletedUploadResult(reservation.ClipId, completing.ShareUrl, completing.Audience, completing.PageUrl);
        progress?.Report(new CloudUploadProgress(
            CloudUploadStage.Complete,
            1,
            result.ShareUrl is null ? "Upload complete; no share link is available" : "Share link ready"));
        return FinishCheckpoint(checkpoint, result);
    }

    /// <summary>
    /// Reads the stored checkpoint's SourcePath before CompleteCheckpoint runs and prefers it over
    /// the in-memory path. The result then reports the path as last saved.
    /// </summary>
    private CloudUploadResult FinishCheckpoint(CloudUploadCheckpoint checkpoint, CloudUploadResult result)
    {
        var latestSavedPath = _checkpoints.Load()?.SourcePath ?? checkpoint.SourcePath;
        CompleteCheckpoint(checkpoint);
        return result with { SourcePath = latestSavedPath };
    }

    /// <summary>
    /// Retries the completion POST only while the server reports completion in progress and less
    /// than CompletionWaitLimit has passed, waiting CompletionRetryDelay between tries. After the
    /// limit, or on any other error, the exception propagates. Cancellation during the wait throws.
    /// </summary>
    private async Task<CompleteUploadResponse> SendCompletionAsync(
        string uploadId,
        object body,
        Guid sessionIdentity,
        CancellationToken cancellationToken)
    {
        var waited = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                return await SendAuthorizedJsonAsync<CompleteUploadResponse>(
                        HttpMethod.Post,
                        "/v1/uploads/" + Uri.EscapeDataString(uploadId) + "/complete",
                        body,
                        cancellationToken,
                        clientSessionIdentity: sessionIdentity)
                    .ConfigureAwait(false);
            }
            catch (CloudRequestException exception)
                when (IsCompletionInProgress(exception) && waited.Elapsed < CompletionWaitLimit)
            {
                await Task.Delay(CompletionRetryDelay, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Wraps a progress callback so that calls are passed on only when the gate allows. A count at
    /// or past the total always passes, so the final 100% report is never dropped. Each call gets
    /// its own gate.
    /// </summary>
    private Action<long> Paced(long totalBytes, Action<long> report)
    {
        var reports = new TransferProgressGate(TransferProgressInterval);
        return bytes =>
        {
            if (bytes >= totalBytes || reports.ShouldReport())
            {
                report(bytes);
            }
        };
    }

    /// <summary>
    /// Builds the result from server values. A share URL must pass ValidateShareUrl against the
    /// configured share origin and is normalised to its absolute form. An audience this build can't
    /// parse becomes null. The page URL goes through ValidateOptionalShareUrl.
    /// </summary>
    private CloudUploadResult CompletedUploadResult(
        string clipId,
        string? shareUrl,
        string? audience,
        string? pageUrl) => new(
        clipId,
        shareUrl is null ? null : ValidateShareUrl(_shareOrigin, shareUrl).AbsoluteUri,
        CloudAudience.TryParse(audience, out _) ? audience : null,
        ValidateOptionalShareUrl(pageUrl));

    /// <summary>
    /// The audience check runs before the request is built, so an unsendable audience fails without
    /// any network call.
    /// </summary>
    private Task<CreateUploadResponse> CreateReservationAsync(
        CloudUploadCheckpoint checkpoint,
        Guid sessionIdentity,
        CancellationToken cancellationToken)
    {
        RequireAudienceCanBeSent(checkpoint.Audience, _serverAcceptsAudience);
        return SendAuthorizedJsonAsync<CreateUploadResponse>(
            HttpMethod.Post,
            "/v1/uploads",
            BuildReservationRequest(checkpoint, _serverAcceptsClipGame, _serverAcceptsAudience,
                _serverAcceptsTags),
            cancellationToken,
            idempotencyKey: checkpoint.IdempotencyKey,
            clientSessionIdentity: sessionIdentity);
    }

    /// <summary>
    /// Fail before any network call when a saved non-default audience can't reach the server,
    /// so the server cannot silently default the upload to unlisted.
    /// A stored Unlisted needs no upgraded server: the default already is unlisted.
    /// </summary>
    internal static void RequireAudienceCanBeSent(string? audience, bool serverAcceptsAudience)
    {
        // Null and "unlisted" need no server support, because both end up unlisted.
        if (audience is null || string.Equals(audience, "unlisted", StringComparison.Ordinal)) return;
        // A value this build can't parse is treated as coming from a newer client.
        if (!CloudAudience.TryParse(audience, out var parsed))
        {
            throw new InvalidOperationException(
                "This paused upload was started by a newer version of Flashback. Update Flashback to finish " +
                "it, or discard it.");
        }
        if (!serverAcceptsAudience)
        {
            throw new InvalidOperationException(
                "Flashback Cloud isn't taking visibility choices right now, so it can't upload this as " +
                $"\"{CloudAudience.DisplayName(parsed)}\". Nothing was shared. Try again later.");
        }
    }

    /// <summary>
    /// Two request shapes share the same checkpoint fields. Images send kind "image", mimeType and
    /// a single size and checksum pair taken from the video fields. Clips send separate video and
    /// poster sizes and checksums plus media details, and no kind. The game is included only when
    /// includeGame is set.
    /// </summary>
    internal static object BuildReservationRequest(
        CloudUploadCheckpoint checkpoint, bool includeGame, bool includeAudience = false, bool includeTags = false)
    {
        // The audience is sent only when the server accepts it and this build can parse it.
        var audience = includeAudience && CloudAudience.TryParse(checkpoint.Audience, out _)
            ? checkpoint.Audience
            : null;
        // Tags are sent only when the server accepts them and there are any.
        var tags = includeTags && checkpoint.Tags is { Count: > 0 } ? checkpoint.Tags : null;
        return checkpoint.IsImage
            ? new
            {
                kind = "image",
                title = checkpoint.Title,
                mimeType = checkpoint.MimeType,
                sizeBytes = checkpoint.VideoSizeBytes,
                checksumSha256 = checkpoint.VideoSha256,
                checksumMd5Base64 = checkpoint.VideoMd5Base64,
                width = checkpoint.Width,
                height = checkpoint.Height,
                game = includeGame ? checkpoint.Game : null,
                audience,
                tags
            }
            : new
            {
                title = checkpoint.Title,
                videoSizeBytes = checkpoint.VideoSizeBytes,
                videoSha256 = checkpoint.VideoSha256,
                videoMd5Base64 = checkpoint.VideoMd5Base64,
                posterSizeBytes = checkpoint.PosterSizeBytes,
                posterSha256 = checkpoint.PosterSha256,
                posterMd5Base64 = checkpoint.PosterMd5Base64,
                durationMs = checkpoint.DurationMs,
                width = checkpoint.Width,
                height = checkpoint.Height,
                frameRate = checkpoint.FramesPerSecond,
                videoCodec = checkpoint.VideoCodec,
                audioCodec = checkpoint.AudioCodec,
                game = includeGame ? checkpoint.Game : null,
                audience,
                tags
            };
    }

    /// <summary>
    /// A screenshot must get single mode with only an Image URL. A clip must get single or
    /// multipart mode, a Poster URL and no Image URL. Anything else throws before any upload
    /// starts.
    /// </summary>
    internal static void ValidateUploadInstructions(
        CloudUploadCheckpoint checkpoint, UploadInstructions instructions)
    {
        if (checkpoint.IsImage)
        {
            if (instructions.Mode != "single" ||
                instructions.Image is null ||
                instructions.Video is not null ||
                instructions.Poster is not null)
            {
                throw new InvalidOperationException("Flashback Cloud returned upload details that don't match this screenshot.");
            }
            return;
        }
        if (instructions.Mode is not ("single" or "multipart"))
        {
            throw new InvalidOperationException("Flashback Cloud returned an unsupported upload mode.");
        }
        if (instructions.Poster is null || instructions.Image is not null)
        {
            throw new InvalidOperationException("Flashback Cloud returned upload details that don't match this clip.");
        }
    }

    /// <summary>
    /// Only PNG and JPEG screenshots have a disposition. Any other saved MIME type makes the
    /// checkpoint unusable.
    /// </summary>
    internal static string ScreenshotDisposition(string mimeType) => mimeType switch
    {
        "image/png" => PngScreenshotDisposition,
        "image/jpeg" => JpegScreenshotDisposition,
        _ => throw new InvalidOperationException("The saved screenshot upload is invalid. Discard it and try again.")
    };

    /// <summary>
    /// PUTs one byte range of a file to a signed URL and returns the raw ETag, quotes kept. The URL
    /// and headers are first checked against the upload host, path prefix, expected MD5, content
    /// type and disposition, which also yields the permission lifetime. Up to three attempts are
    /// made.
    /// </summary>
    private async Task<string?> UploadSignedAsync(
        SignedUpload signed,
        long receivedAt,
        string path,
        long offset,
        long length,
        string expectedContentMd5,
        Action<long> progress,
        CancellationToken cancellationToken,
        Action? stalled = null,
        string? expectedContentType = null,
        string? expectedDisposition = null,
        UploadRateLimiter? limiter = null)
    {
        var (uri, lifetime) = ValidateSignedUpload(
            signed.Url,
            signed.Headers,
            expectedContentMd5,
            UploadHost,
            _uploadPathPrefix,
            expectedContentType,
            expectedDisposition);
        Exception? lastError = null;
        // Attempts wait 1 s and then 2 s (2^0, 2^1) between them. There is no wait after the
        // third.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // Recomputed each attempt, so retries get less time. For example, a 15-minute lifetime
            // with 4 minutes elapsed leaves 11 minutes minus UploadAuthorizationMargin. With
            // nothing left, retrying stops as an expired permission.
            var budget = GetUploadAttemptBudget(lifetime, Stopwatch.GetElapsedTime(receivedAt));
            if (budget is not { } overallBudget)
            {
                lastError = new TimeoutException("The temporary cloud upload permission expired.");
                break;
            }
            // The stall timer is pushed back on every progress callback, so an attempt fails for
            // stalling only when no bytes move for UploadStallTimeout. The overall timer caps the
            // attempt at the permission budget.
            using var stallTimeout = new CancellationTokenSource(UploadStallTimeout);
            using var overallTimeout = new CancellationTokenSource(overallBudget);
            // Create a linked token only for the attempt's lifetime. Returning can never
            // invalidate the caller's cancellation source.
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                stallTimeout.Token,
                overallTimeout.Token);
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Put, uri);

                // Streams length bytes from offset. Its Md5Hex is what the storage ETag is
                // compared with below.
                var fileContent = new ProgressStreamContent(path, offset, length, bytes =>
                {
                    stallTimeout.CancelAfter(UploadStallTimeout);
                    progress(bytes);
                });
                // With a limiter, the file content is wrapped so sending is throttled. Headers are
                // still set on the outer content.
                HttpContent body = limiter is not null
                    ? new ThrottledContent(fileContent, length, limiter)
                    : fileContent;
                // Content headers from the signed set go on the body and all others on the
                // request. A header the request refuses aborts the upload instead of being
                // dropped.
                foreach (var header in signed.Headers)
                {
                    if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        body.Headers.ContentType = MediaTypeHeaderValue.Parse(header.Value);
                    }
                    else if (string.Equals(header.Key, "Content-Disposition", StringComparison.OrdinalIgnoreCase))
                    {
                        body.Headers.ContentDisposition = ContentDispositionHeaderValue.Parse(header.Value);
                    }
                    else if (string.Equals(header.Key, "Content-MD5", StringComparison.OrdinalIgnoreCase))
                    {
                        body.Headers.ContentMD5 = Convert.FromBase64String(header.Value);
                    }
                    else if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        throw new InvalidOperationException("Flashback Cloud returned an unsupported upload header.");
                    }
                }
                request.Content = body;
                // Only the status and headers are read, so the response body is not buffered.
                using var response = await _http.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        operation.Token)
                    .ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    // The typed ETag is preferred. The raw header values are the fallback when the
                    // typed parse yields nothing.
                    var etag = response.Headers.ETag?.Tag ?? (response.Headers.TryGetValues("ETag", out var values)
                        ? values.FirstOrDefault()
                        : null);
                    // Quotes are stripped and the value lowercased, then it must be 32 hex digits
                    // matching the local MD5. Either failure throws HttpRequestException inside
                    // the try, which the catch below records and retries.
                    var normalized = etag?.Trim('"').ToLowerInvariant();
                    if (normalized is null or { Length: not 32 } || !normalized.All(Uri.IsHexDigit))
                    {
                        throw new HttpRequestException("Cloud storage did not return a usable upload checksum.");
                    }
                    if (!string.Equals(normalized, fileContent.Md5Hex, StringComparison.Ordinal))
                    {
                        throw new HttpRequestException("The uploaded bytes did not match the local file. Flashback will retry safely.");
                    }
                    return etag;
                }

                // Client errors other than 408 and 429 end the retries. Server errors, 408 and 429
                // are retried.
                lastError = new HttpRequestException($"Cloud storage returned HTTP {(int)response.StatusCode}.");
                if ((int)response.StatusCode >= 400
                    && (int)response.StatusCode < 500
                    && (int)response.StatusCode is not 408 and not 429)
                {
                    break;
                }
            }
            catch (Exception exception)
            when (exception is HttpRequestException or IOException)
            {
                lastError = exception;
            }
            catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
            {
                if (stallTimeout.IsCancellationRequested)
                {
                    stalled?.Invoke();
                }
                lastError = new TimeoutException(
                    stallTimeout.IsCancellationRequested
                        ? "The cloud upload stopped making progress."
                        : "The temporary cloud upload permission expired.",
                    exception);
            }
            if (attempt < 2)
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), cancellationToken).ConfigureAwait(false);
            }
        }
        // Reached both when attempts run out and when the loop breaks early. The last recorded
        // error is attached as the inner exception.
        throw new HttpRequestException("The file could not be uploaded after three attempts.", lastError);
    }

    /// <summary>
    /// Starts items in list order, keeping at most maxConcurrency running, or one when limitNow()
    /// is true. limitNow is checked on every refill, so tightening it lets excess tasks finish
    /// without starting new ones. The first fault is kept, unwrapped when it holds a single inner
    /// exception, and cancels the shared token. A cancelled task also cancels it. All running tasks
    /// are awaited before anything is rethrown. An empty list returns at once.
    /// </summary>
    internal static async Task RunPartsAsync<T>(
        IReadOnlyList<T> items,
        int maxConcurrency,
        Func<bool> limitNow,
        Func<T, CancellationToken, ValueTask> body,
        CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxConcurrency, 1);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var running = new List<Task>(maxConcurrency);
        ExceptionDispatchInfo? failure = null;
        var next = 0;
        while (true)
        {
            while (failure is null
                && !stop.IsCancellationRequested
                && next < items.Count
                && running.Count < (limitNow() ? 1 : maxConcurrency))
            {
                running.Add(body(items[next++], stop.Token).AsTask());
            }
            if (running.Count == 0)
            {
                break;
            }
            var finished = await Task.WhenAny(running).ConfigureAwait(false);
            running.Remove(finished);
            if (finished.Exception is { } exception)
            {
                failure ??= ExceptionDispatchInfo.Capture(
                    exception.InnerExceptions.Count == 1 ? exception.InnerException! : exception);
                await stop.CancelAsync().ConfigureAwait(false);
            }
            else if (finished.IsCanceled)
            {
                await stop.CancelAsync().ConfigureAwait(false);
            }
        }
        // Error precedence: the caller's cancellation first, then the first captured failure, then
        // cancellation if any items were never started.
        cancellationToken.ThrowIfCancellationRequested();
        failure?.Throw();
        if (next < items.Count)
        {
            throw new OperationCanceledException(stop.Token);
        }
    }

    /// <summary>
    /// With no throttle setting there is no limiter, so uploads run unthrottled.
    /// </summary>
    private static UploadRateLimiter? CreateRateLimiter(CloudUploadThrottle? throttle) => throttle is null ? null : new(throttle, null, null);

    /// <summary>
    /// Time left on a signed permission, less a safety margin. It returns null when nothing
    /// positive remains.
    /// </summary>
    internal static TimeSpan? GetUploadAttemptBudget(
        TimeSpan lifetime,
        TimeSpan elapsedSinceReceived)
    {
        var budget = lifetime - elapsedSinceReceived - UploadAuthorizationMargin;
        return budget > TimeSpan.Zero ? budget : null;
    }
}
