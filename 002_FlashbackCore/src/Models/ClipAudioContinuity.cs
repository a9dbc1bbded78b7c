/*
 * Pairs microphone and system-audio counters with covered time; a null counter set counts as
 * valid.
 */
namespace Flashback.Core.Models;

public sealed record ClipAudioContinuity(
    AudioContinuityCounters Microphone,
    AudioContinuityCounters SystemAudio,
    TimeSpan CoveredDuration)
{
    public bool IsValid =>
        CoveredDuration >= TimeSpan.Zero &&
        (Microphone?.IsValid ?? true) &&
        (SystemAudio?.IsValid ?? true);
}
