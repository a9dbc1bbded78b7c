/*
 * Account-level operations of the cloud client: saving an account export, downloading a clip to
 * disk, editing one clip or many, the profile, the avatar, accepting legal terms, revoking
 * sessions and friend requests. Most calls go through the class's shared helpers
 * (SendAuthorizedAsync, SendAuthorizedJsonAsync, SendAuthorizedNoContentAsync,
 * ExecuteControlPlaneAsync). The work here is building request bodies and validating or defaulting
 * the replies. Both file writes stream into a uniquely named temporary file, check it, move it
 * onto the destination, and delete the temporary path in finally, so a failure leaves nothing
 * partial at the destination. The cached _serverAcceptsAudience, _serverAcceptsTags and
 * _serverAcceptsSocial flags decide which clip fields may be sent.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Flashback.Core.Models;

namespace Flashback.Infrastructure.Cloud;


public sealed partial class FlashbackCloudClient : IDisposable
{
    private const string MyProfilePath = "/v1/me/profile";

    /// <summary>
    /// Writes the account export to destinationPath. The body is copied under a size cap, then must
    /// be longer than two bytes and pass JsonBodyEndedAsync before it may replace any existing
    /// file.
    /// </summary>
    public async Task ExportAccountAsync(string destinationPath, CancellationToken cancellationToken = default)
    {
        // The export endpoint gathers everything the account owns in one call, which can take a while for a
        // big library, but it must still have a ceiling of its own.
        string destination = Path.GetFullPath(destinationPath);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)
            ?? throw new ArgumentException("Choose a valid export destination.", nameof(destinationPath)));
        // A random GUID suffix keeps concurrent exports to the same destination apart, and
        // FileMode.CreateNew below fails rather than reusing a file that already has that name.
        string temporary = destination + $".{Guid.NewGuid():N}.tmp";
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        // The two-minute ceiling is linked with the caller's token. The catch below checks which
        // source fired to tell a timeout from a caller cancellation.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        try
        {
            using var response = await SendAuthorizedAsync(
                token => AuthorizedRequest(HttpMethod.Get, "/v1/me/export", token),
                operation.Token).ConfigureAwait(false);
            await EnsureSuccessAsync(response, operation.Token).ConfigureAwait(false);
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, MaximumErrorResponseBytes, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                // TryCopyBoundedAsync returns false once the body passes
                // MaximumAccountExportBytes. The partly written temporary file is then removed by
                // the finally block.
                if (!await TryCopyBoundedAsync(response, output, MaximumAccountExportBytes, operation.Token)
                    .ConfigureAwait(false))
                {
                    throw new InvalidOperationException("Your Cloud account export is larger than Flashback can save right now.");
                }

                // Flushing inside the using block means the length check and the JSON check that
                // follow see every byte written.
                await output.FlushAsync(operation.Token).ConfigureAwait(false);
            }
            // A body of two bytes or fewer counts as invalid without being parsed. Anything longer
            // must still pass JsonBodyEndedAsync, which reads the temporary file.
            if (new FileInfo(temporary).Length <= 2
                || !await JsonBodyEndedAsync(temporary, operation.Token).ConfigureAwait(false))
            {
                throw new InvalidOperationException("Flashback Cloud returned an invalid account export.");
            }

            // overwrite is true, so a new export replaces an earlier one at the same path.
            File.Move(temporary, destination, overwrite: true);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested
            && timeout.IsCancellationRequested)
        {
            // Reached only when the two-minute timer fired and the caller did not cancel. A
            // cancellation by the caller still surfaces as OperationCanceledException.
            throw new TimeoutException(
                "The Cloud account export took too long. Check your connection and try again.",
                exception);
        }
        finally
        {
            // Runs after both success and failure, so no temporary file is left behind.
            TryDelete(temporary);
        }
    }

    // Downloads a cloud clip without trusting the server's advisory mediaUrl as a persistent location: the card
    // is re-read at save time, and only a private .part file is written, moved into place after success.
    public async Task DownloadClipAsync(string clipId, string destinationPath, long expectedBytes,
        IProgress<long>? progress = null, bool overwrite = false, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        string destination = Path.GetFullPath(destinationPath);
        string directory = Path.GetDirectoryName(destination)
            ?? throw new ArgumentException("Choose a valid place to save the clip.", nameof(destinationPath));
        // The clip card is fetched fresh for every download rather than taken from an earlier
        // listing. Its id must match the requested one exactly, using an ordinal comparison.
        CloudClipCard card = await GetClipCardAsync(clipId, cancellationToken).ConfigureAwait(false);
        if (!string.Equals(card.Id, clipId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Flashback Cloud returned a different clip.");
        }
        string? mediaUrl = card.MediaUrl;
        // A missing or empty mediaUrl is treated as a clip that is not ready yet. The URL must
        // also pass IsTrustedMediaUrl against _apiOrigin before ValidateMediaUrl turns it into a
        // Uri.
        if (mediaUrl is not { Length: > 0 } || !IsTrustedMediaUrl(mediaUrl, _apiOrigin))
        {
            throw new InvalidOperationException(
                "This clip can't be downloaded right now. It may still be uploading or under review.");
        }
        Uri source = ValidateMediaUrl(_apiOrigin, mediaUrl);
        // The .part file sits in the destination's own directory. Its name uses the stem from
        // TemporaryStem plus a GUID, so the final File.Move stays within one directory.
        string temporary = Path.Combine(directory, $"{TemporaryStem(destination)}.{Guid.NewGuid():N}.part");
        // This is a stall timer, not a limit on total time. CancelAfter resets it before every
        // read, so a long download survives as long as each read finishes within
        // MediaDownloadStallTimeout.
        using var stall = new CancellationTokenSource(MediaDownloadStallTimeout);
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stall.Token);
        try
        {
            // The media request is built and sent on _http directly, without the
            // authorized-request helpers used by the other calls in this class.
            using var request = new HttpRequestMessage(HttpMethod.Get, source);
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                operation.Token).ConfigureAwait(false);
            int status = (int)response.StatusCode;
            // Any 3xx status stops the download here instead of being followed.
            if (status is >= 300 and < 400)
            {
                throw new InvalidOperationException(
                    "Flashback Cloud sent the download somewhere else, so Flashback stopped it. Try again later.");
            }
            if (response.StatusCode != HttpStatusCode.OK)
            {
                // 403 and 404 are reported as a link that stopped working. Any other status that
                // is not 200 gets the generic message, and that includes other 2xx codes.
                bool expired = response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound;
                throw new CloudRequestException(response.StatusCode, expired
                    ? "The clip's download link stopped working. Try again."
                    : "Flashback Cloud couldn't send the clip right now. Try again later.", null, null, null);
            }
            // When expectedBytes is zero or negative, every size check is skipped. A missing
            // Content-Length header skips only this early check.
            if (expectedBytes > 0 && response.Content.Headers.ContentLength is { } length && length != expectedBytes)
            {
                throw new InvalidDataException(
                    "Flashback Cloud sent a different file size than the clip has. Nothing was saved.");
            }

            long saved = 0;
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 131_072, FileOptions.Asynchronous))
            {
                await using Stream body = await response.Content.ReadAsStreamAsync(operation.Token)
                    .ConfigureAwait(false);
                byte[] buffer = new byte[131_072];
                // TransferProgressGate limits how often progress is reported, using
                // TransferProgressInterval.
                var reports = new TransferProgressGate(TransferProgressInterval);
                while (true)
                {
                    stall.CancelAfter(MediaDownloadStallTimeout);
                    int read;
                    try
                    {
                        read = await body.ReadAsync(buffer.AsMemory(), operation.Token).ConfigureAwait(false);
                    }
                    catch (InvalidOperationException exception) when (exception is not ObjectDisposedException)
                    {
                        // Stream read failures that surface as InvalidOperationException become
                        // InvalidDataException. ObjectDisposedException derives from
                        // InvalidOperationException, so it is excluded and propagates unchanged.
                        throw new InvalidDataException("Flashback Cloud sent data that could not be read.", exception);
                    }
                    if (read == 0) break;
                    saved += read;
                    // The size is checked before the write. For example, with expectedBytes
                    // 1,000,000 and a running total of 1,000,001, the excess chunk is never
                    // written.
                    if (expectedBytes > 0 && saved > expectedBytes)
                    {
                        throw new InvalidDataException(
                            "Flashback Cloud sent more than the clip's size. Nothing was saved.");
                    }
                    await output.WriteAsync(buffer.AsMemory(0, read), operation.Token).ConfigureAwait(false);
                    if (reports.ShouldReport()) progress?.Report(saved);
                }
                await output.FlushAsync(operation.Token).ConfigureAwait(false);
                // This final report always carries the full total, even if the gate held back the
                // last report inside the loop.
                progress?.Report(saved);
            }
            // && binds tighter than ||, so an empty body always fails. A size mismatch fails only
            // when expectedBytes is set; for example, 300 bytes saved against 500 expected is
            // rejected.
            if (saved == 0 || expectedBytes > 0 && saved != expectedBytes)
            {
                throw new InvalidDataException("The download ended early. Nothing was saved. Try again.");
            }
            // With overwrite false, File.Move throws if the destination already exists, and the
            // .part file is then removed in finally.
            File.Move(temporary, destination, overwrite);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested
            && stall.IsCancellationRequested)
        {
            throw new TimeoutException(
                "The download stopped making progress. Check your connection and try again.", exception);
        }
        finally
        {
            TryDelete(temporary);
        }
    }

    /// <summary>
    /// Names of 200 characters or fewer come back unchanged. For a 250-character name, 200
    /// characters are kept, or 199 if index 199 holds a high surrogate.
    /// </summary>
    internal static string TemporaryStem(string destination)
    {
        // Truncate long file names to 200 characters, never splitting a UTF-16 surrogate.
        string file = Path.GetFileName(destination);
        return file.Length <= 200 ? file : file[..(char.IsHighSurrogate(file[199]) ? 199 : 200)];
    }

    /// <summary>
    /// Runs a Utf8JsonReader over one block and carries the reader state across calls. The returned
    /// count of consumed bytes lets a caller keep the unread tail, such as a token split across
    /// blocks, for the next block. Invalid JSON makes Read throw JsonException.
    /// </summary>
    private static int ReadJsonBlock(ReadOnlySpan<byte> block, bool isFinalBlock, ref JsonReaderState state)
    {
        var reader = new Utf8JsonReader(block, isFinalBlock, state);
        while (reader.Read()) { }
        state = reader.CurrentState;
        return (int)reader.BytesConsumed;
    }

    public async Task<CloudAccountDeletion> RequestAccountDeletionAsync(
        CloudDeletionConfirmation confirmation, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(confirmation);
        var response = await SendAuthorizedJsonAsync<CloudAccountDeletion>(
            HttpMethod.Post, "/v1/me/account/deletion", new
            {
                confirmationToken = confirmation.ConfirmationToken,
                typed = confirmation.Typed,
            }, cancellationToken, idempotencyKey: confirmation.IdempotencyKey).ConfigureAwait(false);
        // The local session is cleared only after the server accepts the deletion. If the request
        // throws, the session is kept.
        await ClearSessionAsync().ConfigureAwait(false);
        return response;
    }

    public async Task DeleteCloudClipAsync(string id, CancellationToken cancellationToken = default)
    {
        // ExecuteControlPlaneAsync expects a delegate that returns a value. The true returned
        // below is ignored.
        await ExecuteControlPlaneAsync(
            async token =>
            {
                await SendAuthorizedNoContentAsync(HttpMethod.Delete, ClipPath(id), null, token).ConfigureAwait(false);
                return true;
            },
            cancellationToken).ConfigureAwait(false);
    }

    public async Task RenameCloudClipAsync(string id, string title, CancellationToken cancellationToken = default)
    {
        // This helper is deliberately title-only.
        var request = BuildClipUpdateRequest(
            title, null, null, null, newLink: false, false, false, false);
        // Every capability flag is passed as false and newLink is false, so only the title can end
        // up in the body.
        await SendAuthorizedNoContentAsync(HttpMethod.Patch, ClipPath(id), request, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<CloudClipUpdate> UpdateClipAsync(string clipId, string? title = null,
        CloudClipAudience? audience = null, IReadOnlyList<string>? tags = null, bool? reactionsEnabled = null,
        bool newLink = false, CancellationToken cancellationToken = default)
    {
        // Which fields are sent depends on the cached capability flags. The share URL and page URL
        // in the reply are validated before the caller gets them.
        var request = BuildClipUpdateRequest(title, audience, tags, reactionsEnabled, newLink,
            _serverAcceptsAudience, _serverAcceptsTags, _serverAcceptsSocial);
        CloudClipUpdate update = await SendAuthorizedJsonAsync<CloudClipUpdate>(
            HttpMethod.Patch, ClipPath(clipId), request, cancellationToken).ConfigureAwait(false);
        return update with
        {
            ShareUrl = ValidateOptionalShareUrl(update.ShareUrl),
            PageUrl = ValidateOptionalShareUrl(update.PageUrl),
        };
    }

    internal static JsonObject BuildClipUpdateRequest(string? title, CloudClipAudience? audience,
        IReadOnlyList<string>? tags, bool? reactionsEnabled, bool newLink, bool acceptsAudience,
        bool acceptsTags, bool acceptsSocial)
    {
        // Only fields that the server understands are serialized.
        var request = new JsonObject();
        // The title is always sent in normalised form.
        if (title is not null) request["title"] = CloudUploadTitle.Normalize(title);
        // A newLink request with a null audience still needs acceptsAudience, because it rotates
        // the link for the current audience.
        if (audience is not null || newLink)
        {
            if (!acceptsAudience) throw new InvalidOperationException(
                "Visibility changes aren't available on Flashback Cloud yet. Nothing was changed.");
            // newLink can accompany a same-audience link rotation with audience=null.
            if (audience is not null) request["audience"] = CloudAudience.ToWire(audience.Value);
            if (newLink) request["newLink"] = true;
        }
        // Unsupported tags and reaction settings are dropped without an error, while an
        // unsupported audience change throws above.
        if (tags is not null && acceptsTags)
        {
            var values = new JsonArray();
            foreach (string value in NormalizeTags(tags)) values.Add(value);
            request["tags"] = values;
        }
        if (reactionsEnabled is not null && acceptsSocial) request["reactionsEnabled"] = reactionsEnabled.Value;
        // For example, if only tags are supplied and acceptsTags is false, the body stays empty
        // and this throws, so no empty PATCH is ever sent.
        if (request.Count == 0)
        {
            throw new InvalidOperationException(
                "That change isn't available on Flashback Cloud yet. Nothing was changed.");
        }
        return request;
    }

    // One request changes between 1 and 50 clips; any other count is rejected before anything leaves the device.
    public Task<CloudBulkAudienceResult> SetAudienceBulkAsync(IReadOnlyList<string> clipIds,
        CloudClipAudience audience, bool newLink = false, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(clipIds);
        if (clipIds.Count is < 1 or > MaximumBulkAudienceClips)
            throw new ArgumentException($"Choose between 1 and {MaximumBulkAudienceClips} clips.", nameof(clipIds));
        var ids = new JsonArray();
        // Each id passes through RequireId before it is added to the body.
        foreach (string id in clipIds) ids.Add(RequireId(id, nameof(clipIds)));
        return SendBulkAudienceAsync(new JsonObject { ["clipIds"] = ids }, audience, newLink, cancellationToken);
    }

    // Changes every clip of one game; game "none" selects the clips Cloud didn't recognise.
    public Task<CloudBulkAudienceResult> SetAudienceForGameAsync(string? gameKey, CloudClipAudience audience,
        bool newLink = false, CancellationToken cancellationToken = default)
        => SendBulkAudienceAsync(new JsonObject { ["game"] = gameKey is null ? "none" : RequireId(gameKey, nameof(gameKey)) },
            audience, newLink, cancellationToken);

    private async Task<CloudBulkAudienceResult> SendBulkAudienceAsync(JsonObject body,
        CloudClipAudience audience, bool newLink, CancellationToken cancellationToken)
    {
        // Same gating as single-clip UpdateClipAsync, from the cached capability flags.
        if (!_serverAcceptsAudience) throw new InvalidOperationException(
            "Visibility changes aren't available on Flashback Cloud yet. Nothing was changed.");
        // The caller's body object is changed in place by adding audience, and newLink when it is
        // set.
        body["audience"] = CloudAudience.ToWire(audience);
        if (newLink) body["newLink"] = true;
        CloudBulkAudienceResult result = await SendAuthorizedJsonAsync<CloudBulkAudienceResult>(
            HttpMethod.Post, "/v1/me/clips/audience", body, cancellationToken).ConfigureAwait(false);
        // A null Skipped list in the reply is replaced with an empty array.
        return result with { Skipped = result.Skipped ?? Array.Empty<CloudBulkAudienceSkip>() };
    }

    public async Task<CloudProfileState> GetProfileAsync(
        CancellationToken cancellationToken = default)
    {
        CloudProfileState state = await SendAuthorizedJsonAsync<CloudProfileState>(
            HttpMethod.Get, "/v1/me/profile", cancellationToken: cancellationToken).ConfigureAwait(false);
        // The profile goes through ValidateProfile, and a null VisibilityChoices list becomes
        // empty.
        return state with
        {
            Profile = ValidateProfile(state.Profile),
            VisibilityChoices = state.VisibilityChoices ?? Array.Empty<string>(),
        };
    }

    public async Task<CloudProfile> SaveProfileAsync(CloudProfileChanges changes,
        CancellationToken cancellationToken = default)
    {
        // Send exactly the caller's intent: only the fields the caller supplied.
        JsonObject body = BuildProfileRequest(changes);
        var response = await SendAuthorizedJsonAsync<ProfileResponse>(
            HttpMethod.Put, "/v1/me/profile", body, cancellationToken).ConfigureAwait(false);
        // ValidateProfile can yield null here, and that case is turned into an error.
        return ValidateProfile(response.Profile)
            ?? throw new InvalidDataException("Flashback Cloud returned no profile.");
    }

    // Factored out the same way as BuildClipUpdateRequest: it is the outbound edge where each field's trimming
    // and blank-clears-to-null rule lives.
    internal static JsonObject BuildProfileRequest(CloudProfileChanges changes)
    {
        ArgumentNullException.ThrowIfNull(changes);
        var request = new JsonObject();
        // A username is never cleared by a profile save.
        if (changes.Username is not null) request["username"] = NormalizeUsername(changes.Username);
        // Blank clears to null.
        if (changes.DisplayName is not null) request["displayName"] = BlankAsNull(changes.DisplayName);
        // Bio follows the same rule: an empty or blank value clears it to null.
        if (changes.Bio is not null) request["bio"] = BlankAsNull(changes.Bio);
        if (changes.Avatar is not null)
        {
            // Validate locally so a mistyped choice is never sent.
            if (changes.Avatar is not ("provider" or "none")) throw new ArgumentException(
                "The picture choice must be \"provider\" or \"none\".", nameof(changes));
            request["avatar"] = changes.Avatar;
        }
        if (changes.Visibility is not null)
        {
            // Only these three visibility words are accepted. Anything else throws before a
            // request is built.
            if (changes.Visibility is not ("friends" or "signed_in" or "everyone")) throw new ArgumentException(
                "Unknown profile visibility.", nameof(changes));
            request["visibility"] = changes.Visibility;
        }
        // These booleans are sent whenever they have a value, including false.
        if (changes.ShowOnLinkClips is { } showOnLinkClips) request["showOnLinkClips"] = showOnLinkClips;
        if (changes.ReactionsEnabled is { } reactionsEnabled) request["reactionsEnabled"] = reactionsEnabled;
        if (changes.BirthDate is { } birthDate)
        {
            // The date is written as year-month-day with the invariant culture, so device culture
            // settings cannot change the format.
            request["birthDate"] = birthDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }
        // A changes object with no fields set is rejected instead of being sent as an empty PUT.
        if (request.Count == 0) throw new ArgumentException("There are no profile changes to save.", nameof(changes));
        return request;
    }

    public async Task<CloudUsernameCheck> CheckUsernameAsync(string username,
        CancellationToken cancellationToken = default)
    {
        // The username is normalised, then escaped as a single path segment.
        string normalized = NormalizeUsername(username);
        return await SendAuthorizedJsonAsync<CloudUsernameCheck>(
            HttpMethod.Get, "/v1/usernames/" + Uri.EscapeDataString(normalized),
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    public async Task<string> UploadAvatarAsync(string path, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        PreparedCloudImage prepared;
        try
        {
            // FileNotFoundException and InvalidOperationException from preparation become
            // user-facing messages. ObjectDisposedException is excluded from that mapping.
            prepared = await _imagePreparer.PrepareAsync(
                path, AvatarPreparationPlan, AvatarPreparationPolicy,
                progress: null, cancellationToken).ConfigureAwait(false);
        }
        catch (FileNotFoundException exception)
        {
            throw new InvalidOperationException("That picture could not be found.", exception);
        }
        catch (InvalidOperationException exception) when (exception is not ObjectDisposedException)
        {
            throw new InvalidOperationException(
                "Flashback can't use that picture. Choose a standard PNG or JPEG image.", exception);
        }

        // The try/finally deletes the prepared temporary files whether the checks, the read or the
        // upload fail.
        try
        {
            if (prepared.SizeBytes > MaximumAvatarBytes)
            {
                throw new InvalidOperationException(
                    $"Pictures can be up to {CloudClip.FormatBytes(MaximumAvatarBytes)}, and this one is {CloudClip.FormatBytes(prepared.SizeBytes)}. Choose a smaller image.");
            }
            // Both sides must lie between 64 and MaximumAvatarSide, inclusive.
            if (prepared.Width is < 64 or > MaximumAvatarSide || prepared.Height is < 64 or > MaximumAvatarSide)
            {
                throw new InvalidOperationException(
                    $"Pictures need 64 to {MaximumAvatarSide} pixels on each side, and this one is {prepared.Width}×{prepared.Height}.");
            }
            // The image is read into memory before ExecuteControlPlaneAsync runs, so the delegate
            // uses the same byte array each time it is called.
            byte[] accepted = await File.ReadAllBytesAsync(prepared.ImagePath, cancellationToken)
                .ConfigureAwait(false);

            AvatarResponse response = await ExecuteControlPlaneAsync(
                token => UploadAvatarAsync(accepted, prepared.MimeType, token),
                cancellationToken).ConfigureAwait(false);
            // The returned avatar address must pass ValidateOptionalMediaUrl. A missing address is
            // an error.
            return ValidateOptionalMediaUrl(response.AvatarUrl)
                ?? throw new InvalidDataException("Flashback Cloud returned no picture address.");
        }
        finally
        {
            prepared.DeleteTemporaryFiles();
        }
    }

    /// <summary>
    /// toNone adds to=none to the query. Without it, the plain avatar path is called.
    /// </summary>
    public Task RemoveAvatarAsync(bool toNone = false, CancellationToken cancellationToken = default)
        => SendAuthorizedNoContentAsync(HttpMethod.Delete, toNone ? "/v1/me/avatar?to=none" : "/v1/me/avatar",
            null, cancellationToken);

    public Task DeleteProfileAsync(CancellationToken cancellationToken = default)
        => SendAuthorizedNoContentAsync(HttpMethod.Delete, MyProfilePath, null, cancellationToken);

    public async Task<CloudLegalState> AcceptLegalAsync(string termsVersion, string privacyVersion,
        CancellationToken cancellationToken = default)
    {
        // Both version strings must be present and not blank. The body then always states accepted
        // = true.
        ArgumentException.ThrowIfNullOrWhiteSpace(termsVersion);
        ArgumentException.ThrowIfNullOrWhiteSpace(privacyVersion);
        LegalResponse response = await SendAuthorizedJsonAsync<LegalResponse>(
            HttpMethod.Post, "/v1/me/legal", new
            {
                termsVersion,
                privacyVersion,
                accepted = true,
            }, cancellationToken).ConfigureAwait(false);
        return response.Legal ?? throw new InvalidDataException("Flashback Cloud returned no Terms state.");
    }

    public async Task RevokeAllSessionsAsync(CancellationToken cancellationToken = default)
    {
        await SendAuthorizedNoContentAsync(HttpMethod.Post, "/v1/me/sessions/revoke", null, cancellationToken)
            .ConfigureAwait(false);
        // The local session is cleared only after the server confirms the revocation.
        await ClearSessionAsync().ConfigureAwait(false);
    }

    public async Task<CloudFriendRequests> GetFriendRequestsAsync(CancellationToken cancellationToken = default)
    {
        CloudFriendRequests requests = await SendAuthorizedJsonAsync<CloudFriendRequests>(
            HttpMethod.Get, "/v1/friends/requests", cancellationToken: cancellationToken).ConfigureAwait(false);
        // A null Incoming or Outgoing list becomes empty, and every entry passes through
        // ValidateRequest.
        return new CloudFriendRequests(
            [.. (requests.Incoming ?? Array.Empty<CloudFriendRequest>()).Select(ValidateRequest)],
            [.. (requests.Outgoing ?? Array.Empty<CloudFriendRequest>()).Select(ValidateRequest)]);
    }

    public async Task<CloudFriendRequestResult> SendFriendRequestAsync(string username,
        CancellationToken cancellationToken = default)
    {
        CloudFriendRequestResult result = await SendAuthorizedJsonAsync<CloudFriendRequestResult>(
            HttpMethod.Post, "/v1/friends/requests", new { username = NormalizeUsername(username) },
            cancellationToken).ConfigureAwait(false);
        // User and Request are both optional in the reply. Only the ones that are present get
        // validated.
        return result with
        {
            User = result.User is null ? null : ValidateUser(result.User),
            Request = result.Request is null ? null : ValidateRequest(result.Request),
        };
    }

    public async Task<CloudUserSummary> AcceptFriendRequestAsync(string requestId,
        CancellationToken cancellationToken = default)
    {
        // The accept call sends no body. Its path is the request's path from FriendRequestPath
        // with /accept appended.
        UserResponse response = await SendAuthorizedJsonAsync<UserResponse>(
            HttpMethod.Post, FriendRequestPath(requestId) + "/accept",
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // A reply without a user is treated as invalid data.
        return ValidateUser(response.User ?? throw new InvalidDataException("Flashback Cloud returned no friend."));
    }
}
