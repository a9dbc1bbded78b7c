using System.Globalization;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// The exporter's stills of a clip: one for the Library and a strip for the trim timelines.
/// </summary>
public sealed partial class FfmpegClipExporter
{
    private static readonly TimeSpan FrameReadLimit = TimeSpan.FromSeconds(30);

    /// <summary>
    /// One JPEG still from a third of the way in, at most 480 pixels wide, or null when FFmpeg
    /// gave none. Throws <see cref="TimeoutException"/> when FFmpeg takes too long and
    /// <see cref="InvalidOperationException"/> when it fails.
    /// </summary>
    public Task<byte[]?> ExtractThumbnailAsync(string path, TimeSpan duration, CancellationToken cancellationToken)
    {
        // The first frames of a replay are often the fade from the game's loading screen.
        var at = duration > TimeSpan.Zero ? TimeSpan.FromSeconds(Math.Min(duration.TotalSeconds / 3, 5)) : TimeSpan.Zero;
        return ExtractStillAsync(path, at, "scale='min(480,iw)':-2", cancellationToken);
    }

    /// <summary>
    /// A strip of <paramref name="frames"/> stills spread evenly over <paramref name="duration"/>,
    /// side by side in one JPEG, or null when FFmpeg gave none.
    /// </summary>
    public Task<byte[]?> ExtractStoryboardAsync(string path, TimeSpan duration, int frames, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frames);
        var seconds = Math.Max(0.5, duration.TotalSeconds);
        var rate = (frames / seconds).ToString("0.######", CultureInfo.InvariantCulture);
        var tile = frames.ToString(CultureInfo.InvariantCulture) + "x1";
        return ExtractStillAsync(path, TimeSpan.Zero, $"fps={rate},scale=160:-2,tile={tile}", cancellationToken);
    }

    private async Task<byte[]?> ExtractStillAsync(string path, TimeSpan at, string filter, CancellationToken cancellationToken)
    {
        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("The clip was moved or deleted.", fullPath);
        }

        string[] arguments =
        [
            "-ss", at.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture),
            "-i", fullPath, "-an", "-vf", filter, "-frames:v", "1",
            "-c:v", "mjpeg", "-q:v", "4", "-f", "image2pipe", "pipe:1"
        ];
        var outcome = await FfmpegProcess.RunAsync(_ffmpegPath, arguments, FrameReadLimit, cancellationToken).ConfigureAwait(false);
        if (outcome.ExitCode != 0)
        {
            throw new InvalidOperationException("FFmpeg could not read a frame: " + outcome.LastError);
        }

        return outcome.Output.Length == 0 ? null : outcome.Output;
    }
}
