using System.Globalization;
using System.Text.RegularExpressions;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// What FFmpeg reports about a video before it is edited: its length, its first video stream
/// and how many sound tracks it holds.
/// </summary>
/// <param name="Path">The full path that was read.</param>
/// <param name="Duration">The container's length.</param>
/// <param name="VideoCodec">FFmpeg's name of the video codec, such as h264, hevc or av1.</param>
/// <param name="VideoStream">The index of the video stream among the file's video streams.</param>
/// <param name="AudioStreams">The number of sound tracks.</param>
/// <param name="VideoBitrate">Bits per second of the video stream, when the file says.</param>
public sealed partial record EditorClipInspection(
    string Path,
    TimeSpan Duration,
    string VideoCodec,
    int Width,
    int Height,
    double FramesPerSecond,
    int AudioStreams,
    long? VideoBitrate = null,
    int VideoStream = 0,
    double SampleAspectRatio = 1.0)
{
    public bool HasAudio => AudioStreams > 0;

    /// <summary>
    /// Reads the header FFmpeg prints for its input. Returns null when the log shows no readable
    /// video stream or no length.
    /// </summary>
    internal static EditorClipInspection? Parse(string path, string ffmpegLog, bool requireVideo = true)
    {
        var duration = DurationPattern().Match(ffmpegLog);
        if (!duration.Success)
        {
            return null;
        }

        var length = new TimeSpan(0,
            int.Parse(duration.Groups["h"].Value, CultureInfo.InvariantCulture),
            int.Parse(duration.Groups["m"].Value, CultureInfo.InvariantCulture),
            0) + TimeSpan.FromSeconds(double.Parse(duration.Groups["s"].Value, CultureInfo.InvariantCulture));
        string? codec = null;
        int width = 0, height = 0, videoStream = -1, videoCount = 0, audioStreams = 0;
        double fps = 0, sampleAspect = 1;
        long? bitrate = null;
        foreach (Match stream in StreamPattern().Matches(ffmpegLog))
        {
            var detail = stream.Groups["detail"].Value;
            if (stream.Groups["kind"].Value == "Audio")
            {
                audioStreams++;
                continue;
            }

            // Cover art in a music file or a chapter thumbnail is listed as a video stream too.
            if (detail.Contains("(attached pic)", StringComparison.Ordinal))
            {
                videoCount++;
                continue;
            }

            if (videoStream < 0 && SizePattern().Match(detail) is { Success: true } size)
            {
                videoStream = videoCount;
                codec = stream.Groups["codec"].Value;
                width = int.Parse(size.Groups["w"].Value, CultureInfo.InvariantCulture);
                height = int.Parse(size.Groups["h"].Value, CultureInfo.InvariantCulture);
                if (SarPattern().Match(detail) is { Success: true } sar
                    && int.Parse(sar.Groups["n"].Value, CultureInfo.InvariantCulture) is var numerator and > 0
                    && int.Parse(sar.Groups["d"].Value, CultureInfo.InvariantCulture) is var denominator and > 0)
                {
                    sampleAspect = numerator / (double)denominator;
                }

                if (FpsPattern().Match(detail) is { Success: true } rate)
                {
                    fps = double.Parse(rate.Groups["fps"].Value, CultureInfo.InvariantCulture);
                }

                if (BitratePattern().Match(detail) is { Success: true } kbps)
                {
                    bitrate = long.Parse(kbps.Groups["kbps"].Value, CultureInfo.InvariantCulture) * 1000;
                }
            }

            videoCount++;
        }

        if (requireVideo && videoStream < 0)
        {
            return null;
        }

        return new EditorClipInspection(path, length, codec ?? string.Empty, width, height, fps, audioStreams,
            bitrate, Math.Max(0, videoStream), sampleAspect);
    }

    /// <summary>
    /// Asks FFmpeg to describe a file. FFmpeg ends with an error when it is given no output, so
    /// the answer is read from its log whatever its exit code.
    /// </summary>
    internal static async Task<EditorClipInspection> ReadAsync(
        string ffmpegPath,
        string path,
        bool requireVideo,
        CancellationToken cancellationToken)
    {
        var fullPath = System.IO.Path.GetFullPath(path);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("The file was moved or deleted.", fullPath);
        }

        var outcome = await FfmpegProcess.RunAsync(ffmpegPath, ["-i", fullPath], TimeSpan.FromSeconds(30), cancellationToken)
            .ConfigureAwait(false);
        return Parse(fullPath, outcome.Errors, requireVideo)
            ?? throw new InvalidOperationException($"Flashback couldn't read {System.IO.Path.GetFileName(fullPath)}. It may be damaged or still being written.");
    }

    [GeneratedRegex(@"Duration: (?<h>\d+):(?<m>\d\d):(?<s>\d\d(?:\.\d+)?)", RegexOptions.CultureInvariant)]
    private static partial Regex DurationPattern();

    [GeneratedRegex(@"Stream #0:\d+(?:\[[^\]]*\])?(?:\([^)]*\))?: (?<kind>Video|Audio): (?<codec>[A-Za-z0-9_]+)(?<detail>[^\r\n]*)", RegexOptions.CultureInvariant)]
    private static partial Regex StreamPattern();

    [GeneratedRegex(@", (?<w>\d{2,5})x(?<h>\d{2,5})", RegexOptions.CultureInvariant)]
    private static partial Regex SizePattern();

    [GeneratedRegex(@"SAR (?<n>\d+):(?<d>\d+)", RegexOptions.CultureInvariant)]
    private static partial Regex SarPattern();

    [GeneratedRegex(@", (?<fps>\d+(?:\.\d+)?) fps", RegexOptions.CultureInvariant)]
    private static partial Regex FpsPattern();

    [GeneratedRegex(@", (?<kbps>\d+) kb/s", RegexOptions.CultureInvariant)]
    private static partial Regex BitratePattern();
}
