/*
 * Lists the clips the server kept back from deletion and asks the server to restore a clip. Both
 * calls go through SendAuthorizedAsync and then EnsureSuccessAsync. The listing also reads the
 * JSON body and drops entries that have no reason.
 */
using System.Net.Http.Json;

namespace Flashback.Infrastructure.Cloud;

public sealed partial class FlashbackCloudClient
{
    public async Task<IReadOnlyList<CloudDeletionKept>> ListKeptClipsAsync(
        string? accessToken,
        CancellationToken operationToken)
    {
        using var response = await SendAuthorizedAsync(
            token => AuthorizedRequest(HttpMethod.Get, "/v1/me/kept", token),
            operationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, operationToken).ConfigureAwait(false);
        var payload = await response.Content.ReadFromJsonAsync<KeptResponse>(
                JsonOptions,
                operationToken)
            .ConfigureAwait(false);
        // A null payload gives an empty array. Null entries, and entries whose Reason is null,
        // empty or whitespace, are skipped. For example, items with reasons "x" and " " come back
        // as just the first.
        return payload?.Kept
                .Where(item => !string.IsNullOrWhiteSpace(item?.Reason))
                .ToArray()
            ?? [];
    }

    private sealed record KeptResponse(IReadOnlyList<CloudDeletionKept> Kept);

    public async Task<bool> RepostClipAsync(
        string id,
        string? accessToken,
        CancellationToken operationToken)
    {
        // Posts to the clip's restore route. The method returns true only once EnsureSuccessAsync
        // has completed on that response.
        await EnsureSuccessAsync(
            await SendAuthorizedAsync(
                token => AuthorizedRequest(
                    HttpMethod.Post,
                    $"/v1/clips/{Uri.EscapeDataString(id)}/restore",
                    token),
                operationToken),
            operationToken).ConfigureAwait(false);
        return true;
    }
}
