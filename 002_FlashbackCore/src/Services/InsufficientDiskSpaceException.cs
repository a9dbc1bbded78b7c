namespace Flashback.Core.Services;

/// <summary>Indicates that a transfer or extraction exceeds the available space on a drive.</summary>
public sealed class InsufficientDiskSpaceException : IOException
{
    /// <summary>The root name of the affected drive.</summary>
    public string DriveName { get; }

    /// <summary>The number of bytes that still needed to be written.</summary>
    public long RequiredBytes { get; }

    public InsufficientDiskSpaceException(
        string driveName, long requiredBytes, Exception? innerException = null)
        : base(DiskSpace.DescribeShortfall(driveName, requiredBytes), innerException)
    {
        DriveName = driveName;
        // A negative shortfall is stored as zero, though the message is built from the unclamped
        // value.
        RequiredBytes = Math.Max(0, requiredBytes);
        // Setting the Win32 disk-full HRESULT lets callers that test HResult treat this like a
        // native disk-full failure.
        HResult = unchecked((int)0x80070070); // ERROR_DISK_FULL
    }
}
