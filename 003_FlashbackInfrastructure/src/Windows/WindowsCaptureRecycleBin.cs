using System.Runtime.Versioning;
using System.Security;
using Flashback.Infrastructure.Persistence;
using Microsoft.VisualBasic.FileIO;

namespace Flashback.Infrastructure.Windows;

/// <summary>
/// Windows' Recycle Bin for Flashback's captures: a capture on a local fixed drive is moved there
/// by the shell's recoverable delete, so a deletion can be undone until the Recycle Bin is
/// emptied. Removable and network drives have no Recycle Bin.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsCaptureRecycleBin : ICaptureRecycleBin
{
    public bool CanRecycle(string folder)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Fixed;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException
            or NotSupportedException or UnauthorizedAccessException or SecurityException)
        {
            return false;
        }
    }

    public bool CanRecycleFile(string path) =>
        File.Exists(path) && Path.GetDirectoryName(Path.GetFullPath(path)) is { } folder && CanRecycle(folder);

    public void Recycle(string path)
    {
        FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.DoNothing);
        if (File.Exists(path))
        {
            throw new IOException("The capture could not be moved to the Recycle Bin, so it was left in place.");
        }
    }
}
