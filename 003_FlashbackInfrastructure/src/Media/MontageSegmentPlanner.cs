using Flashback.Core;

namespace Flashback.Infrastructure.Media;

internal sealed record MontageAudioStream(string Label);

/// <summary>
/// DisplayWidth scales only the width by SampleAspectRatio and keeps at least 1. For example, a
/// 720-wide clip with ratio 1.185 displays 853 wide. Ratios within 0.0001 of 1 count as square, so
/// the width stays unchanged.
/// </summary>
internal sealed record MontageSourceMedia(
    string Path,
    TimeSpan Duration,
    int Width,
    int Height,
    IReadOnlyList<MontageAudioStream> AudioStreams,
    long? VideoBitrate,
    int VideoStream = 0,
    double SampleAspectRatio = 1.0)
{
    /// True when the video is stored at a resolution whose pixels aren't square, so it needs stretching back.
    public bool HasNonSquarePixels => Math.Abs(SampleAspectRatio - 1.0) > 0.0001;

    /// The resolution the clip plays at, once its pixels are stretched back to square.
    public int DisplayWidth => HasNonSquarePixels
        ? Math.Max(1, (int)Math.Round(Width * SampleAspectRatio))
        : Width;
}

/// <summary>
/// FrameCount defaults to 0 and Volume defaults to 1.0. AudioStreams holds indexes of the source's
/// audio streams to keep.
/// </summary>
internal sealed record MontageSegment(
    string Path,
    TimeSpan Start,
    TimeSpan Duration,
    IReadOnlyList<int> AudioStreams,
    int VideoStream = 0,
    double Volume = 1.0,
    int FrameCount = 0,
    bool StretchesPixels = false);

internal sealed record MontageMusicMedia(string Path, TimeSpan Duration);

internal sealed record MontageMusicPlan(
    string Path,
    TimeSpan Offset,
    TimeSpan Heard,
    double Volume,
    TimeSpan FadeIn,
    TimeSpan FadeOut,
    bool Loop);
