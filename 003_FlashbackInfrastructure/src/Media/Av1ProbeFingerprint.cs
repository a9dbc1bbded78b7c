/*
 * Value-equal record of encode settings plus GPU, driver and Windows identity; the optional
 * AdapterDescription also counts toward equality.
 */
namespace Flashback.Infrastructure.Media;

public sealed record Av1ProbeFingerprint(
    int Width,
    int Height,
    int FramesPerSecond,
    int BitrateMbps,
    int VendorId,
    int DeviceId,
    long DriverVersion,
    string WindowsBuild,
    string? AdapterDescription = null);
