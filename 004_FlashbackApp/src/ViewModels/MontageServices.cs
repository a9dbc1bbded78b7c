using System.Windows.Media.Imaging;
using Flashback.App.Windows;
using Flashback.Core.Services;
using Flashback.Infrastructure.Logging;
using Flashback.Infrastructure.Media;

namespace Flashback.App.ViewModels;

/// <summary>One crossfade choice.</summary>
/// <param name="Label">Shown in the list, such as "0.5 s".</param>
/// <param name="Seconds">The overlap between neighbouring clips; zero means no fade.</param>
public sealed record MontageCrossfadeOption(string Label, double Seconds)
{
    /// <summary>True when the option means "No fade" rather than a real overlap.</summary>
    public bool IsOff => Seconds <= 0;

    /// <summary>
    /// Returning the label lets the option be bound straight into a list without a display
    /// template.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>One frame-rate choice.</summary>
/// <param name="Label">Shown in the list, such as "60 fps".</param>
/// <param name="FramesPerSecond">The value handed to FFmpeg.</param>
public sealed record MontageFrameRateOption(string Label, int FramesPerSecond)
{
    public override string ToString() => Label;
}

/// <summary>
/// The seams the montage window reaches the app through. Immutable, so tests can swap every one
/// without touching the window.
/// </summary>
public sealed class MontageServices
{
    /// <summary>Builds the montage back end.</summary>
    public required Func<IMontageExporter?> CreateExporter { get; init; }

    /// <summary>
    /// Probes a video's length, or null when Flashback has no video tools or the file can't be read.
    /// </summary>
    public required Func<string, CancellationToken, Task<TimeSpan?>> ProbeDurationAsync { get; init; }

    /// <summary>
    /// Loads a storyboard image for a clip of the given length, or null when no tools are found or
    /// no storyboard could be extracted.
    /// </summary>
    public Func<string, TimeSpan, CancellationToken, Task<BitmapSource?>>? LoadStoryboardAsync { get; init; }

    /// <summary>
    /// Prepares a clip for the editor window's video surface. Null when no tools are found.
    /// </summary>
    public Func<string, CancellationToken, Task<EditorPlaybackMedia?>>? PreparePlaybackAsync { get; init; }

    /// <summary>
    /// Writes an entry to the app log.
    /// </summary>
    public Func<string, string, Exception?, Task>? LogAsync
    {
        get;
        init;
    }

    /// <summary>
    /// Probes the length of the montage's music. Throws when Flashback has no video tools.
    /// </summary>
    public Func<string, CancellationToken, Task<TimeSpan>>? ProbeMusicDurationAsync { get; init; }

    /// <summary>
    /// Every service looks for the tools on each call rather than once, so tools found or lost
    /// after the window opens are picked up on the next use.
    /// </summary>
    internal static MontageServices CreateDefault(AppLog log) => new()
    {
        CreateExporter = () =>
        {
            // With no tools the factory yields null instead of throwing, so the window can report
            // missing tools without catching an exception.
            var tools = FfmpegLocator.Find();
            return tools is null ? null : new FfmpegMontageExporter(tools);
        },

        ProbeDurationAsync = async (path, cancellationToken) =>
        {
            var tools = FfmpegLocator.Find();
            return tools is null
                ? null
                : await new FfmpegClipExporter(tools).ProbeVideoLengthAsync(path, cancellationToken);
        },

        PreparePlaybackAsync = async (path, cancellationToken) =>
        {
            var tools = FfmpegLocator.Find();
            return tools is null
                ? null
                : await EditorPlaybackMedia.PrepareAsync(tools, path, cancellationToken);
        },

        LogAsync = (level, message, exception) => log.WriteAsync(level, message, exception),
        ProbeMusicDurationAsync = async (path, cancellationToken) =>
        {
            // Unlike the other probes this one throws when no tools are found, because a null
            // length would give no reason why the music could not be used.
            var tools = FfmpegLocator.Find();
            if (tools is null)
            {
                throw new FileNotFoundException("Flashback's video tools are missing. Reinstall Flashback and try again.");
            }

            return await new FfmpegMontageExporter(tools).ProbeMusicDurationAsync(path, cancellationToken);
        },
        LoadStoryboardAsync = async (path, duration, cancellationToken) =>
        {
            var tools = FfmpegLocator.Find();
            if (tools is null)
            {
                return null;
            }

            // The storyboard is asked for ten frames spread over the given duration.
            var bytes = await new FfmpegClipExporter(tools).ExtractStoryboardAsync(path, duration, 10, cancellationToken);
            // Null bytes mean no storyboard could be extracted, which is passed on as null rather
            // than as an empty image.
            return bytes is null ? null : VideoThumbnail.DecodeThumbnail(bytes);
        },
    };
}
