/*
 * Immutable description of a montage export: ordered segments, frame size, rate, duration, bitrate
 * and output path, plus optional crossfade, fade and music settings.
 */
using Flashback.Core.Models;

namespace Flashback.Infrastructure.Media;

internal sealed record MontagePlan(
    IReadOnlyList<MontageSegment> Segments,
    int Width,
    int Height,
    int FramesPerSecond,
    TimeSpan TotalDuration,
    long VideoBitrate,
    string OutputPath)
{
    public int CrossfadeFrames { get; init; }
    public TimeSpan FadeIn { get; init; }
    public TimeSpan FadeOut { get; init; }
    public MontageMusicPlan? Music { get; init; }
}
