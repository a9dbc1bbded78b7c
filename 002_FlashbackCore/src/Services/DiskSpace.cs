using System.ComponentModel;
using System.Globalization;

namespace Flashback.Core.Services;

/// <summary>
/// Recognizes the host operating system's "volume is full" failures. Platform APIs report the same
/// condition differently: Windows historically exposed ERROR_DISK_FULL 0x70 while specific file
/// writes can expose ERROR_HANDLE_DISK_FULL 0x27; Windows HRESULTs and macOS/Unix text are also
/// recognized.
/// </summary>
public static class DiskSpace
{
    /// <summary>
    /// The HResult wraps Win32 code 0x70 under the Win32 facility; unchecked lets the high bit set
    /// a negative int.
    /// </summary>
    public const int DiskFullHResult = unchecked((int)0x80070070);
    public const int HandleDiskFullHResult = unchecked((int)0x80070027);
    private const int DiskFullWin32Error = 0x70;
    private const int HandleDiskFullWin32Error = 0x27;

    public static bool IsDiskFull(Exception exception)
    {
        // Walks the whole inner-exception chain, since the disk-full error is often wrapped by
        // stream or encoder exceptions.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            // Raw Win32 codes are matched as HResult values too, and message text covers errors
            // that carry no usable code.
            if (current is InsufficientDiskSpaceException
                || current.HResult is HandleDiskFullHResult or DiskFullHResult or HandleDiskFullWin32Error or DiskFullWin32Error
                || current is Win32Exception { NativeErrorCode: HandleDiskFullWin32Error or DiskFullWin32Error }
                || current.Message.Contains("0x80070070", StringComparison.OrdinalIgnoreCase)
                || current.Message.Contains("not enough space on the disk", StringComparison.OrdinalIgnoreCase)
                || current.Message.Contains("No space left on device", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Human-readable name of the volume that holds <paramref name="path"/> ("D:" or "/").</summary>
    public static string GetDriveName(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrWhiteSpace(root))
                return "the drive";
            // Trimming separators turns "D:\" into "D:"; a Unix root "/" trims to empty, so the
            // untrimmed root is returned instead.
            var trimmed = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.IsNullOrWhiteSpace(trimmed) ? root : trimmed;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "the drive";
        }
    }

    /// <summary>
    /// Free bytes available on the volume holding <paramref name="path"/>, or null when the drive
    /// cannot be inspected (UNC share, removed drive, ...). Null means "unknown".
    /// </summary>
    public static long? GetAvailableBytes(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrWhiteSpace(root))
                return null;
            var drive = new DriveInfo(root);
            // A drive that is not ready yields null rather than zero, so callers treat it as
            // unknown instead of full.
            return drive.IsReady ? drive.AvailableFreeSpace : null;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException
                                       or UnauthorizedAccessException or NotSupportedException
                                       or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// Confirms the volume holding <paramref name="path"/> has room for
    /// <paramref name="requiredBytes"/>. No-op when the headroom cannot be determined.
    /// </summary>
    public static void EnsureAvailable(string path, long requiredBytes)
    {
        // Zero or negative requirements never block recording.
        if (requiredBytes <= 0)
            return;
        var available = GetAvailableBytes(path);
        // Unknown free space (null) lets recording proceed; only a known shortfall throws.
        if (available is { } free && free < requiredBytes)
            throw new InsufficientDiskSpaceException(GetDriveName(path), requiredBytes);
    }

    /// <summary>
    /// One sentence for the UI, e.g.
    /// "Not enough free space on D: — Flashback needs about 1.6 GB free."
    /// </summary>
    public static string DescribeShortfall(string driveName, long requiredBytes)
        => $"Not enough free space on {driveName} — Flashback needs about {FormatSize(requiredBytes)} free.";

    /// <summary>Bytes as a short human-readable size: megabytes rounded up below 1 GB, one-decimal gigabytes at or above 1 GB.</summary>
    public static string FormatSize(long bytes)
    {
        // Negative sizes are clamped to zero before formatting.
        var safe = Math.Max(0, bytes);
        const long gigabyte = 1024L * 1024L * 1024L;
        if (safe < gigabyte)
            return Math.Max(1L, (long)Math.Ceiling(safe / (1024d * 1024d))).ToString(CultureInfo.InvariantCulture) + " MB";
        // Example: 1,717,986,918 bytes is 1.6 GiB and shows "1.6 GB"; invariant culture keeps the
        // dot separator.
        return (safe / (double)gigabyte).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
    }
}
