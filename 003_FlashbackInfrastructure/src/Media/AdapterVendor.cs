namespace Flashback.Infrastructure.Media;

/// <summary>PCI vendor ids of graphics adapters the driver block list names.</summary>
public static class AdapterVendor
{
    public const int Nvidia = EncodeAdapterIdentity.NvidiaVendorId;
}
