/*
 * Deletes a cloud clip by sending an authorized DELETE request to the clip's escaped path.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;

namespace Flashback.Infrastructure.Cloud;

public sealed partial class FlashbackCloudClient
{
    public async Task<bool> DeleteClipAsync(string id, string? accessToken, CancellationToken operationToken)
    {
        using var response = await SendAuthorizedAsync(
            token => AuthorizedRequest(
                HttpMethod.Delete,
                $"/v1/clips/{Uri.EscapeDataString(id)}",
                token),
            operationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, operationToken).ConfigureAwait(false);
        // True comes back only after EnsureSuccessAsync has completed. No path here returns false.
        return true;
    }

    private sealed record TagsResponse(IReadOnlyList<CloudTag> Tags);
    private sealed record PinsResponse(IReadOnlyList<string> ClipIds);
}
