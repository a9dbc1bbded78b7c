using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Flashback.Core.Models;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Trims clips with ffmpeg, burning the input overlay in when one is given, and reads a clip's
/// length. The output is written beside the destination and moved into place once ffmpeg has
/// closed it cleanly (<see cref="ExportDestination"/>).
/// </summary>
public sealed partial class FfmpegClipExporter
{
    private readonly string _ffmpegPath;

    public FfmpegClipExporter(string ffmpegPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ffmpegPath);
        _ffmpegPath = ffmpegPath;
    }

    /// <summary>One frame of the video track: when it is shown, and whether decoding may start at it.</summary>
    internal readonly record struct VideoPacketOffset(TimeSpan Time, bool Sync);

    /// <summary>
    /// The clip's length: from its MP4 index when it has one, else as ffmpeg reads it; null when
    /// neither can. Known lengths are kept until the file changes.
    /// </summary>
    public Task<TimeSpan?> ProbeVideoLengthAsync(string path, CancellationToken cancellationToken) =>
        MediaProbeCache.GetOrProbeAsync(
            "video-length",
            path,
            async () => Mp4VideoIndex.TryReadMovieDuration(path)
                ?? (await ProbeAsync(path, cancellationToken).ConfigureAwait(false)).Duration,
            length => length is not null);

    /// <summary>
    /// Saves the part of <paramref name="sourcePath"/> from <paramref name="start"/> to
    /// <paramref name="end"/> at <paramref name="destination"/> and returns the path written.
    /// Without an overlay, a cut that starts on a key frame copies the streams as they are;
    /// otherwise the video is encoded again, with the overlay drawn over it.
    /// </summary>
    public async Task<string> ExportAsync(
        string sourcePath,
        string destination,
        bool replaceExisting,
        TimeSpan start,
        TimeSpan end,
        InputOverlayTrack? inputOverlay = null,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        if (start < TimeSpan.Zero || end <= start)
        {
            throw new ArgumentOutOfRangeException(nameof(end), "The trim must end after it starts.");
        }

        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException("The clip to trim no longer exists.", sourcePath);
        }

        var length = end - start;
        var (_, width, height) = await ProbeAsync(sourcePath, cancellationToken).ConfigureAwait(false);
        string? subtitlePath = null;
        if (inputOverlay is { IsUsable: true } && width > 0 && height > 0)
        {
            var script = CreateOverlaySubtitle(inputOverlay, start, length, (double)width / height);
            if (script.Length > 0)
            {
                subtitlePath = Path.Combine(Path.GetTempPath(), "flashback-overlay-" + Guid.NewGuid().ToString("N") + ".ass");
                await File.WriteAllTextAsync(subtitlePath, script, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
            }
        }

        var workingPath = ExportDestination.CreateWorkingFilePath(destination, "trim");
        try
        {
            var arguments = new List<string>
            {
                "-hide_banner", "-nostdin", "-loglevel", "error", "-y",
                "-ss", Seconds(start), "-i", sourcePath, "-t", Seconds(length),
                "-map", "0:v:0", "-map", "0:a?",
            };
            if (subtitlePath is null && StartsOnKeyFrame(sourcePath, start))
            {
                arguments.AddRange(["-c", "copy", "-avoid_negative_ts", "make_zero"]);
            }
            else
            {
                if (subtitlePath is not null)
                {
                    arguments.AddRange(["-vf", "ass=" + EscapeFilterPath(subtitlePath)]);
                }

                arguments.AddRange(["-c:v", "libx264", "-preset", "veryfast", "-crf", "18", "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "192k"]);
            }

            arguments.AddRange(["-movflags", "+faststart", "-progress", "pipe:1", "-f", "mp4", workingPath]);
            await RunAsync(arguments, length, progress, cancellationToken).ConfigureAwait(false);
            progress?.Report(1);
            return ExportDestination.MoveIntoPlace(workingPath, destination, replaceExisting);
        }
        finally
        {
            TryDelete(workingPath);
            if (subtitlePath is not null) TryDelete(subtitlePath);
        }
    }

    /// <summary>
    /// The overlay script for the part of a clip from <paramref name="start"/> lasting
    /// <paramref name="length"/>: cues move to the part's own time, and a key already held when
    /// the part begins shows pressed from its first frame; the clicks per second also count the
    /// presses of the second before the part.
    /// </summary>
    internal static string CreateOverlaySubtitle(InputOverlayTrack track, TimeSpan start, TimeSpan length, double frameAspectRatio)
    {
        var offset = (long)start.TotalMilliseconds;
        var shifted = track with
        {
            DurationMilliseconds = (long)Math.Ceiling(length.TotalMilliseconds),
            Events = (track.Events ?? [])
                .Select(cue => cue with { Milliseconds = (int)Math.Max(0, cue.Milliseconds - offset) })
                .ToArray(),
        };
        // The click counter reads the unshifted cues, so presses just before the part still count.
        return ClassicInputOverlaySubtitle.Create(shifted.Normalize(length), length, frameAspectRatio, track.Events, (int)offset);
    }

    /// <summary>Text shown literally in an ASS dialogue line.</summary>
    internal static string EscapeAss(string text) => text
        .Replace("\\", "\\\u2060", StringComparison.Ordinal)
        .Replace("{", "\\{", StringComparison.Ordinal)
        .Replace("}", "\\}", StringComparison.Ordinal)
        .Replace("\r\n", "\\N", StringComparison.Ordinal)
        .Replace("\n", "\\N", StringComparison.Ordinal);

    /// <summary>An ASS time, H:MM:SS.cc, rounded down to the hundredth; negative times are zero.</summary>
    internal static string FormatAssTime(TimeSpan time)
    {
        var centiseconds = Math.Max(0, time.Ticks / (TimeSpan.TicksPerMillisecond * 10));
        return string.Create(CultureInfo.InvariantCulture,
            $"{centiseconds / 360_000}:{centiseconds / 6_000 % 60:00}:{centiseconds / 100 % 60:00}.{centiseconds % 100:00}");
    }

    /// <summary>An ASS drawing of a <paramref name="width"/> by <paramref name="height"/> rectangle with rounded corners, from its top-left corner.</summary>
    internal static string RoundedRectanglePath(int width, int height, int radius)
    {
        radius = Math.Clamp(radius, 0, Math.Min(width, height) / 2);
        // Bezier handles at 0.5523 of the radius follow a quarter circle closely.
        var handle = (int)Math.Round(radius * (1 - 0.5523));
        int right = width, bottom = height, r = radius, h = handle;
        return string.Create(CultureInfo.InvariantCulture,
            $"m {r} 0 l {right - r} 0 b {right - h} 0 {right} {h} {right} {r} " +
            $"l {right} {bottom - r} b {right} {bottom - h} {right - h} {bottom} {right - r} {bottom} " +
            $"l {r} {bottom} b {h} {bottom} 0 {bottom - h} 0 {bottom - r} " +
            $"l 0 {r} b 0 {h} {h} 0 {r} 0");
    }

    /// <summary>
    /// Waits for the process to end. When <paramref name="cancellationToken"/> fires first, the
    /// process tree is ended and given a moment to exit before the cancellation propagates, so no
    /// encoder is left running.
    /// </summary>
    internal static async Task WaitForExitSafelyAsync(Process process, CancellationToken cancellationToken)
    {
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                if (!process.HasExited) process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or TimeoutException) { }

            throw;
        }
    }

    /// <summary>Whether the video has a key frame exactly at <paramref name="start"/>, read from its MP4 index.</summary>
    private static bool StartsOnKeyFrame(string path, TimeSpan start) =>
        Mp4VideoIndex.TryRead(path) is { } index
        && index.Frames.Any(frame => frame.Sync && Math.Abs((frame.Time - start).TotalMilliseconds) < 1);

    /// <summary>The duration and first video stream size ffmpeg reports for a file; unknown parts are null or zero.</summary>
    private async Task<(TimeSpan? Duration, int Width, int Height)> ProbeAsync(string path, CancellationToken cancellationToken)
    {
        var output = await RunForTextAsync(["-hide_banner", "-nostdin", "-i", path], cancellationToken).ConfigureAwait(false);
        TimeSpan? duration = DurationPattern().Match(output) is { Success: true } match
            && TimeSpan.TryParse(match.Groups["value"].Value, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : null;
        var size = VideoSizePattern().Match(output);
        return size.Success
            ? (duration, int.Parse(size.Groups["width"].Value, CultureInfo.InvariantCulture), int.Parse(size.Groups["height"].Value, CultureInfo.InvariantCulture))
            : (duration, 0, 0);
    }

    private async Task<string> RunForTextAsync(IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        using var process = Start(arguments, redirectOutput: false);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        await WaitForExitSafelyAsync(process, cancellationToken).ConfigureAwait(false);
        return await error.ConfigureAwait(false);
    }

    private async Task RunAsync(IEnumerable<string> arguments, TimeSpan length, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        using var process = Start(arguments, redirectOutput: true);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        var output = Task.Run(async () =>
        {
            while (await process.StandardOutput.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
            {
                if (progress is not null && line.StartsWith("out_time_us=", StringComparison.Ordinal)
                    && long.TryParse(line.AsSpan("out_time_us=".Length), CultureInfo.InvariantCulture, out var microseconds))
                {
                    progress.Report(Math.Clamp(microseconds * 10.0 / length.Ticks, 0, 1));
                }
            }
        }, cancellationToken);
        await WaitForExitSafelyAsync(process, cancellationToken).ConfigureAwait(false);
        await output.ConfigureAwait(false);
        var message = (await error.ConfigureAwait(false)).Trim();
        if (process.ExitCode != 0)
        {
            throw new IOException("ffmpeg could not export the clip" + (message.Length > 0 ? ": " + message.Split('\n')[^1].Trim() : "."));
        }
    }

    private Process Start(IEnumerable<string> arguments, bool redirectOutput)
    {
        var startInfo = new ProcessStartInfo(_ffmpegPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
            RedirectStandardOutput = redirectOutput,
        };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        var process = Process.Start(startInfo) ?? throw new IOException("ffmpeg could not be started.");
        ChildProcessContainment.Contain(process);
        return process;
    }

    private static string Seconds(TimeSpan time) => time.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>A path written as a filter option: forward slashes, with ':' and quotes escaped.</summary>
    private static string EscapeFilterPath(string path) =>
        "'" + path.Replace('\\', '/').Replace("'", @"'\''", StringComparison.Ordinal).Replace(":", "\\:", StringComparison.Ordinal) + "'";

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    [GeneratedRegex(@"Duration: (?<value>\d+:\d{2}:\d{2}(\.\d+)?)")]
    private static partial Regex DurationPattern();

    [GeneratedRegex(@"Stream #\d+:\d+.*?: Video: .*?, (?<width>\d{2,5})x(?<height>\d{2,5})")]
    private static partial Regex VideoSizePattern();
}
