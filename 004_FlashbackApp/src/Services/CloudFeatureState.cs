using System.ComponentModel;
using System.Runtime.CompilerServices;
using Flashback.Infrastructure;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.Services;

/// <summary>
/// Whether the cloud accepts screenshot uploads, as the last known policy said.
/// </summary>
/// <remarks>
/// Application-wide rather than per view model, so every upload panel and the library read the
/// same answer. The picker reads <see cref="ScreenshotUploads"/> as a live binding through
/// <see cref="StaticPropertyChanged"/>, so a change shows without signing in again.
/// </remarks>
public static class CloudFeatureState
{
    /// <summary>
    /// Read and written through Volatile, since policy updates and the UI thread's reads can come
    /// from different threads.
    /// </summary>
    static bool ScreenshotsState;
    /// <summary>
    /// Combines the file path and the feature list, so a save is skipped only when both match the
    /// last write.
    /// </summary>
    static string? SavedFeatures;

    /// <summary>Raised when <see cref="ScreenshotUploads"/> changes.</summary>
    public static event EventHandler<PropertyChangedEventArgs>? StaticPropertyChanged;

    /// <summary>Whether the cloud accepts screenshot uploads.</summary>
    public static bool ScreenshotUploads
    {
        get => Volatile.Read(in ScreenshotsState);
        internal set
        {
            // Unchanged values raise no event, so repeated policy replies cause no rebinding.
            if (Volatile.Read(in ScreenshotsState) == value)
            {
                return;
            }

            Volatile.Write(ref ScreenshotsState, value);
            // The sender is null because the property is static; WPF's static binding expects this
            // event name and shape.
            StaticPropertyChanged?.Invoke(null, new(nameof(ScreenshotUploads)));
        }
    }

    /// <summary>Reads the features the last sign-in left on disk, before any sign-in this run.</summary>
    internal static void Load(ApplicationPaths paths)
    {
        // A null result means nothing was saved, and the default stays false until a sign-in
        // answers.
        var saved = new CloudFeatureStore(paths).Load();
        if (saved is null)
        {
            return;
        }

        // Recorded so the first sign-in that returns the same features skips rewriting the file.
        SavedFeatures = SavedKey(paths, saved);
        // Matched exactly and case-sensitively against the saved names.
        ScreenshotUploads = saved.Contains("image-upload", StringComparer.Ordinal);
    }

    /// <summary>Records the policy the cloud just returned, saving its features when they changed.</summary>
    internal static void Remember(ApplicationPaths paths, CloudPolicy policy)
    {
        // Applied before the save, so the UI follows the policy even when writing the file fails.
        ScreenshotUploads = policy.AcceptsImageUploads();

        // A listed "image-upload" is dropped when the policy refuses images, so the next Load
        // cannot switch screenshots on by itself. A null feature list saves as empty.
        var features = (policy.Features ?? [])
            .Where(feature => feature != "image-upload" || policy.AcceptsImageUploads())
            .ToArray();
        var key = SavedKey(paths, features);
        // Same path and same features in the same order means the file already holds this answer.
        if (key == SavedFeatures)
        {
            return;
        }

        try
        {
            new CloudFeatureStore(paths).Save(features);
            // Updated only after a successful save, so a failed write is tried again next time.
            SavedFeatures = key;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Nothing was lost: the folder still holds what the policy last said. The next
            // sign-in writes again, and the key is deliberately left unchanged so it will.
        }
    }

    /// <summary>
    /// The path is part of the key, so a different data folder never counts as already saved.
    /// </summary>
    static string SavedKey(ApplicationPaths paths, IEnumerable<string> features) =>
        paths.CloudFeaturesFile + "\n" + string.Join('\n', features);
}
