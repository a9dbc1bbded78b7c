/*
 * Exposes a source's audio continuity counters through one read-only property.
 */
using Flashback.Core.Models;

namespace Flashback.Infrastructure.Media;

internal interface IAudioContinuitySource
{
    AudioContinuityCounters Continuity { get; }
}
