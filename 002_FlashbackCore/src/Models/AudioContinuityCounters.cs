/*
 * Immutable per-stream audio continuity tallies: packets, device gaps, timestamp faults and frames
 * inserted, dropped or placed, plus the sample rate that turns frame counts into time. Add merges
 * two tallies with overflow-capped sums. Since takes the change from an earlier snapshot of the
 * same running tally, and returns the whole current tally when any counter went backwards. IsValid
 * requires every value to be non-negative and dropouts to be no more than packets.
 */
namespace Flashback.Core.Models;

public sealed record AudioContinuityCounters(
    long Packets = 0,
    long DeviceDropouts = 0,
    long DeviceMissingFrames = 0,
    long TimestampErrors = 0,
    long Reanchors = 0,
    long InsertedSilenceFrames = 0,
    long DroppedFrames = 0,
    long DriftCorrectionFrames = 0,
    int SampleRate = 0,
    long PlacedFrames = 0,
    long ArrivalPlacedFrames = 0)
{
    /// <summary>
    /// Shared all-zero instance; because its sample rate is zero, its durations come out as zero.
    /// </summary>
    public static AudioContinuityCounters Empty { get; } = new();

    public bool IsValid =>
        Packets >= 0 &&
        DeviceDropouts >= 0 &&
        DeviceMissingFrames >= 0 &&
        TimestampErrors >= 0 &&
        Reanchors >= 0 &&
        InsertedSilenceFrames >= 0 &&
        DroppedFrames >= 0 &&
        DriftCorrectionFrames >= 0 &&
        SampleRate >= 0 &&
        PlacedFrames >= 0 &&
        ArrivalPlacedFrames >= 0 &&
        DeviceDropouts <= Packets;

    public TimeSpan DeviceMissingDuration =>
        FramesToDuration(DeviceMissingFrames);

    public AudioContinuityCounters Add(AudioContinuityCounters? other)
    {
        if (other is null)
            return this;

        // Counters are summed with saturation, but the sample rate is not summed: this tally's
        // rate is kept, and the other's is used only when this one is zero.
        return new AudioContinuityCounters(
            SaturatingAdd(Packets, other.Packets),
            SaturatingAdd(DeviceDropouts, other.DeviceDropouts),
            SaturatingAdd(DeviceMissingFrames, other.DeviceMissingFrames),
            SaturatingAdd(TimestampErrors, other.TimestampErrors),
            SaturatingAdd(Reanchors, other.Reanchors),
            SaturatingAdd(InsertedSilenceFrames, other.InsertedSilenceFrames),
            SaturatingAdd(DroppedFrames, other.DroppedFrames),
            SaturatingAdd(DriftCorrectionFrames, other.DriftCorrectionFrames),
            SampleRate != 0 ? SampleRate : other.SampleRate,
            SaturatingAdd(PlacedFrames, other.PlacedFrames),
            SaturatingAdd(ArrivalPlacedFrames, other.ArrivalPlacedFrames));
    }

    public AudioContinuityCounters Since(AudioContinuityCounters? earlier)
    {
        // If any earlier counter is larger than the current one, the two snapshots cannot come
        // from one growing tally, for example after a restart, so the full current tally is
        // returned instead of negative deltas; SampleRate is not compared.
        if (earlier is null ||
            earlier.Packets > Packets ||
            earlier.DeviceDropouts > DeviceDropouts ||
            earlier.DeviceMissingFrames > DeviceMissingFrames ||
            earlier.TimestampErrors > TimestampErrors ||
            earlier.Reanchors > Reanchors ||
            earlier.InsertedSilenceFrames > InsertedSilenceFrames ||
            earlier.DroppedFrames > DroppedFrames ||
            earlier.DriftCorrectionFrames > DriftCorrectionFrames ||
            earlier.PlacedFrames > PlacedFrames ||
            earlier.ArrivalPlacedFrames > ArrivalPlacedFrames)
        {
            return this;
        }

        return new AudioContinuityCounters(
            Packets - earlier.Packets,
            DeviceDropouts - earlier.DeviceDropouts,
            DeviceMissingFrames - earlier.DeviceMissingFrames,
            TimestampErrors - earlier.TimestampErrors,
            Reanchors - earlier.Reanchors,
            InsertedSilenceFrames - earlier.InsertedSilenceFrames,
            DroppedFrames - earlier.DroppedFrames,
            DriftCorrectionFrames - earlier.DriftCorrectionFrames,
            SampleRate,
            PlacedFrames - earlier.PlacedFrames,
            ArrivalPlacedFrames - earlier.ArrivalPlacedFrames);
    }

    public string ToLogText() =>
        $"packets={Packets} deviceDropouts={DeviceDropouts} deviceMissingFrames={DeviceMissingFrames} " +
        $"timestampErrors={TimestampErrors} reanchors={Reanchors} insertedSilenceFrames={InsertedSilenceFrames} " +
        $"droppedFrames={DroppedFrames} driftCorrectionFrames={DriftCorrectionFrames} sampleRate={SampleRate} placedFrames={PlacedFrames} arrivalPlacedFrames={ArrivalPlacedFrames}";

    private TimeSpan FramesToDuration(long frames)
    {
        // An unknown or zero sample rate, or a frame count of zero or less, yields zero rather
        // than dividing by zero.
        if (SampleRate <= 0 || frames <= 0)
            return TimeSpan.Zero;
        // The sum is done in double so large frame counts cannot overflow long, and the result is
        // capped at TimeSpan.MaxValue; 24,000 frames at 48,000 Hz gives 24,000 × 10,000,000 /
        // 48,000 = 5,000,000 ticks, half a second.
        return TimeSpan.FromTicks((long)Math.Min(
            TimeSpan.MaxValue.Ticks,
            (frames * (double)TimeSpan.TicksPerSecond) / SampleRate));
    }

    /// <summary>
    /// The result is pinned at long.MaxValue only when a positive right would push the sum past it,
    /// so totals that keep growing stop at the maximum instead of wrapping.
    /// </summary>
    private static long SaturatingAdd(long left, long right) =>
        right > 0 && left > long.MaxValue - right ? long.MaxValue : left + right;
}
