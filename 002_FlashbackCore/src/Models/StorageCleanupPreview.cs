namespace Flashback.Core.Models;

/// <summary>Summarizes a cleanup operation before the user approves it.</summary>
public sealed record StorageCleanupPreview(int CaptureCount, long Bytes)
{
    /// <summary>Gets an empty preview.</summary>
    public static StorageCleanupPreview Nothing { get; } = new(0, 0);
}
