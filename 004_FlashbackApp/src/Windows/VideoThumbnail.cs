/*
 * Shows a video's thumbnail in a WPF image, but only while the control is loaded, visible and
 * within a prefetch margin of its enclosing ScrollViewer, and clears it otherwise. Each control
 * turns its path and duration into a request key that also carries the file's size and write time,
 * then asks a shared pipeline for the bitmap: a least-recently-used cache first, then a table of
 * in-flight jobs shared by every requester of one key, then an extraction limited to two at a
 * time. Failed extractions are remembered with a retry time so that scrolling does not restart
 * them. A cache generation counter, bumped by clearing, stops work started before a clear from
 * writing to the cache or failure table, and a per-control load version keeps stale results off
 * the screen. Wherever both locks are held, JobsLock is taken before CacheLock.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Flashback.Infrastructure.Media;

namespace Flashback.App.Windows;

public sealed class VideoThumbnail : Image
{
    /// <summary>
    /// _cacheCapacity starts at this value and only grows, and CacheCapacityFor clamps its result
    /// between this and MaximumCacheCapacity.
    /// </summary>
    private const int MinimumCacheCapacity = 32;
    private const int MaximumCacheCapacity = 96;
    /// <summary>
    /// Distance added above and below the viewport, both when deciding whether a control is near
    /// enough to load and when sizing the cache.
    /// </summary>
    private const double ViewportPrefetchMargin = 180;
    /// <summary>
    /// Upper bound on Failures entries; RememberFailure evicts entries to stay within it.
    /// </summary>
    private const int MaximumRememberedFailures = 256;
    /// <summary>
    /// Two slots across all controls, so at most two extractions run at once; other jobs wait at
    /// the top of ExtractAsync.
    /// </summary>
    private static readonly SemaphoreSlim ExtractionSlots = new(2, 2);
    /// <summary>
    /// In-flight extractions keyed by request key. Entries are added only under JobsLock, so a key
    /// has at most one running job, and every requester of that key awaits the same task.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ThumbnailJob> Jobs = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object JobsLock = new();
    /// <summary>
    /// Cache and CacheOrder change together under CacheLock; CacheOrder holds keys from least to
    /// most recently used, and each entry keeps its node so it can be moved or removed without a
    /// search.
    /// </summary>
    private static readonly Dictionary<string, CacheEntry> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly LinkedList<string> CacheOrder = [];
    private static readonly object CacheLock = new();
    /// <summary>
    /// Counts running control loads so that WaitForIdleAsync, and ClearCacheAsync through it, can
    /// wait for them to finish.
    /// </summary>
    private static readonly AsyncWorkTracker PendingLoads = new();
    internal static readonly TimeSpan FailedExtractionRetryDelay = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan TimedOutExtractionRetryDelay = TimeSpan.FromMinutes(2);
    internal static readonly TimeSpan FailedFileCheckInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Guarded by CacheLock, not JobsLock; maps a request key to the tick count before which it is
    /// not retried.
    /// </summary>
    private static readonly Dictionary<string, FailedExtraction> Failures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bumped only by ClearCacheAsync. Work captures the value when it starts and may not touch
    /// Cache or Failures if it has changed since.
    /// </summary>
    private static int _cacheGeneration;
    private static int _cacheCapacity = MinimumCacheCapacity;
    /// <summary>
    /// When set, this delegate replaces the ffmpeg exporter for loads this control starts; a job
    /// already running for the same key keeps the delegate it was created with.
    /// </summary>
    internal Func<string, TimeSpan, CancellationToken, Task<byte[]?>>? ExtractThumbnailOverride { get; set; }
    public static readonly DependencyProperty VideoPathProperty = DependencyProperty.Register(
        nameof(VideoPath), typeof(string), typeof(VideoThumbnail),
        new(null, OnThumbnailPropertyChanged));
    public static readonly DependencyProperty DurationProperty = DependencyProperty.Register(
        nameof(Duration), typeof(TimeSpan), typeof(VideoThumbnail),
        new(TimeSpan.Zero, OnThumbnailPropertyChanged));
    /// <summary>
    /// Caches the key and full path computed for one VideoPath and Duration pair, so scroll events
    /// can reuse them without reading file metadata.
    /// </summary>
    private sealed record RequestIdentity(
        string VideoPath,
        TimeSpan Duration,
        string RequestKey,
        string NormalizedPath);

    /// <summary>
    /// Incremented by every new load and every reset; a finishing load shows its image only if the
    /// value still equals the one it captured.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Cancelled, but not disposed, by CancelActiveLoad; the load that created it disposes it in
    /// ForgetLoad when it finishes.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    private ScrollViewer? _scrollViewer;
    private VirtualizingWrapPanel? _wrapPanel;
    /// <summary>
    /// Key whose load is running now; stops the same key from being queued again.
    /// </summary>
    private string? _activeRequestKey;
    /// <summary>
    /// Key of the image in Source, or null when Source was cleared or came from elsewhere.
    /// </summary>
    private string? _displayedRequestKey;
    private RequestIdentity? _requestIdentity;
    /// <summary>
    /// long.MinValue means the failed file has never been rechecked, which IsDueForFailedFileCheck
    /// treats as due.
    /// </summary>
    private long _failedFileCheckedAt = long.MinValue;

    public string VideoPath
    {
        get => (string)GetValue(VideoPathProperty);
        set => SetValue(VideoPathProperty, value);
    }

    public TimeSpan Duration
    {
        get => (TimeSpan)GetValue(DurationProperty);
        set => SetValue(DurationProperty, value);
    }

    public VideoThumbnail()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsVisibleChanged += OnIsVisibleChanged;
        DataContextChanged += OnDataContextChanged;
    }

    public static async Task ReleaseAsync(string? videoPath)
    {
        // Cached images, failure records and jobs all store the full path, so matching needs the
        // same normalization.
        if (!TryNormalizePath(videoPath, out var normalizedPath)) return;
        RemoveCached(normalizedPath);
        ForgetFailures(normalizedPath);
        // The snapshot allows removal while iterating. TryRemove with the pair removes only if the
        // key still maps to this exact job, so a job already removed by GetOrExtractAsync or
        // ClearCacheAsync is not cancelled and disposed twice.
        foreach (var pending in Jobs.Where(pair =>
                     string.Equals(pair.Value.VideoPath, normalizedPath, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            if (!Jobs.TryRemove(pending)) continue;
            var job = pending.Value;
            job.Cancellation.Cancel();
            // Waits for the job before disposing its token source, because the extraction may
            // still be observing the token.
            try { await job.Task.ConfigureAwait(false); }
            catch (Exception exception) when (exception is OperationCanceledException or IOException
                or UnauthorizedAccessException or InvalidOperationException or TimeoutException or NotSupportedException) { }
            finally { job.Cancellation.Dispose(); }
        }
    }

    /// <summary>
    /// Fire-and-forget; callers that must wait for cancelled work to settle use ClearCacheAsync.
    /// </summary>
    public static void ClearCache() => _ = ClearCacheAsync();

    internal static Task ClearCacheAsync()
    {
        var removedJobs = new List<ThumbnailJob>();
        // The generation bump and the job removal share JobsLock with GetOrExtractAsync and the
        // cache writes in ExtractAsync, so a job cannot slip in between them and later write into
        // the emptied cache.
        lock (JobsLock)
        {
            Interlocked.Increment(ref _cacheGeneration);
            lock (CacheLock)
            {
                Cache.Clear();
                CacheOrder.Clear();
                Failures.Clear();
            }
            foreach (var pair in Jobs.ToArray())
                if (Jobs.TryRemove(pair.Key, out var job)) removedJobs.Add(job);
        }

        // One slot per removed job plus one for the idle wait.
        var disposals = new List<Task>(removedJobs.Count + 1);
        foreach (var job in removedJobs)
        {
            job.Cancellation.Cancel();
            disposals.Add(DisposeJobWhenCompleteAsync(job));
        }
        // Control loads finish on their own after cancellation; the returned task completes once
        // they and all removed jobs have finished.
        var idle = WaitForIdleAsync();
        if (disposals.Count == 0) return idle;
        disposals.Add(idle);
        return Task.WhenAll(disposals);
    }

    internal static BitmapImage? DecodeThumbnail(byte[] bytes)
    {
        // An empty array yields null, which ExtractAsync records as a failure.
        if (bytes.Length == 0) return null;
        using var memory = new MemoryStream(bytes, writable: false);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads all pixels during EndInit, so the stream can be disposed when this method
        // returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = memory;
        image.EndInit();
        // Freezing lets a bitmap decoded on a pool thread be assigned to Source on the UI thread
        // and shared between controls.
        image.Freeze();
        return image;
    }

    internal static async Task<bool> PreloadAsync(string? videoPath, TimeSpan duration)
    {
        // A missing file returns false without any work; callers see only whether an image was
        // produced.
        if (!TryCreateRequestIdentity(videoPath, duration, out var requestKey, out var normalizedPath)
            || !File.Exists(normalizedPath))
            return false;

        var loaded = false;
        try
        {
            var generation = Volatile.Read(ref _cacheGeneration);
            var image = await GetOrExtractAsync(requestKey, normalizedPath, duration, generation).ConfigureAwait(false);
            loaded = image is not null;
            return loaded;
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException
            or UnauthorizedAccessException or InvalidOperationException or TimeoutException or NotSupportedException)
        {
            return false;
        }
        finally
        {
            // A preload that produced no image drops any failure record it left, so a control
            // showing this key later retries at once instead of waiting out the delay.
            if (!loaded) ForgetFailure(requestKey);
        }
    }

    private static void OnThumbnailPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        if (dependencyObject is not VideoThumbnail thumbnail) return;
        // Path or duration changed, so the cached identity is stale; the current image is cleared
        // before the new key is evaluated.
        thumbnail._requestIdentity = null;
        thumbnail.InvalidateVisibleRequest();
        if (thumbnail.IsLoaded) thumbnail.UpdateLoadState();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The identity is always dropped. A reload is forced only when the old and new contexts
        // are judged to be the same capture file, because property changes already handle the
        // other cases.
        _requestIdentity = null;
        if (IsLoaded
            && ScreenshotThumbnail.IsSameCaptureFile(e.OldValue, e.NewValue))
            UpdateLoadState(true);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Showing a cached image right away avoids an empty frame; the full check runs later at
        // Loaded priority, once layout has given the control a size and position.
        if (ShouldObserveViewport(IsLoaded, IsVisible))
        {
            AttachViewportObserver();
            RestoreCachedThumbnail();
        }
        Dispatcher.BeginInvoke(() => UpdateLoadState(true), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void RestoreCachedThumbnail()
    {
        // Runs only when nothing is shown and the key, read fresh from the file, is already
        // cached; a hit also marks the entry most recently used.
        if (Source is not null
            || !TryGetRequestIdentity(true, out var requestKey, out _)
            || !TryGetCached(requestKey, out var image)
            || image is null)
            return;
        // Bumping the version makes any load already in flight discard its result, so it cannot
        // replace this image.
        Interlocked.Increment(ref _loadVersion);
        CancelActiveLoad();
        _activeRequestKey = null;
        Source = image;
        _displayedRequestKey = requestKey;
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        DetachViewportObserver();
        // Everything is reset, including the cached identity, so that reloading recomputes the key
        // from the file.
        Interlocked.Increment(ref _loadVersion);
        CancelActiveLoad();
        _activeRequestKey = null;
        _displayedRequestKey = null;
        _requestIdentity = null;
        Source = null;
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (ShouldObserveViewport(IsLoaded, IsVisible))
        {
            AttachViewportObserver();
            UpdateLoadState();
        }
        else
        {
            DetachViewportObserver();
            InvalidateVisibleRequest();
        }
    }

    /// <summary>
    /// Scroll and card moves use the cheaper path: the cached identity, and a viewport check that
    /// does not assume an unmeasured control is visible.
    /// </summary>
    private void OnScrollChanged(object sender, ScrollChangedEventArgs e) => UpdateLoadState(false);

    private void OnCardsMoved(object? sender, EventArgs e) => UpdateLoadState(false);

    private void OnViewportResized(object sender, ScrollChangedEventArgs e)
    {
        // ScrollChanged also fires for offset-only scrolling, which cannot change how many cards
        // fit.
        if (e.ViewportWidthChange != 0 || e.ViewportHeightChange != 0) GrowCacheForViewport();
    }

    private void UpdateLoadState() => UpdateLoadState(true);

    /// <summary>
    /// Checks, in order: loaded and visible, near the viewport, a valid key, not already shown or
    /// loading, and not waiting out a failure. Only then is a load queued. Any failed check except
    /// "already shown or loading" clears the image.
    /// </summary>
    private void UpdateLoadState(bool refreshIdentity)
    {
        if (!ShouldObserveViewport(IsLoaded, IsVisible))
        {
            InvalidateVisibleRequest();
            return;
        }
        // When refreshIdentity is false the call comes from scrolling, so layout is taken as
        // settled and a zero-size control counts as not near.
        var isNearViewport = IsInOrNearViewport(!refreshIdentity);
        if (!CanRequestThumbnail(IsLoaded, IsVisible, isNearViewport))
        {
            InvalidateVisibleRequest();
            return;
        }
        if (!TryGetRequestIdentity(refreshIdentity, out var requestKey, out var normalizedPath))
        {
            InvalidateVisibleRequest();
            return;
        }

        if (!ShouldQueueLoad(_displayedRequestKey, _activeRequestKey, requestKey, Source is not null)) return;
        var now = Environment.TickCount64;
        // A failed key is blocked until its retry time. On the scroll path, at most once every
        // FailedFileCheckInterval, the block is skipped so the file is read again below; if the
        // file has changed, its key changes and the old failure no longer applies.
        if (IsWaitingToRetry(requestKey, now))
        {
            if (refreshIdentity || !IsDueForFailedFileCheck(_failedFileCheckedAt, now))
            {
                InvalidateVisibleRequest();
                return;
            }
            _failedFileCheckedAt = now;
        }
        // The cached identity is only used to reject cheaply. Before a load is queued from a
        // scroll event, the key is rebuilt from current file metadata and both checks are repeated
        // against it.
        if (!refreshIdentity)
        {
            if (!TryGetRequestIdentity(true, out requestKey, out normalizedPath))
            {
                InvalidateVisibleRequest();
                return;
            }
            if (!ShouldQueueLoad(_displayedRequestKey, _activeRequestKey, requestKey, Source is not null)) return;
            if (IsWaitingToRetry(requestKey, Environment.TickCount64))
            {
                InvalidateVisibleRequest();
                return;
            }
        }
        _activeRequestKey = requestKey;
        QueueLoad(requestKey, normalizedPath, Duration);
    }

    private void QueueLoad(string requestKey, string normalizedPath, TimeSpan duration)
    {
        // Sizing the cache before loading keeps the new image from immediately evicting others
        // still on screen.
        GrowCacheForViewport();
        var version = Interlocked.Increment(ref _loadVersion);
        var cacheGeneration = Volatile.Read(ref _cacheGeneration);
        CancelActiveLoad();

        var cancellation = new CancellationTokenSource();
        _loadCancellation = cancellation;
        // The previous image is cleared at once, so the old key's picture never stands in for the
        // new one while it loads.
        Source = null;
        _displayedRequestKey = null;
        // Not awaited; the load marshals its own results back to the dispatcher and cleans up in
        // its finally block.
        _ = RunTrackedLoadSourceAsync(normalizedPath, duration, requestKey, version, cacheGeneration, cancellation);
    }

    private void GrowCacheForViewport()
    {
        if (_scrollViewer is null) return;
        // Card size is taken from the enclosing ListBoxItem, or from this control, including
        // margins, so it matches the spacing between cards.
        var container = FindVisualParent<ListBoxItem>(this) ?? (FrameworkElement)this;
        var cacheCapacity = CacheCapacityFor(
            _scrollViewer.ViewportWidth,
            SmoothScroll.ViewportPixelHeight(_scrollViewer),
            container.ActualWidth + container.Margin.Left + container.Margin.Right,
            container.ActualHeight + container.Margin.Top + container.Margin.Bottom);
        // Capacity only grows, so a shrinking window never evicts images that a larger one needed.
        lock (CacheLock) _cacheCapacity = Math.Max(_cacheCapacity, cacheCapacity);
    }

    internal static int CacheCapacityFor(
        double viewportWidth,
        double viewportHeight,
        double cardWidth,
        double cardHeight)
    {
        // An unmeasured or unbounded viewport falls back to the minimum.
        if (viewportWidth <= 0 || viewportHeight <= 0 || cardWidth <= 0 || cardHeight <= 0
            || !double.IsFinite(viewportWidth) || !double.IsFinite(viewportHeight))
            return MinimumCacheCapacity;

        // For example, a 1000 by 600 viewport with 250 by 200 cards gives 4 columns and ceil((600
        // + 360) / 200) + 1 = 6 rows, so 24, which is clamped up to 32; 1920 by 1080 with 200 by
        // 150 cards gives 9 × 11 = 99, clamped down to 96.
        var columns = Math.Max(1, Math.Floor(viewportWidth / cardWidth));
        var visibleRows = Math.Ceiling((viewportHeight + ViewportPrefetchMargin * 2) / cardHeight) + 1;
        return (int)Math.Clamp(columns * visibleRows, MinimumCacheCapacity, MaximumCacheCapacity);
    }

    private void CancelActiveLoad()
    {
        _loadCancellation?.Cancel();
        _loadCancellation = null;
    }

    private async Task RunTrackedLoadSourceAsync(string normalizedPath, TimeSpan duration, string requestKey,
        int loadVersion, int cacheGeneration, CancellationTokenSource cancellation)
    {
        // Disposing the registration when the load ends, on success or failure, is what lets
        // WaitForIdleAsync complete.
        using var pendingLoad = PendingLoads.Register();
        await LoadSourceAsync(normalizedPath, duration, requestKey, loadVersion, cacheGeneration, cancellation);
    }

    internal static Task WaitForIdleAsync() => PendingLoads.WaitForIdleAsync();

    internal static bool CanRequestThumbnail(bool isLoaded, bool isVisible, bool isNearViewport)
        => isLoaded && isVisible && isNearViewport;

    internal static bool ShouldObserveViewport(bool isLoaded, bool isVisible)
        => isLoaded && isVisible;

    private void AttachViewportObserver()
    {
        var parent = FindVisualParent<ScrollViewer>(this);
        // Re-attaching to the same ScrollViewer would subscribe the handlers twice, so it returns
        // early.
        if (_scrollViewer == parent) return;
        DetachViewportObserver();
        _scrollViewer = parent;
        if (_scrollViewer is null) return;
        _scrollViewer.ScrollChanged += OnViewportResized;
        _scrollViewer.ScrollChanged += OnScrollChanged;
        // The wrap panel is looked up only when a ScrollViewer exists, which is why
        // DetachViewportObserver can return early when the ScrollViewer is null.
        _wrapPanel = FindVisualParent<VirtualizingWrapPanel>(this);
        if (_wrapPanel is not null) _wrapPanel.CardsMoved += OnCardsMoved;
    }

    private void DetachViewportObserver()
    {
        if (_scrollViewer is null) return;
        _scrollViewer.ScrollChanged -= OnViewportResized;
        _scrollViewer.ScrollChanged -= OnScrollChanged;
        _scrollViewer = null;
        if (_wrapPanel is null) return;
        _wrapPanel.CardsMoved -= OnCardsMoved;
        _wrapPanel = null;
    }

    private async Task LoadSourceAsync(
        string normalizedPath,
        TimeSpan duration,
        string requestKey,
        int loadVersion,
        int cacheGeneration,
        CancellationTokenSource cancellation)
    {
        // This check runs before the first await, on the caller's thread, so these fields can be
        // reset directly.
        if (!File.Exists(normalizedPath))
        {
            _activeRequestKey = null;
            ForgetLoad(cancellation);
            return;
        }
        try
        {
            BitmapSource? image;
            try
            {
                image = await GetOrExtractAsync(
                    requestKey,
                    normalizedPath,
                    duration,
                    cacheGeneration,
                    ExtractThumbnailOverride,
                    cancellation.Token).ConfigureAwait(false);
                // The first version check skips a dispatcher hop when a newer load has already
                // superseded this one.
                if (image is null || loadVersion != Volatile.Read(ref _loadVersion)) return;
                await Dispatcher.InvokeAsync(() =>
                {
                    // Everything is checked again on the UI thread: the control may have been
                    // unloaded, started a newer load, had its file rewritten (which changes the
                    // recomputed key) or scrolled away while extraction ran.
                    if (!IsLoaded
                        || loadVersion != Volatile.Read(ref _loadVersion)
                        || !string.Equals(CreateRequestKey(VideoPath, Duration), requestKey, StringComparison.Ordinal)
                        || !IsInOrNearViewport())
                        return;
                    Source = image;
                    _displayedRequestKey = requestKey;
                });
            }
            catch (Exception exception) when (exception is OperationCanceledException or IOException
                or UnauthorizedAccessException or InvalidOperationException or TimeoutException or NotSupportedException) { return; }
        }
        finally
        {
            // Cleanup runs on the dispatcher because these fields belong to the UI thread; the
            // active key is cleared only if no newer load has replaced it.
            await Dispatcher.InvokeAsync(() =>
            {
                if (string.Equals(_activeRequestKey, requestKey, StringComparison.Ordinal))
                    _activeRequestKey = null;
                ForgetLoad(cancellation);
            });
        }
    }

    private void ForgetLoad(CancellationTokenSource cancellation)
    {
        // The field is cleared only if it still holds this load's token source, but that source is
        // always disposed, since each load owns its own.
        if (_loadCancellation == cancellation) _loadCancellation = null;
        cancellation.Dispose();
    }

    private void InvalidateVisibleRequest()
    {
        // Returning early when nothing is set avoids bumping the version on every scroll event for
        // idle controls.
        if (Source is null && _activeRequestKey is null && _displayedRequestKey is null && _loadCancellation is null) return;
        Interlocked.Increment(ref _loadVersion);
        CancelActiveLoad();
        _activeRequestKey = null;
        _displayedRequestKey = null;
        Source = null;
    }

    internal static bool ShouldQueueLoad(
        string? displayedRequestKey,
        string? activeRequestKey,
        string requestKey,
        bool hasSource)
        => (!hasSource || !string.Equals(displayedRequestKey, requestKey, StringComparison.Ordinal))
            && !string.Equals(activeRequestKey, requestKey, StringComparison.Ordinal);

    private bool TryGetRequestIdentity(bool refresh, out string requestKey, out string normalizedPath)
    {
        var path = VideoPath;
        var duration = Duration;
        var cached = _requestIdentity;
        // Reuse requires an explicit non-refresh request and an unchanged path and duration;
        // otherwise the key is rebuilt, which reads file metadata.
        if (!refresh && cached is not null && CanReuseRequestIdentity(
            cached.VideoPath, cached.Duration, path, duration))
        {
            requestKey = cached.RequestKey;
            normalizedPath = cached.NormalizedPath;
            return true;
        }

        // Failure clears the cached identity, so a later non-refresh call cannot reuse a key for a
        // path that is no longer valid.
        if (!TryCreateRequestIdentity(path, duration, out requestKey, out normalizedPath))
        {
            _requestIdentity = null;
            return false;
        }
        _requestIdentity = new RequestIdentity(path, duration, requestKey, normalizedPath);
        return true;
    }

    internal static bool CanReuseRequestIdentity(
        string? cachedVideoPath,
        TimeSpan cachedDuration,
        string? videoPath,
        TimeSpan duration)
        => cachedVideoPath is not null
            && string.Equals(cachedVideoPath, videoPath, StringComparison.Ordinal)
            && cachedDuration == duration;

    internal static string? CreateRequestKey(string? videoPath, TimeSpan duration)
    {
        if (!TryCreateRequestIdentity(videoPath, duration, out var requestKey, out _)) return null;
        return requestKey;
    }

    private bool IsInOrNearViewport(bool layoutSettled = false)
    {
        // Without a ScrollViewer, or before the first layout when not settled, the control counts
        // as near so loading is not blocked.
        if (_scrollViewer is null || !layoutSettled && (ActualWidth <= 0 || ActualHeight <= 0)) return true;
        try
        {
            // Bounds are put in ScrollViewer coordinates; the viewport is widened only vertically,
            // by ViewportPrefetchMargin above and below.
            var bounds = TransformToAncestor(_scrollViewer).TransformBounds(new Rect(RenderSize));
            var viewport = new Rect(0, 0, _scrollViewer.ViewportWidth,
                SmoothScroll.ViewportPixelHeight(_scrollViewer));
            viewport.Inflate(0, ViewportPrefetchMargin);
            return bounds.IntersectsWith(viewport);
        }
        catch (InvalidOperationException) { return true; }
    }

    private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        // The search starts at the parent, so the control itself never matches.
        var parent = System.Windows.Media.VisualTreeHelper.GetParent(child);
        while (parent is not null)
        {
            if (parent is T match) return match;
            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
        }
        return null;
    }

    internal static Task<BitmapSource?> GetOrExtractAsync(
        string requestKey,
        string normalizedPath,
        TimeSpan duration,
        Func<string, TimeSpan, CancellationToken, Task<byte[]?>>? extractThumbnailAsync,
        CancellationToken abandoned = default)
        => GetOrExtractAsync(requestKey, normalizedPath, duration,
            Volatile.Read(ref _cacheGeneration), extractThumbnailAsync, abandoned);

    private static async Task<BitmapSource?> GetOrExtractAsync(string requestKey, string normalizedPath,
        TimeSpan duration, int cacheGeneration,
        Func<string, TimeSpan, CancellationToken, Task<byte[]?>>? extractThumbnailAsync = null,
        CancellationToken abandoned = default)
    {
        // Order matters: a cache hit wins over a recorded failure, and a failure stops a job from
        // being created at all.
        if (TryGetCached(requestKey, out var cached)) return cached;
        if (IsWaitingToRetry(requestKey, Environment.TickCount64)) return null;
        ThumbnailJob job;
        lock (JobsLock)
        {
            // A clear since the caller captured its generation means this request belongs to the
            // old cache, so it gets nothing rather than a new job.
            if (cacheGeneration != Volatile.Read(ref _cacheGeneration)) return null;
            // The first requester's path, generation and extractor define the job; later
            // requesters join it and count as waiters.
            job = Jobs.GetOrAdd(requestKey, _ => CreateJob(
                requestKey, normalizedPath, duration, cacheGeneration, extractThumbnailAsync));
            job.Waiters++;
        }
        // WaitAsync lets one caller stop waiting without cancelling a job others still need.
        try { return await job.Task.WaitAsync(abandoned).ConfigureAwait(false); }
        finally
        {
            bool hasAbandonedJob;
            bool ownsRemovedJob;
            lock (JobsLock)
            {
                // The last waiter to leave a job that is still running abandons it. A completed
                // job is removed by whichever waiter gets here first; the pair-based TryRemove
                // fails for the rest, and for jobs that ReleaseAsync or ClearCacheAsync already
                // removed.
                var hasRemainingWaiters = --job.Waiters > 0;
                hasAbandonedJob = hasRemainingWaiters == false && !job.Task.IsCompleted;
                ownsRemovedJob = (hasAbandonedJob || job.Task.IsCompleted)
                    && Jobs.TryRemove(new KeyValuePair<string, ThumbnailJob>(requestKey, job));
            }
            // An abandoned job is cancelled and disposed only after it stops; a finished job's
            // token source can be disposed at once.
            if (ownsRemovedJob && hasAbandonedJob)
            {
                job.Cancellation.Cancel();
                _ = DisposeJobWhenCompleteAsync(job);
            }
            else if (ownsRemovedJob)
            {
                job.Cancellation.Dispose();
            }
        }
    }

    private static ThumbnailJob CreateJob(string requestKey, string videoPath, TimeSpan duration,
        int cacheGeneration, Func<string, TimeSpan, CancellationToken, Task<byte[]?>>? extractThumbnailAsync)
    {
        // Each job has its own token source separate from callers' tokens, so the job stops only
        // when it is abandoned, released or cleared.
        var cancellation = new CancellationTokenSource();
        return new ThumbnailJob(videoPath, cancellation,
            Task.Run(() => ExtractAsync(requestKey, videoPath, duration, cacheGeneration,
                extractThumbnailAsync, cancellation.Token)));
    }

    private static async Task<BitmapSource?> ExtractAsync(string requestKey, string videoPath, TimeSpan duration,
        int cacheGeneration,
        Func<string, TimeSpan, CancellationToken, Task<byte[]?>>? extractThumbnailAsync,
        CancellationToken cancellationToken)
    {
        // If cancelled while waiting for a slot, this throws before the try block, so no slot is
        // released that was never taken.
        await ExtractionSlots.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A file that was deleted or rewritten after the key was built returns null without a
            // failure record, since the key no longer describes the file.
            if (!File.Exists(videoPath)
                || !string.Equals(CreateRequestKey(videoPath, duration), requestKey, StringComparison.Ordinal))
                return null;
            byte[]? bytes;
            try
            {
                if (extractThumbnailAsync is null)
                {
                    var ffmpegPath = FfmpegLocator.Find();
                    // No ffmpeg found also returns null without a failure record, so the next
                    // request searches again.
                    if (ffmpegPath is null) return null;
                    var exporter = new FfmpegClipExporter(ffmpegPath);
                    bytes = await exporter.ExtractThumbnailAsync(videoPath, duration, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    bytes = await extractThumbnailAsync(videoPath, duration, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (TimeoutException) when (!cancellationToken.IsCancellationRequested)
            {
                RememberFailure(requestKey, videoPath, duration, cacheGeneration,
                    TimedOutExtractionRetryDelay, cancellationToken);
                return null;
            }
            catch (InvalidOperationException exception)
                when (exception is not ObjectDisposedException && !cancellationToken.IsCancellationRequested)
            {
                RememberFailure(requestKey, videoPath, duration, cacheGeneration,
                    FailedExtractionRetryDelay, cancellationToken);
                return null;
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (bytes is null)
            {
                RememberFailure(requestKey, videoPath, duration, cacheGeneration,
                    FailedExtractionRetryDelay, cancellationToken);
                return null;
            }

            try
            {
                var image = DecodeThumbnail(bytes);
                cancellationToken.ThrowIfCancellationRequested();
                if (image is null)
                {
                    RememberFailure(requestKey, videoPath, duration, cacheGeneration,
                        FailedExtractionRetryDelay, cancellationToken);
                    return null;
                }
                // The file may have changed while decoding; the image is then returned to current
                // waiters but not cached under an outdated key.
                if (!string.Equals(CreateRequestKey(videoPath, duration), requestKey, StringComparison.Ordinal))
                    return null;

                // The check and the add share JobsLock with ClearCacheAsync, which bumps the
                // generation under the same lock, so a clear cannot land between them.
                lock (JobsLock)
                {
                    if (CanCacheExtractedThumbnail(
                        cacheGeneration,
                        Volatile.Read(ref _cacheGeneration),
                        cancellationToken))
                        AddCached(requestKey, videoPath, image);
                }
                // The image is returned even when it was not cached, so the waiters still get it.
                return image;
            }
            catch (Exception exception)
                when (ScreenshotThumbnail.IsDecodeFailure(exception) && !cancellationToken.IsCancellationRequested)
            {
                RememberFailure(requestKey, videoPath, duration, cacheGeneration,
                    FailedExtractionRetryDelay, cancellationToken);
                return null;
            }
        }
        finally { ExtractionSlots.Release(); }
    }

    private static void RememberFailure(string requestKey, string videoPath, TimeSpan duration, int cacheGeneration,
        TimeSpan retryDelay, CancellationToken cancellationToken)
    {
        // A failure on a file that has since changed is not recorded, because its key is already
        // stale.
        if (!string.Equals(CreateRequestKey(videoPath, duration), requestKey, StringComparison.Ordinal)) return;
        lock (JobsLock)
        {
            if (!CanCacheExtractedThumbnail(
                cacheGeneration,
                Volatile.Read(ref _cacheGeneration),
                cancellationToken))
                return;
            lock (CacheLock)
            {
                var now = Environment.TickCount64;
                // When the table is full and the key is new, expired entries are purged first; if
                // it is still full, the entry whose retry comes soonest is dropped.
                if (Failures.Count >= MaximumRememberedFailures && !Failures.ContainsKey(requestKey))
                {
                    foreach (var expiredKey in Failures
                        .Where(pair => pair.Value.RetryAtMilliseconds <= now)
                        .Select(pair => pair.Key)
                        .ToArray())
                        Failures.Remove(expiredKey);

                    if (Failures.Count >= MaximumRememberedFailures)
                        Failures.Remove(Failures.MinBy(pair => pair.Value.RetryAtMilliseconds).Key);
                }
                // For example, a timeout at tick 50000 gives a retry time of 50000 + 120000 =
                // 170000; an existing entry for the same key is overwritten.
                Failures[requestKey] = new(videoPath, now + (long)retryDelay.TotalMilliseconds);
            }
        }
    }

    internal static bool IsDueForFailedFileCheck(long lastCheckedAtMilliseconds, long nowMilliseconds)
        => lastCheckedAtMilliseconds == long.MinValue
            || nowMilliseconds - lastCheckedAtMilliseconds >= (long)FailedFileCheckInterval.TotalMilliseconds;

    internal static bool IsWaitingToRetry(string requestKey, long nowMilliseconds)
    {
        lock (CacheLock)
        {
            if (!Failures.TryGetValue(requestKey, out var failure)) return false;
            // Expired entries are removed lazily here, which also lets a new attempt proceed.
            if (failure.RetryAtMilliseconds > nowMilliseconds) return true;
            Failures.Remove(requestKey);
            return false;
        }
    }

    private static void ForgetFailure(string requestKey)
    {
        lock (CacheLock) Failures.Remove(requestKey);
    }

    private static void ForgetFailures(string path)
    {
        lock (CacheLock)
        {
            // Matches by the stored full path, ignoring case, so every duration cached for a file
            // is dropped.
            foreach (var key in Failures.Where(pair => string.Equals(
                pair.Value.VideoPath, path, StringComparison.OrdinalIgnoreCase))
                .Select(pair => pair.Key).ToArray())
                Failures.Remove(key);
        }
    }

    internal static bool CanCacheExtractedThumbnail(
        int expectedGeneration,
        int currentGeneration,
        CancellationToken cancellationToken)
        => !cancellationToken.IsCancellationRequested && expectedGeneration == currentGeneration;

    private static bool TryNormalizePath(string? path, out string normalizedPath)
    {
        normalizedPath = string.Empty;
        // Null, empty or whitespace paths, and paths GetFullPath rejects, produce no key.
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            normalizedPath = Path.GetFullPath(path);
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException
            or NotSupportedException or PathTooLongException) { return false; }
    }

    private static bool TryCreateRequestIdentity(string? path, TimeSpan duration,
        out string requestKey, out string normalizedPath)
    {
        requestKey = string.Empty;
        if (!TryNormalizePath(path, out normalizedPath)) return false;
        var fileLength = 0L;
        var lastWriteTicks = 0L;
        try
        {
            var file = new FileInfo(normalizedPath);
            // A missing or unreadable file still yields a key with zero size and time, so the path
            // can still be tracked; LoadSourceAsync and ExtractAsync check for existence
            // separately.
            if (file.Exists)
            {
                fileLength = file.Length;
                lastWriteTicks = file.LastWriteTimeUtc.Ticks;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        // NUL separators keep the fields apart; a rewrite changes size or write time, and so the
        // key, which keeps old cache hits and failure records from applying to new content.
        requestKey = $"{normalizedPath}\0{duration.Ticks}\0{fileLength}\0{lastWriteTicks}";
        return true;
    }

    private static bool TryGetCached(string requestKey, out BitmapSource? image)
    {
        lock (CacheLock)
        {
            if (!Cache.TryGetValue(requestKey, out var entry))
            {
                image = null;
                return false;
            }
            // A hit moves the key to the end of CacheOrder, marking it most recently used.
            CacheOrder.Remove(entry.Node);
            CacheOrder.AddLast(entry.Node);
            image = entry.Image;
            return true;
        }
    }

    private static void AddCached(string requestKey, string videoPath, BitmapSource image)
    {
        lock (CacheLock)
        {
            // An existing entry for the key is replaced, and its old node is unlinked so that no
            // orphan node is evicted later.
            if (Cache.Remove(requestKey, out var existing)) CacheOrder.Remove(existing.Node);
            var node = CacheOrder.AddLast(requestKey);
            Cache[requestKey] = new(videoPath, image, node);
            // Eviction removes from the front, the least recently used; at capacity 32, adding a
            // 33rd key drops the oldest.
            while (Cache.Count > _cacheCapacity)
            {
                var eldest = CacheOrder.First;
                if (eldest is null) break;
                CacheOrder.RemoveFirst();
                Cache.Remove(eldest.Value);
            }
        }
    }

    private static void RemoveCached(string path)
    {
        lock (CacheLock)
        {
            // Matched by stored path, ignoring case, so entries for every duration and file
            // version of the path go.
            foreach (var key in Cache.Where(pair => string.Equals(
                pair.Value.VideoPath, path, StringComparison.OrdinalIgnoreCase))
                .Select(pair => pair.Key).ToArray())
            {
                if (Cache.Remove(key, out var entry)) CacheOrder.Remove(entry.Node);
            }
        }
    }

    private static async Task DisposeJobWhenCompleteAsync(ThumbnailJob job)
    {
        // The token source is disposed only after the task ends, so the running extraction never
        // sees a disposed token.
        try { await job.Task.ConfigureAwait(false); }
        catch (Exception exception) when (exception is OperationCanceledException or IOException
            or UnauthorizedAccessException or InvalidOperationException or TimeoutException or NotSupportedException) { }
        finally { job.Cancellation.Dispose(); }
    }

    private sealed record CacheEntry(string VideoPath, BitmapSource Image, LinkedListNode<string> Node);
    private sealed record FailedExtraction(string VideoPath, long RetryAtMilliseconds);
    private sealed record ThumbnailJob(
        string VideoPath,
        CancellationTokenSource Cancellation,
        Task<BitmapSource?> Task)
    {
        /// <summary>
        /// Number of callers still awaiting the task; read and changed only under JobsLock.
        /// </summary>
        public int Waiters { get; set; }
    }
}
