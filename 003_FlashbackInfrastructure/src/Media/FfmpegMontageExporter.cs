/*
 * Joins several trimmed clips into one H.264 MP4 in a single FFmpeg run. ExportAsync checks the
 * request, inspects every clip and the optional song, and hands them to Plan, which fixes each
 * trim, frame count, crossfade, fade and the song's span before FFmpeg starts. BuildArguments
 * turns that plan into one input per clip plus the song. BuildFilterGraph brings every clip to one
 * size, rate and audio format, joins them, fades the ends and mixes the song under the clips. The
 * output is written to a working path and moved into place without replacing an existing file.
 */
using System.Globalization;
using Flashback.Core.Services;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Joins trimmed clips into one H.264 MP4 with FFmpeg: every clip scaled into one frame size and
/// rate, joined end to end or with crossfades, faded in and out, and a song mixed under the
/// clips' own sound. The clips themselves are only read.
/// </summary>
public sealed class FfmpegMontageExporter : IMontageExporter
{
    /// <summary>
    /// Every audio chain, the silence for soundless clips and the output use this rate, so mixes
    /// and crossfades join like with like.
    /// </summary>
    private const int SampleRate = 48_000;
    /// <summary>
    /// Bounds for the rate Plan estimates from frame size and frame rate.
    /// </summary>
    private const long MinimumVideoBitrate = 2_000_000;
    private const long MaximumVideoBitrate = 40_000_000;

    private readonly string _ffmpegPath;

    public FfmpegMontageExporter(string ffmpegPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ffmpegPath);
        _ffmpegPath = ffmpegPath;
    }

    /// <summary>The length of a song. Throws with a sentence for the person when it can't be used.</summary>
    public async Task<TimeSpan> ProbeMusicDurationAsync(string path, CancellationToken cancellationToken)
    {
        var song = await ReadMusicAsync(path, cancellationToken).ConfigureAwait(false);
        return song.Duration;
    }

    public async Task<MontageResult> ExportAsync(
        MontageRequest request,
        IProgress<double> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(progress);
        // Validation runs before any clip is inspected, so a missing file or an unsupported
        // setting fails without starting FFmpeg.
        Validate(request);

        // Kept in the order of request.Inputs; Plan pairs each input with the source at the same
        // index.
        var sources = new List<MontageSourceMedia>(request.Inputs.Count);
        foreach (var input in request.Inputs)
        {
            var inspection = await EditorPlaybackMedia.InspectAsync(_ffmpegPath, input.Path, cancellationToken).ConfigureAwait(false);
            sources.Add(new MontageSourceMedia(
                inspection.Path,
                inspection.Duration,
                inspection.Width,
                inspection.Height,
                Enumerable.Range(0, inspection.AudioStreams)
                    .Select(index => new MontageAudioStream("a:" + index.ToString(CultureInfo.InvariantCulture)))
                    .ToArray(),
                inspection.VideoBitrate,
                inspection.VideoStream,
                inspection.SampleAspectRatio));
        }

        var music = request.Music is null
            ? null
            : await ReadMusicAsync(request.Music.Path, cancellationToken).ConfigureAwait(false);
        var outputPath = Path.GetFullPath(request.OutputPath);
        var plan = Plan(request, sources, music, outputPath);

        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        var working = ExportDestination.CreateWorkingFilePath(outputPath, "montage");
        try
        {
            // Ticks are 100 ns, so dividing by ten gives microseconds, the unit FFmpeg reports;
            // the floor of one keeps a zero length from dividing by zero.
            var totalMicroseconds = Math.Max(1, plan.TotalDuration.Ticks / 10);
            progress.Report(0);
            var outcome = await FfmpegProcess.RunAsync(
                _ffmpegPath,
                BuildArguments(plan, working),
                Timeout.InfiniteTimeSpan,
                cancellationToken,
                line =>
                {
                    // -progress reports the written time in microseconds as out_time_us (older
                    // builds call the same number out_time_ms).
                    var separator = line.IndexOf('=');
                    if (separator > 0
                        && line[..separator] is "out_time_us" or "out_time_ms"
                        && long.TryParse(line[(separator + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var written))
                    {
                        // For a 60-second montage, out_time_us=30000000 reports 0.5.
                        progress.Report(Math.Clamp(written / (double)totalMicroseconds, 0, 1));
                    }
                }).ConfigureAwait(false);
            // A nonzero exit or a missing output both fail the export with FFmpeg's last error.
            if (outcome.ExitCode != 0 || !File.Exists(working))
            {
                throw new InvalidOperationException("FFmpeg could not make the montage: " + outcome.LastError);
            }

            // The result carries the path MoveIntoPlace returns and the size read from that file.
            var finalPath = ExportDestination.MoveIntoPlace(working, outputPath, replaceExisting: false);
            progress.Report(1);
            return new MontageResult(finalPath, plan.TotalDuration, new FileInfo(finalPath).Length);
        }
        finally
        {
            // Only a working file still present is deleted, such as one left by a failed or
            // cancelled run.
            if (File.Exists(working))
            {
                try
                {
                    File.Delete(working);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A partial file left behind is swept with the other abandoned working files.
                }
            }
        }
    }

    /// <summary>
    /// Checks the request against MontageLimits: the clip count, and the frame size unless the
    /// first clip's size is wanted. It also checks the frame rate, that every clip file exists, and
    /// that the song's file is one that can be used.
    /// </summary>
    private static void Validate(MontageRequest request)
    {
        if (request.Inputs.Count is < MontageLimits.MinimumInputs or > MontageLimits.MaximumInputs)
        {
            throw new InvalidOperationException(
                $"A montage joins {MontageLimits.MinimumInputs} to {MontageLimits.MaximumInputs} clips.");
        }

        if (!request.MatchesFirstClip && !MontageLimits.IsSupportedSize(request.Width, request.Height))
        {
            throw new InvalidOperationException("That montage size isn't supported. Choose 720p, 1080p or the first clip's size.");
        }

        if (!MontageLimits.IsSupportedFrameRate(request.FramesPerSecond))
        {
            throw new InvalidOperationException("That frame rate isn't supported. Choose 30 or 60 FPS.");
        }

        foreach (var input in request.Inputs)
        {
            if (!File.Exists(input.Path))
            {
                throw new FileNotFoundException($"{Path.GetFileName(input.Path)} was moved or deleted.", input.Path);
            }
        }

        if (request.Music is { } music && !MontageLimits.IsSupportedMusic(music.Path))
        {
            throw new InvalidOperationException(Path.GetFileName(music.Path) + " can't be used as music.");
        }
    }

    /// <summary>
    /// requireVideo is false so a plain audio file can serve; a song with no sound or no positive
    /// length is refused.
    /// </summary>
    private async Task<MontageMusicMedia> ReadMusicAsync(string path, CancellationToken cancellationToken)
    {
        if (!MontageLimits.IsSupportedMusic(path))
        {
            throw new InvalidOperationException(Path.GetFileName(path) + " can't be used as music.");
        }

        var song = await EditorClipInspection.ReadAsync(_ffmpegPath, path, requireVideo: false, cancellationToken).ConfigureAwait(false);
        if (!song.HasAudio || song.Duration <= TimeSpan.Zero)
        {
            throw new InvalidOperationException(Path.GetFileName(path) + " has no sound Flashback can use.");
        }

        return new MontageMusicMedia(song.Path, song.Duration);
    }

    /// <summary>
    /// Decides every length before FFmpeg runs: each clip's trim inside its own length, the frame
    /// size, the crossfade each join can afford, the fades, and how much of the song is heard.
    /// </summary>
    internal static MontagePlan Plan(
        MontageRequest request,
        IReadOnlyList<MontageSourceMedia> sources,
        MontageMusicMedia? music,
        string outputPath)
    {
        var lengths = new TimeSpan[sources.Count];
        var segments = new List<MontageSegment>(sources.Count);
        for (var index = 0; index < sources.Count; index++)
        {
            var input = request.Inputs[index];
            var source = sources[index];
            // Each trim is clamped into its clip: a missing start is 0, a missing end is the
            // clip's end, and the end never comes before the start. A 20-second clip with a start
            // of 25 s becomes a 0-second trim, which fails the minimum-length check.
            var start = Clamp(input.Start ?? TimeSpan.Zero, TimeSpan.Zero, source.Duration);
            var end = Clamp(input.End ?? source.Duration, start, source.Duration);
            lengths[index] = end - start;
            if (lengths[index] < MontageLimits.MinimumClipDuration)
            {
                throw new InvalidOperationException($"{Path.GetFileName(source.Path)} is trimmed too short to use.");
            }

            // A muted clip gets no audio streams and so gets silence in the graph; a non-finite
            // volume counts as 1 before it is clamped between 0 and MaximumVolume.
            segments.Add(new MontageSegment(
                source.Path,
                start,
                lengths[index],
                input.Muted ? [] : Enumerable.Range(0, source.AudioStreams.Count).ToArray(),
                source.VideoStream,
                Math.Clamp(double.IsFinite(input.Volume) ? input.Volume : 1, 0, MontageLimits.MaximumVolume),
                StretchesPixels: source.HasNonSquarePixels));
        }

        var fps = request.FramesPerSecond;
        var crossfade = Clamp(request.Crossfade, TimeSpan.Zero, MontageLimits.MaximumCrossfade);
        var joins = MontageLimits.PlanJoins(lengths, fps, crossfade);
        for (var index = 0; index < segments.Count; index++)
        {
            // With crossfades the join planner's frame counts are used. Without them the length is
            // rounded to whole frames, halves away from zero, at least one: 2.55 s at 30 FPS is
            // 76.5, so 77 frames.
            var frames = joins.CrossfadeFrames > 0
                ? joins.ClipFrames[index]
                : Math.Max(1, (int)Math.Round(lengths[index].TotalSeconds * fps, MidpointRounding.AwayFromZero));
            segments[index] = segments[index] with { FrameCount = frames };
        }

        // Without crossfades the total is the frame sum over the rate: 75 and 77 frames at 30 FPS
        // give 152 / 30 ≈ 5.07 s.
        var total = joins.CrossfadeFrames > 0
            ? joins.Duration
            : TimeSpan.FromSeconds(segments.Sum(segment => segment.FrameCount) / (double)fps);
        if (total > MontageLimits.MaximumTotalDuration)
        {
            throw new InvalidOperationException(
                $"A montage can be up to {MontageLimits.MaximumTotalDuration.TotalMinutes:0} minutes. Trim or remove some clips.");
        }

        var (width, height) = request.MatchesFirstClip
            ? MontageLimits.MatchFirstClip(sources[0].DisplayWidth, sources[0].Height)
            : (request.Width, request.Height);
        // About 0.12 bits per pixel per frame, clamped to 2–40 Mb/s: 1920×1080 at 60 FPS gives
        // 14,929,920 bits per second, and 1280×720 at 30 FPS gives 3,317,760.
        var bitrate = Math.Clamp((long)(width * (double)height * fps * 0.12), MinimumVideoBitrate, MaximumVideoBitrate);
        // Each fade is held to half the total as well as to MaximumFade, so the fade in and the
        // fade out never overlap.
        var halfTotal = TimeSpan.FromTicks(total.Ticks / 2);
        return new MontagePlan(segments, width, height, fps, total, bitrate, outputPath)
        {
            CrossfadeFrames = joins.CrossfadeFrames,
            FadeIn = Clamp(request.FadeIn, TimeSpan.Zero, Min(MontageLimits.MaximumFade, halfTotal)),
            FadeOut = Clamp(request.FadeOut, TimeSpan.Zero, Min(MontageLimits.MaximumFade, halfTotal)),
            Music = music is null ? null : PlanMusic(request.Music!, music, total),
        };
    }

    /// <summary>
    /// A 180-second song with a 200-second offset starts at 179.5 s. A looped song is heard for the
    /// whole montage; otherwise for the shorter of the montage and what is left of the song. Each
    /// of its fades is held to half of what is heard.
    /// </summary>
    private static MontageMusicPlan PlanMusic(MontageMusic requested, MontageMusicMedia song, TimeSpan total)
    {
        // At least half a second of the song is left after its start, so something is heard.
        var offset = Clamp(requested.Offset, TimeSpan.Zero, Max(TimeSpan.Zero, song.Duration - TimeSpan.FromSeconds(0.5)));
        var heard = requested.Loop ? total : Min(total, song.Duration - offset);
        var half = TimeSpan.FromTicks(heard.Ticks / 2);
        return new MontageMusicPlan(
            song.Path,
            offset,
            heard,
            Math.Clamp(double.IsFinite(requested.Volume) ? requested.Volume : 1, 0, MontageLimits.MaximumVolume),
            Clamp(requested.FadeIn, TimeSpan.Zero, Min(MontageLimits.MaximumFade, half)),
            Clamp(requested.FadeOut, TimeSpan.Zero, Min(MontageLimits.MaximumFade, half)),
            requested.Loop);
    }

    /// <summary>FFmpeg's arguments for a plan: one input per clip, the song last, one filter graph.</summary>
    internal static IReadOnlyList<string> BuildArguments(MontagePlan plan, string workingPath)
    {
        // Input order fixes the indices the filter graph uses: clip i is input i, and the song is
        // input Segments.Count. -ss and -t before each -i read only the trimmed span.
        var arguments = new List<string> { "-y" };
        foreach (var segment in plan.Segments)
        {
            arguments.AddRange(["-ss", Seconds(segment.Start), "-t", Seconds(segment.Duration), "-i", segment.Path]);
        }

        if (plan.Music is { } music)
        {
            if (music.Loop)
            {
                // -stream_loop -1 repeats the song without end; the graph's atrim cuts it to the
                // planned length.
                arguments.AddRange(["-stream_loop", "-1"]);
            }

            arguments.AddRange(["-ss", Seconds(music.Offset), "-i", music.Path]);
        }

        var bitrate = plan.VideoBitrate.ToString(CultureInfo.InvariantCulture);
        // The graph's [vout] and [aout] are the only streams written; the rate may peak at 1.5
        // times the target, with a buffer of twice it.
        arguments.AddRange(
        [
            "-filter_complex", BuildFilterGraph(plan),
            "-map", "[vout]", "-map", "[aout]",
            "-c:v", "libx264", "-preset", "medium", "-b:v", bitrate,
            "-maxrate", (plan.VideoBitrate * 3 / 2).ToString(CultureInfo.InvariantCulture),
            "-bufsize", (plan.VideoBitrate * 2).ToString(CultureInfo.InvariantCulture),
            "-pix_fmt", "yuv420p", "-r", plan.FramesPerSecond.ToString(CultureInfo.InvariantCulture),
            "-c:a", "aac", "-b:a", "192k", "-ar", SampleRate.ToString(CultureInfo.InvariantCulture),
            "-movflags", "+faststart", "-progress", "pipe:1", "-nostats", "-f", "mp4", workingPath
        ]);
        return arguments;
    }

    /// <summary>
    /// Builds the graph in three stages: one video chain v{i} and one audio chain a{i} per clip,
    /// then the joins, then the fades and the song. Labels link the stages, and the parts are
    /// joined with semicolons.
    /// </summary>
    private static string BuildFilterGraph(MontagePlan plan)
    {
        var graph = new List<string>();
        var fps = plan.FramesPerSecond;
        var size = $"{plan.Width}:{plan.Height}";
        for (var index = 0; index < plan.Segments.Count; index++)
        {
            var segment = plan.Segments[index];
            // The audio length comes from the frame count, not the trim, so each clip's sound ends
            // with its last frame.
            var length = Seconds(TimeSpan.FromSeconds(segment.FrameCount / (double)fps));
            // Non-square pixels are stretched to their displayed width first, so the fit below
            // uses the shape a viewer sees.
            var stretch = segment.StretchesPixels ? "scale=iw*sar:ih," : string.Empty;
            // Each clip fits inside the frame with black bars, then is held on its last frame if it
            // comes up short, so every clip gives exactly its planned frame count.
            graph.Add($"[{index}:v:{segment.VideoStream}]{stretch}scale={size}:force_original_aspect_ratio=decrease," +
                      $"pad={size}:(ow-iw)/2:(oh-ih)/2:black,setsar=1,fps={fps},format=yuv420p," +
                      $"tpad=stop_mode=clone:stop_duration=1,trim=end_frame={segment.FrameCount},setpts=PTS-STARTPTS[v{index}]");
            var volume = segment.Volume.ToString("0.###", CultureInfo.InvariantCulture);
            var shape = $"aresample={SampleRate},aformat=sample_fmts=fltp:channel_layouts=stereo";
            // A soundless clip gets stereo silence of its length. A single stream is resampled,
            // set to stereo and to the clip's volume, padded with silence and cut to length.
            // Several streams are first mixed at full level with normalize=0, running as long as
            // the longest.
            graph.Add(segment.AudioStreams.Count switch
            {
                0 => $"anullsrc=r={SampleRate}:cl=stereo,atrim=end={length}[a{index}]",
                1 => $"[{index}:a:{segment.AudioStreams[0]}]{shape},volume={volume},apad,atrim=end={length},asetpts=PTS-STARTPTS[a{index}]",
                var count => string.Concat(segment.AudioStreams.Select(stream => $"[{index}:a:{stream}]")) +
                             $"amix=inputs={count}:duration=longest:normalize=0,{shape},volume={volume},apad,atrim=end={length},asetpts=PTS-STARTPTS[a{index}]",
            });
        }

        string video, audio;
        if (plan.CrossfadeFrames > 0)
        {
            var fade = TimeSpan.FromSeconds(plan.CrossfadeFrames / (double)fps);
            video = "v0";
            audio = "a0";
            // Clips of 150, 120 and 90 frames at 30 FPS with a 15-frame crossfade join at 4.5 s
            // and then 8.0 s, and end at 330 frames, 11 s.
            var elapsedFrames = plan.Segments[0].FrameCount;
            for (var index = 1; index < plan.Segments.Count; index++)
            {
                // Each join starts where the joined video so far ends, less the overlap.
                var offset = TimeSpan.FromSeconds((elapsedFrames - plan.CrossfadeFrames) / (double)fps);
                graph.Add($"[{video}][v{index}]xfade=transition=fade:duration={Seconds(fade)}:offset={Seconds(offset)}[x{index}]");
                // The sound crosses over for the same time as the picture, with triangular curves
                // on both sides.
                graph.Add($"[{audio}][a{index}]acrossfade=d={Seconds(fade)}:c1=tri:c2=tri[y{index}]");
                video = "x" + index.ToString(CultureInfo.InvariantCulture);
                audio = "y" + index.ToString(CultureInfo.InvariantCulture);
                elapsedFrames += plan.Segments[index].FrameCount - plan.CrossfadeFrames;
            }
        }
        else
        {
            // concat takes each clip's video and audio side by side, in clip order.
            var pairs = string.Concat(Enumerable.Range(0, plan.Segments.Count).Select(index => $"[v{index}][a{index}]"));
            graph.Add($"{pairs}concat=n={plan.Segments.Count}:v=1:a=1[vj][aj]");
            video = "vj";
            audio = "aj";
        }

        var total = plan.TotalDuration;
        // Fades returns an empty string when there are no fades, so null and anull end the chain
        // in every case.
        graph.Add($"[{video}]{Fades("fade", plan.FadeIn, plan.FadeOut, total)}null[vout]");
        // Without a song the clips' faded sound is the output; with one it goes on to be mixed.
        var clipsAudio = plan.Music is null ? "aout" : "ac";
        graph.Add($"[{audio}]{Fades("afade", plan.FadeIn, plan.FadeOut, total)}anull[{clipsAudio}]");
        if (plan.Music is { } music)
        {
            var input = plan.Segments.Count;
            // The song is cut to the heard span, given the clips' sample format and layout, set to
            // its volume and faded over that span.
            graph.Add($"[{input}:a:0]atrim=end={Seconds(music.Heard)},asetpts=PTS-STARTPTS," +
                      $"aresample={SampleRate},aformat=sample_fmts=fltp:channel_layouts=stereo," +
                      $"volume={music.Volume.ToString("0.###", CultureInfo.InvariantCulture)}," +
                      $"{Fades("afade", music.FadeIn, music.FadeOut, music.Heard)}anull[music]");
            // The clips' sound sets the length: a song that ends early leaves them playing alone.
            graph.Add("[ac][music]amix=inputs=2:duration=first:normalize=0[aout]");
        }

        return string.Join(';', graph);
    }

    /// <summary>
    /// Each fade ends with a comma for the filter the caller appends; a fade out starts its length
    /// before the end, so a 2-second fade out over 60 s starts at 58.
    /// </summary>
    private static string Fades(string filter, TimeSpan fadeIn, TimeSpan fadeOut, TimeSpan length)
    {
        var fades = string.Empty;
        if (fadeIn > TimeSpan.Zero)
        {
            fades += $"{filter}=t=in:st=0:d={Seconds(fadeIn)},";
        }

        if (fadeOut > TimeSpan.Zero)
        {
            fades += $"{filter}=t=out:st={Seconds(length - fadeOut)}:d={Seconds(fadeOut)},";
        }

        return fades;
    }

    /// <summary>
    /// Negative values become 0, and up to six decimals are written in the invariant culture, so
    /// 1.5 s is written 1.5.
    /// </summary>
    private static string Seconds(TimeSpan value)
        => Math.Max(0, value.TotalSeconds).ToString("0.######", CultureInfo.InvariantCulture);

    private static TimeSpan Clamp(TimeSpan value, TimeSpan minimum, TimeSpan maximum)
        => value < minimum ? minimum : value > maximum ? maximum : value;

    private static TimeSpan Min(TimeSpan first, TimeSpan second) => first < second ? first : second;

    private static TimeSpan Max(TimeSpan first, TimeSpan second) => first > second ? first : second;
}
