namespace Flashback.Infrastructure.Persistence;

/// <summary>
/// Makes a capture folder ready before the library watches it and the recorder saves into it.
/// </summary>
public static class LibraryFolderLayout
{
    /// <summary>
    /// Creates the folder when it is missing and proves it can be written by writing and removing a
    /// small file. Throws the file system's exception when it can't.
    /// </summary>
    public static void EnsureWorking(string clipDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clipDirectory);
        var directory = Directory.CreateDirectory(Path.GetFullPath(clipDirectory));
        var probe = Path.Combine(directory.FullName, ".flashback-write-check-" + Guid.NewGuid().ToString("N"));
        using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
        {
        }
    }
}
