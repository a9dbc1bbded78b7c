namespace Flashback.Core.Services;

/// <summary>
/// Start and End left null mean the clip is not trimmed at that end.
/// </summary>
public sealed record MontageInput(
    string Path,
    TimeSpan? Start = null,
    TimeSpan? End = null,
    double Volume = 1.0,
    bool Muted = false);

public sealed record MontageMusic(string Path)
{
    public double Volume { get; init; } = 1.0;
    public TimeSpan Offset { get; init; }
    public TimeSpan FadeIn { get; init; }
    public TimeSpan FadeOut { get; init; }
    /// <summary>
    /// The soundtrack loops unless this is turned off.
    /// </summary>
    public bool Loop { get; init; } = true;
}

public sealed record MontageRequest(
    IReadOnlyList<MontageInput> Inputs,
    string OutputPath,
    int Width,
    int Height,
    int FramesPerSecond)
{
    /// <summary>
    /// A bare path list becomes untrimmed inputs at full volume, and a null list throws before the
    /// primary constructor runs.
    /// </summary>
    public MontageRequest(
        IReadOnlyList<string> inputPaths,
        string outputPath,
        int width,
        int height,
        int framesPerSecond)
        : this(
            (inputPaths ?? throw new ArgumentNullException(nameof(inputPaths)))
                .Select(path => new MontageInput(path))
                .ToArray(),
            outputPath,
            width,
            height,
            framesPerSecond)
    {
    }

    /// <summary>
    /// A request serialised before per-clip trims existed carries a bare path list.
    /// </summary>
    public IReadOnlyList<string> InputPaths =>
        Inputs.Select(input => input.Path).ToArray();

    /// <summary>
    /// Zero width and height instruct the renderer to take the frame size of the first
    /// clip, so a montage matches what the player was recorded at.
    /// </summary>
    public bool MatchesFirstClip => Width == 0 && Height == 0;

    public MontageMusic? Music { get; init; }
    public TimeSpan FadeIn { get; init; }
    public TimeSpan FadeOut { get; init; }
    public TimeSpan Crossfade { get; init; }
}

public sealed record MontageResult(string OutputPath, TimeSpan Duration, long SizeBytes);

public static class MontageLimits
{
    public const int MinimumInputs = 2;
    public const int MaximumInputs = 20;
    public const int MaximumWidth = 2560;
    public const int MaximumHeight = 1440;
    /// <summary>NVENC rejects frames narrower than its minimum encoder size.</summary>
    public const int MinimumDimension = 128;
    public const int MinimumFramesPerSecond = 24;
    public const int MaximumFramesPerSecond = 60;
    public static readonly TimeSpan MaximumTotalDuration = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan MinimumClipDuration = TimeSpan.FromMilliseconds(100);
    public static readonly TimeSpan MaximumFade = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan MaximumCrossfade = TimeSpan.FromSeconds(1);
    public const double MaximumVolume = 2.0;

    /// <summary>
    /// The audio formats a montage will accept as a soundtrack.
    /// </summary>
    public static IReadOnlyCollection<string> MusicExtensions { get; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mp3", ".m4a", ".aac", ".wav", ".flac", ".ogg", ".opus",
        };

    /// <summary>
    /// Matching uses only the file extension, without regard to case, so "song.MP3" is accepted;
    /// null, empty or blank paths are rejected.
    /// </summary>
    public static bool IsSupportedMusic(string path) =>
        !string.IsNullOrWhiteSpace(path) &&
        MusicExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Inputs of differing frame size must be scaled into one canvas, or the xfade filter
    /// rejects the graph outright. The first clip is the reference: its frame is kept, and
    /// every other clip is scaled to fit within that frame rather than stretched. Both
    /// dimensions are forced even, as H.264 with 4:2:0 chroma requires.
    /// </summary>
    public static (int Width, int Height) MatchFirstClip(int sourceWidth, int sourceHeight)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sourceWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sourceHeight);

        // The fit factor never exceeds 1, so small clips are never upscaled; a 3840x2160 source
        // scales by 2/3 to 2560x1440.
        var fit = Math.Min(1.0, Math.Min(
            (double)MaximumWidth / sourceWidth,
            (double)MaximumHeight / sourceHeight));

        var width = RoundDownToEven(sourceWidth * fit);
        var height = RoundDownToEven(sourceHeight * fit);

        // A very tall recording must not scale down to a frame narrower than the encoder accepts.
        return (Math.Max(MinimumDimension, width), Math.Max(MinimumDimension, height));
    }

    private static int RoundDownToEven(double value)
    {
        // Tiny epsilons keep a value like 127.99999999996 from rounding the wrong way.
        var rounded = (int)Math.Floor(value + 1e-9);
        // Subtracting the remainder of 2 drops an odd value by one, so 719 becomes 718.
        return rounded - rounded % 2;
    }

    /// <summary>
    /// The size must already be even and within both bounds; an odd 1279 width is rejected rather
    /// than corrected.
    /// </summary>
    public static bool IsSupportedSize(int width, int height) =>
        width % 2 == 0 &&
        height % 2 == 0 &&
        width >= MinimumDimension &&
        height is >= MinimumDimension and <= MaximumHeight &&
        width <= MaximumWidth;

    public static bool IsSupportedFrameRate(int framesPerSecond) =>
        framesPerSecond is >= MinimumFramesPerSecond and <= MaximumFramesPerSecond;

    /// <summary>
    /// Picks a crossfade length that cannot overrun any clip. A clip must contribute more
    /// frames than the fade it loses to its neighbour, so the fade is shortened, or
    /// disabled, for clips the user has trimmed down to a few frames. Returns the frame
    /// count of each fade and the length the joined montage will actually have.
    /// </summary>
    public static (int CrossfadeFrames, IReadOnlyList<int> ClipFrames, TimeSpan Duration) PlanJoins(
        IReadOnlyList<TimeSpan> clipDurations,
        int framesPerSecond,
        TimeSpan crossfade)
    {
        ArgumentNullException.ThrowIfNull(clipDurations);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(framesPerSecond);

        // The untrimmed sum is kept for every early return, so callers get a duration even when
        // fades are disabled.
        var full = TimeSpan.Zero;
        foreach (var duration in clipDurations)
        {
            full += duration;
        }

        // With no crossfade or no clips the duration is the plain sum of the clip lengths, and no
        // per-clip frame counts are produced.
        if (crossfade <= TimeSpan.Zero || clipDurations.Count == 0)
        {
            return (0, Array.Empty<int>(), full);
        }

        var clipFrames = new int[clipDurations.Count];
        for (var index = 0; index < clipFrames.Length; index++)
        {
            // Each clip's length is rounded to whole frames at the output rate, never below one;
            // at 30 fps a 0.1 s clip becomes 3 frames and 0.05 s rounds 1.5 up to 2.
            clipFrames[index] = Math.Max(
                1,
                (int)Math.Round(
                    clipDurations[index].TotalSeconds * framesPerSecond,
                    MidpointRounding.AwayFromZero));
        }

        // A fade longer than half of every clip leaves nothing without one.
        var maximumFadeFrames = (clipFrames.Min() - 1) / 2;
        // Half-frame values round up: a 0.25 s crossfade at 30 fps is 7.5 frames and becomes 8.
        var requestedFrames = (int)Math.Round(
            crossfade.TotalSeconds * framesPerSecond,
            MidpointRounding.AwayFromZero);
        var fadeFrames = Math.Min(requestedFrames, maximumFadeFrames);

        // A one-frame fade is treated as none, and the empty frame list signals that clips are
        // joined end to end.
        if (fadeFrames < 2)
        {
            return (0, Array.Empty<int>(), full);
        }

        // Every join overlaps its neighbours by the fade, so three clips of 90 frames with an
        // 8-frame fade give 270 - 2 * 8 = 254 frames, about 8.47 s at 30 fps.
        var total = clipFrames.Sum() - (clipFrames.Length - 1) * fadeFrames;
        return (fadeFrames, clipFrames, TimeSpan.FromSeconds((double)total / framesPerSecond));
    }
}
