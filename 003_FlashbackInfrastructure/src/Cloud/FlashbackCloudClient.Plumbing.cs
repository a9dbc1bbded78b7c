using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Flashback.Infrastructure.Cloud;

/// <summary>
/// The HTTP plumbing every account call goes through: request building, the access token and its
/// refresh, per-operation timeouts, and turning a failed reply into a <see cref="CloudRequestException"/>.
/// </summary>
public sealed partial class FlashbackCloudClient
{
    /// <summary>The production service. Tests and self-hosted setups hand the constructor their own origin.</summary>
    public static Uri DefaultApiOrigin { get; } = new("https://api.clipcloud.example/");

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Budget of one control-plane attempt, since the HttpClient itself never times out.</summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ConfirmationTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan MediaDownloadStallTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan UploadStallTimeout = TimeSpan.FromMinutes(1);

    /// <summary>Time kept in hand before a signed upload URL expires, so an attempt never starts too late to finish.</summary>
    private static readonly TimeSpan UploadAuthorizationMargin = TimeSpan.FromMinutes(1);

    /// <summary>Attempts of one control-plane call when the service could not be reached or was briefly unavailable.</summary>
    private const int ControlPlaneAttempts = 3;

    private sealed record BeginAuthResponse(string AuthorizeUrl);

    private sealed record UrlResponse(string Url);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The gates stay: an upload still waiting on one releases it in its finally.
        _http.Dispose();
    }

    private Uri BuildUri(string path)
    {
        // Only a path on the API origin: "//host/..." would leave it.
        if (!path.StartsWith('/') || path.StartsWith("//", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Flashback Cloud returned an invalid address.");
        }
        return new Uri(_apiOrigin, path);
    }

    private static HttpContent JsonContent(object body) =>
        System.Net.Http.Json.JsonContent.Create(body, body.GetType(), options: JsonOptions);

    private HttpRequestMessage JsonRequest(HttpMethod method, string path, object body)
    {
        HttpRequestMessage request = ApiRequest(method, BuildUri(path));
        request.Content = JsonContent(body);
        return request;
    }

    private HttpRequestMessage AuthorizedRequest(HttpMethod method, string path, string accessToken,
        string? idempotencyKey = null)
    {
        HttpRequestMessage request = ApiRequest(method, BuildUri(path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (idempotencyKey is not null) request.Headers.Add("Idempotency-Key", idempotencyKey);
        return request;
    }

    private HttpRequestMessage AuthorizedJsonRequest(HttpMethod method, string path, string accessToken, object body,
        string? idempotencyKey)
    {
        HttpRequestMessage request = AuthorizedRequest(method, path, accessToken, idempotencyKey);
        request.Content = JsonContent(body);
        return request;
    }

    private static HttpRequestMessage CreateAuthorizedRequest(CloudSession? session, HttpMethod method, Uri uri)
    {
        if (session is null) throw new InvalidOperationException("Sign in to Flashback Cloud first.");
        HttpRequestMessage request = ApiRequest(method, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        return request;
    }

    /// <summary>
    /// An unauthenticated JSON call (sign-in start, code exchange, token refresh). It never waits on
    /// the refresh gate, which the refresh itself holds.
    /// </summary>
    private async Task<T> SendJsonAsync<T>(HttpMethod method, string path, object? body,
        CancellationToken cancellationToken)
    {
        using var operation = RequestCancellation.Begin(cancellationToken, RequestTimeout);
        using HttpRequestMessage request = body is null ? ApiRequest(method, BuildUri(path)) : JsonRequest(method, path, body);
        using HttpResponseMessage response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, operation.Token).ConfigureAwait(false);
        return await ReadJsonAsync<T>(response, operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends one request built with a current access token. A 401 marks that token as refused, so
    /// the next call refreshes before it sends.
    /// </summary>
    private async Task<HttpResponseMessage> SendAuthorizedAsync(Func<string, HttpRequestMessage> createRequest,
        CancellationToken cancellationToken, Guid? expectedSessionIdentity = null)
    {
        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // EnsureAccessTokenAsync releases the gate.
        string accessToken = await EnsureAccessTokenAsync(false, expectedSessionIdentity, cancellationToken)
            .ConfigureAwait(false);
        CloudSession? used = _session;
        using HttpRequestMessage request = createRequest(accessToken);
        HttpResponseMessage response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized && used is not null) RejectSession(used);
        return response;
    }

    private async Task<T> SendAuthorizedJsonAsync<T>(HttpMethod method, string path, object? body = null,
        CancellationToken cancellationToken = default, string? idempotencyKey = null,
        Guid? expectedSessionIdentity = null, Guid? clientSessionIdentity = null)
    {
        Guid? expected = expectedSessionIdentity ?? clientSessionIdentity;
        T result = await ExecuteControlPlaneAsync(async operationToken =>
        {
            using HttpResponseMessage response = await SendAuthorizedAsync(
                accessToken => body is null
                    ? AuthorizedRequest(method, path, accessToken, idempotencyKey)
                    : AuthorizedJsonRequest(method, path, accessToken, body, idempotencyKey),
                operationToken, expected).ConfigureAwait(false);
            return await ReadJsonAsync<T>(response, operationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
        // An answer that arrived after the session changed is not handed on.
        RequireSession(expected);
        return result;
    }

    /// <summary>
    /// Runs one call against the API, each attempt bounded by <see cref="RequestTimeout"/>. A call
    /// whose token was refused runs once more after the refresh; one that could not reach the
    /// service, or found it briefly unavailable, is tried up to <see cref="ControlPlaneAttempts"/> times.
    /// </summary>
    private async Task<T> ExecuteControlPlaneAsync<T>(Func<CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        for (int attempt = 1; ; attempt++)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            using (var scope = RequestCancellation.Begin(cancellationToken, RequestTimeout))
            {
                try
                {
                    return await operation(scope.Token).ConfigureAwait(false);
                }
                catch (CloudRequestException exception) when (exception.StatusCode == HttpStatusCode.Unauthorized
                    && attempt == 1 && _session is { } session && session.AccessExpiresAt <= DateTimeOffset.UtcNow)
                {
                    // RejectSession expired the refused token: refresh it (the call releases the
                    // gate), then run the operation once more with the session now current.
                    await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                    await EnsureAccessTokenAsync(false, null, cancellationToken).ConfigureAwait(false);
                    continue;
                }
                catch (CloudRequestException exception) when (attempt < ControlPlaneAttempts
                    && exception.StatusCode is HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable
                        or HttpStatusCode.GatewayTimeout)
                {
                }
                catch (HttpRequestException exception) when (attempt < ControlPlaneAttempts
                    && exception.HttpRequestError is HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError)
                {
                }
                catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested
                    && scope.Token.IsCancellationRequested)
                {
                    throw new TimeoutException(
                        "Flashback Cloud didn't answer in time. Check your connection and try again.", exception);
                }
            }
            await Task.Delay(TimeSpan.FromMilliseconds(500 * attempt), cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        throw await ReadRequestExceptionAsync(response, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<T> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        using var body = new MemoryStream();
        if (!await TryCopyBoundedAsync(response, body, MaximumControlResponseBytes, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidDataException("Flashback Cloud returned a response that is too large.");
        }
        return JsonSerializer.Deserialize<T>(body.GetBuffer().AsSpan(0, (int)body.Length), JsonOptions)
            ?? throw new InvalidDataException("Flashback Cloud returned an empty response.");
    }

    /// <summary>
    /// The service's error object, or null when the body holds none. The body is buffered, so the
    /// reply can still be read again afterwards.
    /// </summary>
    private static async Task<CloudError?> ReadErrorAsync(HttpResponseMessage response,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await response.Content.LoadIntoBufferAsync(MaximumErrorResponseBytes, cancellationToken).ConfigureAwait(false);
            byte[] body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            return body.Length == 0 ? null : JsonSerializer.Deserialize<CloudErrorResponse>(body, JsonOptions)?.Error;
        }
        catch (Exception exception) when (exception is JsonException or HttpRequestException or IOException)
        {
            return null;
        }
    }

    private static async Task<CloudRequestException> ReadRequestExceptionAsync(HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        CloudError? error = await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
        HttpStatusCode status = response.StatusCode;
        string message = string.IsNullOrWhiteSpace(error?.Message)
            ? status switch
            {
                HttpStatusCode.Unauthorized => "Your Flashback Cloud sign-in has ended. Sign in again.",
                HttpStatusCode.Forbidden => "Flashback Cloud didn't allow that.",
                HttpStatusCode.NotFound => "Flashback Cloud couldn't find that. It may have been removed.",
                HttpStatusCode.TooManyRequests => "Flashback Cloud is busy right now. Try again in a moment.",
                >= HttpStatusCode.InternalServerError => "Flashback Cloud is having trouble right now. Try again later.",
                _ => $"Flashback Cloud couldn't do that (HTTP {(int)status}).",
            }
            : error.Message;
        return new CloudRequestException(status, message, error?.Code, error?.Field, ReadRetryAfter(response, error));
    }

    /// <summary>When the service allows the next try: the Retry-After header first, then the error's own field.</summary>
    private static DateTimeOffset? ReadRetryAfter(HttpResponseMessage response, CloudError? error)
    {
        if (response.Headers.RetryAfter is { } header)
        {
            if (header.Delta is { } delta) return DateTimeOffset.UtcNow + delta;
            if (header.Date is { } date) return date;
        }
        if (int.TryParse(error?.RetryAfter, NumberStyles.None, CultureInfo.InvariantCulture, out int seconds))
        {
            return DateTimeOffset.UtcNow.AddSeconds(seconds);
        }
        return DateTimeOffset.TryParse(error?.RetryAfter, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
            out DateTimeOffset at) ? at : null;
    }

    /// <summary>Reads and drops a reply's body so the connection can be reused.</summary>
    private static async Task DrainAsync(HttpResponseMessage response, CancellationToken cancellationToken) =>
        await TryCopyBoundedAsync(response, Stream.Null, MaximumErrorResponseBytes, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Expires the access token the service refused, keeping the refresh token, so the next call
    /// refreshes. A session replaced meanwhile is left alone.
    /// </summary>
    private void RejectSession(CloudSession session)
    {
        if (ReferenceEquals(_session, session)) _session = session with { AccessExpiresAt = DateTimeOffset.MinValue };
    }

    /// <summary>Throws when the caller's session is no longer this process's session.</summary>
    private void RequireSession(Guid? expectedSessionIdentity)
    {
        if (expectedSessionIdentity is { } expected && _session?.SessionIdentity != expected)
        {
            throw new OperationCanceledException("The Flashback Cloud session changed before this finished.");
        }
    }

    /// <summary>A refresh the service refused outright ends the session; other failures keep it for later.</summary>
    internal static bool ShouldDiscardSessionAfterRefreshFailure(HttpStatusCode statusCode) =>
        statusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;

    private static void TryDelete(string path) => PreparedCloudMedia.TryDelete(path);
}
