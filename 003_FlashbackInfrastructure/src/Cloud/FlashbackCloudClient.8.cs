/*
 * Handles three jobs for the Cloud client: recording the account id on the current session,
 * running paged searches, and copying a response body under a byte cap. RememberAccountIdAsync
 * checks the session once without locking and again while holding _refreshGate. Only then does it
 * replace the session record and save it, so a session that changed in the meantime is left alone.
 * SearchAsync checks and escapes the query, calls the authorized JSON sender, and passes each
 * returned card through ValidateCard. TryCopyBoundedAsync streams a response into a destination
 * and gives up once the cap would be passed.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Flashback.Core.Models;
using Microsoft.Win32;

namespace Flashback.Infrastructure.Cloud;

public sealed partial class FlashbackCloudClient : IDisposable
{
    private async Task RememberAccountIdAsync(Guid sessionIdentity, string? accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId) || _disposed)
        {
            return;
        }
        CloudSession? cloudSession = _session;
        // A cheap check before waiting on the gate: return if there is no session, it belongs to a
        // different sign-in, or it already has this id.
        if (cloudSession == null || cloudSession.SessionIdentity != sessionIdentity || string.Equals(cloudSession.AccountId, accountId, StringComparison.Ordinal))
        {
            return;
        }
        await _refreshGate.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            // Read again after getting the gate, because another holder may have replaced or
            // updated the session during the wait.
            cloudSession = _session;
            if (cloudSession == null || cloudSession.SessionIdentity != sessionIdentity || string.Equals(cloudSession.AccountId, accountId, StringComparison.Ordinal))
            {
                return;
            }
            _session = cloudSession with { AccountId = accountId };
            SaveSessionOrDefer(_session);
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    public async Task<CloudSearchPage> SearchAsync(string query, CloudSearchScope scope, string? cursor, CancellationToken cancellationToken)
    {
        // A null query becomes empty and fails the length check, and length is counted after
        // trimming, so "  a  " passes as one character.
        string text = query?.Trim() ?? string.Empty;
        int length = text.Length;
        if (length < 1 || length > MaximumSearchLength)
        {
            throw new InvalidOperationException($"Search for 1 to {MaximumSearchLength} characters.");
        }
        string text2 = $"/v1/search?q={Uri.EscapeDataString(text)}&scope={((scope == CloudSearchScope.Friends) ? "friends" : "mine")}";
        if (!string.IsNullOrEmpty(cursor))
        {
            text2 = text2 + "&before=" + Uri.EscapeDataString(cursor);
        }
        CloudSearchPage cloudSearchPage = await SendAuthorizedJsonAsync<CloudSearchPage>(HttpMethod.Get, text2, null, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // A null Clips array from the server becomes an empty array rather than staying null.
        return cloudSearchPage with
        {
            Clips = [.. (cloudSearchPage.Clips ?? Array.Empty<CloudClipCard>()).Select(ValidateCard)]
        };
    }

    private static async Task<bool> TryCopyBoundedAsync(HttpResponseMessage response, Stream destination, int maximumBytes, CancellationToken cancellationToken)
    {
        long? contentLength = response.Content.Headers.ContentLength;
        // A declared length that is negative or over the cap is refused before any byte is read.
        // With no declared length, the loop counts the bytes instead.
        if (contentLength.HasValue && (contentLength.GetValueOrDefault() < 0 || contentLength.GetValueOrDefault() > maximumBytes))
        {
            return false;
        }
        await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        byte[] buffer = new byte[16384];
        long total = 0L;
        while (true)
        {
            int read;
            try
            {
                read = await source.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (InvalidOperationException ex) when (!(ex is ObjectDisposedException))
            {
                // An InvalidOperationException during a read, other than disposal, is reported as
                // data that could not be decoded.
                throw new InvalidDataException("Flashback Cloud returned a response that could not be decoded.", ex);
            }
            if (read == 0)
            {
                return true;
            }
            // The cap is checked before each write, so on failure the destination holds only
            // earlier chunks. For example, with a cap of 20000 and two full 16384-byte reads,
            // 32768 > 20000 returns false before the second write.
            if (total + read > maximumBytes)
            {
                return false;
            }
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            total += read;
        }
    }

    internal enum LoopbackOutcome
    {
        Accepted,
        Rejected,
        NotFound,
        BadRequest
    }
}
