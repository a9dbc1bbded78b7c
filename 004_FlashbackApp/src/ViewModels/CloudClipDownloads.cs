using System.Globalization;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.ViewModels;

/// <summary>
/// Where downloaded cloud clips go: their file names and types, the plan for a whole folder, and
/// the words for how a download went.
/// </summary>
public static class CloudClipDownloads
{
    private const string FallbackName = "Flashback clip";

    /// <summary>The file extension the clip's bytes have, with its dot.</summary>
    public static string ExtensionFor(CloudClip clip)
    {
        ArgumentNullException.ThrowIfNull(clip);
        return clip.MimeType switch
        {
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            "image/webp" => ".webp",
            "video/webm" => ".webm",
            _ => clip.IsImage ? ".png" : ".mp4",
        };
    }

    /// <summary>The save dialog's filter for the clip's type.</summary>
    public static string FilterFor(CloudClip clip)
    {
        var extension = ExtensionFor(clip);
        var kind = clip.IsImage ? "Screenshot" : "Video";
        return $"{kind} (*{extension})|*{extension}";
    }

    /// <summary>The clip's title as a file name: characters Windows refuses become "_".</summary>
    public static string SuggestFileName(CloudClip clip)
    {
        ArgumentNullException.ThrowIfNull(clip);
        var invalid = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).ToHashSet();
        var name = new string((clip.Title ?? string.Empty).Trim()
                .Select(character => invalid.Contains(character) || char.IsControl(character) ? '_' : character)
                .ToArray())
            .Trim().TrimEnd('.');
        return (name.Length == 0 ? FallbackName : name) + ExtensionFor(clip);
    }

    /// <summary>
    /// One download per clip into <paramref name="folder"/>, each with its own name: a name taken by
    /// a file already there, or by an earlier clip of the batch, gets " (2)", " (3)"... Nothing is
    /// overwritten.
    /// </summary>
    public static IReadOnlyList<CloudClipDownload> PlanFolder(string folder, IReadOnlyList<CloudClip> clips)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentNullException.ThrowIfNull(clips);
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var downloads = new List<CloudClipDownload>(clips.Count);
        foreach (var clip in clips)
        {
            var file = SuggestFileName(clip);
            var stem = Path.GetFileNameWithoutExtension(file);
            var extension = Path.GetExtension(file);
            var path = Path.Combine(folder, file);
            for (var number = 2; taken.Contains(path) || File.Exists(path); number++)
            {
                path = Path.Combine(folder, $"{stem} ({number}){extension}");
            }

            taken.Add(path);
            downloads.Add(new CloudClipDownload(clip, path));
        }

        return downloads;
    }

    /// <summary>"1 clip saved", "3 clips saved" or "Nothing was saved".</summary>
    public static string SavedText(CloudDownloadResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return result.Saved switch
        {
            0 => "Nothing was saved",
            1 => "1 clip saved",
            _ => result.Saved.ToString("N0", CultureInfo.CurrentCulture) + " clips saved",
        };
    }

    /// <summary>What was saved, then each clip that wasn't and why.</summary>
    public static string DescribeResult(CloudDownloadResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var lines = new List<string> { SavedText(result) + (result.Canceled ? " before the download was stopped." : ".") };
        lines.AddRange(result.Failed.Select(failure => $"“{failure.Title}”: {failure.Message}"));
        return string.Join(Environment.NewLine, lines);
    }
}
