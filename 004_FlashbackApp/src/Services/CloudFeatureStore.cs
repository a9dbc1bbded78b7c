using System.Text.Json;
using Flashback.Infrastructure;

namespace Flashback.App.Services;

/// <summary>
/// The cloud's optional features as the last policy listed them, kept in
/// <see cref="ApplicationPaths.CloudFeaturesFile"/> so the next start knows them before any
/// sign-in.
/// </summary>
internal sealed class CloudFeatureStore(ApplicationPaths paths)
{
    /// <summary>The saved feature names, or null when nothing readable was saved.</summary>
    public IReadOnlyList<string>? Load()
    {
        try
        {
            using var stream = File.OpenRead(paths.CloudFeaturesFile);
            // A damaged file counts as never saved; the next policy writes it again.
            return JsonSerializer.Deserialize<string[]>(stream) is { } features
                ? features.Where(feature => !string.IsNullOrWhiteSpace(feature)).ToArray()
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Replaces the saved list in one step, so a reader never sees half a file.</summary>
    public void Save(IReadOnlyList<string> features)
    {
        ArgumentNullException.ThrowIfNull(features);
        Directory.CreateDirectory(paths.CloudDirectory);
        var temporary = paths.CloudFeaturesFile + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(features));
        File.Move(temporary, paths.CloudFeaturesFile, overwrite: true);
    }
}
