namespace Flashback.App.Cloud;

using System;
using System.Threading;
using System.Threading.Tasks;
using Flashback.Core.Models;

/// <summary>The local clip records the upload queue reads and updates.</summary>
internal interface ICloudUploadClipStore
{
    /// <summary>
    /// Keep the returned handle until the upload ends; disposing it lets automatic cleanup delete
    /// the clip again.
    /// </summary>
    IDisposable ProtectFromAutomaticCleanup(string path);

    Task SetCloudCopyAsync(string path, CloudCopyInfo copy, CancellationToken cancellationToken);

    /// <summary>
    /// True when the library holds a cloud-copy record for the path.
    /// </summary>
    Task<bool> HasCloudCopyAsync(string path, CancellationToken cancellationToken);
}
