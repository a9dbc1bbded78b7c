/*
 * Implements the friend, block, tag, clip-card, reaction, pin, notice, report and upload calls of
 * the cloud client. The simple calls build a path from a validated, escaped id and send it through
 * SendAuthorizedNoContentAsync or SendAuthorizedJsonAsync with the current session. Records the
 * server returns pass through Validate helpers, which drop or reject media and share URLs that
 * fall outside the expected origins. Uploads, resumes and discards all take _uploadGate in turn. A
 * new upload prepares the media, saves a CloudUploadCheckpoint and hands it to
 * ContinueUploadAsync, which retries once with a renewed reservation if the old one has expired.
 */
using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Flashback.Core.Models;

namespace Flashback.Infrastructure.Cloud;

public sealed partial class FlashbackCloudClient : IDisposable
{
    /// <summary>
    /// Posts to the request's /decline sub-path. FriendRequestPath throws ArgumentException on a
    /// blank, over-long or control-character id before any request is sent.
    /// </summary>
    public Task DeclineFriendRequestAsync(string requestId, CancellationToken cancellationToken = default) =>
        SendAuthorizedNoContentAsync(HttpMethod.Post, FriendRequestPath(requestId) + "/decline", body: null, cancellationToken);

    /// <summary>
    /// Works like decline but targets the /decline-and-block sub-path, so one call both declines
    /// the request and blocks the sender.
    /// </summary>
    public Task DeclineAndBlockAsync(string requestId, CancellationToken cancellationToken = default) =>
        SendAuthorizedNoContentAsync(HttpMethod.Post, FriendRequestPath(requestId) + "/decline-and-block", body: null, cancellationToken);

    /// <summary>
    /// Cancelling an outgoing request is a DELETE on the request resource itself rather than on a
    /// sub-path.
    /// </summary>
    public Task CancelFriendRequestAsync(string requestId, CancellationToken cancellationToken = default) =>
        SendAuthorizedNoContentAsync(HttpMethod.Delete, FriendRequestPath(requestId), body: null, cancellationToken);

    /// <summary>
    /// The id is checked by RequireId and then escaped so it stays inside one path segment; for
    /// example "a/b" is sent as "a%2Fb".
    /// </summary>
    public Task RemoveFriendAsync(string userId, CancellationToken cancellationToken = default) =>
        SendAuthorizedNoContentAsync(
            HttpMethod.Delete,
            "/v1/friends/" + Uri.EscapeDataString(RequireId(userId, nameof(userId))),
            body: null,
            cancellationToken);

    public async Task<IReadOnlyList<CloudBlock>> GetBlocksAsync(CancellationToken cancellationToken = default)
    {
        var response = await SendAuthorizedJsonAsync<BlocksResponse>(
            HttpMethod.Get,
            "/v1/blocks",
            body: null,
            cancellationToken).ConfigureAwait(false);
        // A response without a Blocked array becomes an empty list, so callers never receive null.
        return response.Blocked ?? [];
    }

    public async Task BlockAsync(string username, CancellationToken cancellationToken = default)
    {
        // Blocking takes a username, while UnblockAsync takes a block id. NormalizeUsername trims,
        // strips one leading '@' and lowercases, so " @Alice " is sent as "alice".
        var normalizedUsername = NormalizeUsername(username);
        await SendAuthorizedNoContentAsync(
            HttpMethod.Post,
            "/v1/blocks",
            new { username = normalizedUsername },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unblocking is addressed by a block id, such as one returned by GetBlocksAsync, not by
    /// username.
    /// </summary>
    public Task UnblockAsync(string blockId, CancellationToken cancellationToken = default) =>
        SendAuthorizedNoContentAsync(
            HttpMethod.Delete,
            "/v1/blocks/" + Uri.EscapeDataString(RequireId(blockId, nameof(blockId))),
            body: null,
            cancellationToken);

    public async Task<IReadOnlyList<CloudTag>> GetTagsAsync(CancellationToken cancellationToken = default)
    {
        var response = await SendAuthorizedJsonAsync<TagsResponse>(
            HttpMethod.Get,
            "/v1/me/tags",
            body: null,
            cancellationToken).ConfigureAwait(false);
        // A missing Tags array becomes an empty list.
        return response.Tags ?? [];
    }

    public async Task<CloudClipCard> GetClipCardAsync(
        string clipId,
        CancellationToken cancellationToken = default)
    {
        var response = await SendAuthorizedJsonAsync<CloudClipCard>(
            HttpMethod.Get,
            ClipPath(clipId),
            body: null,
            cancellationToken).ConfigureAwait(false);
        // ValidateCard checks every URL and the owner before the card is returned. It throws if a
        // non-empty media or share URL points outside the allowed origins.
        return ValidateCard(response);
    }

    public async Task<CloudReactionState> SetReactionAsync(
        string clipId,
        string reaction,
        bool on,
        CancellationToken cancellationToken = default)
    {
        // Only names in CloudReactionCounts.Known are accepted, and the comparison is ordinal, so
        // case must match exactly. This also keeps the reaction string, which is appended to the
        // path without escaping, to that fixed set.
        if (!CloudReactionCounts.Known.Contains(reaction, StringComparer.Ordinal))
        {
            throw new ArgumentException("Unknown reaction.", nameof(reaction));
        }

        // on selects PUT to add the reaction and DELETE to remove it. Both return the resulting
        // reaction state.
        var response = await SendAuthorizedJsonAsync<CloudReactionState>(
                on ? HttpMethod.Put : HttpMethod.Delete,
                ClipPath(clipId) + "/reactions/" + reaction,
                body: null,
                cancellationToken)
            .ConfigureAwait(false);
        // MyReactions is replaced by an empty list when the server omits it.
        return response with { MyReactions = response.MyReactions ?? [] };
    }

    public async Task<IReadOnlyList<string>> SetPinsAsync(
        IReadOnlyList<string> clipIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(clipIds);
        // At most six ids are allowed. The count is checked before any id, so a seven-item list
        // fails even if every id is valid. An empty list passes and is sent as an empty array.
        if (clipIds.Count > 6)
        {
            throw new ArgumentException("You can pin up to 6 clips.", nameof(clipIds));
        }

        var array = new JsonArray();
        foreach (var id in clipIds)
        {
            // Each id goes through RequireId. A bad id throws with the parameter named clipIds,
            // and nothing is sent.
            array.Add(RequireId(id, nameof(clipIds)));
        }

        // The whole pin list is replaced in one PUT. The returned ClipIds, or an empty list if
        // absent, is the pinned set the server kept.
        var body = new JsonObject { ["clipIds"] = array };
        var response = await SendAuthorizedJsonAsync<PinsResponse>(
                HttpMethod.Put,
                "/v1/me/pins",
                body,
                cancellationToken)
            .ConfigureAwait(false);
        return response.ClipIds ?? [];
    }

    public Task DismissNoticeAsync(string noticeId, CancellationToken cancellationToken = default)
    {
        // Marks a notice as seen by posting to its /seen sub-path with no body.
        return SendAuthorizedNoContentAsync(
            HttpMethod.Post,
            "/v1/me/notices/" + Uri.EscapeDataString(RequireId(noticeId, nameof(noticeId))) + "/seen",
            body: null,
            cancellationToken);
    }

    public async Task<CloudReportStatus> ReportAsync(
        CloudReportTarget targetType,
        string targetId,
        string reason,
        string? details = null,
        CancellationToken cancellationToken = default)
    {
        // Maps the enum to its wire string. Any value outside the three named members, such as a
        // cast integer, throws ArgumentOutOfRangeException.
        var type = targetType switch
        {
            CloudReportTarget.Clip => "clip",
            CloudReportTarget.Profile => "profile",
            CloudReportTarget.Collection => "collection",
            _ => throw new ArgumentOutOfRangeException(nameof(targetType), targetType, "Unknown report target.")
        };
        // Profiles are reported by username, so they go through NormalizeUsername, which throws
        // InvalidOperationException. Clips and collections go through RequireId, which throws
        // ArgumentException.
        var normalizedTarget = targetType == CloudReportTarget.Profile
            ? NormalizeUsername(targetId)
            : RequireId(targetId, nameof(targetId));
        // The reason is checked only after the target, so a bad target is reported first.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        var normalizedDetails = details?.Trim();
        // Length is measured after trimming, so surrounding whitespace does not count toward
        // MaximumReportDetailsLength. Null details skip the check because the lifted comparison is
        // false.
        if (normalizedDetails?.Length > MaximumReportDetailsLength)
        {
            throw new InvalidOperationException($"Report details can be up to {MaximumReportDetailsLength} characters.");
        }

        // The reason is trimmed, and details that are empty after trimming are sent as null.
        return await SendAuthorizedJsonAsync<CloudReportStatus>(
            HttpMethod.Post,
            "/v1/reports",
            new { targetType = type, targetId = normalizedTarget, reason = reason.Trim(), details = string.IsNullOrEmpty(normalizedDetails) ? null : normalizedDetails },
            cancellationToken).ConfigureAwait(false);
    }

    public Task<bool> NeedsTranscodeAsync(
        string path,
        CloudPlan plan,
        CloudMediaPolicy policy,
        CancellationToken cancellationToken = default)
    {
        // Checks for disposal, then delegates to the static CloudMediaPreparer helper.
        ObjectDisposedException.ThrowIf(_disposed, this);
        return CloudMediaPreparer.NeedsTranscodeAsync(path, plan, policy, cancellationToken);
    }

    private (string? Audience, IReadOnlyList<string>? Tags, string Origin) ReadUploadChoices(
        CloudUploadOptions options)
    {
        // The chosen audience is converted to its wire string, or null when none was chosen.
        var audience = options.Audience is { } chosen
            ? CloudAudience.ToWire(chosen)
            : null;
        // RequireAudienceCanBeSent checks the audience against _serverAcceptsAudience before any
        // upload work starts.
        RequireAudienceCanBeSent(audience, _serverAcceptsAudience);
        var tags = options.Tags is null
            ? null
            : NormalizeTags(options.Tags);
        // Origin must be null or one of the three listed strings, matched exactly, so "manual" in
        // lower case is rejected.
        if (options.Origin is not (null or "Manual" or "Automatic" or "Voice"))
        {
            throw new ArgumentException("Unknown upload origin.", nameof(options));
        }

        // An empty normalized tag list is passed on as null rather than as an empty list.
        return (audience, tags is { Count: > 0 } ? tags : null, options.Origin);
    }

    private static IReadOnlyList<string> NormalizeTags(IReadOnlyList<string> tags)
    {
        // ClipTags.Validate decides validity. Its error becomes an InvalidOperationException, and
        // its normalized Tags replace the input.
        var result = ClipTags.Validate(tags);
        if (!result.IsValid)
        {
            throw new InvalidOperationException(result.Error);
        }

        return result.Tags;
    }

    internal static string NormalizeUsername(string? value)
    {
        // Null becomes an empty string, which then fails the length check below.
        var username = value?.Trim() ?? string.Empty;
        if (username.StartsWith('@'))
        {
            // Only one '@' is removed, along with any whitespace after it. So "@ bob" becomes
            // "bob", but "@@bob" keeps "@bob".
            username = username[1..].TrimStart();
        }

        // The 1 to 64 length bound is applied after trimming and removing the '@' and before
        // lowercasing. Any inner whitespace or control character is rejected.
        if (username.Length is < 1 or > 64 || username.Any(character => char.IsWhiteSpace(character) || char.IsControl(character)))
        {
            throw new InvalidOperationException("Enter a @username.");
        }
        // Lowercasing uses the invariant culture, so the result does not depend on the user's
        // locale.
        return username.ToLowerInvariant();
    }

    private static string RequireId(string? value, string parameterName)
    {
        // Rejects null, blank, ids longer than MaximumIdLength and ids with any control character.
        // A valid value is returned untrimmed, and each caller escapes it.
        if (string.IsNullOrWhiteSpace(value)
            || value.Length > MaximumIdLength
            || value.Any(char.IsControl))
        {
            throw new ArgumentException("The id is missing or invalid.", parameterName);
        }

        return value;
    }

    /// <summary>
    /// Null or whitespace-only input becomes null; anything else is trimmed.
    /// </summary>
    private static string? BlankAsNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string ClipPath(string clipId) =>
        "/v1/clips/" + Uri.EscapeDataString(RequireId(clipId, nameof(clipId)));

    private static string FriendRequestPath(string requestId) =>
        "/v1/friends/requests/" + Uri.EscapeDataString(RequireId(requestId, nameof(requestId)));

    /// <summary>
    /// A null or empty cursor leaves the path unchanged. Otherwise the escaped cursor is appended
    /// as the before query parameter.
    /// </summary>
    private static string WithCursor(string path, string? cursor) =>
        string.IsNullOrEmpty(cursor) ? path : path + "?before=" + Uri.EscapeDataString(cursor);

    private async Task SendAuthorizedNoContentAsync(
        HttpMethod method,
        string path,
        object? body,
        CancellationToken cancellationToken)
    {
        // The request is built inside the delegate, so each run of the delegate sends a new
        // HttpRequestMessage, because one message cannot be sent twice.
        await ExecuteControlPlaneAsync(
            async operationToken =>
            {
                // _session is dereferenced with '!', so this delegate relies on a session being
                // set when it runs.
                using var request = CreateAuthorizedRequest(_session!, method, BuildUri(path));
                if (body is not null)
                {
                    // Only a non-null body becomes JSON content; calls with a null body send no
                    // content at all.
                    request.Content = JsonContent(body);
                }
                // ResponseHeadersRead returns as soon as the headers arrive. Success bodies are
                // therefore drained explicitly, and error bodies are read by
                // ReadRequestExceptionAsync.
                using var response = await _http.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    operationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    await DrainAsync(response, operationToken).ConfigureAwait(false);
                    // The true returned here is not used by this method.
                    return true;
                }

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // A 401 passes the current session to RejectSession before the error is read
                    // and thrown.
                    RejectSession(_session!);
                }
                throw await ReadRequestExceptionAsync(response, operationToken).ConfigureAwait(false);
            },
            cancellationToken).ConfigureAwait(false);
    }

    private CloudAccount SanitizeAccount(CloudAccount account)
    {
        var profile = account.Profile;
        // An avatar URL that fails the media check is set to null here instead of throwing, unlike
        // ValidateProfile. An accepted URL is kept exactly as given.
        return profile is null
            ? account
            : account with { Profile = profile with { AvatarUrl = IsTrustedMediaUrl(profile.AvatarUrl, _apiOrigin) ? profile.AvatarUrl : null } };
    }

    private CloudProfile? ValidateProfile(CloudProfile? profile)
    {
        // Null stays null. A non-empty avatar outside the allowed media origins throws through
        // ValidateMediaUrl.
        return profile is null
            ? null
            : profile with { AvatarUrl = ValidateOptionalMediaUrl(profile.AvatarUrl) };
    }

    private CloudUserSummary ValidateUser(CloudUserSummary? user)
    {
        // A missing user is treated as malformed server data.
        return user is null
            ? throw new InvalidDataException("Flashback Cloud returned an incomplete person.")
            : user with { AvatarUrl = ValidateOptionalMediaUrl(user.AvatarUrl) };
    }

    private CloudFriendRequest ValidateRequest(CloudFriendRequest request)
    {
        // Only the embedded user is checked; every other field passes through unchanged.
        return request with { User = ValidateUser(request.User) };
    }

    private CloudClipCard ValidateCard(CloudClipCard card)
    {
        // Share URLs are checked against _shareOrigin and rewritten to AbsoluteUri. Media URLs are
        // checked against the API's media origins and kept as the server's text. Missing Tags
        // become an empty list, and a null owner stays null.
        return card with
        {
            PageUrl = ValidateOptionalShareUrl(card.PageUrl),
            ShareUrl = ValidateOptionalShareUrl(card.ShareUrl),
            PosterUrl = ValidateOptionalMediaUrl(card.PosterUrl),
            MediaUrl = ValidateOptionalMediaUrl(card.MediaUrl),
            Owner = card.Owner is null ? null : ValidateUser(card.Owner),
            Tags = card.Tags ?? []
        };
    }

    private string? ValidateOptionalShareUrl(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : ValidateShareUrl(_shareOrigin, value).AbsoluteUri;

    /// <summary>
    /// OriginalString keeps the server's exact text, whereas the share variant returns the parsed
    /// AbsoluteUri.
    /// </summary>
    private string? ValidateOptionalMediaUrl(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? null
            : ValidateMediaUrl(_apiOrigin, value).OriginalString;

    public static bool IsTrustedMediaUrl(string? value, Uri? apiOrigin = null)
    {
        // Returns false instead of throwing for blank or rejected values. When no origin is given,
        // DefaultApiOrigin is used.
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        try
        {
            ValidateMediaUrl(apiOrigin ?? DefaultApiOrigin, value);
            return true;
        }
        catch (InvalidOperationException)
        {
            // Only InvalidOperationException, the type ValidateMediaUrl throws, is turned into
            // false.
            return false;
        }
    }

    /// <summary>
    /// True only for same-origin media-gate URLs.
    /// </summary>
    public static bool IsMediaGateUrl(string? value, Uri? apiOrigin = null)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        Uri media;
        try
        {
            media = ValidateMediaUrl(apiOrigin ?? DefaultApiOrigin, value);
        }
        catch (InvalidOperationException)
        {
            return false;
        }

        // A URL can pass ValidateMediaUrl on the storage origin. This second check keeps only URLs
        // on the media origin whose path starts with /m/.
        var (_, mediaOrigin) = ResolveMediaOrigins(apiOrigin ?? DefaultApiOrigin);
        return IsSameOrigin(media, mediaOrigin) &&
            media.AbsolutePath.StartsWith("/m/", StringComparison.Ordinal);
    }

    internal static Uri ValidateMediaUrl(Uri apiOrigin, string value)
    {
        if (value.Length > 4096 ||
            value.Any(character => character == '\\' || char.IsWhiteSpace(character) || char.IsControl(character)) ||
            value.Contains("/./", StringComparison.Ordinal) ||
            value.Contains("/../", StringComparison.Ordinal) ||
            value.EndsWith("/.", StringComparison.Ordinal) ||
            value.EndsWith("/..", StringComparison.Ordinal) ||
            value.Contains("%2e", StringComparison.OrdinalIgnoreCase) ||
            !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.UserInfo.Length > 0 ||
            uri.Fragment.Length > 0 ||
            uri.AbsolutePath.Contains("..", StringComparison.Ordinal) ||
            uri.AbsolutePath.Contains("%2f", StringComparison.OrdinalIgnoreCase) ||
            uri.AbsolutePath.Contains("%5c", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Flashback Cloud returned an invalid media address.");
        }

        // For a recognized hosted API, any non-root path on the storage origin is accepted. Other
        // API origins have no storage origin and fall through to the media-origin check.
        var (storageOrigin, mediaOrigin) = ResolveMediaOrigins(apiOrigin);
        if (storageOrigin is not null && IsSameOrigin(uri, storageOrigin) && uri.AbsolutePath.Length > 1)
        {
            return uri;
        }

        // Otherwise the URL must be on the media origin with /m/ plus at least one more character.
        // For example, "/m/x" passes and "/m/" fails.
        if (IsSameOrigin(uri, mediaOrigin) &&
            uri.AbsolutePath.StartsWith("/m/", StringComparison.Ordinal) &&
            uri.AbsolutePath.Length > 3)
        {
            return uri;
        }
        throw new InvalidOperationException("Flashback Cloud returned an invalid media address.");
    }

    private static (Uri? StorageOrigin, Uri MediaOrigin) ResolveMediaOrigins(Uri apiOrigin)
    {
        // Each of the two recognized hosted API hosts maps to a fixed storage host and uses its
        // own API host as the media origin. Host matching ignores case.
        if (string.Equals(apiOrigin.Host, "api.clipcloud.example", StringComparison.OrdinalIgnoreCase))
        {
            return (
                new Uri("https://media.clipcloud.example", UriKind.Absolute),
                new Uri("https://api.clipcloud.example", UriKind.Absolute));
        }
        if (string.Equals(apiOrigin.Host, "api-staging.clipcloud.example", StringComparison.OrdinalIgnoreCase))
        {
            return (
                new Uri("https://media-staging.clipcloud.example", UriKind.Absolute),
                new Uri("https://api-staging.clipcloud.example", UriKind.Absolute));
        }

        // A configured/self-hosted origin has no separate bucket hostname.
        return (null, new Uri(apiOrigin.GetLeftPart(UriPartial.Authority), UriKind.Absolute));
    }

    private static bool IsSameOrigin(Uri uri, Uri origin) =>
        string.Equals(uri.Scheme, origin.Scheme, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(uri.Host, origin.Host, StringComparison.OrdinalIgnoreCase) &&
        uri.Port == origin.Port;

    /// <summary>
    /// Wraps the game into a new CloudUploadOptions, leaving every other option at its default.
    /// </summary>
    public Task<CloudUploadResult> UploadAsync(
        string sourcePath,
        string title,
        CloudPlan plan,
        CloudMediaPolicy policy,
        IProgress<CloudUploadProgress>? progress = null,
        CloudClipGame? game = null,
        CancellationToken cancellationToken = default) =>
        UploadAsync(sourcePath, title, plan, policy, new CloudUploadOptions { Game = game }, progress, cancellationToken);

    public async Task<CloudUploadResult> UploadAsync(
        string sourcePath,
        string title,
        CloudPlan plan,
        CloudMediaPolicy policy,
        CloudUploadOptions options,
        IProgress<CloudUploadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The argument checks, title normalization, upload choices and rate limiter all run before
        // waiting on _uploadGate, so bad input fails without queuing behind another upload.
        ArgumentNullException.ThrowIfNull(options);
        ObjectDisposedException.ThrowIf(_disposed, this);
        title = CloudUploadTitle.Normalize(title);
        var (audience, tags, origin) = ReadUploadChoices(options);
        var limiter = CreateRateLimiter(options.Throttle);

        // _uploadGate lets only one upload, resume or discard run at a time on this client. The
        // finally block below releases it on every path.
        await _uploadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Disposal is checked again because the client may have been disposed while this call
            // waited for the gate.
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Only one checkpoint is kept, so a new upload is refused while a pending one exists.
            if (HasPendingUpload)
            {
                throw new InvalidOperationException("Finish or discard the pending cloud upload before starting another one.");
            }
            // The session identity captured here is checked again by RequireSession before the
            // checkpoint is saved, and it is passed on to ContinueUploadAsync.
            var sessionIdentity = CaptureUploadSession();
            var accountId = await ReadUploadAccountIdAsync(sessionIdentity, cancellationToken).ConfigureAwait(false);

            // Preparation can create temporary files, which prepared.DeleteTemporaryFiles removes
            // if the checkpoint cannot be saved.
            var prepared = await _mediaPreparer.PrepareAsync(
                sourcePath,
                plan,
                policy,
                options.CompressFirst,
                options.FullQualityIfCompressionFails,
                progress,
                cancellationToken).ConfigureAwait(false);
            // The checkpoint starts with a new idempotency key and no server-side ids or uploaded
            // parts. Duration is rounded to whole milliseconds, so 12.3456 s becomes 12346.
            var checkpoint = new CloudUploadCheckpoint(
                IdempotencyKey: Guid.NewGuid().ToString("N"),
                Title: title,
                SourcePath: prepared.SourcePath,
                VideoPath: prepared.VideoPath,
                VideoIsTemporary: prepared.VideoIsTemporary,
                PosterPath: prepared.PosterPath,
                VideoSizeBytes: prepared.VideoSizeBytes,
                PosterSizeBytes: prepared.PosterSizeBytes,
                VideoSha256: prepared.VideoSha256,
                PosterSha256: prepared.PosterSha256,
                VideoMd5Base64: prepared.VideoMd5Base64,
                PosterMd5Base64: prepared.PosterMd5Base64,
                PartMd5Base64: prepared.VideoPartMd5Base64,
                PartDigestBytes: prepared.PartDigestBytes,
                DurationMs: (long)Math.Round(prepared.Duration.TotalMilliseconds),
                Width: prepared.Width,
                Height: prepared.Height,
                FramesPerSecond: prepared.FramesPerSecond,
                VideoCodec: prepared.VideoCodec,
                AudioCodec: prepared.AudioCodec,
                UploadId: null,
                ClipId: null,
                PosterUploaded: false,
                UploadedParts: null,
                StartedAt: DateTimeOffset.UtcNow,
                Game: options.Game,
                MediaType: "video",
                MimeType: null,
                AccountId: accountId,
                Audience: audience,
                Tags: tags,
                Origin: origin);
            try
            {
                // The session is checked again after the slow preparation step. If it changed, or
                // if saving fails, the temporary files are deleted and the error is rethrown, so
                // no files are left without a checkpoint.
                RequireSession(sessionIdentity);
                _checkpoints.Save(checkpoint);
            }
            catch
            {
                prepared.DeleteTemporaryFiles();
                throw;
            }

            var uploadResult = await ContinueUploadAsync(
                checkpoint,
                progress,
                sessionIdentity,
                limiter,
                cancellationToken).ConfigureAwait(false);
            // The compression outcome, together with the source and final sizes, is attached to
            // the upload result.
            return CloudCompressionNotes.With(
                uploadResult,
                prepared.Compression,
                prepared.SourceSizeBytes,
                prepared.VideoSizeBytes);
        }
        finally
        {
            _uploadGate.Release();
        }
    }

    public Task<CloudUploadResult> UploadImageAsync(
        string sourcePath,
        string title,
        CloudPlan plan,
        CloudImagePolicy policy,
        IProgress<CloudUploadProgress>? progress = null,
        CloudClipGame? game = null,
        CancellationToken cancellationToken = default) =>
        UploadImageAsync(sourcePath, title, plan, policy, new CloudUploadOptions { Game = game }, progress, cancellationToken);

    public async Task<CloudUploadResult> UploadImageAsync(
        string sourcePath,
        string title,
        CloudPlan plan,
        CloudImagePolicy policy,
        CloudUploadOptions options,
        IProgress<CloudUploadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        ObjectDisposedException.ThrowIf(_disposed, this);
        title = CloudUploadTitle.Normalize(title);
        var (audience, tags, origin) = ReadUploadChoices(options);
        var limiter = CreateRateLimiter(options.Throttle);

        await _uploadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Image uploads are refused inside the gate when the server does not accept images,
            // before any file is prepared.
            if (!_serverAcceptsImages)
            {
                throw new InvalidOperationException(
                    "Screenshot sharing isn't available on Flashback Cloud yet. Your screenshot was not changed.");
            }

            if (HasPendingUpload)
            {
                throw new InvalidOperationException("Finish or discard the pending cloud upload before starting another one.");
            }
            var sessionIdentity = CaptureUploadSession();
            var accountId = await ReadUploadAccountIdAsync(sessionIdentity, cancellationToken).ConfigureAwait(false);

            var prepared = await _imagePreparer.PrepareAsync(sourcePath, plan, policy, progress, cancellationToken).ConfigureAwait(false);
            // Images reuse the video checkpoint shape. The image goes in VideoPath and is marked
            // temporary, poster fields are empty or zero, there is no part data, and both codecs
            // are "none". MediaType "image" and MimeType tell the two kinds apart.
            var checkpoint = new CloudUploadCheckpoint(
                IdempotencyKey: Guid.NewGuid().ToString("N"),
                Title: title,
                SourcePath: prepared.SourcePath,
                VideoPath: prepared.ImagePath,
                VideoIsTemporary: true,
                PosterPath: string.Empty,
                VideoSizeBytes: prepared.SizeBytes,
                PosterSizeBytes: 0,
                VideoSha256: prepared.Sha256,
                PosterSha256: string.Empty,
                VideoMd5Base64: prepared.Md5Base64,
                PosterMd5Base64: string.Empty,
                PartMd5Base64: null,
                PartDigestBytes: 0,
                DurationMs: 0,
                Width: prepared.Width,
                Height: prepared.Height,
                FramesPerSecond: 0,
                VideoCodec: "none",
                AudioCodec: "none",
                UploadId: null,
                ClipId: null,
                PosterUploaded: false,
                UploadedParts: null,
                StartedAt: DateTimeOffset.UtcNow,
                Game: options.Game,
                MediaType: "image",
                MimeType: prepared.MimeType,
                AccountId: accountId,
                Audience: audience,
                Tags: tags,
                Origin: origin);
            try
            {
                RequireSession(sessionIdentity);
                _checkpoints.Save(checkpoint);
            }
            catch
            {
                prepared.DeleteTemporaryFiles();
                throw;
            }

            // Unlike video uploads, no compression note is added to the result.
            return await ContinueUploadAsync(
                checkpoint,
                progress,
                sessionIdentity,
                limiter,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _uploadGate.Release();
        }
    }

    /// <summary>
    /// Resumes with no throttle.
    /// </summary>
    public Task<CloudUploadResult> ResumePendingUploadAsync(
        IProgress<CloudUploadProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        ResumePendingUploadAsync(null, progress, cancellationToken);

    public async Task<CloudUploadResult> ResumePendingUploadAsync(
        CloudUploadThrottle? throttle,
        IProgress<CloudUploadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var limiter = CreateRateLimiter(throttle);
        await _uploadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A missing checkpoint is an error here, not a no-op.
            var checkpoint = _checkpoints.Load()
                ?? throw new InvalidOperationException("There is no pending cloud upload to resume.");
            // A checkpoint without an account id cannot be matched to the signed-in account, so it
            // is refused outright.
            if (string.IsNullOrWhiteSpace(checkpoint.AccountId))
            {
                throw new InvalidOperationException(
                    "This older paused upload cannot be matched to an account. Discard it and start again from your original file.");
            }
            var sessionIdentity = CaptureUploadSession();
            var currentAccount = await ReadUploadAccountIdAsync(sessionIdentity, cancellationToken).ConfigureAwait(false);
            // The ids are compared ordinally, so a checkpoint saved under another account is never
            // continued.
            if (!string.Equals(checkpoint.AccountId, currentAccount, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "This paused upload belongs to another Cloud account. Sign in to that account, or discard it and start a new upload.");
            }
            // The saved files are verified before any upload work continues.
            await VerifyCheckpointFilesAsync(checkpoint, cancellationToken).ConfigureAwait(false);

            return await ContinueUploadAsync(checkpoint, progress, sessionIdentity, limiter, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _uploadGate.Release();
        }
    }

    public async Task DiscardPendingUploadAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _uploadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // checkpoint may be null here. TryCancelReservationAsync returns at once for a null
            // upload id.
            var checkpoint = _checkpoints.Load();
            // The server reservation is cancelled before local files are removed. If that call
            // rethrows a completion-in-progress error, the files and checkpoint are kept.
            await TryCancelReservationAsync(checkpoint?.UploadId, cancellationToken).ConfigureAwait(false);
            DeleteCheckpointFiles(checkpoint);
            _checkpoints.Delete();
        }
        finally
        {
            _uploadGate.Release();
        }
    }

    private async Task TryCancelReservationAsync(string? uploadId, CancellationToken cancellationToken)
    {
        // There is nothing to cancel when no reservation was made yet or when no session exists.
        if (uploadId is null || _session is null)
        {
            return;
        }

        try
        {
            await ExecuteControlPlaneAsync(
                async operationToken =>
                {
                    using var request = CreateAuthorizedRequest(
                        _session!,
                        HttpMethod.Delete,
                        BuildUri("/v1/clips/uploads/" + Uri.EscapeDataString(uploadId)));
                    using var response = await _http.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        operationToken).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        await DrainAsync(response, operationToken).ConfigureAwait(false);
                        return true;
                    }
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        RejectSession(_session!);
                    }
                    throw await ReadRequestExceptionAsync(response, operationToken).ConfigureAwait(false);
                },
                cancellationToken).ConfigureAwait(false);
        }
        catch (CloudRequestException exception) when (IsCompletionInProgress(exception))
        {
            // A completion already in progress on the server is rethrown rather than swallowed,
            // which stops DiscardPendingUploadAsync before it deletes anything.
            throw;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or InvalidOperationException or TimeoutException or
            IOException or InvalidDataException or JsonException)
        {
            // Cancellation is best-effort: the local file must still be removable when the API
            // is unavailable.
        }
    }

    /// <summary>
    /// Matches only a 409 Conflict whose Code is exactly completion_in_progress.
    /// </summary>
    internal static bool IsCompletionInProgress(Exception exception) =>
        exception is CloudRequestException
        {
            StatusCode: HttpStatusCode.Conflict,
            Code: "completion_in_progress"
        };

    private async Task<CloudUploadResult> ContinueUploadAsync(
        CloudUploadCheckpoint checkpoint,
        IProgress<CloudUploadProgress>? progress,
        Guid sessionIdentity,
        UploadRateLimiter limiter,
        CancellationToken cancellationToken)
    {
        // Tries the upload once. On an expired reservation it cancels the old one, saves a renewed
        // checkpoint and tries exactly once more, so a second expiry propagates to the caller.
        try
        {
            return await ContinueReservedUploadAsync(
                    checkpoint,
                    progress,
                    sessionIdentity,
                    limiter,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsReservationExpired(exception))
        {
            // The stored checkpoint's UploadId is preferred because it may be newer than the one
            // in the checkpoint passed in.
            var expiredUploadId = _checkpoints.Load()?.UploadId ?? checkpoint.UploadId;
            await TryCancelReservationAsync(expiredUploadId, cancellationToken).ConfigureAwait(false);
            var renewed = RenewReservation(checkpoint);
            _checkpoints.Save(renewed);
            return await ContinueReservedUploadAsync(
                    renewed,
                    progress,
                    sessionIdentity,
                    limiter,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Expiry means either the dedicated exception type or any 410 Gone response.
    /// </summary>
    internal static bool IsReservationExpired(Exception exception) =>
        exception is CloudReservationExpiredException or CloudRequestException { StatusCode: HttpStatusCode.Gone };

    /// <summary>
    /// Matches only a 503 whose Code is exactly image_uploads_disabled.
    /// </summary>
    internal static bool IsScreenshotUploadsPaused(CloudRequestException exception) =>
        exception is
        {
            StatusCode: HttpStatusCode.ServiceUnavailable,
            Code: "image_uploads_disabled"
        };

    /// <summary>
    /// Keeps the file paths, hashes and metadata but clears all server-side progress and issues a
    /// new idempotency key, so the next attempt is not tied to the expired reservation.
    /// </summary>
    internal static CloudUploadCheckpoint RenewReservation(CloudUploadCheckpoint checkpoint) =>
        checkpoint with
        {
            IdempotencyKey = Guid.NewGuid().ToString("N"),
            UploadId = null,
            ClipId = null,
            PosterUploaded = false,
            UploadedParts = null
        };
}
