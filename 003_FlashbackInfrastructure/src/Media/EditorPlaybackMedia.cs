using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// The file the editor's player shows for a clip: the clip itself when Windows' player can open
/// it, otherwise an H.264 copy made once and kept in a cache (AV1 recordings, MKV and WebM).
/// </summary>
/// <param name="Path">The file to hand the player.</param>
/// <param name="OffsetSeconds">
/// Where the clip's own zero lies on the player's clock. Both the clip and its copy start at the
/// clip's zero, so this is 0; the editor converts every position through it all the same.
/// </param>
/// <param name="Inspection">What was read from the clip.</param>
public sealed record EditorPlaybackMedia(string Path, double OffsetSeconds, EditorClipInspection Inspection)
{
    private static readonly HashSet<string> PlayerExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".wmv", ".avi"
    };

    private static readonly HashSet<string> PlayerCodecs = new(StringComparer.OrdinalIgnoreCase)
    {
        "h264", "hevc", "mpeg4", "wmv3", "vc1"
    };

    /// <summary>Copies unused for this long are removed when a new copy is made.</summary>
    private static readonly TimeSpan PreviewLifetime = TimeSpan.FromDays(3);

    /// <summary>The folder the playable copies are kept in.</summary>
    internal static string PreviewDirectory { get; set; } =
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Flashback", "EditorPreviews");

    /// <summary>Reads a clip's length and streams; a file read before and unchanged since is not read again.</summary>
    public static Task<EditorClipInspection> InspectAsync(string ffmpegPath, string path, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ffmpegPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return MediaProbeCache.GetOrProbeAsync(
            "editor-inspection",
            path,
            () => EditorClipInspection.ReadAsync(ffmpegPath, path, requireVideo: true, cancellationToken),
            _ => true);
    }

    /// <summary>Reads a clip and gives the file its preview should play.</summary>
    public static async Task<EditorPlaybackMedia> PrepareAsync(string ffmpegPath, string path, CancellationToken cancellationToken)
    {
        var inspection = await InspectAsync(ffmpegPath, path, cancellationToken).ConfigureAwait(false);
        return await PrepareAsync(ffmpegPath, inspection, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Gives the file the player should show for an inspected clip, making the H.264 copy first
    /// when the player cannot show the clip itself.
    /// </summary>
    public static async Task<EditorPlaybackMedia> PrepareAsync(
        string ffmpegPath,
        EditorClipInspection inspection,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ffmpegPath);
        ArgumentNullException.ThrowIfNull(inspection);
        if (PlayerCanOpenPath(inspection.Path) && PlayerCodecs.Contains(inspection.VideoCodec))
        {
            return new EditorPlaybackMedia(inspection.Path, 0, inspection);
        }

        var preview = GetPreviewPath(inspection.Path)
            ?? throw new FileNotFoundException("The clip was moved or deleted.", inspection.Path);
        if (!File.Exists(preview))
        {
            await CreatePreviewAsync(ffmpegPath, inspection, preview, cancellationToken).ConfigureAwait(false);
        }

        return new EditorPlaybackMedia(preview, 0, inspection);
    }

    /// <summary>True when an AV1 clip already has its playable copy, so the player should wait for it.</summary>
    public static bool HasCachedAv1Preview(string path)
        => GetPreviewPath(path) is { } preview && File.Exists(preview);

    /// <summary>
    /// True when Windows' player opens files of this kind; the codec inside is checked once the
    /// clip is read.
    /// </summary>
    public static bool PlayerCanOpenPath(string path)
        => !string.IsNullOrWhiteSpace(path) && PlayerExtensions.Contains(System.IO.Path.GetExtension(path));

    /// <summary>
    /// The cached copy's name follows the clip's path, size and last write, so a clip that is
    /// replaced or edited gets a new copy. Null when the clip cannot be read.
    /// </summary>
    internal static string? GetPreviewPath(string path)
    {
        try
        {
            var file = new FileInfo(System.IO.Path.GetFullPath(path));
            if (!file.Exists)
            {
                return null;
            }

            var identity = string.Create(CultureInfo.InvariantCulture,
                $"{file.FullName.ToUpperInvariant()}|{file.Length}|{file.LastWriteTimeUtc.Ticks}");
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..24];
            return System.IO.Path.Combine(PreviewDirectory, hash + ".mp4");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    private static async Task CreatePreviewAsync(
        string ffmpegPath,
        EditorClipInspection inspection,
        string preview,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(PreviewDirectory);
        RemoveStalePreviews();
        var working = ExportDestination.CreateWorkingFilePath(preview, "preview");
        string[] arguments =
        [
            "-y", "-i", inspection.Path,
            "-map", "0:v:" + inspection.VideoStream.ToString(CultureInfo.InvariantCulture), "-map", "0:a:0?",
            "-vf", "scale=-2:'min(720,ih)':flags=bicubic,format=yuv420p",
            "-c:v", "libx264", "-preset", "veryfast", "-crf", "23",
            "-c:a", "aac", "-b:a", "128k",
            "-movflags", "+faststart", "-f", "mp4", working
        ];
        try
        {
            // A preview encodes faster than real time on any machine the app supports; the limit
            // only stops a stuck FFmpeg.
            var limit = TimeSpan.FromMinutes(2) + inspection.Duration * 3;
            var outcome = await FfmpegProcess.RunAsync(ffmpegPath, arguments, limit, cancellationToken).ConfigureAwait(false);
            if (outcome.ExitCode != 0 || !File.Exists(working))
            {
                throw new InvalidOperationException("Flashback couldn't prepare this clip for preview: " + outcome.LastError);
            }

            File.Move(working, preview, overwrite: true);
        }
        finally
        {
            TryDelete(working);
        }
    }

    private static void RemoveStalePreviews()
    {
        try
        {
            foreach (var file in new DirectoryInfo(PreviewDirectory).EnumerateFiles("*.mp4"))
            {
                if (DateTime.UtcNow - file.LastWriteTimeUtc > PreviewLifetime)
                {
                    TryDelete(file.FullName);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Old copies are removed the next time instead.
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
