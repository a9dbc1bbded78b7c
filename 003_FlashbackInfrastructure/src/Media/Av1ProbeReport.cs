/*
 * Holds the results of an AV1 encode and playback probe and maps them to Av1RecordingSupport,
 * copying five flags and the text fields and deriving two more flags.
 */
namespace Flashback.Infrastructure.Media;

public sealed record Av1ProbeReport(
    bool HardwareEncoderFound,
    bool EncodeVerified,
    bool LocalPlaybackVerified,
    bool ClipToolsReady,
    bool InAppPlayerVerified,
    string? EncoderName = null,
    string? AdapterDescription = null,
    int Width = 0,
    int Height = 0,
    string? Stage = null,
    int Result = 0,
    int Samples = 0,
    int Keyframes = 0,
    int DecodedFrames = 0,
    string? Detail = null,
    int AdapterVendorId = 0,
    int RateControlApplied = 0,
    int AdapterDeviceId = 0,
    long AdapterDriverVersion = 0,
    int KeyframeInterval = 0)
{
    internal const int NvidiaVendorId = 0x10DE;
    /// <summary>
    /// Bit flags tested against RateControlApplied; a report counts as rate-control verified only
    /// when both are set.
    /// </summary>
    internal const int RateControlMode = 0x01;
    internal const int RateControlMeanBitrate = 0x02;

    /// <summary>
    /// SizeVerified needs AdapterVendorId to equal NvidiaVendorId; RateControlVerified masks out
    /// other bits, so RateControlApplied 0x07 passes while 0x01 fails.
    /// </summary>
    public Av1RecordingSupport ToSupport() => new(
        HardwareEncoderFound,
        EncodeVerified,
        LocalPlaybackVerified,
        ClipToolsReady,
        InAppPlayerVerified,
        EncoderName,
        Detail,
        SizeVerified: AdapterVendorId == NvidiaVendorId,
        RateControlVerified: (RateControlApplied & RateControlMode | RateControlApplied & RateControlMeanBitrate) ==
                        (RateControlMode | RateControlMeanBitrate));
}
