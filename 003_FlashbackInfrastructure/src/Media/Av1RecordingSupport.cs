namespace Flashback.Infrastructure.Media;

/// <summary>
/// Verified state of the AV1 recording path: the hardware encode on this machine *and* playback of the
/// produced clip, not merely whether the AV1 container can be read.
/// </summary>
public sealed record Av1RecordingSupport(
    bool HardwareEncoderFound,
    bool EncodeVerified,
    bool LocalPlaybackVerified,
    bool ClipToolsReady,
    bool InAppPlayerVerified,
    string? EncoderName = null,
    string? Detail = null,
    bool SizeVerified = false,
    bool RateControlVerified = false,
    string? DriverBlock = null)
{
    /// <summary>The AV1 encoder works on this machine, its clips play, and the driver is not blocked.</summary>
    public bool CanRecord => HardwareEncoderFound && EncodeVerified && LocalPlaybackVerified && ClipToolsReady &&
                             DriverBlock is null;

    /// <summary>
    /// AV1 is offered only when it can record and the in-app player, the output size and the rate control
    /// were all verified as well.
    /// </summary>
    public bool CanBeOffered => CanRecord && InAppPlayerVerified && SizeVerified && RateControlVerified;

    /// <summary>The verified "not available" value.</summary>
    public static Av1RecordingSupport NoHardwareEncoder { get; } = new(false, false, false, false, false);

    /// <summary>Short user-facing reason when AV1 cannot record, or null when it can.</summary>
    public string? DescribeRecordingLimitation()
    {
        // A driver block wins over every other reason, since CanRecord is false whenever it is set
        // even if all checks passed.
        if (DriverBlock is not null) return DriverBlock;
        // The checks run in the same order as the CanRecord conjunction, so the user sees the
        // earliest failing step; SizeVerified, RateControlVerified and InAppPlayerVerified are not
        // reported here.
        if (!HardwareEncoderFound) return "This graphics card has no hardware AV1 encoder.";
        if (!EncodeVerified) return "The AV1 encoder did not record correctly at these settings.";
        if (!LocalPlaybackVerified)
            return "Windows can't play AV1 yet. Install the free AV1 Video Extension from the Microsoft Store.";
        if (!ClipToolsReady) return "Flashback's video tools can't read AV1 on this PC.";
        // Null only when CanRecord would be true.
        return null;
    }
}
