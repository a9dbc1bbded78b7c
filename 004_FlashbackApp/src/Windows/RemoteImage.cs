/*
 * Loads a remote picture into a WPF Image through attached properties. Setting Source or
 * DecodeWidth on an Image calls Begin. Begin cancels the previous request, then either clears or
 * keeps the picture already shown. It then shows a cached bitmap at once, or starts ShowAsync
 * through the loader when the image is loaded and the loader accepts the URL. A per-image
 * LoadState holds a cancellation source and a version counter, so only the newest request may
 * write Image.Source. The Loaded event restarts a load that has no picture yet, Unloaded cancels,
 * and HasImage reports whether a bitmap is currently shown.
 */
using System.Windows;
using WpfImage = System.Windows.Controls.Image;
using System.Windows.Media.Imaging;

namespace Flashback.App.Windows;

public static class RemoteImage
{
    public const int AvatarDecodeWidth = 96;
    public const int PosterDecodeWidth = 320;

    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.RegisterAttached(
            "Source",
            typeof(string),
            typeof(RemoteImage),
            new PropertyMetadata(null, OnRequestChanged));

    public static readonly DependencyProperty DecodeWidthProperty =
        DependencyProperty.RegisterAttached(
            "DecodeWidth",
            typeof(int),
            typeof(RemoteImage),
            new PropertyMetadata(AvatarDecodeWidth, OnRequestChanged));

    public static readonly DependencyProperty HasImageProperty =
        DependencyProperty.RegisterAttached(
            "HasImage",
            typeof(bool),
            typeof(RemoteImage),
            new PropertyMetadata(false));

    /// <summary>
    /// Per-image LoadState. GetOrCreateState creates it on first use and, at the same moment,
    /// subscribes the image's Loaded and Unloaded handlers, so they are attached once per image.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "State",
            typeof(LoadState),
            typeof(RemoteImage),
            new PropertyMetadata(null));

    /// <summary>
    /// When set, this loader replaces RemoteImageLoader.Shared for every image, through the Loader
    /// property.
    /// </summary>
    internal static RemoteImageLoader? LoaderOverride { get; set; }

    public static string? GetSource(DependencyObject element) =>
        (string?)element.GetValue(SourceProperty);

    public static void SetSource(DependencyObject element, string? value) =>
        element.SetValue(SourceProperty, value);

    public static int GetDecodeWidth(DependencyObject element) =>
        (int)element.GetValue(DecodeWidthProperty);

    public static void SetDecodeWidth(DependencyObject element, int value) =>
        element.SetValue(DecodeWidthProperty, value);

    public static bool GetHasImage(DependencyObject element) =>
        (bool)element.GetValue(HasImageProperty);

    public static void SetHasImage(DependencyObject element, bool value) =>
        element.SetValue(HasImageProperty, value);

    private static RemoteImageLoader Loader =>
        LoaderOverride ?? RemoteImageLoader.Shared;

    private static void OnRequestChanged(
        DependencyObject element,
        DependencyPropertyChangedEventArgs e)
    {
        // On elements that are not an Image, the values are stored but nothing is loaded.
        if (element is not WpfImage image)
        {
            return;
        }

        // The shown picture may stay during a reload only when Source changes to a URL that
        // IsSamePicture treats as the same resource. A DecodeWidth change always clears the
        // picture first.
        var keepShownPicture =
            Equals(e.Property, SourceProperty)
            && IsSamePicture(e.OldValue as string, e.NewValue as string);
        Begin(image, keepShownPicture);
    }

    internal static bool IsSamePicture(string? previous, string? next)
    {
        if (string.IsNullOrWhiteSpace(previous)
            || string.IsNullOrWhiteSpace(next)
            || string.Equals(previous, next, StringComparison.Ordinal)
            || !Uri.TryCreate(previous, UriKind.Absolute, out var previousUri)
            || !Uri.TryCreate(next, UriKind.Absolute, out var nextUri))
        {
            return false;
        }

        return string.Equals(
                previousUri.Scheme,
                nextUri.Scheme,
                StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                previousUri.Host,
                nextUri.Host,
                StringComparison.OrdinalIgnoreCase)
            && previousUri.Port == nextUri.Port
            && string.Equals(
                previousUri.AbsolutePath,
                nextUri.AbsolutePath,
                StringComparison.Ordinal);
    }

    private static void Begin(WpfImage image, bool keepShownPicture = false)
    {
        var state = GetOrCreateState(image);
        // Cancel raises Version, so any ShowAsync still running for an earlier request discards
        // its result when it finishes.
        state.Cancel();

        var url = GetSource(image);
        var width = GetDecodeWidth(image);
        var loader = Loader;
        // The old bitmap is kept only for a same-picture change, when one is actually shown and
        // the new URL is trusted. Otherwise the image is cleared, so a picture from a different
        // URL never lingers.
        var keepOnFailure =
            keepShownPicture
            && GetHasImage(image)
            && image.Source is not null
            && loader.IsTrusted(url);
        if (!keepOnFailure)
        {
            image.Source = null;
            SetHasImage(image, false);
        }

        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        // A cache hit is shown synchronously, even before the image is loaded and without the
        // trust check.
        if (loader.TryGetCached(url, width) is { } cached)
        {
            image.Source = cached;
            SetHasImage(image, true);
            return;
        }

        // An unloaded image waits for OnImageLoaded to call Begin again. An untrusted URL is never
        // fetched and leaves the image empty.
        if (!image.IsLoaded || !loader.IsTrusted(url))
        {
            return;
        }

        var cancellation = new CancellationTokenSource();
        state.Cancellation = cancellation;
        // The version is taken after Cancel's increment, so only this request's ShowAsync can pass
        // the check after its await.
        var version = ++state.Version;
        _ = ShowAsync(
            image,
            loader,
            url,
            width,
            state,
            version,
            keepOnFailure,
            cancellation.Token);
    }

    private static async Task ShowAsync(
        WpfImage image,
        RemoteImageLoader loader,
        string url,
        int width,
        LoadState state,
        int version,
        bool keepOnFailure,
        CancellationToken cancellationToken)
    {
        BitmapSource? bitmap;
        try
        {
            bitmap = await loader.LoadAsync(url, width, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        // A later Begin or an Unload changed the version or cancelled the token while the load was
        // pending, so this result is stale.
        if (state.Version != version || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // A transient failure during a background refresh is silent: the
        // picture that was already on screen remains valid.
        if (bitmap is null && keepOnFailure)
        {
            return;
        }

        // A null bitmap with nothing worth keeping clears the image and sets HasImage to false.
        image.Source = bitmap;
        SetHasImage(image, bitmap is not null);
    }

    private static LoadState GetOrCreateState(WpfImage image)
    {
        if (image.GetValue(StateProperty) is LoadState existing)
        {
            return existing;
        }

        var state = new LoadState();
        image.SetValue(StateProperty, state);
        image.Loaded += OnImageLoaded;
        image.Unloaded += OnImageUnloaded;
        return state;
    }

    /// <summary>
    /// Retries only images with a Source but no picture, such as a load deferred while unloaded or
    /// cancelled by Unloaded.
    /// </summary>
    private static void OnImageLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is WpfImage image
            && !GetHasImage(image)
            && !string.IsNullOrWhiteSpace(GetSource(image)))
        {
            Begin(image);
        }
    }

    private static void OnImageUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is WpfImage image
            && image.GetValue(StateProperty) is LoadState state)
        {
            state.Cancel();
        }
    }

    private sealed class LoadState
    {
        public CancellationTokenSource? Cancellation { get; set; }
        public int Version { get; set; }

        /// <summary>
        /// Raises Version even when no load is pending. The source is detached before it is
        /// cancelled and disposed, so the state never holds a disposed source.
        /// </summary>
        public void Cancel()
        {
            Version++;
            var cancellation = Cancellation;
            if (cancellation is null)
            {
                return;
            }

            Cancellation = null;
            cancellation.Cancel();
            cancellation.Dispose();
        }
    }
}
