/*
 * Makes a copy of a trimmed clip that fits a Discord upload target. CompressForDiscordAsync
 * inspects the source and clamps the trim to it. A whole clip that is already small enough goes
 * through CopyAsItIs. Anything else is encoded, with an optional overlay script written to a
 * temporary .ass file first. Each encoder in turn gets several runs: PlanDiscordCopy turns the
 * current bit budget into rates, size and frame rate, DiscordArguments turns that plan into FFmpeg
 * arguments, and ReportProgress maps FFmpeg's progress lines onto the caller's bar. A copy that is
 * still too large lowers the budget for the next run.
 */
using System.Globalization;
using System.Text;
using Flashback.Core.Models;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Copies of a clip sized for a Discord upload: the bits the limit leaves per second are split
/// between sound and picture (<see cref="DiscordCompressionBudget"/>), the picture is made as
/// small and smooth as that rate carries well, and a copy that still comes out too large is made
/// again at a lower rate.
/// </summary>
public sealed partial class FfmpegClipExporter
{
    /// <summary>
    /// Runs allowed per encoder; only on the last one may a copy between TargetBytes and
    /// MaximumBytes be kept.
    /// </summary>
    private const int MaximumSizeAttempts = 3;

    /// <summary>The encoders tried for the smaller-file choice, most efficient first; H.264 always works.</summary>
    private static readonly (string Encoder, string Codec, double Efficiency)[] EfficientEncoders =
    [
        ("av1_nvenc", "AV1", DiscordCompressionBudget.Av1Efficiency),
        ("av1_qsv", "AV1", DiscordCompressionBudget.Av1Efficiency),
        ("av1_amf", "AV1", DiscordCompressionBudget.Av1Efficiency),
        ("hevc_nvenc", "HEVC", DiscordCompressionBudget.HevcEfficiency),
        ("hevc_qsv", "HEVC", DiscordCompressionBudget.HevcEfficiency),
        ("hevc_amf", "HEVC", DiscordCompressionBudget.HevcEfficiency),
    ];

    /// <summary>
    /// Last in either encoder list: when it fails, FFmpeg's error is thrown instead of moving on,
    /// and the search stops after it.
    /// </summary>
    private static readonly (string Encoder, string Codec, double Efficiency) CompatibleEncoder =
        ("libx264", "H.264", DiscordCompressionBudget.H264Efficiency);

    /// <summary>
    /// Saves the part of <paramref name="sourcePath"/> from <paramref name="start"/> to
    /// <paramref name="end"/> as a copy under <paramref name="target"/>'s limit. A whole clip
    /// already under the limit is copied as it is.
    /// </summary>
    public async Task<DiscordCompressionResult> CompressForDiscordAsync(
        string sourcePath,
        string destination,
        bool replaceExisting,
        TimeSpan start,
        TimeSpan end,
        DiscordUploadTarget target,
        DiscordCompressionCodec codec,
        InputOverlayTrack? inputOverlay = null,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);
        ArgumentNullException.ThrowIfNull(target);
        if (start < TimeSpan.Zero || end <= start)
        {
            throw new ArgumentOutOfRangeException(nameof(end), "The trim must end after it starts.");
        }

        var source = await EditorPlaybackMedia.InspectAsync(_ffmpegPath, sourcePath, cancellationToken).ConfigureAwait(false);
        // An end past the source is cut to its length; a start at or past that end then leaves a
        // length of zero or less, which the next check rejects.
        end = end < source.Duration ? end : source.Duration;
        var length = end - start;
        // The longest clip the target holds depends on whether the source has audio; a limit of 90
        // seconds shows in the message as 1:30.
        if (length <= TimeSpan.Zero || length.TotalSeconds > target.GetLongestFittingSeconds(source.HasAudio))
        {
            throw new InvalidOperationException(
                $"{target.Name} takes clips up to {TimeSpan.FromSeconds(target.GetLongestFittingSeconds(source.HasAudio)):m\\:ss} long at this size. Trim the clip and try again.");
        }

        var overlay = inputOverlay is { IsUsable: true } ? inputOverlay : null;
        // Either end may miss the source's edge by up to 50 ms and still count as the whole clip,
        // so a start of 0.03 s still qualifies.
        var wholeClip = start < TimeSpan.FromSeconds(0.05) && end > source.Duration - TimeSpan.FromSeconds(0.05);
        // Only a whole clip with no overlay and a file no larger than TargetBytes skips encoding.
        if (wholeClip && overlay is null && new FileInfo(source.Path).Length <= target.TargetBytes)
        {
            return CopyAsItIs(source, destination, replaceExisting, progress);
        }

        string? subtitlePath = null;
        if (overlay is not null && source.Width > 0 && source.Height > 0)
        {
            // The ratio passed is the displayed shape: a 1440×1080 frame with a sample aspect
            // ratio of 4/3 gives 1440 × 4/3 / 1080 ≈ 1.78.
            var script = CreateOverlaySubtitle(overlay, start, length, source.Width * source.SampleAspectRatio / source.Height);
            if (script.Length > 0)
            {
                subtitlePath = Path.Combine(Path.GetTempPath(), "flashback-overlay-" + Guid.NewGuid().ToString("N") + ".ass");
                await File.WriteAllTextAsync(subtitlePath, script, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
            }
        }

        var working = ExportDestination.CreateWorkingFilePath(destination, "discord");
        try
        {
            // Encoders on a graphics card the recorder had to leave because it was busy come last.
            var encoders = codec == DiscordCompressionCodec.Efficient
                ? [.. (await HardwareEncoderPressure.Shared.OrderAsync([.. EfficientEncoders.Select(encoder => encoder.Encoder)], cancellationToken)
                        .ConfigureAwait(false)).Select(name => EfficientEncoders.First(encoder => encoder.Encoder == name)), CompatibleEncoder]
                : new[] { CompatibleEncoder };
            foreach (var encoder in encoders)
            {
                // Every encoder starts again from the target's full budget for this length, not
                // from the lower one a previous encoder reached.
                var budget = target.GetBudgetBitsPerSecond(length.TotalSeconds);
                for (var attempt = 1; attempt <= MaximumSizeAttempts; attempt++)
                {
                    // The plan is rebuilt on every run, so a lower budget can also lower the frame
                    // size and frame rate.
                    var plan = PlanDiscordCopy(source, budget, encoder.Efficiency);
                    // The time allowed grows with the clip: 5 minutes plus ten times its length,
                    // so a 60-second clip gets 15 minutes.
                    var outcome = await FfmpegProcess.RunAsync(
                        _ffmpegPath,
                        DiscordArguments(source, start, length, plan, encoder.Encoder, subtitlePath, working),
                        TimeSpan.FromMinutes(5) + length * 10,
                        cancellationToken,
                        line => ReportProgress(line, length, attempt, progress)).ConfigureAwait(false);
                    if (outcome.ExitCode != 0 || !File.Exists(working))
                    {
                        // A hardware encoder this PC lacks fails at once; the next one is tried.
                        if (encoder != CompatibleEncoder)
                        {
                            break;
                        }

                        throw new InvalidOperationException("FFmpeg could not make the Discord copy: " + outcome.LastError);
                    }

                    var size = new FileInfo(working).Length;
                    // With TargetBytes at 9,500,000 and MaximumBytes at 10,000,000, a
                    // 9,800,000-byte copy is encoded again after the first two runs but kept after
                    // the third.
                    if (size <= target.TargetBytes || (attempt == MaximumSizeAttempts && size <= target.MaximumBytes))
                    {
                        var written = ExportDestination.MoveIntoPlace(working, destination, replaceExisting);
                        progress?.Report(1);
                        return new DiscordCompressionResult(written, size, encoder.Codec, encoder.Encoder,
                            plan.Width, plan.Height, plan.FramesPerSecond, CopiedWithoutReencoding: false);
                    }

                    // Encoders overshoot a rate they are given; the next try asks for less in
                    // proportion, with a little more room.
                    budget = (long)(budget * (target.TargetBytes / (double)size) * 0.95);
                    // With a budget of 8,000,000 bits per second, TargetBytes of 10,000,000 and a
                    // 12,500,000-byte copy, the next run asks for 8,000,000 × 0.8 × 0.95 =
                    // 6,080,000. Once the budget drops below the lowest rate allowed for the
                    // source's sound, this encoder is given up.
                    if (budget < DiscordCompressionBudget.GetMinimumBitsPerSecond(source.HasAudio))
                    {
                        break;
                    }
                }

                // libx264 ends the search, so leaving its loop means every run was too large or
                // the budget fell too low.
                if (encoder == CompatibleEncoder)
                {
                    break;
                }
            }

            throw new InvalidOperationException($"The copy came out larger than {target.SizeLabel}. Trim the clip and try again.");
        }
        finally
        {
            TryDelete(working);
            if (subtitlePath is not null)
            {
                TryDelete(subtitlePath);
            }
        }
    }

    /// <summary>How a copy at <paramref name="totalBitsPerSecond"/> is made: the rates, the frame size and the frame rate.</summary>
    internal readonly record struct DiscordCopyPlan(long VideoBitsPerSecond, long AudioBitsPerSecond, int Width, int Height, double FramesPerSecond);

    /// <summary>
    /// With sound, GetAudioBitsPerSecond takes its share first and the video gets the rest. The
    /// video rate times the encoder's efficiency then caps the height and the frame rate, neither
    /// above the source's. Height is rounded down to even, and width follows the displayed aspect,
    /// rounded to even and at least 2. A 1920×1080 square-pixel source capped at 720 rows gives
    /// 1280×720. An unknown height counts as 1080 and an unknown frame rate as 60.
    /// </summary>
    internal static DiscordCopyPlan PlanDiscordCopy(EditorClipInspection source, long totalBitsPerSecond, double efficiency)
    {
        var audio = source.HasAudio ? DiscordCompressionBudget.GetAudioBitsPerSecond(totalBitsPerSecond) : 0;
        var video = DiscordCompressionBudget.GetVideoBitsPerSecond(totalBitsPerSecond, audio);
        var effective = video * efficiency;
        var sourceHeight = source.Height > 0 ? source.Height : 1080;
        var height = Math.Min(sourceHeight, DiscordCompressionBudget.GetMaximumHeight(effective)) / 2 * 2;
        var displayWidth = source.Width > 0 ? source.Width * source.SampleAspectRatio : height * 16 / 9.0;
        var width = Math.Max(2, (int)Math.Round(displayWidth * height / sourceHeight / 2) * 2);
        var sourceFps = source.FramesPerSecond > 0 ? source.FramesPerSecond : 60;
        var fps = Math.Min(sourceFps, DiscordCompressionBudget.GetMaximumFramesPerSecond(effective));
        return new DiscordCopyPlan(video, audio, width, height, fps);
    }

    /// <summary>
    /// Copies the source bytes to a working path and moves them into place, reporting the source's
    /// own codec, size and frame rate with the encoder named copy.
    /// </summary>
    private DiscordCompressionResult CopyAsItIs(EditorClipInspection source, string destination, bool replaceExisting, IProgress<double>? progress)
    {
        var working = ExportDestination.CreateWorkingFilePath(destination, "discord");
        try
        {
            File.Copy(source.Path, working);
            var written = ExportDestination.MoveIntoPlace(working, destination, replaceExisting);
            progress?.Report(1);
            return new DiscordCompressionResult(written, new FileInfo(written).Length, source.VideoCodec, "copy",
                source.Width, source.Height, source.FramesPerSecond, CopiedWithoutReencoding: true);
        }
        finally
        {
            TryDelete(working);
        }
    }

    /// <summary>
    /// The overlay is burnt in first, at the source's size, and only then is the frame scaled.
    /// setsar=1 follows because the planned width already includes the sample aspect ratio, so the
    /// pixels come out square.
    /// </summary>
    private static IEnumerable<string> DiscordArguments(
        EditorClipInspection source,
        TimeSpan start,
        TimeSpan length,
        DiscordCopyPlan plan,
        string encoder,
        string? subtitlePath,
        string working)
    {
        var filters = new List<string>();
        if (subtitlePath is not null)
        {
            filters.Add("ass=" + EscapeFilterPath(subtitlePath));
        }

        filters.Add($"scale={plan.Width}:{plan.Height}");
        filters.Add("setsar=1");
        filters.Add("fps=" + plan.FramesPerSecond.ToString("0.###", CultureInfo.InvariantCulture));
        filters.Add("format=yuv420p");
        var video = plan.VideoBitsPerSecond.ToString(CultureInfo.InvariantCulture);
        var arguments = new List<string>
        {
            "-y", "-ss", Seconds(start), "-i", source.Path, "-t", Seconds(length),
            "-map", "0:v:" + source.VideoStream.ToString(CultureInfo.InvariantCulture),
            "-vf", string.Join(',', filters),
            "-c:v", encoder, "-b:v", video, "-maxrate", video,
            "-bufsize", (plan.VideoBitsPerSecond * 2).ToString(CultureInfo.InvariantCulture),
        };
        if (encoder == "libx264")
        {
            arguments.AddRange(["-preset", "medium"]);
        }

        // With no planned audio rate no audio stream is mapped, so the copy is silent; otherwise
        // the first audio stream becomes stereo AAC.
        if (plan.AudioBitsPerSecond > 0)
        {
            arguments.AddRange(["-map", "0:a:0", "-c:a", "aac", "-ac", "2",
                "-b:a", plan.AudioBitsPerSecond.ToString(CultureInfo.InvariantCulture)]);
        }

        // -progress pipe:1 writes key=value lines to standard output for ReportProgress;
        // +faststart puts the MP4 index at the front of the file.
        arguments.AddRange(["-movflags", "+faststart", "-progress", "pipe:1", "-nostats", "-f", "mp4", working]);
        return arguments;
    }

    private static void ReportProgress(string line, TimeSpan length, int attempt, IProgress<double>? progress)
    {
        const string key = "out_time_us=";
        // out_time_us is in microseconds and TimeSpan ticks are 100 ns, hence the factor of ten.
        // 15,000,000 µs into a 30-second clip is 0.5, shown as 0.45 on the first run and 0.95 on
        // later ones.
        if (progress is not null && line.StartsWith(key, StringComparison.Ordinal)
            && long.TryParse(line.AsSpan(key.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var microseconds))
        {
            // A second try at a lower rate starts the bar again from where the first left it.
            var done = Math.Clamp(microseconds * 10.0 / Math.Max(1, length.Ticks), 0, 1);
            progress.Report(attempt == 1 ? done * 0.9 : 0.9 + done * 0.1);
        }
    }
}
