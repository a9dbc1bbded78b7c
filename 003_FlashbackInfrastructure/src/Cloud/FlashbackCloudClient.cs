using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;

namespace Flashback.Infrastructure.Cloud;

public sealed partial class FlashbackCloudClient : IDisposable
{
    private const string UploadHost = "ACCOUNT_ID.r2.cloudflarestorage.com";
    private const string ProductionUploadPathPrefix = "/flashback-uploads/incoming/";
    private const string StagingUploadPathPrefix = "/flashback-uploads-staging/incoming/";
    private const int MaximumLoopbackConnections = 8;
    private const int MaximumControlResponseBytes = 2 * 1024 * 1024;
    private const int MaximumErrorResponseBytes = 64 * 1024;
    private const int MaximumAccountExportBytes = 32 * 1024 * 1024;
    private const int MaximumBulkAudienceClips = 50;
    private const int MaximumPins = 6;
    private const int MaximumSearchLength = 100;
    private const int MaximumReportDetailsLength = 1000;
    private const int MaximumUsernameInputLength = 64;
    private const int MaximumIdLength = 256;
    private const long MaximumAvatarBytes = 2 * 1024 * 1024;
    private const int MinimumAvatarSide = 64;
    private const int MaximumAvatarSide = 2048;
    private const string ClipDisposition = "inline; filename=\"flashback-clip.mp4\"";
    private const string PosterDisposition = "inline; filename=\"flashback-preview.jpg\"";
    private const string PngScreenshotDisposition = "inline; filename=\"flashback-screenshot.png\"";
    private const string JpegScreenshotDisposition = "inline; filename=\"flashback-screenshot.jpg\"";

    private readonly Uri _apiOrigin;
    private readonly HttpClient _http;
    private readonly ApplicationPaths _paths;
    private readonly CloudSessionStore _sessions;
    private readonly CloudRevocationStore _revocations;
    private readonly CloudUploadCheckpointStore _checkpoints;
    private readonly CloudMediaPreparer _mediaPreparer;
    private readonly CloudImagePreparer _imagePreparer;
    private readonly string _uploadPathPrefix;
    private readonly Uri? _shareOrigin;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private readonly SemaphoreSlim _uploadGate = new(1, 1);
    private volatile CloudSession? _session;
    private volatile bool _sessionSaveDeferred;
    private volatile bool _serverAcceptsClipGame;
    private volatile bool _serverAcceptsImages;
    private volatile bool _serverAcceptsAudience;
    private volatile bool _serverAcceptsTags;
    private volatile bool _serverAcceptsSocial;
    private volatile bool _disposed;
    private const int SessionSaveAttempts = 3;
    private long _sessionSaveRetryAt;

    // One page per request. A library that outgrows it paginates instead of
    // the Library fetching unbounded JSON.
    internal const int ClipListPageSize = 500;

    // The post-login destination of a desktop handoff as a real page.
    private const string LoopbackPageTemplate = """
<!doctype html><html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><meta name="color-scheme" content="dark"><title>{{title}}</title><link rel="icon" type="image/svg+xml" href="data:image/svg+xml,%3Csvg%20xmlns%3D%22http%3A%2F%2Fwww.w3.org%2F2000%2Fsvg%22%20viewBox%3D%220%200%20100%20100%22%3E%3Crect%20x%3D%228%22%20y%3D%228%22%20width%3D%2284%22%20height%3D%2284%22%20rx%3D%2218.48%22%20fill%3D%22%230b0b0b%22%2F%3E%3Cg%20transform%3D%22translate(8%208)%20scale(.84)%22%20fill%3D%22%23fff%22%3E%3Ccircle%20cx%3D%2266.75%22%20cy%3D%2250%22%20r%3D%2223%22%2F%3E%3Cpath%20d%3D%22M49.039%2027.036A23%2023%200%201%200%2049.039%2072.964A29%2029%200%200%201%2049.039%2027.036ZM29.741%2027.269A23%2023%200%200%200%2029.741%2072.731A29%2029%200%200%201%2029.741%2027.269Z%22%2F%3E%3C%2Fg%3E%3C%2Fsvg%3E"><style>
:root{color-scheme:dark;--tone:{{tone}};--tone-soft:{{toneSoft}};--ease:cubic-bezier(.2,.8,.2,1);font-family:"Segoe UI Variable Text","Segoe UI",system-ui,sans-serif}
*{box-sizing:border-box}body{margin:0;min-height:100vh;display:grid;place-items:center;padding:32px 16px;background:radial-gradient(circle at 15% -10%,rgba(107,114,255,.24),transparent 45%),radial-gradient(circle at 90% 110%,rgba(72,216,202,.16),transparent 45%),#080b12;color:#f4f7fb}
main{width:min(480px,100%);display:grid;gap:18px;text-align:center}
.wordmark{justify-self:center;display:inline-flex;align-items:baseline;font-family:"Segoe UI Variable Display","Segoe UI",system-ui,sans-serif;font-size:22px;font-weight:600;letter-spacing:-.01em;animation:fade .5s both}
.wordmark span:last-child{background:linear-gradient(95deg,#8f98ff 0%,#70eadc 100%);-webkit-background-clip:text;background-clip:text;color:transparent;padding-right:.15em;margin-right:-.15em}
.card{position:relative;overflow:hidden;padding:36px 30px 30px;border:1px solid #243545;border-radius:22px;background:linear-gradient(180deg,rgba(20,33,45,.92),rgba(16,25,35,.96));box-shadow:0 34px 100px rgba(0,0,0,.42);animation:rise .56s var(--ease) both}
.card::before{content:"";position:absolute;inset:0 0 auto;height:1px;background:linear-gradient(90deg,transparent,#7d8dff,#48d8ca,transparent)}
.badge{margin:0 auto;width:60px;height:60px;display:grid;place-items:center;border-radius:50%;color:var(--tone);background:var(--tone-soft);animation:pop .62s .12s var(--ease) both,halo 1.4s .5s ease-out both}
.badge svg{width:32px;height:32px;fill:none;stroke:currentColor;stroke-width:2.2;stroke-linecap:round;stroke-linejoin:round}
.draw{stroke-dasharray:24;stroke-dashoffset:24;animation:draw .5s .42s var(--ease) forwards}
h1{margin:22px 0 10px;font-family:"Segoe UI Variable Display","Segoe UI",sans-serif;font-size:clamp(25px,5vw,31px);line-height:1.12;letter-spacing:-.045em;animation:up .5s .28s var(--ease) both}
p{margin:0;color:#b8c5d1;font-size:15px;line-height:1.6;animation:up .5s .36s var(--ease) both}
small{color:#7f92a4;font-size:12px;animation:up .6s .6s var(--ease) both}
@keyframes rise{from{opacity:0;transform:translateY(16px) scale(.985)}to{opacity:1;transform:none}}
@keyframes up{from{opacity:0;transform:translateY(8px)}to{opacity:1;transform:none}}
@keyframes fade{from{opacity:0}to{opacity:1}}
@keyframes pop{0%{opacity:0;transform:scale(.55)}60%{opacity:1;transform:scale(1.08)}100%{transform:scale(1)}}
@keyframes halo{from{box-shadow:0 0 0 0 var(--tone-soft)}to{box-shadow:0 0 0 18px transparent}}
@keyframes draw{to{stroke-dashoffset:0}}
@media (prefers-reduced-motion:reduce){*{animation-duration:.01ms!important;animation-delay:0s!important}.draw{stroke-dashoffset:0}}
</style></head><body><main><div class="wordmark" aria-hidden="true"><span>Flash</span><span>back</span></div>
<section class="card"><div class="badge" aria-hidden="true"><svg viewBox="0 0 24 24">{{icon}}</svg></div><h1>{{title}}</h1><p>{{detail}}</p></section>
<small>{{footer}}</small></main></body></html>
""";

    public FlashbackCloudClient(ApplicationPaths paths, Uri? apiOrigin = null, HttpMessageHandler? handler = null)
    {
        _paths = paths;
        _apiOrigin = apiOrigin ?? DefaultApiOrigin;
        // Only this exact staging host, compared without regard to case, selects the staging
        // prefix. Every other origin, including local or test origins, uploads under the
        // production prefix.
        _uploadPathPrefix = string.Equals(_apiOrigin.Host, "api-staging.calmera.gg", StringComparison.OrdinalIgnoreCase)
            ? StagingUploadPathPrefix : ProductionUploadPathPrefix;
        _shareOrigin = ResolveShareOrigin(_apiOrigin);
        _sessions = new CloudSessionStore(paths);
        _revocations = new CloudRevocationStore(paths);
        _checkpoints = new CloudUploadCheckpointStore(paths);
        _mediaPreparer = new CloudMediaPreparer(paths);
        _imagePreparer = new CloudImagePreparer(paths);
        // A loaded copy gets an identity of its own for this process, so this
        // copy's writes must prove the file still holds it before they touch
        // that file.
        var loaded = _sessions.Load();
        // A null load means nothing is signed in. A loaded session keeps its tokens and expiry,
        // and only its identity is replaced.
        _session = loaded is null
            ? null
            : loaded with { SessionIdentity = Guid.NewGuid() };
        // The timeout is turned off on the client as a whole, so each operation has to bound
        // itself with its own token, as sign-in and sign-out do with linked timeouts.
        _http = new HttpClient(handler ?? CreateHandler())
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"Flashback/{typeof(FlashbackCloudClient).Assembly.GetName().Version}");
    }

    internal static SocketsHttpHandler CreateHandler()
    {
        return new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                | DecompressionMethods.Brotli,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            // We make a handful of requests at a time; the pool stays small.
            MaxConnectionsPerServer = 3,
            KeepAlivePingPolicy = HttpKeepAlivePingPolicy.WithActiveRequests,
            KeepAlivePingDelay = TimeSpan.FromSeconds(15),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(10),
            // A bearer-authenticated API client must never carry ambient
            // browser cookies.
            UseCookies = false,
            AllowAutoRedirect = false
        };
    }

    /// Asks for HTTP/2 and accepts a lower version when the connection
    /// offers no more.
    private static HttpRequestMessage ApiRequest(HttpMethod method, Uri uri)
    {
        return new HttpRequestMessage(method, uri)
        {
            Version = HttpVersion.Version20,
            VersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
    }

    public bool HasStoredSession => _session is not null;

    /// Identifies THIS process's session. Every account operation is
    /// answered against it, so one that was still running when the user
    /// signed out cannot report a result for a session that's gone. A
    /// session loaded from storage is given a fresh id in this process.
    public Guid? SessionIdentity => _session?.SessionIdentity;

    /// The verified account this process's own session belongs to. Volatile
    /// because it is read off the upload worker's thread while sign-out
    /// clears it on the UI thread; the reference itself is the immutable
    /// saved-session value.
    public string? SessionAccountId => _session?.AccountId;

    /// Raised after a sign-in or sign-out lands in this process's session, still on the caller's
    /// thread.
    ///
    /// Sign-in runs on whatever thread completes the OAuth callback, so a subscriber that needs
    /// the main thread must marshal itself.
    public event EventHandler? SessionChanged;

    /// How long to wait before the next completion request following a definite `202`. The
    /// assembled file still has to be understood, and understanding it is the server's job.
    internal TimeSpan CompletionRetryDelay { get; set; } = TimeSpan.FromSeconds(3);

    /// The overall budget for waiting out those `202`s. Past it the client walks away and the
    /// next launch resumes.
    internal TimeSpan CompletionWaitLimit { get; set; } = TimeSpan.FromMinutes(6);
    /// <summary>
    /// A pending upload exists when either a readable checkpoint or other stored pending state is
    /// present, so this can be true while PendingUploadAccountId is null.
    /// </summary>
    public bool HasPendingUpload => _checkpoints.Load() is not null || _checkpoints.HasPendingState;
    /// The verified account whose upload state is stored under this profile.
    /// Empty for state whose owner could not be read; null with nothing
    /// pending.
    public string? PendingUploadAccountId
    {
        get
        {
            var checkpoint = _checkpoints.Load();
            if (checkpoint is null) return null;
            // An owner that is blank or whitespace is reported as empty rather than null, which
            // keeps it distinct from having no pending upload at all.
            return string.IsNullOrWhiteSpace(checkpoint.AccountId) ? string.Empty : checkpoint.AccountId;
        }
    }
    public bool ServerAcceptsImages => _serverAcceptsImages;
    /// Where the pending upload came from, or null when there is none.
    public string? PendingUploadOrigin => _checkpoints.Load()?.Origin;

    /// Which local recording produced the pending upload, or null when there
    /// is none.
    public string? PendingUploadSourcePath => _checkpoints.Load()?.SourcePath;

    /// Walks an in-progress upload's checkpoint over to a file now stored
    /// under its new name. No pending upload is not an error.
    public void RelocatePendingUpload(string oldPath, string newPath)
    {
        _checkpoints.RelocateSource(oldPath, newPath);
    }

    public Uri ApiOrigin => _apiOrigin;

    public async Task<CloudPolicy> GetPolicyAsync(CancellationToken cancellationToken = default)
    {
        CloudPolicy policy = await ExecuteControlPlaneAsync(async operationToken =>
        {
            using HttpRequestMessage request = ApiRequest(HttpMethod.Get, BuildUri("/v1/policy"));
            using HttpResponseMessage response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, operationToken)
                .ConfigureAwait(false);
            return await ReadJsonAsync<CloudPolicy>(response, operationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
        // The capability flags are refreshed on every successful policy read. They keep their
        // previous values when the request throws, and they start out false.
        _serverAcceptsClipGame = policy.Supports("clip-game");
        _serverAcceptsImages = policy.AcceptsImageUploads();
        _serverAcceptsAudience = policy.Supports("clip-audience");
        _serverAcceptsTags = policy.Supports("clip-tags");
        _serverAcceptsSocial = policy.Supports("social");
        // This runs after the policy has been read and the flags have been set. Its own failures
        // are swallowed inside the retry.
        await RetryPendingRevocationAsync(cancellationToken).ConfigureAwait(false);
        return policy;
    }

    // The desktop browser flow. The loopback callback is deliberately not the
    // account source: this app exchanges the server-minted one-time code
    // itself, so a query string cannot choose the identity of a session.
    public async Task SignInAsync(CloudPolicy policy, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // PKCE: the verifier stays in this process. Only its SHA-256 challenge goes to the start
        // call, and the token call later proves possession of it.
        string verifier = RandomToken(64);
        string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // The state value must come back on the loopback callback unchanged. A callback without it
        // is not accepted as this sign-in.
        string clientState = RandomToken(32);
        using TcpListener listener = new(IPAddress.Loopback, port: 0);
        // The backlog caps pending connections at 8, so stray local connections cannot queue
        // without bound while the real callback is awaited.
        listener.Start(backlog: MaximumLoopbackConnections);
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        string redirectUri = $"http://127.0.0.1:{port}/callback";
        BeginAuthResponse begin = await SendJsonAsync<BeginAuthResponse>(
            HttpMethod.Post,
            "/v1/auth/desktop/start",
            new
            {
                redirectUri,
                state = clientState,
                codeChallenge = challenge,
                termsVersion = policy.Legal.TermsVersion,
                privacyVersion = policy.Legal.PrivacyVersion
            }, cancellationToken).ConfigureAwait(false);
        // The authorize URL comes from the server, but it is checked against the API origin before
        // it is handed to the shell to open.
        Uri authorizeUri = ValidateAuthorizeUrl(_apiOrigin, begin.AuthorizeUrl);

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(authorizeUri.AbsoluteUri)
            {
                UseShellExecute = true
            });
        } catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Only shell launch failures are rewrapped here. Any other exception from
            // Process.Start passes through unchanged.
            throw new InvalidOperationException("Flashback could not open the system browser for sign-in.", exception);
        }

        using CancellationTokenSource timeout = new(SignInTimeout);
        using CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        string flashbackCode;
        try
        {
            flashbackCode = await ReceiveLoopbackCodeAsync(listener, clientState, operation.Token).ConfigureAwait(false);
        } catch (OperationCanceledException exception) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new TimeoutException("Sign-in timed out. Try again.", exception);
        }

        CloudTokenResponse token = await SendJsonAsync<CloudTokenResponse>(
            HttpMethod.Post,
            "/v1/auth/token",
            new { flashbackCode, codeVerifier = verifier }, cancellationToken).ConfigureAwait(false);
        // The session is replaced under the same gate that refresh and sign-out take, so a refresh
        // in flight cannot write the old session back over the new one.
        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Disposal is checked again after the wait, because the client may have been disposed
            // while the token exchange or the gate was pending.
            ObjectDisposedException.ThrowIf(_disposed, this);
            _session = new CloudSession(
                token.AccessToken,
                token.RefreshToken,
                DateTimeOffset.UtcNow.AddSeconds(token.ExpiresIn),
                // A new account in this process, whatever was here before.
                Guid.NewGuid());
            // This save supersedes any deferred one.
            _sessionSaveDeferred = false;
            // This save is not retried or deferred. A storage failure here propagates out of
            // SignInAsync, and SessionChanged is not raised.
            _sessions.Save(_session);
        } finally
        {
            _refreshGate.Release();
        }

        // After the gate is released: an observer may re-enter this client.
        RaiseSessionChanged();
    }

    private void RaiseSessionChanged()
    {
        try
        {
            // Handlers run synchronously on the caller's thread. A handler that throws stops the
            // later handlers in the invocation list for this change.
            SessionChanged?.Invoke(this, EventArgs.Empty);
        } catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // An observer's failure must not turn a completed sign-in or
            // sign-out into an error; it is told again at the next change.
        }
    }

    // Local sign-out completes even when the network is unavailable. The
    // refresh token revocation is retried on later policy checks.
    public async Task<bool> SignOutAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The local session is cleared before any network call, so sign-out takes effect even if
        // revocation never completes.
        CloudSession? session = await ClearSessionAsync().ConfigureAwait(false);
        // Signing out with no session is a success with nothing to revoke, and no change event is
        // raised.
        if (session is null) return true;
        RaiseSessionChanged();
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(12));
            using CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            // Revocation gets at most 12 seconds, or less if the caller cancels first.
            await RevokeRefreshTokenAsync(session.RefreshToken, operation.Token).ConfigureAwait(false);
            // Any earlier pending revocation is deleted once this one succeeds.
            _revocations.Delete();
            return true;
        } catch (Exception exception) when (IsRevocationFailure(exception))
        {
            // Sign-out completes locally even if the network or sealed store
            // fails. Keeping the token sealed for later attempts avoids
            // leaving an undiscoverable server session after an offline
            // sign-out.
            try { _revocations.Save(session.RefreshToken); }
            catch (Exception storageException) when (
                storageException is IOException or UnauthorizedAccessException or CryptographicException)
            {
                return false;
            }
            return false;
        }
    }

    private async Task<CloudSession?> ClearSessionAsync()
    {
        // No cancellation token is passed: once sign-out has started, the clear must not be
        // abandoned while waiting for the gate.
        await _refreshGate.WaitAsync().ConfigureAwait(false);
        try
        {
            CloudSession? cleared = _session;
            _session = null;
            // Clearing the deferred flag stops a pending retry from writing the signed-out session
            // back to disk.
            _sessionSaveDeferred = false;
            _sessions.Delete();
            return cleared;
        } finally
        {
            _refreshGate.Release();
        }
    }

    private async Task RetryPendingRevocationAsync(CancellationToken cancellationToken)
    {
        // A null load means no revocation is pending, and the method returns without touching the
        // network.
        string? refreshToken = _revocations.Load();
        if (refreshToken is null) return;
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(8));
        using CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        try
        {
            await RevokeRefreshTokenAsync(refreshToken, operation.Token).ConfigureAwait(false);
            _revocations.Delete();
        } catch (Exception exception) when (IsRevocationFailure(exception))
        {
            // Keep the sealed revocation token for another attempt; normal app
            // startup and Pro checks must not fail because the network is down.
        }
    }

    private static bool IsRevocationFailure(Exception exception)
    {
        // Only these types are treated as network or data failures. Any other exception escapes
        // from sign-out and from the policy check.
        return exception is HttpRequestException or InvalidOperationException
            or OperationCanceledException or TimeoutException or InvalidDataException
            or JsonException or IOException;
    }

    private async Task RevokeRefreshTokenAsync(string refreshToken, CancellationToken cancellationToken)
    {
        await ExecuteControlPlaneAsync(async operationToken =>
        {
            using HttpRequestMessage request = JsonRequest(HttpMethod.Post, "/v1/auth/revoke", new { refreshToken });
            using HttpResponseMessage response = await _http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, operationToken).ConfigureAwait(false);
            await EnsureSuccessAsync(response, operationToken).ConfigureAwait(false);
            return true;
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<CloudAccount> GetAccountAsync(CancellationToken cancellationToken = default)
    {
        // Captured before the request, so the answer is only recorded for the
        // session it was asked for.
        Guid? identity = _session?.SessionIdentity;
        CloudAccount account = SanitizeAccount(await SendAuthorizedJsonAsync<CloudAccount>(HttpMethod.Get, "/v1/me", null, cancellationToken).ConfigureAwait(false));
        // With no session at the start, nothing is recorded, though the request itself still runs.
        if (identity is { } id) await RememberAccountIdAsync(id, account.Id).ConfigureAwait(false);
        return account;
    }

    /// Answers, and records, on behalf of a specific session. A check that
    /// started as one session and came back under another is refused inside
    /// a single request.
    public async Task<CloudAccount> GetAccountAsync(Guid expectedSessionIdentity, CancellationToken cancellationToken = default)
    {
        var account = SanitizeAccount(await SendAuthorizedJsonAsync<CloudAccount>(
            HttpMethod.Get, "/v1/me", null, cancellationToken,
            expectedSessionIdentity: expectedSessionIdentity).ConfigureAwait(false));
        // The expected identity is checked inside the request as well as here, so an answer for a
        // session that was replaced is refused instead of recorded.
        await RememberAccountIdAsync(expectedSessionIdentity, account.Id).ConfigureAwait(false);
        return account;
    }

    /// Lands a session save now, or records that it still has to: the
    /// sealed file may be momentarily locked (a scanner, a backup agent), and
    /// the session itself is already good - dropping it would ask the user to
    /// sign in again for a transient IOException.
    private void SaveSessionOrDefer(CloudSession session)
    {
        // Up to 3 attempts. Only an IOException is retried, after pauses of 50 and then 100
        // milliseconds, and this blocks the calling thread.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                _sessions.Save(session);
                _sessionSaveDeferred = false;
                return;
            }
            catch (IOException) when (attempt < SessionSaveAttempts)
            {
                Thread.Sleep(50 * attempt);
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                _sessionSaveDeferred = true;
                // Interlocked keeps the 64-bit deadline whole when it is read from another thread.
                Interlocked.Exchange(ref _sessionSaveRetryAt,
                    Environment.TickCount64 + (long)SessionSaveRetryInterval.TotalMilliseconds);
                return;
            }
        }
    }

    /// Gap between save retries once the first attempt failed. Short enough to
    /// heal in the background within seconds, long enough never to hammer a
    /// failing filesystem from every concurrent caller in the process.
    internal TimeSpan SessionSaveRetryInterval { get; set; } = TimeSpan.FromSeconds(10);

    /// Minimum gap between progress reports from one operation - see
    /// TransferProgressGate.
    internal TimeSpan TransferProgressInterval { get; set; } = TransferProgressGate.DefaultInterval;

    /// <summary>
    /// TickCount64 is monotonic, so a change to the wall clock cannot bring a retry forward or push
    /// it back.
    /// </summary>
    private bool IsDeferredSessionSaveDue =>
        _sessionSaveDeferred
        && Environment.TickCount64 >= Interlocked.Read(ref _sessionSaveRetryAt);

    /// Retry a deferred session save when it is both needed and due: the
    /// observable state can live across many requests, so this must be
    /// idempotent and must not hammer the file - hence the interval gate.
    /// Callers that just completed a fresh save pass force: their attempt is
    /// proof the filesystem is back, whatever the clock says.
    private void RetryDeferredSessionSave(bool force = false)
    {
        if (!_sessionSaveDeferred || (!force && !IsDeferredSessionSaveDue)) return;
        CloudSession? retry = _session;
        // When the session was cleared meanwhile, there is nothing left to save, and the pending
        // flag is dropped instead.
        if (retry is not null) SaveSessionOrDefer(retry);
        else _sessionSaveDeferred = false;
    }

    /// A failed session save leaves the sealed file without the in-memory
    /// session state while the client looks signed in - a restart would ask
    /// the user to sign in again. The deferred store retries on each later
    /// request until the file catches up.
    internal bool IsSessionSaveDeferred => _sessionSaveDeferred;

    // Reads the whole library, paginating through the service's one-page
    // cap so a library larger than it is listed completely. An empty page,
    // a missing cursor or one that does not advance terminates the loop.
    public async Task<IReadOnlyList<CloudClip>> GetClipsAsync(CancellationToken cancellationToken = default)
    {
        var clips = new List<CloudClip>();
        string? cursor = null;
        // A bounded number of pages.
        for (int page = 0; page < MaximumBulkAudienceClips; page++)
        {
            string path = cursor is null
                ? $"/v1/clips?limit={ClipListPageSize}"
                : $"/v1/clips?before={Uri.EscapeDataString(cursor)}&limit={ClipListPageSize}";
            CloudClipListResponse response = await SendAuthorizedJsonAsync<CloudClipListResponse>(
                HttpMethod.Get, path, null, cancellationToken).ConfigureAwait(false);
            // Every clip is validated as it arrives. A single invalid clip fails the whole
            // listing, and no partial list is returned.
            clips.AddRange(response.Clips.Select(ValidateCloudClip));
            if (response.Clips.Count == 0 || string.IsNullOrWhiteSpace(response.Next)
                || string.Equals(cursor, response.Next, StringComparison.Ordinal)) break;
            cursor = response.Next;
        }
        return clips;
    }

    public async Task<string> CreateCheckoutAsync(string plan, string renewalTermsVersion,
        bool replacesComplimentary = false, CancellationToken cancellationToken = default)
    {
        UrlResponse response;
        try
        {
            response = await SendAuthorizedJsonAsync<UrlResponse>(
                HttpMethod.Post,
                "/v1/billing/checkout",
                BuildCheckoutRequest(plan, renewalTermsVersion, replacesComplimentary),
                cancellationToken).ConfigureAwait(false);
        }
        catch (CloudRequestException exception) when (exception.Code == "complimentary_notice_required")
        {
            // The local snapshot can miss the complimentary plan; tell the
            // user what buying a plan changes before they pay.
            throw new CloudRequestException(exception.StatusCode,
                "Your account has a complimentary plan this page hadn't loaded yet, and buying a plan ends it for" +
                " good. Choose the plan again to read what changes before you pay.", exception.Code);
        }
        // The checkout URL returned to the caller must be a Stripe-hosted URL on this exact host.
        return ValidateStripeHostedUrl(response.Url, "checkout.stripe.com").AbsoluteUri;
    }

    /// The checkout body for a plan. The complimentary acknowledgement is
    /// PRESENT when the user has agreed and ABSENT otherwise, never sent as null.
    internal static object BuildCheckoutRequest(
        string plan,
        string renewalTermsVersion,
        bool replacesComplimentary = false)
    {
        // Two distinct anonymous shapes are used so the serialized body simply omits
        // replacesComplimentary, rather than carrying it as false or null.
        if (!replacesComplimentary)
            return new { plan, terms = new { renewalTermsVersion, acceptsChargeEquivalentTerms = true } };

        return new
        {
            plan,
            terms = new { renewalTermsVersion, acceptsChargeEquivalentTerms = true },
            // The user read and agreed, so say so in the body.
            replacesComplimentary = true
        };
    }

    /// Switches the signed-in account to another plan and returns the
    /// service's answer for the change.
    public async Task<CloudPlanChange> ChangePlanAsync(
        string plan,
        string renewalTermsVersion,
        bool replacesComplimentary = false,
        CancellationToken cancellationToken = default)
    {
        CloudPlanChange change = await SendAuthorizedJsonAsync<CloudPlanChange>(
            HttpMethod.Post,
            "/v1/billing/change-plan",
            // Same body as a new subscription: the complimentary acknowledgement is part of this
            // operation too, because changing plans is what ENDS the complimentary plan.
            BuildCheckoutRequest(plan, renewalTermsVersion, replacesComplimentary),
            cancellationToken).ConfigureAwait(false);
        // A null change, a missing account or a blank plan all count as an incomplete answer. The
        // account is sanitized only after these checks pass.
        if (change?.Account is null || string.IsNullOrWhiteSpace(change.Plan))
            throw new InvalidDataException("Flashback Cloud returned an incomplete plan change.");
        return change with { Account = SanitizeAccount(change.Account) };
    }

    public async Task<string> CreateBillingPortalAsync(CancellationToken cancellationToken = default)
    {
        UrlResponse response = await SendAuthorizedJsonAsync<UrlResponse>(
            HttpMethod.Post, "/v1/billing/portal", new { }, cancellationToken).ConfigureAwait(false);
        // The portal URL is checked against the billing host, which is a different host from the
        // one used for checkout.
        return ValidateStripeHostedUrl(response.Url, "billing.stripe.com").AbsoluteUri;
    }

    public async Task<CloudAccount> SyncBillingAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            CloudAccount account = await SendAuthorizedJsonAsync<CloudAccount>(
                HttpMethod.Post, "/v1/billing/sync", new { }, cancellationToken).ConfigureAwait(false);
            return SanitizeAccount(account);
        }
        // A 404 or 405 from the service means there is nothing to sync; that
        // is not treated as a failure.
        catch (CloudRequestException error) when (error.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
        {
            return null;
        }
    }
}
