/*
 * Handles the signed-in user's account calls: fetching the current user, uploading an avatar,
 * accepting the legal terms and reading the current legal state. Authorized calls build their
 * request inside a lambda that SendAuthorizedAsync invokes with a token. Each response is checked
 * with EnsureSuccessAsync before its JSON body is read with the shared JsonOptions. Small private
 * records mirror the wrapped payloads. GetLegalAsync differs from the rest: it sends through _http
 * directly, with no token.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flashback.Infrastructure.Cloud;

public sealed partial class FlashbackCloudClient
{
    public async Task<CloudUserSummary?> GetCurrentUserAsync(
        string userAccessToken,
        CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(
            token => AuthorizedRequest(HttpMethod.Get, "/v1/me", token),
            cancellationToken).ConfigureAwait(false);

        // A 404 for /v1/me is not treated as an error. It returns a placeholder summary with empty
        // strings and a final true flag instead of throwing.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new CloudUserSummary(string.Empty, string.Empty, string.Empty, null, string.Empty, true);
        }

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        var payload = await response.Content.ReadFromJsonAsync<UserResponse>(
            JsonOptions,
            cancellationToken).ConfigureAwait(false);
        // A body that deserializes to null gets the same placeholder as a 404.
        return payload?.User ?? new CloudUserSummary(string.Empty, string.Empty, string.Empty, null, string.Empty, true);
    }

    private async Task<AvatarResponse> UploadAvatarAsync(
        byte[] bytes,
        string mimeType,
        CancellationToken operationToken)
    {
        using var response = await SendAuthorizedAsync(
            token =>
            {
                // The message and its content are created inside the lambda, so every invocation
                // gets a fresh request. The bytes are sent unchanged, labelled with the caller's
                // MIME type.
                var request = AuthorizedRequest(HttpMethod.Put, "/v1/me/avatar", token);
                request.Content = new ByteArrayContent(bytes);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
                return request;
            },
            operationToken).ConfigureAwait(false);

        await EnsureSuccessAsync(response, operationToken).ConfigureAwait(false);
        // A null body becomes an AvatarResponse with no URL rather than null.
        return await response.Content.ReadFromJsonAsync<AvatarResponse>(JsonOptions, operationToken)
            .ConfigureAwait(false) ?? new AvatarResponse(null);
    }

    public async Task<CloudProfile?> AcceptTermsAsync(
        string? accessToken,
        CloudLegalState expected,
        CancellationToken operationToken)
    {
        using var response = await SendAuthorizedAsync(
            token =>
            {
                var request = AuthorizedRequest(HttpMethod.Post, "/v1/legal/accept", token);
                // The legal state the caller agreed to travels as headers. TryAddWithoutValidation
                // adds each value without parsing it against header-format rules.
                request.Headers.TryAddWithoutValidation("X-Flashback-Legal-Version", expected.Version);
                request.Headers.TryAddWithoutValidation("X-Flashback-Privacy-Version", expected.PrivacyVersion);
                request.Headers.TryAddWithoutValidation(
                    "X-Flashback-Privacy-Content-Hash",
                    expected.PrivacyContentHash);
                request.Headers.TryAddWithoutValidation("X-Flashback-Terms-Version", expected.TermsVersion);
                request.Headers.TryAddWithoutValidation("X-Flashback-Terms-Content-Hash", expected.TermsContentHash);
                request.Headers.TryAddWithoutValidation("X-Flashback-Age-Minimum", expected.AgeMinimum.ToString());
                return request;
            },
            operationToken).ConfigureAwait(false);

        // A 409 conflict with code terms_changed or privacy_changed is thrown as a single
        // CloudRequestException coded terms_changed, so callers see one code for both. Any other
        // conflict falls through to EnsureSuccessAsync.
        if (response.StatusCode == HttpStatusCode.Conflict
            && await ReadErrorAsync(response).ConfigureAwait(false) is { Code: "terms_changed" or "privacy_changed" })
        {
            throw new CloudRequestException(response.StatusCode, "The agreement has changed.", "terms_changed");
        }

        await EnsureSuccessAsync(response, operationToken).ConfigureAwait(false);
        var payload = await response.Content.ReadFromJsonAsync<ProfileResponse>(JsonOptions, operationToken)
            .ConfigureAwait(false);
        // The method returns null when the body deserializes to null.
        return payload?.Profile;
    }

    public async Task<CloudLegalState?> GetLegalAsync(CancellationToken cancellationToken)
    {
        using var response = await _http.SendAsync(
            new HttpRequestMessage(
                HttpMethod.Get,
                _apiOrigin.GetLeftPart(UriPartial.Authority) + "/legal"),
            cancellationToken).ConfigureAwait(false);

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // The body is read as a stream and deserialized, so a JSON null body returns null.
        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

        var legal = await JsonSerializer.DeserializeAsync<LegalResponse>(
            stream,
            JsonOptions,
            cancellationToken).ConfigureAwait(false);
        return legal?.Legal;
    }

    /// <summary>
    /// Each record matches a JSON wrapper whose single property holds the value the method returns.
    /// </summary>
    private sealed record ProfileResponse(CloudProfile Profile);

    private sealed record AvatarResponse(string? AvatarUrl);

    private sealed record LegalResponse(CloudLegalState Legal);

    private sealed record UserResponse(CloudUserSummary User);
}
