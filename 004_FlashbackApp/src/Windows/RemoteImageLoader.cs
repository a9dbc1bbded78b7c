using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Flashback.App;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.Windows;

/// <summary>
/// Fetches, decodes and caches remote pictures served by the Cloud.
///
/// One loader is shared by every caller, so the same picture is
/// downloaded once, decoded once, and one shared HTTP client bounds the
/// number of parallel downloads. Capacity is bounded by both entries and
/// decoded bytes, least recently used first. Decoded pictures are frozen
/// and shared between callers.
/// </summary>
public sealed class RemoteImageLoader : IDisposable
{
    public const long MaximumResponseBytes = 2L * 1024 * 1024;
    public const int DefaultCacheCapacity = 200;
    public const long DefaultCacheBytes = 96L * 1024 * 1024;
    public const int MaximumConcurrentDownloads = 2;
    private const int MaximumRememberedFailures = 200;

    private static readonly Lazy<RemoteImageLoader> SharedLoader = new(
        () => new RemoteImageLoader(),
        LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>One loader for every caller: one HTTP client, one cache.</summary>
    public static RemoteImageLoader Shared => SharedLoader.Value;

    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
    private const int ReadBufferBytes = 64 * 1024;
    /// <summary>
    /// How long a failed picture is answered from memory instead of being
    /// requested again, so redraws do not hammer a dead link.
    /// </summary>
    internal static readonly TimeSpan FailureMemory = TimeSpan.FromMinutes(2);
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _downloads = new(MaximumConcurrentDownloads, MaximumConcurrentDownloads);
    private readonly object _gate = new();
    private readonly Dictionary<CacheKey, LinkedListNode<CacheEntry>> _entries = new();
    private readonly LinkedList<CacheEntry> _order = new();
    private readonly Dictionary<CacheKey, long> _failures = new();
    private readonly Dictionary<CacheKey, SharedLoad> _loads = new();
    private readonly int _capacity;
    private readonly long _cacheBytes;
    private readonly long _maximumBytes;
    private readonly TimeProvider _time;
    private readonly TimeSpan _requestTimeout;
    private long _cachedBytes;
    private volatile Uri _apiOrigin;
    private bool _disposed;

    /// <summary>Called once for each gate link refused at the trusted Cloud origin.</summary>
    public event EventHandler<string>? GateLinkRefused;

    public RemoteImageLoader()
        : this(handler: null, apiOrigin: null)
    {
    }

    internal RemoteImageLoader(
        HttpMessageHandler? handler,
        Uri? apiOrigin,
        int capacity = DefaultCacheCapacity,
        long maximumBytes = MaximumResponseBytes,
        TimeProvider? time = null,
        TimeSpan? requestTimeout = null,
        long cacheBytes = DefaultCacheBytes)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumBytes, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(cacheBytes, 1);
        _capacity = capacity;
        _cacheBytes = cacheBytes;
        _maximumBytes = maximumBytes;
        _time = time ?? TimeProvider.System;
        _requestTimeout = requestTimeout ?? RequestTimeout;
        _apiOrigin = apiOrigin ?? FlashbackCloudClient.DefaultApiOrigin;
        // Redirects and cookies are off, so a picture cannot be fetched from anywhere except the
        // requested trusted URL; connections per server match the download limit.
        handler ??= new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            MaxConnectionsPerServer = MaximumConcurrentDownloads,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            UseCookies = false,
            ConnectTimeout = RequestTimeout
        };
        _http = new HttpClient(handler)
        {
            Timeout = Timeout.InfiniteTimeSpan,
            MaxResponseContentBufferSize = maximumBytes
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"Flashback/{typeof(FlashbackCloudClient).Assembly.GetName().Version}");
    }

    /// <summary>The origin the current profile was loaded from.</summary>
    public Uri ApiOrigin
    {
        get => _apiOrigin;
        set => _apiOrigin = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>Total bytes of decoded pixels currently retained.</summary>
    internal long CachedBytes { get { lock (_gate) return _cachedBytes; } }

    /// <summary>How many pictures are cached (for tests and diagnostics).</summary>
    internal int CachedCount { get { lock (_gate) return _entries.Count; } }

    /// <summary>True when <paramref name="url"/> is a picture the Cloud serves.</summary>
    public bool IsTrusted(string? url) => FlashbackCloudClient.IsTrustedMediaUrl(url, _apiOrigin);

    /// <summary>The decoded picture, without touching the network.</summary>
    public BitmapSource? TryGetCached(string? url, int decodeWidth)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var key = StoredKey(url, decodeWidth);
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out var node)) return null;
            // Reading moves the entry to the front, so the least recently read picture is evicted
            // first.
            _order.Remove(node);
            _order.AddFirst(node);
            return node.Value.Image;
        }
    }

    /// <summary>
    /// The decoded picture. Untrusted hosts, oversized or non-image responses,
    /// timeouts and decode failures all resolve to null instead of throwing,
    /// so a vanished screenshot degrades to an empty rectangle.
    /// Concurrent callers share one download and one decode. Cancelling a
    /// waiter detaches that caller only, and the download itself is stopped
    /// once every caller that cares is gone.
    /// </summary>
    public async Task<BitmapSource?> LoadAsync(string? url, int decodeWidth, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsTrusted(url)) return null;
        // A negative width is normalized to 0, meaning full size, so -5 and 0 share one cache
        // entry and one load.
        var key = new CacheKey(url!, Math.Max(0, decodeWidth));
        var cached = TryGetCached(key.Url, key.DecodeWidth);
        if (cached is not null) return cached;
        // A link that failed within the last two minutes is answered with null without touching
        // the network.
        if (RecentlyFailed(key)) return null;
        var load = JoinLoad(key);
        try
        {
            return await load.Picture.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs even when this caller is cancelled, so the waiter count always drops and an
            // orphaned download is stopped.
            LeaveLoad(key, load);
        }
    }

    private SharedLoad JoinLoad(CacheKey key)
    {
        SharedLoad load;
        lock (_gate)
        {
            if (!_loads.TryGetValue(key, out load!))
            {
                load = new SharedLoad();
                _loads[key] = load;
                // The fetch starts on the thread pool inside the lock, so it never runs
                // synchronously while the gate is held, and a second caller always finds this load
                // in the map.
                load.Picture = Task.Run(() => FetchAsync(key, load));
            }

            // Counted under the same lock as the map lookup, so a leaving waiter cannot stop a
            // load that another caller has just joined.
            load.Waiters++;
            return load;
        }
    }

    private void LeaveLoad(CacheKey key, SharedLoad load)
    {
        lock (_gate)
        {
            // Only the last waiter to leave removes the load and may stop it; earlier leavers just
            // drop the count.
            if (--load.Waiters > 0) return;
            ForgetLoad(key, load);
        }

        // Nobody is waiting any more: stop the download, or it would run on
        // after the caller has given up and keep a download slot that belongs
        // to the next caller. Stopping is guarded against a load that
        // finished first; the task is never waited on.
        if (!load.Picture.IsCompleted) load.Stop();
    }

    private void ForgetLoad(CacheKey key, SharedLoad load)
    {
        // Only remove our own entry: a new load may already own the key.
        if (_loads.TryGetValue(key, out var current) && ReferenceEquals(current, load))
            _loads.Remove(key);
    }

    private async Task<BitmapSource?> FetchAsync(CacheKey key, SharedLoad load)
    {
        try
        {
            var token = load.Token;
            // The semaphore caps parallel downloads at two; a stopped load gives up its place in
            // the queue without ever taking a slot.
            await _downloads.WaitAsync(token).ConfigureAwait(false);
            byte[]? bytes;
            bool refused;
            try
            {
                (bytes, refused) = await DownloadAsync(key.Url, token).ConfigureAwait(false);
            }
            finally
            {
                // Released before decoding, so decoding never holds one of the two download slots.
                _downloads.Release();
            }

            if (bytes is null)
            {
                RememberFailure(key);
                // Only a refused gate link at the trusted origin is reported.
                if (refused && FlashbackCloudClient.IsMediaGateUrl(key.Url, _apiOrigin))
                    GateLinkRefused?.Invoke(this, key.Url);
                return null;
            }

            BitmapSource decoded;
            try
            {
                decoded = Decode(bytes, key.DecodeWidth);
            }
            catch (Exception exception) when (IsDecodeFailure(exception))
            {
                // The server sent something that declares itself an image
                // but is not one: not a transient answer, so not retried.
                RememberFailure(key);
                return null;
            }

            // A load stopped during decoding is not cached, so an abandoned picture takes no cache
            // space.
            token.ThrowIfCancellationRequested();
            Store(key, decoded);
            return decoded;
        }
        finally
        {
            // Runs on every exit, including cancellation, so a failed or stopped load never stays
            // in the map and block later callers.
            lock (_gate) ForgetLoad(key, load);
            // The cancellation source is disposed here, after which Stop can still be called
            // safely.
            load.Dispose();
        }
    }

    /// <summary>
    /// The request runs under a deadline that restarts whenever a body chunk
    /// arrives, so a stalled response cannot hold a download slot while a
    /// slow but moving one can still finish. Only a 403 counts as a refusal;
    /// every other failure yields no bytes, and every exit frees the request.
    /// </summary>
    private async Task<(byte[]? Bytes, bool Refused)> DownloadAsync(string url, CancellationToken cancellationToken)
    {
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The deadline covers sending and reading headers; each arriving chunk restarts it.
        stall.CancelAfter(_requestTimeout);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(url, UriKind.Absolute));
            request.Headers.Accept.ParseAdd("image/png");
            request.Headers.Accept.ParseAdd("image/jpeg");
            request.Headers.Accept.ParseAdd("image/*;q=0.8");
            using var response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stall.Token)
                .ConfigureAwait(false);
            // A 403 is the only answer reported as a refusal; redirects also land here as failures
            // because automatic redirects are turned off.
            if (response.StatusCode == HttpStatusCode.Forbidden) return (null, Refused: true);
            if (response.StatusCode != HttpStatusCode.OK) return (null, Refused: false);
            var type = response.Content.Headers.ContentType?.MediaType;
            if (type is null || !type.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                return (null, Refused: false);
            // A declared length of zero or above the limit is refused before reading. A missing
            // length is allowed, and the bounded read still enforces the limit.
            if (response.Content.Headers.ContentLength is { } declared &&
                (declared > _maximumBytes || declared <= 0))
                return (null, Refused: false);
            await using var stream = await response.Content.ReadAsStreamAsync(stall.Token).ConfigureAwait(false);
            return (await ReadBoundedAsync(stream, _maximumBytes, stall.Token,
                () => stall.CancelAfter(_requestTimeout)).ConfigureAwait(false), false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation by the caller is not a refusal and is not remembered.
            throw;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or OperationCanceledException or InvalidOperationException)
        {
            return (null, Refused: false);
        }
    }

    /// <summary>
    /// Reads a body without honoring the advertised length or chunk sizes, and
    /// stops one byte past the limit, so an understated Content-Length cannot
    /// pin memory. Every arriving chunk is reported as it comes, so a body
    /// that keeps moving is not timed out while a body that never moves is.
    /// </summary>
    internal static async Task<byte[]?> ReadBoundedAsync(
        Stream stream, long maximumBytes, CancellationToken cancellationToken, Action? bytesArrived = null)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[ReadBufferBytes];
        while (true)
        {
            // Asks for at most one byte past the limit, so the overflow is detected without
            // reading a whole extra chunk: with a 2 MiB limit and 2 MiB already held, the next
            // read requests exactly 1 byte.
            var length = (int)Math.Min(chunk.Length, maximumBytes - buffer.Length + 1);
            var read = await stream.ReadAsync(chunk.AsMemory(0, length), cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            bytesArrived?.Invoke();
            buffer.Write(chunk, 0, read);
            // More than the limit means the body is oversized; a partial picture is never
            // returned.
            if (buffer.Length > maximumBytes) return null;
        }

        // An empty body is treated as a failure, the same as an oversized one.
        return buffer.Length == 0 ? null : buffer.ToArray();
    }

    /// <summary>
    /// Decodes a served picture; <see cref="BitmapCacheOption.OnLoad"/> holds
    /// no stream afterwards. A picture wider than the requested width, or one
    /// whose width cannot be read from its leading bytes, is shrunk to that
    /// width while decoding. The result is frozen so it can be shared.
    /// </summary>
    internal static BitmapSource Decode(byte[] bytes, int decodeWidth)
    {
        // Content-Type alone is not trusted; the leading bytes must match PNG, JPEG or WebP before
        // the decoder sees them.
        if (!IsServedPictureFormat(bytes))
            throw new NotSupportedException("Flashback Cloud pictures are PNG, JPEG or WebP.");
        using var stream = new MemoryStream(bytes, writable: false);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        // Shrinks only when the picture is wider than asked or its width is unknown, so a narrow
        // picture is never upscaled. A width of 0 keeps the full size.
        if (decodeWidth > 0 && (ReadPixelWidth(bytes) is not { } intrinsicWidth || intrinsicWidth > decodeWidth))
            image.DecodePixelWidth = decodeWidth;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static ReadOnlySpan<byte> PngSignature => [137, 80, 78, 71, 13, 10, 26, 10];
    private static bool IsDecodeFailure(Exception exception) => exception is NotSupportedException
        or FileFormatException or IOException or ArgumentException
        or InvalidOperationException or System.Runtime.InteropServices.COMException
        or OverflowException;

    /// <summary>
    /// The formats the Flashback Cloud serves: PNG, JPEG and WebP,
    /// recognized by their leading bytes.
    /// </summary>
    internal static bool IsServedPictureFormat(ReadOnlySpan<byte> bytes) =>
        bytes.StartsWith(PngSignature)
        || (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
        || (bytes.Length >= 12 && bytes[..4].SequenceEqual("RIFF"u8) && bytes[8..12].SequenceEqual("WEBP"u8));

    /// <summary>
    /// The pixel width declared by the data itself: an IHDR chunk for PNG,
    /// a SOF segment for JPEG. This decides whether a picture is shrunk
    /// while it is decoded.
    /// </summary>
    internal static int? ReadPixelWidth(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length >= 24 && bytes[..8].SequenceEqual(PngSignature) && bytes[12..16].SequenceEqual("IHDR"u8))
        {
            var width = BinaryPrimitives.ReadInt32BigEndian(bytes.Slice(16, 4));
            return width > 0 ? width : null;
        }

        // JPEG walk: each segment starts with 0xFF and a marker, then, for most markers, a
        // big-endian length that counts its own two bytes, which is why a length below 2 is
        // rejected.
        if (bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8)
            return null;
        var offset = 2;
        while (offset + 1 < bytes.Length)
        {
            if (bytes[offset] != 0xFF) return null;
            var marker = bytes[offset + 1];
            offset += 2;
            // Fill bytes before a marker carry no segment of their own.
            if (marker == 0xFF) { offset--; continue; }
            // JPEG_TEM (standalone 0x01) and the RSTn markers ship no length.
            if (marker is 0x01 or >= 0xD0 and <= 0xD7)
                continue;
            // SOS and EOI may carry entropy data with no declared pixel width.
            if (marker is 0xD9 or 0xDA || offset + 2 > bytes.Length)
                return null;
            var length = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(offset, 2));
            if (length < 2) return null;
            // Start-of-frame markers carry the frame size; the others among
            // 0xC0..0xCF are tables (0xC4, 0xCC) or reserved (0xC8).
            ushort width;
            if (marker is >= 0xC0 and <= 0xCF && marker is not 0xC4 and not 0xC8 and not 0xCC)
            {
                // A frame header shorter than 7 bytes cannot hold a width, so the width is
                // reported as unknown.
                if (length < 7 || offset + 7 > bytes.Length) return null;
                // Within a frame header, the width follows the length (2), precision (1) and
                // height (2), at offset + 5.
                width = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(offset + 5, 2));
                if (width <= 0) return null;
                return width;
            }
            // Skipping by the declared length; a length past the end ends the loop with an unknown
            // width.
            offset += length;
        }

        return null;
    }

    private CacheKey StoredKey(string url, int decodeWidth)
    {
        var width = Math.Max(0, decodeWidth);
        // The rotating session token must not define cache identity.
        var questionMark = url.IndexOf('?', StringComparison.Ordinal);
        // Only gate links at the trusted origin drop their query; other URLs keep the query as
        // part of their identity. A leading '?' at index 0 is left as is.
        if (questionMark <= 0 || !FlashbackCloudClient.IsMediaGateUrl(url, _apiOrigin)) return new CacheKey(url, width);
        return new CacheKey(url[..questionMark], width);
    }

    private void Store(CacheKey key, BitmapSource image)
    {
        var storedKey = StoredKey(key.Url, key.DecodeWidth);
        // Decoded size in bytes: rows are rounded up to whole bytes. A 1000 by 500 picture at 32
        // bits per pixel gives (1000*32+7)/8*500 = 2,000,000 bytes.
        var bytes = ((long)image.PixelWidth * image.Format.BitsPerPixel + 7) / 8 * image.PixelHeight;
        lock (_gate)
        {
            // The failure is keyed by the full URL while the entry uses the stored key, so both
            // forms are handled here.
            _failures.Remove(key);
            // Replacing an entry first evicts the old one, so its bytes leave the running total
            // before the new ones are added.
            if (_entries.TryGetValue(storedKey, out var stale)) Evict(stale);
            var node = _order.AddFirst(new CacheEntry(storedKey, image, bytes));
            _entries[storedKey] = node;
            _cachedBytes += bytes;
            // Never evict the entry just stored, so one picture as large as
            // the whole budget still stays available to its caller.
            while (_entries.Count > 1 && (_entries.Count > _capacity || _cachedBytes > _cacheBytes))
            {
                if (_order.Last is not { } last) break;
                Evict(last);
            }
        }
    }

    private void Evict(LinkedListNode<CacheEntry> node)
    {
        _order.Remove(node);
        _entries.Remove(node.Value.Key);
        _cachedBytes -= node.Value.Bytes;
    }

    /// <summary>
    /// A failure is remembered for <see cref="FailureMemory"/> so a redrawn
    /// page does not hammer a dead Cloud link. The memory is bounded: once
    /// the cap is reached, entries past their memory are pruned on write,
    /// and if that is not enough everything is dropped, so a stream of
    /// distinct dead links cannot grow it.
    /// </summary>
    private bool RecentlyFailed(CacheKey key)
    {
        lock (_gate)
        {
            if (!_failures.TryGetValue(key, out var at)) return false;
            // Elapsed time is measured from a monotonic timestamp, so changes to the wall clock do
            // not affect the two-minute memory.
            if (_time.GetElapsedTime(at) < FailureMemory) return true;
            _failures.Remove(key);
            return false;
        }
    }

    private void RememberFailure(CacheKey key)
    {
        lock (_gate)
        {
            // Expired entries are pruned only once the cap is reached; if all 200 are still fresh,
            // every one is dropped rather than letting the map grow.
            if (_failures.Count >= MaximumRememberedFailures)
            {
                var now = _time.GetTimestamp();
                foreach (var expired in _failures
                             .Where(entry => _time.GetElapsedTime(entry.Value, now) >= FailureMemory)
                             .Select(entry => entry.Key)
                             .ToList())
                    _failures.Remove(expired);
                if (_failures.Count >= MaximumRememberedFailures) _failures.Clear();
            }

            _failures[key] = _time.GetTimestamp();
        }
    }

    public void Dispose()
    {
        // The flag is not checked under the lock, so a load already in progress may still finish
        // after disposal.
        if (_disposed) return;
        _disposed = true;
        _http.Dispose();
        lock (_gate)
        {
            _entries.Clear();
            _order.Clear();
            _cachedBytes = 0;
            _failures.Clear();
        }
    }

    private readonly record struct CacheKey(string Url, int DecodeWidth);
    private sealed record CacheEntry(CacheKey Key, BitmapSource Image, long Bytes);

    /// <summary>
    /// One in-flight load shared by concurrent callers. The cancellation
    /// source is owned here and disposed by the load task when it finishes.
    /// </summary>
    private sealed class SharedLoad : IDisposable
    {
        private readonly CancellationTokenSource _cancellation = new();

        /// <summary>The task every waiter of this load awaits.</summary>
        public Task<BitmapSource?> Picture { get; set; } = Task.FromResult<BitmapSource?>(null);
        public CancellationToken Token { get; }
        public int Waiters { get; set; }

        public SharedLoad() => Token = _cancellation.Token;

        /// <summary>Stop an orphaned load. Disposal may race the load task's own finish.</summary>
        public void Stop()
        {
            try
            {
                _cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose() => _cancellation.Dispose();
    }
}
