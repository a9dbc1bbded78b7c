/*
 * Validates and normalizes account-deletion, feed and friends responses from authorized JSON
 * calls, and waits on a loopback listener for a browser redirect whose code matches an expected
 * state. The paging methods pass the cursor through WithCursor and rebuild the page record with a
 * read-only list of validated items. The loopback loop races each pending accept against a
 * completion source shared with every connection handler. On exit it cancels the linked token,
 * disposes any accepted client that was never handed off, and waits for the handlers.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Text.Json;

namespace Flashback.Infrastructure.Cloud;

public sealed partial class FlashbackCloudClient
{
    public async Task<CloudDeletionPreview> DeletionPreviewAsync(CancellationToken cancellationToken)
    {
        var preview = await SendAuthorizedJsonAsync<CloudDeletionPreview>(
            HttpMethod.Get,
            "/v1/me/account/deletion-preview",
            null,
            cancellationToken).ConfigureAwait(false);
        // Kept is the only optional part. A missing phrase, token, Deletes or NewAccount means the
        // confirmation cannot be shown, so the call fails instead of returning a partial preview.
        if (preview is null
            || string.IsNullOrWhiteSpace(preview.ConfirmationPhrase)
            || string.IsNullOrWhiteSpace(preview.ConfirmationToken)
            || preview.Deletes is null
            || preview.NewAccount is null)
        {
            throw new InvalidOperationException("Flashback Cloud sent incomplete deletion details. Try again.");
        }

        // A null Kept becomes an empty array, and entries that are null or have a blank Reason are
        // dropped.
        return (preview with
        {
            Kept = preview.Kept?.Where(item => !string.IsNullOrWhiteSpace(item?.Reason)).ToArray() ?? []
        });
    }

    public async Task<CloudFeedPage> LoadFeedAsync(string? cursor, CancellationToken cancellationToken)
    {
        var page = await SendAuthorizedJsonAsync<CloudFeedPage>(HttpMethod.Get, WithCursor("/v1/feed", cursor), null, cancellationToken).ConfigureAwait(false);
        var cards = new List<CloudClipCard>();
        // A null Clips list is treated as empty, and every card passes through ValidateCard before
        // the page is returned.
        cards.AddRange((page.Clips ?? []).Select(ValidateCard));
        return page with { Clips = new ReadOnlyCollection<CloudClipCard>(cards) };
    }

    public async Task<CloudFriendsPage> LoadFriendsAsync(string? cursor, CancellationToken cancellationToken)
    {
        var page = await SendAuthorizedJsonAsync<CloudFriendsPage>(HttpMethod.Get, WithCursor("/v1/friends", cursor), null, cancellationToken).ConfigureAwait(false);
        var friends = new List<CloudFriend>();
        // Each friend keeps its other fields but gets its User replaced by the ValidateUser
        // result.
        friends.AddRange((page.Friends ?? []).Select(friend => friend with { User = ValidateUser(friend.User) }));
        return page with { Friends = new ReadOnlyCollection<CloudFriend>(friends) };
    }

    internal static async Task<string> ReceiveLoopbackCodeAsync(
        TcpListener listener,
        string expectedState,
        CancellationToken cancellationToken)
    {
        // This reads the port actually bound, which matters when the listener was started on port
        // 0.
        var actualPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Defensive cap: a flood of non-browser connections must not be able to pile up
        // unbounded handler tasks. Parallel accepts already keep a stuck client from
        // delaying the real redirect, so a legitimate browser is never short-handled.
        const int maxInFlight = 8;
        var inFlight = new List<Task>();
        var accept = listener.AcceptTcpClientAsync(stop.Token).AsTask();
        try
        {
            while (true)
            {
                var completed = await Task.WhenAny(accept, done.Task).ConfigureAwait(false);
                // When done finishes first, an accept is still pending; the finally block cancels
                // it.
                if (ReferenceEquals(completed, done.Task))
                {
                    return await done.Task.ConfigureAwait(false);
                }

                TcpClient client;
                try { client = await accept.ConfigureAwait(false); }
                catch (SocketException exception) when (IsAbandonedLoopbackConnection(exception) && !stop.IsCancellationRequested)
                {
                    // An abandoned loopback connection is skipped and a fresh accept is started,
                    // unless shutdown has already begun.
                    accept = listener.AcceptTcpClientAsync(stop.Token).AsTask();
                    continue;
                }

                // Finished handlers are pruned before counting, so only live ones count against
                // the cap. An extra client is closed at once.
                inFlight.RemoveAll(handler => handler.IsCompleted);
                if (inFlight.Count >= maxInFlight)
                {
                    client.Dispose();
                }
                else
                {
                    inFlight.Add(HandleLoopbackConnectionAsync(client, actualPort, expectedState, done, stop.Token));
                }
                accept = listener.AcceptTcpClientAsync(stop.Token).AsTask();
            }
        }
        finally
        {
            stop.Cancel();
            // A client accepted just before exit would otherwise never be disposed.
            if (accept.IsCompletedSuccessfully) accept.Result.Dispose();
            await Task.WhenAll(inFlight).ConfigureAwait(false);
        }
    }
}
