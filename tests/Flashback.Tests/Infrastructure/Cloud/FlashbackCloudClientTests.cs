/*
 * Drives FlashbackCloudClient against Peer, an in-process HttpMessageHandler. Each test supplies a
 * callback that answers both API and storage URLs, and Peer logs every request line in Seen.
 * SignedIn builds a client with a session preset through reflection, so requests carry "Bearer
 * access-1". The tests cover the authorize URL check and loopback callback, paging, the share-link
 * origin check, error mapping with a session refresh, and a multipart upload that fails one part
 * and resumes from its checkpoint. The upload test runs ffmpeg to make its video.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;

namespace Flashback.Tests.Infrastructure.Cloud;

/// <summary>
/// The cloud client against a peer each test plays itself: an in-process handler answers for the
/// API origin and the storage host, so no request leaves the process.
/// </summary>
public sealed class FlashbackCloudClientTests : IDisposable
{
    /// <summary>
    /// API origin for the client; authorize and share URLs are expected to stay on it.
    /// </summary>
    private static readonly Uri Origin = new("https://cloud.test/");
    /// <summary>
    /// Base of the signed storage URLs; Peer answers these too, and the upload callback routes them
    /// by path.
    /// </summary>
    private const string Storage = "https://ACCOUNT_ID.r2.cloudflarestorage.com/flashback-uploads/incoming/c1/";
    /// <summary>
    /// xUnit creates a fresh instance per test, so each test gets its own folder, removed in
    /// Dispose.
    /// </summary>
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task SignInKeepsTheAuthorizeUrlOnTheApiOriginAndTakesOnlyItsOwnCallback()
    {
        // An authorize URL on the API origin comes back as given, while one on another host is
        // thrown out.
        Assert.Equal("https://cloud.test/authorize?s=1",
            FlashbackCloudClient.ValidateAuthorizeUrl(Origin, "https://cloud.test/authorize?s=1").AbsoluteUri);
        Assert.Throws<InvalidOperationException>(() => FlashbackCloudClient.ValidateAuthorizeUrl(Origin, "https://evil.test/authorize"));

        // Port 0 lets the system pick a free port, which is read back after Start.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The wait starts before any request is made, and it must stay pending through the request
        // with the wrong state.
        Task<string> code = FlashbackCloudClient.ReceiveLoopbackCodeAsync(listener, "state-1", CancellationToken.None);
        using var browser = new HttpClient(new SocketsHttpHandler { UseProxy = false });

        // A callback whose state differs gets 403 and does not end the wait; the same listener
        // then accepts the matching state.
        var refused = await browser.GetAsync($"http://127.0.0.1:{port}/callback?code=abc&state=other");
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.False(code.IsCompleted);
        var accepted = await browser.GetAsync($"http://127.0.0.1:{port}/callback?code=abc&state=state-1");
        Assert.Equal(HttpStatusCode.OK, accepted.StatusCode);
        // The bounded wait makes a hung listener fail the test instead of stalling it.
        Assert.Equal("abc", await code.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task ClipListIsReadPageByPageWithTheSessionToken()
    {
        // The peer asserts the bearer token on every request and maps each path and query to a
        // page. The "next" cursor p2 must come back as before=p2, and a null next ends the paging.
        var peer = new Peer((request, _) =>
        {
            Assert.Equal("Bearer access-1", request.Headers.Authorization?.ToString());
            return request.RequestUri!.PathAndQuery switch
            {
                "/v1/clips?limit=500" => Json(new { clips = new[] { Clip("c1") }, next = "p2" }),
                "/v1/clips?before=p2&limit=500" => Json(new { clips = new[] { Clip("c2") }, next = (string?)null }),
                _ => new HttpResponseMessage(HttpStatusCode.NotFound),
            };
        });
        using var client = SignedIn(peer);

        var clips = await client.GetClipsAsync();

        Assert.Equal(["c1", "c2"], clips.Select(clip => clip.Id));
        Assert.Equal("https://cloud.test/s/c2", clips[1].ShareUrl);
    }

    [Fact]
    public async Task ShareLinkComesOnlyFromTheServiceOrigin()
    {
        string shareUrl = "https://cloud.test/s/new";
        JsonNode? sent = null;
        // Answer records the body sent to the clip endpoint before returning the reply, so the
        // sent JSON can be checked.
        var peer = new Peer((request, body) => request.RequestUri!.AbsolutePath switch
        {
            "/v1/policy" => Json(new { version = "1", billingEnabled = false, plans = Array.Empty<object>(), features = new[] { "clip-audience" } }),
            "/v1/clips/c1" => Answer(() => sent = JsonNode.Parse(body), Json(new { title = "Clip", audience = "unlisted", shareUrl })),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });
        using var client = SignedIn(peer);
        await client.GetPolicyAsync();

        var update = await client.UpdateClipAsync("c1", audience: CloudClipAudience.Unlisted, newLink: true);

        Assert.Equal(shareUrl, update.ShareUrl);
        Assert.Equal("unlisted", (string?)sent!["audience"]);
        Assert.True((bool?)sent["newLink"]);
        // The lambda captures shareUrl, so this changes the next reply; a share link on another
        // host is expected to throw.
        shareUrl = "https://evil.test/s/new";
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.UpdateClipAsync("c1", newLink: true));
    }

    [Fact]
    public async Task RateLimitAndARefusedSessionBecomeTheClientsErrors()
    {
        // The flag switches the peer between a 429 carrying a structured error and a bare 401.
        bool limited = true;
        var peer = new Peer((request, _) =>
        {
            if (limited)
            {
                var busy = Json(new { error = new { code = "rate_limited", message = "Slow down." } }, HttpStatusCode.TooManyRequests);
                // Retry-After is sent as a 30 s delta. The client turns it into an absolute time,
                // hence the 25 to 30 s range checked below.
                busy.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(30));
                return busy;
            }
            return new HttpResponseMessage(HttpStatusCode.Unauthorized);
        });
        using var client = SignedIn(peer);

        var busy = await Assert.ThrowsAsync<FlashbackCloudClient.CloudRequestException>(() => client.GetClipsAsync());
        Assert.Equal(HttpStatusCode.TooManyRequests, busy.StatusCode);
        Assert.Equal("rate_limited", busy.Code);
        Assert.Equal("Slow down.", busy.Message);
        Assert.InRange(busy.RetryAfter!.Value - DateTimeOffset.UtcNow, TimeSpan.FromSeconds(25), TimeSpan.FromSeconds(30));

        limited = false;
        // Seen.Skip(1) below drops the earlier rate-limited request.
        var refused = await Assert.ThrowsAsync<FlashbackCloudClient.CloudRequestException>(() => client.GetClipsAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        // The refused token was refreshed once; the refresh was refused too, which ends the session.
        Assert.Equal(["GET /v1/clips?limit=500", "POST /v1/auth/refresh"], peer.Seen.Skip(1));
        // Once the refresh is refused, no stored session is left.
        Assert.False(client.HasStoredSession);
    }

    [Fact]
    public async Task MultipartUploadRecordsEachPartAndResumesFromTheCheckpoint()
    {
        // ffmpeg writes 1 s of a 160x120 test pattern with a 440 Hz tone as H.264 and AAC, with
        // the index moved to the front.
        string video = Path.Combine(_folder.Captures, "clip.mp4");
        Run("ffmpeg", $"-v error -f lavfi -i testsrc=size=160x120:rate=30 -f lavfi -i sine=frequency=440 -t 1 -c:v libx264 -pix_fmt yuv420p -c:a aac -movflags +faststart -shortest {video}");
        // The part size is a third of the file, rounded up, so there are exactly three parts; for
        // example, 3001 bytes gives 1001-byte parts.
        int partBytes = (int)((new FileInfo(video).Length + 2) / 3);
        var media = new CloudMediaPolicy("mp4", "h264", ["h264"], "aac", ["aac"], 1920, 1080, 60, true,
            new CloudPosterPolicy("image/jpeg", 320, 180, 500_000), 1000, partBytes, 900);
        var plan = new CloudPlan("free", "Free", 0, 1L << 30, 1L << 30, 1L << 30, 100);
        // The poster's MD5 is taken from the first create request and echoed back as the poster's
        // Content-MD5 header; ??= keeps that first value.
        string? posterMd5 = null;
        // The first PUT of part 2 gets 403 once, and later attempts succeed.
        bool failPartTwo = true;
        var signedParts = new List<string>();
        JsonNode? completion = null;
        var peer = new Peer((request, body) =>
        {
            string path = request.RequestUri!.AbsolutePath;
            // PUTs are storage uploads. Each body is checked against its Content-MD5 header and
            // answered with the quoted hex MD5 as its ETag.
            if (request.Method == HttpMethod.Put)
            {
                // Peer passed the body as Latin-1 text, so encoding it back with Latin-1 recovers
                // the exact bytes.
                byte[] bytes = Encoding.Latin1.GetBytes(body);
                Assert.Equal(MD5.HashData(bytes), request.Content!.Headers.ContentMD5);
                if (path.EndsWith("part-2", StringComparison.Ordinal) && failPartTwo)
                {
                    failPartTwo = false;
                    return new HttpResponseMessage(HttpStatusCode.Forbidden);
                }
                var stored = new HttpResponseMessage(HttpStatusCode.OK);
                stored.Headers.TryAddWithoutValidation("ETag", $"\"{Convert.ToHexStringLower(MD5.HashData(bytes))}\"");
                return stored;
            }
            switch (path)
            {
                // Creating the upload returns multipart instructions: three parts, an endpoint
                // that signs part URLs, and a signed poster URL with the headers it requires.
                case "/v1/uploads":
                    posterMd5 ??= (string?)JsonNode.Parse(body)!["posterMd5Base64"];
                    return Json(new
                    {
                        uploadId = "u1", clipId = "c1", state = "uploading",
                        instructions = new
                        {
                            mode = "multipart", partBytes, partCount = 3, partsEndpoint = "/v1/uploads/u1/parts",
                            poster = new
                            {
                                url = SignedUrl("poster.jpg"),
                                headers = new Dictionary<string, string>
                                {
                                    ["Content-MD5"] = posterMd5!, ["Content-Type"] = "image/jpeg",
                                    ["Content-Disposition"] = "inline; filename=\"flashback-preview.jpg\"",
                                },
                            },
                        },
                    });
                // The parts endpoint records which part numbers it was asked to sign, then returns
                // a signed URL per part carrying that part's MD5.
                case "/v1/uploads/u1/parts":
                    var parts = JsonNode.Parse(body)!["parts"]!.AsArray()
                        .Select(part => ((int)part!["partNumber"]!, (string)part["contentMd5"]!)).ToArray();
                    signedParts.AddRange(parts.Select(part => part.Item1.ToString()));
                    return Json(new
                    {
                        partBytes,
                        parts = parts.Select(part => new
                        {
                            partNumber = part.Item1,
                            url = SignedUrl($"part-{part.Item1}"),
                            headers = new Dictionary<string, string> { ["Content-MD5"] = part.Item2 },
                        }),
                    });
                // The completion body is kept to check that it lists all three parts.
                case "/v1/uploads/u1/complete":
                    completion = JsonNode.Parse(body);
                    return Json(new { state = "complete", shareUrl = "https://cloud.test/s/c1", audience = "unlisted" });
                default:
                    return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
        });
        using var client = SignedIn(peer);
        // One part at a time, so the failed part is the last one tried.
        var options = new CloudUploadOptions { Throttle = new CloudUploadThrottle(() => true, 1L << 40) };

        // All three parts were signed in one batch, but the 403 on part 2 ends the first attempt,
        // and a pending upload is left behind.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.UploadAsync(video, "My clip", plan, media, options));

        Assert.True(client.HasPendingUpload);
        Assert.Equal(["1", "2", "3"], signedParts);
        // The resume signs only parts 2 and 3 again, so part 1 comes from the checkpoint, and the
        // poster is uploaded only once overall.
        var result = await client.ResumePendingUploadAsync();

        Assert.Equal("https://cloud.test/s/c1", result.ShareUrl);
        Assert.Equal(["1", "2", "3", "2", "3"], signedParts);
        Assert.Equal(1, peer.Seen.Count(line => line.Contains("poster.jpg", StringComparison.Ordinal)));
        // Completion lists parts 1 to 3 in order, including part 1 from the first attempt.
        Assert.Equal([1, 2, 3], completion!["parts"]!.AsArray().Select(part => (int)part!["partNumber"]!));
        Assert.False(client.HasPendingUpload);
    }

    private FlashbackCloudClient SignedIn(Peer peer)
    {
        // The client sends everything through Peer, which it is given as its message handler.
        var client = new FlashbackCloudClient(_folder.Paths, Origin, peer);
        // Sign-in seals the session with Windows data protection, which this machine lacks; the
        // test hands the client the session sign-in would have stored.
        typeof(FlashbackCloudClient).GetField("_session", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(client,
            new CloudSession("access-1", "refresh-1", DateTimeOffset.UtcNow.AddHours(1), Guid.NewGuid(), "account-1"));
        return client;
    }

    /// <summary>
    /// A clip in the shape the list endpoint returns.
    /// </summary>
    private static object Clip(string id) => new
    {
        id, title = id, status = "ready", visibility = "unlisted", sizeBytes = 10, durationMs = 1000, width = 160,
        height = 120, fps = 30.0, createdAt = DateTimeOffset.UnixEpoch, shareUrl = $"https://cloud.test/s/{id}",
    };

    /// <summary>
    /// A storage URL shaped like a presigned S3 URL with SigV4 query parameters; the upload
    /// callback looks only at its path.
    /// </summary>
    private static string SignedUrl(string name) =>
        $"{Storage}{name}?X-Amz-Algorithm=AWS4-HMAC-SHA256&X-Amz-Expires=900&X-Amz-Signature=00";

    /// <summary>
    /// JsonContent also sets the application/json content type.
    /// </summary>
    private static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = JsonContent.Create(value) };

    /// <summary>
    /// Runs a side effect inside a switch expression arm, then returns the reply.
    /// </summary>
    private static HttpResponseMessage Answer(Action before, HttpResponseMessage response)
    {
        before();
        return response;
    }

    /// <summary>
    /// Reads stderr to the end before waiting, so a full pipe cannot block the child; a nonzero
    /// exit fails the test with that text.
    /// </summary>
    private static void Run(string program, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardError = true })!;
        string errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, errors);
    }

    /// <summary>The cloud's side of the wire: records each request line and answers it.</summary>
    private sealed class Peer(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Requests can arrive concurrently, hence the lock around each Add.
        /// </summary>
        public List<string> Seen { get; } = [];

        /// <summary>
        /// The body is read before answering so the callback receives it as text: UTF-8 for JSON
        /// and Latin-1 for PUT bodies.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            byte[] body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(cancellationToken);
            lock (Seen) Seen.Add($"{request.Method} {request.RequestUri!.PathAndQuery}");
            // Latin-1 maps every byte to one character, so binary parts survive as text.
            return answer(request, request.Method == HttpMethod.Put ? Encoding.Latin1.GetString(body) : Encoding.UTF8.GetString(body));
        }
    }
}
