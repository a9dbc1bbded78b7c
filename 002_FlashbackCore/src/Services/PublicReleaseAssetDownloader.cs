/*
 * Downloads one release asset over HTTPS into a new file and returns its byte count and SHA-256.
 * The public overload builds a client with redirects, decompression and cookies off, then hands it
 * to the internal overload. That overload checks the starting URL against one exact versioned path
 * and follows up to five redirects by hand, vetting each hop. It streams the body in 128 KiB
 * chunks into both the hash and a CreateNew file, deleting that file if anything fails once it has
 * been opened. All requests share one ten-minute deadline linked to the caller's token.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Flashback.Core.Services;

/// <summary>
/// Size is the number of bytes written; Sha256 is the digest as 64 uppercase hex characters from
/// Convert.ToHexString.
/// </summary>
public sealed record PublicReleaseAssetDownload(long Size, string Sha256);

public static partial class PublicReleaseAssetDownloader
{
    /// <summary>
    /// Covers the whole exchange, redirects included, through a linked token rather than
    /// HttpClient.Timeout.
    /// </summary>
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// With 5, at most six requests are sent before the loop throws.
    /// </summary>
    private const int MaximumRedirects = 5;

    public static async Task<PublicReleaseAssetDownload> DownloadAsync(
        Uri sourceUri,
        string destinationPath,
        string expectedFileName,
        long maximumBytes,
        CancellationToken cancellationToken = default)
    {
        // Automatic redirects are off so each Location goes through RequireAllowedRedirect, and
        // decompression is off so the counted and hashed bytes are exactly the bytes sent.
        using var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false,
            UseProxy = true,
            Credentials = null
        };
        // The client timeout is infinite because DownloadTimeout is enforced by the linked token
        // instead.
        using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        return await DownloadAsync(
            client, sourceUri, destinationPath, expectedFileName, maximumBytes, cancellationToken)
            .ConfigureAwait(false);
    }

    internal static async Task<PublicReleaseAssetDownload> DownloadAsync(
        HttpClient client,
        Uri sourceUri,
        string destinationPath,
        string expectedFileName,
        long maximumBytes,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(sourceUri);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        var initial = RequireInitialUri(sourceUri, expectedFileName);
        // Accepts 1 byte up to 2 GiB (2,147,483,648 bytes), inclusive.
        if (maximumBytes is <= 0 or > 2L * 1024 * 1024 * 1024)
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        var destination = Path.GetFullPath(destinationPath);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)
            ?? throw new InvalidOperationException("The bootstrap download destination is invalid."));
        // FileMode.CreateNew below still fails if a file appears after this check.
        if (File.Exists(destination))
            throw new IOException("The bootstrap downloader refuses to overwrite an existing file.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linked.CancelAfter(DownloadTimeout);
        // Becomes true only after this call creates the file, so the catch filter never deletes a
        // file that already existed.
        var keepPartial = false;
        try
        {
            var current = initial;
            // redirects counts hops already followed; at the sixth redirect response it equals 5
            // and the loop throws.
            for (var redirects = 0; ; redirects++)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, current);
                request.Headers.UserAgent.ParseAdd("Flashback-Release-Staging/1.0");
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
                // ResponseHeadersRead returns once headers arrive, so status, encoding and length
                // are checked before any body is read.
                using var response = await client.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, linked.Token)
                    .ConfigureAwait(false);
                if (IsRedirect(response.StatusCode))
                {
                    if (redirects >= MaximumRedirects || response.Headers.Location is null)
                        throw new HttpRequestException("The public bootstrap asset exceeded the redirect limit.");
                    var next = response.Headers.Location.IsAbsoluteUri
                        ? response.Headers.Location
                        : new Uri(current, response.Headers.Location);
                    // Every hop is checked against the first URL, not the previous hop.
                    current = RequireAllowedRedirect(next, initial);
                    continue;
                }
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new HttpRequestException(
                        $"The public bootstrap asset returned HTTP {(int)response.StatusCode}.", null, response.StatusCode);
                if (response.Content.Headers.ContentEncoding.Count != 0)
                    throw new InvalidDataException(
                        "The public bootstrap asset must be transferred without content encoding.");
                var advertised = response.Content.Headers.ContentLength;
                // A missing Content-Length is allowed because the read loop enforces the limit
                // anyway; a declared zero or over-limit length fails before the file is created.
                if (advertised is { } length && (length <= 0 || length > maximumBytes))
                    throw new InvalidDataException("The public bootstrap asset has an invalid declared size.");
                await using var source = await response.Content.ReadAsStreamAsync(linked.Token)
                    .ConfigureAwait(false);
                await using var target = new FileStream(
                    destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024,
                    FileOptions.WriteThrough | FileOptions.SequentialScan | FileOptions.Asynchronous);
                // From here on any exception deletes the partial file.
                keepPartial = true;
                using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var size = 0L;
                var buffer = new byte[128 * 1024];
                while (true)
                {
                    var read = await source.ReadAsync(buffer, linked.Token).ConfigureAwait(false);
                    if (read == 0) break;
                    // The total is checked before hashing and writing, so at most maximumBytes
                    // reach disk; with a limit of 100 and two 60-byte chunks, it throws at 120
                    // with 60 written.
                    size += read;
                    if (size > maximumBytes)
                        throw new InvalidDataException("The public bootstrap asset exceeded the size limit.");
                    digest.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), linked.Token).ConfigureAwait(false);
                }
                if (size == 0) throw new InvalidDataException("The public bootstrap asset is empty.");
                await target.FlushAsync(linked.Token).ConfigureAwait(false);
                // FlushAsync drains the stream buffer; Flush(true) then asks the OS to commit the
                // data to storage before returning.
                target.Flush(flushToDisk: true);
                return new PublicReleaseAssetDownload(size, Convert.ToHexString(digest.GetHashAndReset()));
            }
        }
        catch when (keepPartial)
        {
            // Delete errors are swallowed so that throw rethrows the original exception,
            // cancellation included.
            try { File.Delete(destination); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>
    /// Derives the exact path the URL must have from the filename and returns the URI unchanged
    /// when it matches.
    /// </summary>
    private static Uri RequireInitialUri(Uri uri, string expectedFileName)
    {
        // A name with any directory part fails, since Path.GetFileName would then return something
        // different.
        if (string.IsNullOrWhiteSpace(expectedFileName) ||
            !string.Equals(Path.GetFileName(expectedFileName), expectedFileName, StringComparison.Ordinal))
            throw new ArgumentException("The expected bootstrap filename is unsafe.", nameof(expectedFileName));
        // Installer names carry their version, one fixed archive name has a fixed version, and the
        // checksum file takes its version from the URL itself; any other name leaves the expected
        // path empty, which no absolute URL path equals.
        var installerMatch = InstallerNamePattern().Match(expectedFileName);
        var versionText = installerMatch.Success
            ? installerMatch.Groups["version"].Value
            : expectedFileName == "Flashback-legacy-feed-0.6.71.zip"
                ? "0.6.71"
                : expectedFileName == "SHA256SUMS.txt" && uri.IsAbsoluteUri
                    ? ReleaseChecksumsPathPattern().Match(uri.AbsolutePath).Groups["version"].Value
                    : string.Empty;
        // For example "Flashback-Setup-1.2.3.exe" yields the path ending
        // "/download/v1.2.3/Flashback-Setup-1.2.3.exe".
        var expectedAbsolutePath = string.IsNullOrEmpty(versionText)
            ? string.Empty
            : $"/Lantabex/Flashback-Releases/releases/download/v{versionText}/{expectedFileName}";
        if (!uri.IsAbsoluteUri ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, "github.com", StringComparison.OrdinalIgnoreCase) ||
            !uri.IsDefaultPort || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            !string.Equals(uri.AbsolutePath, expectedAbsolutePath, StringComparison.Ordinal))
            throw new InvalidDataException(
                "The bootstrap URL must be the exact versioned asset in Lantabex/Flashback-Releases.");
        return uri;
    }

    /// <summary>
    /// A hop passes if it is HTTPS on the default port without user info or fragment, and is either
    /// the same github.com path without a query or a non-root path on the asset host whose
    /// unescaped segments contain no "..".
    /// </summary>
    private static Uri RequireAllowedRedirect(Uri uri, Uri initialUri)
    {
        var https = uri.IsAbsoluteUri &&
            string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0;
        var githubReleaseAsset =
            string.Equals(uri.Host, "github.com", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(uri.AbsolutePath, initialUri.AbsolutePath, StringComparison.Ordinal) &&
            uri.Query.Length == 0;
        var githubAssetCdn =
            string.Equals(uri.Host, "release-assets.githubusercontent.com", StringComparison.OrdinalIgnoreCase) &&
            uri.AbsolutePath.Length > 1 &&
            !Uri.UnescapeDataString(uri.AbsolutePath).Split('/').Contains("..", StringComparer.Ordinal);
        if (!https || (!githubReleaseAsset && !githubAssetCdn))
            throw new HttpRequestException("The public bootstrap asset redirected outside GitHub release storage.");
        return uri;
    }

    /// <summary>
    /// The version is three numeric parts with an optional suffix after '-' or '.', such as
    /// "1.2.3-beta.1"; NonBacktracking keeps matching time linear.
    /// </summary>
    [GeneratedRegex(@"^Flashback-Setup-(?<version>\d+\.\d+\.\d+(?:[-.][0-9A-Za-z.-]+)?)\.exe$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex InstallerNamePattern();

    [GeneratedRegex(@"^/Lantabex/Flashback-Releases/releases/download/v(?<version>\d+\.\d+\.\d+(?:[-.][0-9A-Za-z.-]+)?)/SHA256SUMS\.txt$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex ReleaseChecksumsPathPattern();

    /// <summary>
    /// Only 301, 302, 303, 307 and 308 are followed; others such as 300 or 304 reach the non-200
    /// error.
    /// </summary>
    private static bool IsRedirect(HttpStatusCode statusCode) => statusCode is
        HttpStatusCode.MovedPermanently or HttpStatusCode.Found or HttpStatusCode.SeeOther or
        HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect;
}
