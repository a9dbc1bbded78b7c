/*
 * Shows a screenshot as a 512-pixel-wide bitmap, decoded in the background only while the element
 * is loaded, visible and within 180 units of its ScrollViewer's viewport, and dropped again when
 * it leaves. Lifecycle events, DataContext and ImagePath changes, and scroll changes all lead to
 * UpdateLoadState. That method builds a request key from the full path, size and write time, and
 * starts a cancellable load unless the same key is already shown or loading.
 * InvalidateVisibleRequest bumps a version counter, cancels and clears Source, so a stale load
 * finds the version changed and discards its bitmap. A shared two-slot semaphore limits decoding,
 * and a shared tracker counts loads still running for WaitForIdleAsync.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Flashback.Core.Models;

namespace Flashback.App.Windows;

public sealed class ScreenshotThumbnail : Image
{
    public static readonly DependencyProperty ImagePathProperty =
        DependencyProperty.Register(nameof(ImagePath), typeof(string), typeof(ScreenshotThumbnail), new PropertyMetadata(null, OnImagePathChanged));

    /// <summary>
    /// Shared by every instance, so two decodes at most run at once across the whole app.
    /// </summary>
    private static readonly SemaphoreSlim DecodeSlots = new(2, 2);
    private static readonly AsyncWorkTracker PendingLoads = new();
    /// <summary>
    /// Extra height added above and below the viewport so rows just off screen start decoding
    /// before they scroll in.
    /// </summary>
    private const double ViewportPrefetchMargin = 180;
    private CancellationTokenSource? _loadCancellation;
    /// <summary>
    /// Each invalidation and each new request increments this; a load whose captured version no
    /// longer matches throws its result away.
    /// </summary>
    private int _loadVersion;
    private ScrollViewer? _scrollViewer;
    /// <summary>
    /// Key of the load in flight; _displayedRequestKey below is the key of the bitmap currently in
    /// Source.
    /// </summary>
    private string? _activeRequestKey;
    private string? _displayedRequestKey;
    /// <summary>
    /// Cached result of the last identity lookup, cleared on every ImagePath or DataContext change
    /// and on unload so the file is checked again.
    /// </summary>
    private (string ImagePath, string RequestKey, string NormalizedPath)? _requestIdentity;

    public ScreenshotThumbnail()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsVisibleChanged += OnIsVisibleChanged;
        DataContextChanged += OnDataContextChanged;
    }

    public string ImagePath
    {
        get => (string)GetValue(ImagePathProperty);
        set => SetValue(ImagePathProperty, value);
    }

    private static void OnImagePathChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        if (dependencyObject is ScreenshotThumbnail thumbnail)
        {
            thumbnail._requestIdentity = null;
            if (thumbnail.IsLoaded)
            {
                // Item virtualization can keep this visual alive while a row is recycled.
                // The previous screenshot must not remain attached to the new item.
                thumbnail.InvalidateVisibleRequest();
                thumbnail.UpdateLoadState();
            }
        }
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        _requestIdentity = null;
        // Only a change to another ClipItem with the same file path goes on; the fresh identity
        // then matches the shown key unless the file's size or write time changed, in which case a
        // reload starts.
        if (!IsLoaded || !IsSameCaptureFile(e.OldValue, e.NewValue))
            return;

        // The list normally preserves this visual for a recovered item. Keep the
        // already decoded thumbnail instead of reading and decoding the same file
        // again when only an object or timestamp changed.
        UpdateLoadState();
    }

    /// <summary>
    /// Paths compare case-insensitively; null or non-ClipItem values on either side give false.
    /// </summary>
    internal static bool IsSameCaptureFile(object? oldValue, object? newValue)
        => oldValue is ClipItem oldClip
           && newValue is ClipItem newClip
           && string.Equals(oldClip.FilePath, newClip.FilePath, StringComparison.OrdinalIgnoreCase);

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The observer is attached first so the deferred update can measure the element against
        // the ScrollViewer.
        if (ShouldObserveViewport(IsLoaded, IsVisible))
            AttachViewportObserver();

        // Newly materialised items continue the pass they just joined.
        _ = Dispatcher.BeginInvoke(
            DispatcherPriority.Loaded,
            new Action(() => UpdateLoadState()));
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        DetachViewportObserver();
        InvalidateVisibleRequest();
        _requestIdentity = null;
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
    /// Scrolling reuses the cached identity to avoid checking the file on every scroll event.
    /// </summary>
    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e) => UpdateLoadState(refreshIdentity: false);

    private void UpdateLoadState(bool refreshIdentity = true)
    {
        if (!ShouldObserveViewport(IsLoaded, IsVisible))
        {
            InvalidateVisibleRequest();
            return;
        }

        var nearViewport = IsInOrNearViewport();
        // A blank path, an off-screen element or a path that cannot be resolved clears anything
        // shown or loading.
        if (!CanRequestThumbnail(IsLoaded, IsVisible, nearViewport, ImagePath)
            || !TryGetRequestIdentity(refreshIdentity, out var requestKey, out var path))
        {
            InvalidateVisibleRequest();
            return;
        }

        // Nothing to do if Source already holds this key or a load for it is running.
        if (IsShownOrLoading(requestKey))
            return;

        // Most scroll changes reuse the cached file identity. When an item enters
        // a freshly virtualised row, refresh once to avoid trusting a stale cache.
        if (!refreshIdentity)
        {
            if (!TryGetRequestIdentity(refresh: true, out requestKey, out path))
            {
                InvalidateVisibleRequest();
                return;
            }

            if (IsShownOrLoading(requestKey))
                return;
        }

        // Cancels and clears any earlier request before the new one takes over the fields.
        InvalidateVisibleRequest();

        var cancellation = new CancellationTokenSource();
        _loadCancellation = cancellation;
        _activeRequestKey = requestKey;
        var version = Interlocked.Increment(ref _loadVersion);
        // Started without awaiting; LoadAsync handles its own expected exceptions and cleanup.
        _ = RunTrackedLoadAsync(path, requestKey, version, cancellation);
    }

    private async Task RunTrackedLoadAsync(
        string path,
        string requestKey,
        int version,
        CancellationTokenSource cancellation)
    {
        // Keeps the load registered with the shared tracker until it finishes, however it ends.
        using var pendingLoad = PendingLoads.Register();
        await LoadAsync(path, requestKey, version, cancellation);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||: true when this key is displayed with a non-null Source, or
    /// when it is the active load.
    /// </summary>
    private bool IsShownOrLoading(string requestKey)
        => Source is not null && string.Equals(_displayedRequestKey, requestKey, StringComparison.Ordinal)
           || string.Equals(_activeRequestKey, requestKey, StringComparison.Ordinal);

    private bool TryGetRequestIdentity(bool refresh, out string requestKey, out string normalizedPath)
    {
        var imagePath = ImagePath;
        // The cache is used only if ImagePath is the very same string as when it was filled.
        if (!refresh && _requestIdentity is { } cached && imagePath is not null
            && string.Equals(cached.ImagePath, imagePath, StringComparison.Ordinal))
        {
            requestKey = cached.RequestKey;
            normalizedPath = cached.NormalizedPath;
            return true;
        }

        if (!TryCreateRequestIdentity(imagePath, out requestKey, out normalizedPath))
        {
            _requestIdentity = null;
            return false;
        }

        // imagePath is non-null here because TryCreateRequestIdentity rejects null and whitespace.
        _requestIdentity = (imagePath!, requestKey, normalizedPath);
        return true;
    }

    /// <summary>
    /// Delegates to the shared tracker that every RunTrackedLoadAsync registers with.
    /// </summary>
    internal static Task WaitForIdleAsync() => PendingLoads.WaitForIdleAsync();

    private async Task LoadAsync(
        string path,
        string requestKey,
        int version,
        CancellationTokenSource cancellation)
    {
        try
        {
            // Folder switching can expose many missed items at once. Waiting without
            // occupying a worker keeps at most two decodes active.
            await DecodeSlots.WaitAsync(cancellation.Token).ConfigureAwait(false);
            BitmapImage? thumbnail;
            try
            {
                // The token only stops the decode from starting; once it runs, it finishes before
                // cancellation is checked.
                thumbnail = await Task.Run(() => DecodeThumbnail(path), cancellation.Token).ConfigureAwait(false);
            }
            finally
            {
                // Released in finally so a cancelled or failed decode still frees its slot.
                DecodeSlots.Release();
            }

            // A request cancelled during decoding ends here; the matching catch below swallows it.
            cancellation.Token.ThrowIfCancellationRequested();
            // Cheap rejection on the worker thread before switching to the dispatcher.
            if (thumbnail is null || version != Volatile.Read(ref _loadVersion))
                return;

            // Checks again on the UI thread, because state may have changed during decoding; the
            // key is rebuilt from the current ImagePath, so a file rewritten in the meantime no
            // longer matches.
            await Dispatcher.InvokeAsync(() =>
            {
                if (IsLoaded && IsVisible && version == Volatile.Read(ref _loadVersion)
                    && string.Equals(CreateRequestKey(ImagePath), requestKey, StringComparison.Ordinal)
                    && IsInOrNearViewport())
                {
                    Source = thumbnail;
                    _displayedRequestKey = requestKey;
                }
            });
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
        finally
        {
            // Clears the fields only if they still belong to this load; a newer request may
            // already have replaced them.
            await Dispatcher.InvokeAsync(() =>
            {
                if (ReferenceEquals(_loadCancellation, cancellation))
                {
                    _loadCancellation = null;
                    if (string.Equals(_activeRequestKey, requestKey, StringComparison.Ordinal))
                        _activeRequestKey = null;
                }
            });
            // Disposed after the UI-thread cleanup, which compares against this same instance.
            cancellation.Dispose();
        }
    }

    internal static bool CanRequestThumbnail(bool isLoaded, bool isVisible, bool isNearViewport, string? imagePath)
        => isLoaded && isVisible && isNearViewport && !string.IsNullOrWhiteSpace(imagePath);

    internal static bool ShouldObserveViewport(bool isLoaded, bool isVisible)
        => isLoaded && isVisible;

    /// <summary>
    /// Finds the nearest ScrollViewer above this element; an unchanged viewer keeps its existing
    /// subscription.
    /// </summary>
    private void AttachViewportObserver()
    {
        var scrollViewer = FindVisualParent<ScrollViewer>(this);
        if (ReferenceEquals(_scrollViewer, scrollViewer))
            return;

        DetachViewportObserver();
        _scrollViewer = scrollViewer;
        if (_scrollViewer is not null)
            _scrollViewer.ScrollChanged += OnScrollChanged;
    }

    private void DetachViewportObserver()
    {
        if (_scrollViewer is null)
            return;

        _scrollViewer.ScrollChanged -= OnScrollChanged;
        _scrollViewer = null;
    }

    private void InvalidateVisibleRequest()
    {
        // With nothing shown or pending there is nothing to cancel, so the version is left alone.
        if (Source is null && _loadCancellation is null && _activeRequestKey is null && _displayedRequestKey is null)
            return;

        // Bumping the version makes any in-flight load fail its version checks even if it has
        // passed its cancellation check.
        Interlocked.Increment(ref _loadVersion);
        _loadCancellation?.Cancel();
        _loadCancellation = null;
        _activeRequestKey = null;
        _displayedRequestKey = null;
        Source = null;
    }

    internal static string? CreateRequestKey(string? imagePath)
        => TryCreateRequestIdentity(imagePath, out var requestKey, out _) ? requestKey : null;

    /// <summary>
    /// The key is the full path, a NUL, the length, a NUL and the last-write ticks; a missing file
    /// gives zeros. A rewrite therefore changes the key even when the path does not.
    /// </summary>
    private static bool TryCreateRequestIdentity(string? imagePath, out string requestKey, out string normalizedPath)
    {
        requestKey = string.Empty;
        normalizedPath = string.Empty;
        if (string.IsNullOrWhiteSpace(imagePath))
            return false;

        try
        {
            normalizedPath = Path.GetFullPath(imagePath);
            var file = new FileInfo(normalizedPath);
            requestKey = $"{normalizedPath}\0{(file.Exists ? file.Length : 0)}\0{(file.Exists ? file.LastWriteTimeUtc.Ticks : 0)}";
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private bool IsInOrNearViewport()
    {
        // With no viewer or no size yet the element counts as near, so loading is not blocked
        // before layout.
        if (_scrollViewer is null || ActualWidth <= 0 || ActualHeight <= 0)
            return true;

        try
        {
            // Element bounds in viewer coordinates are tested against a band from 0 to the
            // viewport width and height, widened 180 up and down. With a height of 600 the band
            // runs from -180 to 780, so a row at 700 loads.
            var rect = TransformToAncestor(_scrollViewer).TransformBounds(new Rect(RenderSize));
            var viewport = new Rect(0, 0, _scrollViewer.ViewportWidth, SmoothScroll.ViewportPixelHeight(_scrollViewer));
            viewport.Inflate(0, ViewportPrefetchMargin);
            return rect.IntersectsWith(viewport);
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }

    private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        var parent = VisualTreeHelper.GetParent(child);
        while (parent is not null)
        {
            if (parent is T local)
                return local;

            parent = VisualTreeHelper.GetParent(parent);
        }

        return null;
    }

    /// <summary>
    /// Returns null for a missing file or a decode failure, which LoadAsync treats as nothing to
    /// show.
    /// </summary>
    internal static BitmapImage? DecodeThumbnail(string path)
    {
        try
        {
            return Decode(path);
        }
        catch (Exception exception) when (IsDecodeFailure(exception))
        {
            // Unsupported or corrupt files are treated as "no thumbnail" so that
            // malformed images cannot disturb the shared decode slots.
            return null;
        }
    }

    internal static bool IsDecodeFailure(Exception exception)
        => exception is FormatException or COMException or InvalidOperationException or OverflowException or ArgumentException or NotSupportedException;

    private static BitmapImage? Decode(string path)
    {
        if (!File.Exists(path))
            return null;

        // Sharing read, write and delete lets other writers keep working on the file while it is
        // read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads all pixels before the using disposes the stream; only the width is set, so
        // height scales with aspect ratio.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.DecodePixelWidth = 512;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        // Freezing lets the bitmap created on a pool thread be assigned to Source on the UI
        // thread.
        bitmap.Freeze();
        return bitmap;
    }
}
