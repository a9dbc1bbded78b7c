using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace Flashback.Infrastructure.Cloud;

/// <summary>
/// The desktop sign-in's own pieces: PKCE values, the checks on the addresses the service hands out,
/// and the loopback page the browser lands on.
/// </summary>
public sealed partial class FlashbackCloudClient
{
    private const int MaximumLoopbackRequestBytes = 8 * 1024;
    private const int MaximumCallbackCodeLength = 512;
    private static readonly TimeSpan LoopbackRequestTimeout = TimeSpan.FromSeconds(10);

    private static string RandomToken(int byteCount) => Base64Url(RandomNumberGenerator.GetBytes(byteCount));

    private static string Base64Url(byte[] bytes) => System.Buffers.Text.Base64Url.EncodeToString(bytes);

    /// <summary>
    /// The browser address the service sent for sign-in, accepted only on the API's own origin, so a
    /// tampered reply can't send the user to another site.
    /// </summary>
    internal static Uri ValidateAuthorizeUrl(Uri apiOrigin, string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 4096
            || value.Any(character => char.IsWhiteSpace(character) || char.IsControl(character))
            || !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0 || !IsSameOrigin(uri, apiOrigin))
        {
            throw new InvalidOperationException("Flashback Cloud returned an invalid sign-in address.");
        }
        return uri;
    }

    /// <summary>A payment page address, accepted only over HTTPS on exactly the given host.</summary>
    internal static Uri ValidateStripeHostedUrl(string? value, string host)
    {
        if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || uri.UserInfo.Length > 0
            || !string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Flashback Cloud returned an unexpected payment address.");
        }
        return uri;
    }

    /// <summary>Share links are served from the API's own origin.</summary>
    private static Uri? ResolveShareOrigin(Uri apiOrigin) =>
        new(apiOrigin.GetLeftPart(UriPartial.Authority), UriKind.Absolute);

    internal static Uri ValidateShareUrl(Uri? shareOrigin, string value)
    {
        if (shareOrigin is null || value.Length > 4096
            || value.Any(character => character == '\\' || char.IsWhiteSpace(character) || char.IsControl(character))
            || !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0 || !IsSameOrigin(uri, shareOrigin)
            || uri.AbsolutePath.Length <= 1 || uri.AbsolutePath.Contains("..", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Flashback Cloud returned an invalid share link.");
        }
        return uri;
    }

    /// <summary>A listed clip with its links checked, the same way as a card.</summary>
    private CloudClip ValidateCloudClip(CloudClip clip)
    {
        if (clip is null || string.IsNullOrWhiteSpace(clip.Id) || clip.Id.Length > MaximumIdLength
            || clip.Id.Any(char.IsControl))
        {
            throw new InvalidDataException("Flashback Cloud returned an incomplete clip.");
        }
        return clip with
        {
            Title = clip.Title ?? string.Empty,
            ShareUrl = ValidateOptionalShareUrl(clip.ShareUrl) ?? string.Empty,
            PageUrl = ValidateOptionalShareUrl(clip.PageUrl),
            PosterUrl = ValidateOptionalMediaUrl(clip.PosterUrl),
            Tags = clip.Tags ?? [],
        };
    }

    /// <summary>A browser connection closed before it was accepted; accepting goes on.</summary>
    private static bool IsAbandonedLoopbackConnection(SocketException exception) =>
        exception.SocketErrorCode is SocketError.ConnectionReset or SocketError.ConnectionAborted;

    /// <summary>
    /// Answers one browser connection. Only <c>GET /callback</c> on this listener's own host and port,
    /// carrying this sign-in's state, completes the sign-in with its code; anything else gets a page
    /// that says so, and the listener keeps waiting.
    /// </summary>
    private static async Task HandleLoopbackConnectionAsync(TcpClient client, int port, string expectedState,
        TaskCompletionSource<string> done, CancellationToken cancellationToken)
    {
        using (client)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // A connection that never finishes its request can't hold a slot for long.
                timeout.CancelAfter(LoopbackRequestTimeout);
                NetworkStream stream = client.GetStream();
                string? request = await ReadLoopbackRequestAsync(stream, timeout.Token).ConfigureAwait(false);
                var (outcome, code) = CheckLoopbackRequest(request, port, expectedState);
                await WriteLoopbackPageAsync(stream, outcome, timeout.Token).ConfigureAwait(false);
                if (outcome == LoopbackOutcome.Accepted) done.TrySetResult(code!);
            }
            catch (Exception exception) when (exception is IOException or SocketException
                or OperationCanceledException or ObjectDisposedException)
            {
                // The browser went away; a later connection can still complete the sign-in.
            }
        }
    }

    /// <summary>The request line and headers, or null when they don't fit the bound.</summary>
    private static async Task<string?> ReadLoopbackRequestAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[MaximumLoopbackRequestBytes];
        int length = 0;
        while (length < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(length), cancellationToken).ConfigureAwait(false);
            if (read == 0) return null;
            length += read;
            int end = buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8);
            if (end >= 0) return Encoding.ASCII.GetString(buffer, 0, end);
        }
        return null;
    }

    private static (LoopbackOutcome Outcome, string? Code) CheckLoopbackRequest(string? request, int port,
        string expectedState)
    {
        string[] lines = request?.Split("\r\n") ?? [];
        string[] requestLine = lines.Length > 0 ? lines[0].Split(' ') : [];
        if (requestLine.Length != 3 || requestLine[0] != "GET" || !requestLine[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
        {
            return (LoopbackOutcome.BadRequest, null);
        }
        // The Host header must name this listener, so a page on another site can't reach it
        // through a name that resolves to this machine.
        string? host = lines.Skip(1)
            .Where(line => line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
            .Select(line => line[5..].Trim())
            .SingleOrDefault();
        if (!string.Equals(host, $"127.0.0.1:{port}", StringComparison.Ordinal))
        {
            return (LoopbackOutcome.BadRequest, null);
        }
        string target = requestLine[1];
        int queryStart = target.IndexOf('?');
        string path = queryStart < 0 ? target : target[..queryStart];
        if (path != "/callback") return (LoopbackOutcome.NotFound, null);
        var query = HttpUtility.ParseQueryString(queryStart < 0 ? string.Empty : target[(queryStart + 1)..]);
        string state = query["state"] ?? string.Empty;
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(state), Encoding.UTF8.GetBytes(expectedState)))
        {
            return (LoopbackOutcome.Rejected, null);
        }
        string? code = query["code"];
        return string.IsNullOrWhiteSpace(code) || code.Length > MaximumCallbackCodeLength || code.Any(char.IsControl)
            ? (LoopbackOutcome.BadRequest, null)
            : (LoopbackOutcome.Accepted, code);
    }

    private static async Task WriteLoopbackPageAsync(NetworkStream stream, LoopbackOutcome outcome,
        CancellationToken cancellationToken)
    {
        const string Check = "<path class=\"draw\" d=\"M5 12.5l4.5 4.5L19 7.5\"/>";
        const string Cross = "<path class=\"draw\" d=\"M7 7l10 10M17 7L7 17\"/>";
        var (status, title, detail, tone, toneSoft, icon) = outcome switch
        {
            LoopbackOutcome.Accepted => ("200 OK", "You're signed in", "Flashback is finishing your sign-in.",
                "#48d8ca", "rgba(72,216,202,.16)", Check),
            LoopbackOutcome.Rejected => ("403 Forbidden", "This sign-in didn't match",
                "This page belongs to another sign-in. Start signing in again from Flashback.",
                "#ff8a8a", "rgba(255,138,138,.16)", Cross),
            LoopbackOutcome.NotFound => ("404 Not Found", "Nothing here", "This address isn't part of signing in.",
                "#ff8a8a", "rgba(255,138,138,.16)", Cross),
            _ => ("400 Bad Request", "Sign-in couldn't finish", "The browser sent an incomplete sign-in. Try again from Flashback.",
                "#ff8a8a", "rgba(255,138,138,.16)", Cross),
        };
        string page = LoopbackPageTemplate
            .Replace("{{title}}", WebUtility.HtmlEncode(title), StringComparison.Ordinal)
            .Replace("{{detail}}", WebUtility.HtmlEncode(detail), StringComparison.Ordinal)
            .Replace("{{footer}}", "You can close this tab and return to Flashback.", StringComparison.Ordinal)
            .Replace("{{toneSoft}}", toneSoft, StringComparison.Ordinal)
            .Replace("{{tone}}", tone, StringComparison.Ordinal)
            .Replace("{{icon}}", icon, StringComparison.Ordinal);
        byte[] body = Encoding.UTF8.GetBytes(page);
        byte[] head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\n" +
            "Cache-Control: no-store\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
