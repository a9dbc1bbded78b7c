/*
 * Describes a known codec problem for a GPU vendor and tests whether a given codec, adapter and
 * encode width fall inside it. The codec, vendor and minimum width must all match. The device is
 * matched by id range, or by a description pattern when the range misses. For NVIDIA adapters, the
 * packed driver number must also fall in the affected range.
 */
using System.Text.RegularExpressions;

namespace Flashback.Infrastructure.Media;

public sealed record CodecDriverBlock(
    string Reason,
    CaptureVideoCodec Codec,
    int VendorId,
    int MinimumDeviceId = 0,
    int MaximumDeviceId = 0xffff,
    int MinimumNvidiaDriver = 0,
    int FixedInNvidiaDriver = int.MaxValue,
    int MinimumWidth = 0,
    string? DescriptionPattern = null)
{
    public bool Matches(CaptureVideoCodec codec, EncodeAdapterIdentity adapter, int encodeWidth)
    {
        if (codec != Codec ||
            adapter.VendorId != VendorId ||
            encodeWidth < MinimumWidth)
        {
            return false;
        }

        // The defaults 0 to 0xffff cover every 16-bit device id, so the pattern only matters when
        // a narrower range is set.
        var deviceMatches = adapter.DeviceId >= MinimumDeviceId && adapter.DeviceId <= MaximumDeviceId;
        if (!deviceMatches && DescriptionPattern is not null && adapter.Description is { } description)
        {
            try
            {
                deviceMatches = Regex.IsMatch(
                    description,
                    DescriptionPattern,
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                    TimeSpan.FromMilliseconds(100));
            }
            catch (Exception exception) when (exception is ArgumentException or RegexMatchTimeoutException)
            {
                deviceMatches = false;
            }
        }

        if (!deviceMatches)
        {
            return false;
        }

        var driver = adapter.NvidiaDriver;
        // Non-NVIDIA blocks skip the driver check. The driver range is half-open, so
        // FixedInNvidiaDriver itself no longer matches. An unknown driver reads as 0 and matches
        // the default minimum.
        return VendorId != EncodeAdapterIdentity.NvidiaVendorId ||
               driver >= MinimumNvidiaDriver && driver < FixedInNvidiaDriver;
    }
}
