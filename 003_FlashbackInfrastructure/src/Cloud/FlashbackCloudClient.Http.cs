/*
 * Returns a usable access token, refreshing it when it is forced or within a minute of expiry. The
 * outer finally always releases _refreshGate, so callers must have acquired it first. When a
 * refresh fails with a status that ShouldDiscardSessionAfterRefreshFailure accepts, the session is
 * cleared in memory and in storage and the exception is rethrown. A change event is raised only
 * after that state is updated.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;

namespace Flashback.Infrastructure.Cloud;

public sealed partial class FlashbackCloudClient
{
    private async Task<string> EnsureAccessTokenAsync(
        bool forceRefresh,
        Guid? expectedSessionIdentity,
        CancellationToken cancellationToken)
    {
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            RequireSession(expectedSessionIdentity);
            RetryDeferredSessionSave();
            var session = _session ?? throw new InvalidOperationException("Sign in to Flashback Cloud first.");
            // A token expiring 30 seconds from now fails this check and is refreshed.
            if (!forceRefresh && session.AccessExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1))
            {
                return session.AccessToken;
            }

            var signOutRequired = false;
            try
            {
                // This call ignores the caller's token, so once sent it runs to completion and its
                // new tokens are stored.
                var result = await SendJsonAsync<CloudTokenResponse>(
                    HttpMethod.Post,
                    "/v1/auth/refresh",
                    new { RefreshToken = session.RefreshToken },
                    CancellationToken.None).ConfigureAwait(false);
                // The session may have changed during the await; this check keeps a stale refresh
                // from overwriting it.
                RequireSession(session.SessionIdentity);
                // ExpiresIn is in seconds, so 3600 sets expiry one hour from now.
                _session = session with
                {
                    AccessToken = result.AccessToken,
                    RefreshToken = result.RefreshToken,
                    AccessExpiresAt = DateTimeOffset.UtcNow.AddSeconds(result.ExpiresIn)
                };
                // A save that cannot happen now is deferred and retried by
                // RetryDeferredSessionSave on the next call.
                SaveSessionOrDefer(_session);
                return _session.AccessToken;
            }
            catch (CloudRequestException exception) when (ShouldDiscardSessionAfterRefreshFailure(exception.StatusCode))
            {
                RequireSession(session.SessionIdentity);
                _session = null;
                _sessionSaveDeferred = false;
                _sessions.Delete();
                signOutRequired = true;
                throw;
            }
            finally
            {
                if (signOutRequired) RaiseSessionChanged();
            }
        }
        finally
        {
            _refreshGate.Release();
        }
    }
}
