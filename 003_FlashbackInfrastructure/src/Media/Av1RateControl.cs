using System;
using Flashback.Core.Models;
using ScreenRecorderLib;

namespace Flashback.Infrastructure.Media;

/// <summary>AV1 encoding in CQP mode, capped by a peak bitrate taken from the bitrate setting.</summary>
public static class Av1RateControl
{
    /// <summary>
    /// The lowest QP, and so the highest quality, the encoder may choose.
    /// </summary>
    public const uint MinimumQp = 8u;

    /// <summary>The mean bitrate expected for a given peak bitrate setting.</summary>
    public static int MeanBitsPerSecond(int bitrateMbps) => (int)Math.Round(bitrateMbps * 1_000_000d / 1.45d);

    /// <summary>
    /// PeakBitrate is checked, so a setting above 4294 Mbps throws OverflowException instead of
    /// wrapping; a negative setting throws as well.
    /// </summary>
    public static AV1VideoEncoder CreateEncoder(int bitrateMbps) => new()
    {
        BitrateMode = AV1BitrateControlMode.CQP,
        PeakBitrate = checked((uint)bitrateMbps * 1_000_000),
        MinimumQp = MinimumQp
    };
}
