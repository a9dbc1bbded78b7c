/*
 * Nests two records in the exporter: an audio part's path, seek offset and frame count, and a
 * start-to-end range with a pressed flag.
 */
using Flashback.Core.Models;

namespace Flashback.Infrastructure.Media;

public sealed partial class FfmpegClipExporter
{
    internal sealed record MixedAudioPart(
        string Path,
        TimeSpan Seek,
        long Frames);

    private readonly record struct KeyState(int Start, int End, bool Pressed);
}
