/*
 * Turns a clip's audio continuity counters into a microphone health verdict with a user-facing
 * summary. FromClip works through its outcomes in a fixed order: no result, not applicable,
 * attention for unplaced audio, and then healthy or attention by the dropout and loss limits.
 * RequiresAttention is the single threshold test, and both FromClip and HasValidShape use it, so a
 * record that FromClip builds always passes its own shape check.
 */
namespace Flashback.Core.Models;

public sealed record CaptureAudioContinuityHealth(
    CaptureHealthState MicrophoneState,
    long MicrophoneDropouts,
    TimeSpan MicrophoneAudioLost,
    long SystemAudioDropouts,
    string Summary)
{
    public static readonly TimeSpan AttentionAudioLost = TimeSpan.FromMilliseconds(100);

    public const int AttentionDropouts = 3;

    /// <summary>
    /// Either limit alone is enough. 3 dropouts with 0 ms lost needs attention, and so does 1
    /// dropout with 100 ms lost, but 2 dropouts with 99 ms lost does not.
    /// </summary>
    public static bool RequiresAttention(long dropouts, TimeSpan audioLost) =>
        dropouts >= AttentionDropouts || audioLost >= AttentionAudioLost;

    public static CaptureAudioContinuityHealth? FromClip(ClipAudioContinuity? continuity)
    {
        // No record is returned when nothing trustworthy can be judged, but system audio alone
        // still yields a NotApplicable record below.
        if (continuity is null
            || !continuity.IsValid
            || (continuity.Microphone is null && continuity.SystemAudio is null))
        {
            return null;
        }

        // System audio is only carried through as a count and never affects the microphone
        // verdict.
        long systemDropouts = continuity.SystemAudio?.DeviceDropouts ?? 0;
        AudioContinuityCounters? microphone = continuity.Microphone;

        if (microphone is null)
        {
            return new CaptureAudioContinuityHealth(
                CaptureHealthState.NotApplicable,
                MicrophoneDropouts: 0,
                TimeSpan.Zero,
                systemDropouts,
                "No microphone audio was recorded with this clip.");
        }

        long dropouts = microphone.DeviceDropouts;
        TimeSpan audioLost = microphone.DeviceMissingDuration;
        TimeSpan unplaced = GetUnplacedDuration(microphone);

        // The device says nothing is wrong, yet Flashback rejected buffers it
        // could not date and left silence in the finished track. This must be
        // reported before the cleanup-silence branches below: it is audible lost
        // audio, not ordinary start/end clipping.
        if (unplaced >= AttentionAudioLost)
        {
            // The larger loss is reported. It is at least 100 ms, so RequiresAttention holds and
            // HasValidShape accepts NeedsAttention.
            audioLost = unplaced > audioLost ? unplaced : audioLost;

            return new CaptureAudioContinuityHealth(
                CaptureHealthState.NeedsAttention,
                dropouts,
                audioLost,
                systemDropouts,
                $"Flashback could not place {unplaced.TotalSeconds:0.0} s of the microphone's audio while this clip was recording, so the microphone track is partly silent. " +
                "The device reported unusable timing; restarting Windows or updating the device's driver usually fixes it.");
        }

        if (!RequiresAttention(dropouts, audioLost))
        {
            return new CaptureAudioContinuityHealth(
                CaptureHealthState.Healthy,
                dropouts,
                audioLost,
                systemDropouts,
                dropouts == 0
                    ? "The microphone delivered continuous audio."
                    : $"The microphone reported {dropouts} brief {Plural(dropouts, "dropout", "dropouts")}.");
        }

        return new CaptureAudioContinuityHealth(
            CaptureHealthState.NeedsAttention,
            dropouts,
            audioLost,
            systemDropouts,
            $"The microphone dropped audio {dropouts} {Plural(dropouts, "time", "times")} while this clip was recording " +
            $"({audioLost.TotalMilliseconds:0} ms lost). This usually comes from the audio device, its driver or USB power settings, not from Flashback.");
    }

    /// <summary>
    /// Only exactly 1 takes the singular form.
    /// </summary>
    internal static string Plural(long count, string one, string many) => count == 1 ? one : many;

    /// Audio from timed buffers Flashback rejected, i.e. an inconsistent source
    /// clock. Chronological gap repair hides it by splicing its frame
    /// count out of the timeline, so the microphone track keeps its length but
    /// silence takes the rejected audio's place.
    internal static TimeSpan GetUnplacedDuration(AudioContinuityCounters counters)
    {
        // Guards the division at the end.
        if (counters.SampleRate <= 0)
        {
            return TimeSpan.Zero;
        }

        // Audio counts as unplaced only when dropped frames exceed placed frames, and with no
        // placed frames it must also reach one second. At 48000 Hz, 9600 dropped and 4800 placed
        // give 0.2 s, while 24000 dropped and 0 placed give zero.
        if (counters.DroppedFrames <= counters.PlacedFrames ||
            (counters.PlacedFrames <= 0 && counters.DroppedFrames < counters.SampleRate))
        {
            return TimeSpan.Zero;
        }

        return TimeSpan.FromSeconds((double)counters.DroppedFrames / counters.SampleRate);
    }

    /// <summary>
    /// The state must be a defined value other than Unknown, the figures must be non-negative and
    /// the summary must be 1 to 500 characters long. NotApplicable must carry zero microphone
    /// figures, and any other state must be NeedsAttention exactly when RequiresAttention holds.
    /// </summary>
    internal bool HasValidShape =>
        Enum.IsDefined(MicrophoneState) && MicrophoneState != CaptureHealthState.Unknown
        && MicrophoneDropouts >= 0
        && SystemAudioDropouts >= 0
        && MicrophoneAudioLost >= TimeSpan.Zero
        && Summary is { Length: > 0 and <= 500 }
        && !(MicrophoneState == CaptureHealthState.NotApplicable
            && (MicrophoneDropouts != 0 || MicrophoneAudioLost != TimeSpan.Zero))
        && (MicrophoneState == CaptureHealthState.NotApplicable
            || (MicrophoneState == CaptureHealthState.NeedsAttention)
            == RequiresAttention(MicrophoneDropouts, MicrophoneAudioLost));
}
