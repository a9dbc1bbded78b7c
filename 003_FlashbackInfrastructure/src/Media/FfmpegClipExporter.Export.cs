using System.Diagnostics;
using System.Globalization;
using System.Text;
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
                ?? (await ProbeAsync(path, cancellationToken).ConfigureAwait(false))?.Duration,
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
        var source = await ProbeAsync(sourcePath, cancellationToken).ConfigureAwait(false);
        string? subtitlePath = null;
        if (inputOverlay is { IsUsable: true } && source is { Width: > 0, Height: > 0 })
        {
            var script = CreateOverlaySubtitle(inputOverlay, start, length, (double)source.Width / source.Height);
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
                "-loglevel", "error", "-y",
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
            var outcome = await FfmpegProcess.RunAsync(_ffmpegPath, arguments, Timeout.InfiniteTimeSpan, cancellationToken, line =>
            {
                if (progress is not null && line.StartsWith("out_time_us=", StringComparison.Ordinal)
                    && long.TryParse(line.AsSpan("out_time_us=".Length), CultureInfo.InvariantCulture, out var microseconds))
                {
                    progress.Report(Math.Clamp(microseconds * 10.0 / length.Ticks, 0, 1));
                }
            }).ConfigureAwait(false);
            if (outcome.ExitCode != 0)
            {
                throw new IOException("ffmpeg could not export the clip: " + outcome.LastError);
            }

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

    /// <summary>What ffmpeg reads of a file: its length and first video stream; null when it reads no length.</summary>
    private async Task<EditorClipInspection?> ProbeAsync(string path, CancellationToken cancellationToken) =>
        EditorClipInspection.Parse(path, (await FfmpegProcess.RunAsync(_ffmpegPath, ["-i", path], TimeSpan.FromSeconds(30), cancellationToken)
            .ConfigureAwait(false)).Errors, requireVideo: false);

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
}
