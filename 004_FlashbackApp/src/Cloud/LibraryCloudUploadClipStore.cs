/*
 * Backs the queue's clip store with the local clip library, forwarding cleanup protection and
 * turning cloud-copy lookups and writes into library calls.
 */
namespace Flashback.App.Cloud;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Flashback.Core.Models;
using Flashback.Infrastructure.Persistence;

/// <summary>Records uploads in the local clip library and keeps clips being uploaded from cleanup.</summary>
internal sealed class LibraryCloudUploadClipStore : ICloudUploadClipStore
{
    private readonly LocalClipLibrary _library;

    public LibraryCloudUploadClipStore(LocalClipLibrary library)
    {
        _library = library;
    }

    public IDisposable ProtectFromAutomaticCleanup(string path)
        => _library.ProtectFromAutomaticCleanup(path);

    /// <summary>
    /// True only when the library returns a non-null cloud copy for the path.
    /// </summary>
    public async Task<bool> HasCloudCopyAsync(string path, CancellationToken cancellationToken)
        => await _library.GetCloudCopyAsync(path, cancellationToken).ConfigureAwait(false) is not null;

    public Task SetCloudCopyAsync(string path, CloudCopyInfo copy, CancellationToken cancellationToken)
    {
        // The library call takes a clip record, so one is built from the path alone: current UTC
        // time, zero duration and size, default media kind, and the file name without extension as
        // title, so C:\Clips\match.mp4 yields match.
        var clip = new ClipItem(
            string.Empty,
            path,
            DateTimeOffset.UtcNow,
            TimeSpan.Zero,
            0L,
            Path.GetFileNameWithoutExtension(path),
            null,
            default(CaptureMediaKind),
            null,
            null,
            null,
            null,
            null,
            false);
        return _library.SetCloudCopyAsync(clip, copy, cancellationToken);
    }
}
