/*
 * An NAudio wave input that also reports the UTC time its timeline started.
 */
using NAudio.Wave;

namespace Flashback.Infrastructure.Media;

internal interface ITimestampAlignedWaveCapture : IWaveIn, IDisposable
{
    DateTimeOffset TimelineStartedAtUtc { get; }
}
