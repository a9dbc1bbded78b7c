/*
 * Holds the vendor, device, driver version and description of a hardware encode adapter. Software
 * adapters yield null, and a short NVIDIA driver number is derived from the packed version.
 */
using ScreenRecorderLib;

namespace Flashback.Infrastructure.Media;

public sealed record EncodeAdapterIdentity(
    int VendorId,
    int DeviceId,
    long DriverVersion,
    string? Description = null)
{
    public const int NvidiaVendorId = 0x10de;

    /// <summary>
    /// Encodes NVIDIA Windows driver versions like 32.0.15.9636 as 59636.
    /// </summary>
    public int NvidiaDriver => VendorId == NvidiaVendorId && DriverVersion > 0
        ? (int)((((DriverVersion >> 16) & 0xffff) % 10) * 10000 + (DriverVersion & 0xffff))
        : 0;

    public static EncodeAdapterIdentity? FromRecorder(EncodeAdapterInfo? info)
    {
        if (info is null || info.IsSoftware)
        {
            return null;
        }

        return new EncodeAdapterIdentity(
            info.VendorId,
            info.DeviceId,
            info.DriverVersion,
            info.Description);
    }
}
