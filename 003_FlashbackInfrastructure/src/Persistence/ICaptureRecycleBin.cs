namespace Flashback.Infrastructure.Persistence;

/// <summary>A recoverable Flashback-owned file operation.</summary>
public interface ICaptureRecycleBin
{
    /// <summary>Reports, without mutating, whether a Flashback folder can be recovered.</summary>
    bool CanRecycle(string folder);
    /// <summary>Reports, without mutating, whether Flashback can recover an owned file.</summary>
    bool CanRecycleFile(string path);
    /// <summary>
    /// Performs the recoverable operation on an owned path.
    /// </summary>
    void Recycle(string path);
}
