/*
 * Lists the cloud operations the upload queue needs: synchronous reads of stored session,
 * signed-in session, active transfer and pending upload, a session-changed event, policy and
 * account lookups, a transcode check, and starting, resuming, discarding or relocating an upload.
 */
namespace Flashback.App.Cloud;

using System;
using System.Threading;
using System.Threading.Tasks;
using Flashback.Infrastructure.Cloud;

/// <summary>The cloud calls the upload queue relies on.</summary>
internal interface ICloudUploadBackend
{
    bool HasStoredSession { get; }

    CloudSessionInfo? Session { get; }

    bool IsTransferring { get; }

    CloudPendingUpload? PendingUpload { get; }

    event EventHandler? SessionChanged;

    Task<CloudPolicy> GetPolicyAsync(CancellationToken cancellationToken);

    Task<CloudAccount> GetAccountAsync(Guid sessionIdentity, CancellationToken cancellationToken);

    Task<bool> NeedsTranscodeAsync(
        string path,
        CloudPlan plan,
        CloudMediaPolicy media,
        CancellationToken cancellationToken);

    /// <summary>
    /// Origin travels apart from the upload's own arguments; the host-backed implementation hands
    /// it to the transfer wrapper rather than to the client.
    /// </summary>
    Task<CloudUploadResult> UploadAsync(
        CloudUploadOrigin origin,
        string path,
        string title,
        CloudPlan plan,
        CloudMediaPolicy media,
        CloudUploadOptions options,
        IProgress<CloudUploadProgress> progress,
        CancellationToken cancellationToken);

    Task<CloudUploadResult> ResumeAsync(
        CloudUploadOrigin origin,
        CloudUploadThrottle throttle,
        IProgress<CloudUploadProgress> progress,
        CancellationToken cancellationToken);

    Task DiscardPendingAsync(CancellationToken cancellationToken);

    void RelocatePendingUpload(string oldPath, string newPath);
}
