using Flashback.Core.Models;

namespace Flashback.Core.Services;

public interface IClipLibrary
{
    Task<IReadOnlyList<ClipItem>> GetClipsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The single current clip by id, or null when the file is gone.
    /// </summary>
    Task<ClipItem?> FindAsync(string id, CancellationToken cancellationToken = default);

    Task<ClipItem> RenameAsync(ClipItem clip, string displayName, CancellationToken cancellationToken = default);

    Task DeleteAsync(ClipItem clip, CancellationToken cancellationToken = default);

    /// <summary>
    /// Total size of the clips in the current storage folder.
    /// </summary>
    Task<long> GetTotalSizeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the oldest clips until the total drops under <paramref name="limitBytes"/> (0 = unlimited).
    /// </summary>
    Task EnforceStorageLimitAsync(long limitBytes, CancellationToken cancellationToken = default);

    /// <summary>
    /// Same deletion, but the clip at <paramref name="protectedPath"/> is kept.
    /// </summary>
    Task EnforceStorageLimitAsync(long limitBytes, string protectedPath, CancellationToken cancellationToken = default);

    /// <summary>Read-only preview of what a storage limit cleanup would do.</summary>
    Task<StorageCleanupPreview?> PreviewStorageLimitAsync(long limitBytes, string clipDirectory, CancellationToken cancellationToken = default) =>
        Task.FromResult<StorageCleanupPreview?>(null);

    /// <summary>Writes the clip's tag set.</summary>
    Task<ClipItem> SetTagsAsync(ClipItem clip, IReadOnlyList<string> tags, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    /// <summary>Writes the clip's cloud copy state.</summary>
    Task<ClipItem> SetCloudCopyAsync(ClipItem clip, CloudCopyInfo? copy, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();
}
