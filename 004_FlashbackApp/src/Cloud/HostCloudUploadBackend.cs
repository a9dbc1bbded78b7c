/*
 * Adapts the shared cloud client host to the upload queue's backend interface. Reads of session,
 * transfer and pending-upload state go through to the host's client on every access rather than
 * being cached, and the session and pending-upload records are rebuilt on each read. Upload and
 * resume run inside the host's transfer wrapper, and discarding runs while a transfer hold taken
 * from the host is kept.
 */
namespace Flashback.App.Cloud;

using System;
using System.Threading;
using System.Threading.Tasks;
using Flashback.Infrastructure.Cloud;

/// <summary>Uploads through the shared cloud client host, so transfers are tracked in one place.</summary>
internal sealed class HostCloudUploadBackend : ICloudUploadBackend
{
    private readonly CloudClientHost _host;

    public HostCloudUploadBackend(CloudClientHost host)
    {
        _host = host;
    }

    public bool HasStoredSession => _host.Client.HasStoredSession;

    public bool IsTransferring => _host.IsTransferring;

    /// <summary>
    /// Null when the client reports no Guid identity; otherwise the identity and the account id are
    /// read in two separate client accesses and paired into a new record.
    /// </summary>
    public CloudSessionInfo? Session
    {
        get
        {
            FlashbackCloudClient client = _host.Client;
            if (client.SessionIdentity is not Guid identity)
            {
                return null;
            }

            return new CloudSessionInfo(identity, client.SessionAccountId);
        }
    }

    /// <summary>
    /// Adding and removing forward straight to the host's event, so handlers live on the host and
    /// this adapter keeps no subscriber list of its own.
    /// </summary>
    public event EventHandler? SessionChanged
    {
        add => _host.SessionChanged += value;
        remove => _host.SessionChanged -= value;
    }

    public CloudPendingUpload? PendingUpload
    {
        get
        {
            FlashbackCloudClient client = _host.Client;
            if (!client.HasPendingUpload)
            {
                return null;
            }

            return new CloudPendingUpload(
                client.PendingUploadAccountId,
                client.PendingUploadOrigin,
                client.PendingUploadSourcePath);
        }
    }

    public Task<CloudPolicy> GetPolicyAsync(CancellationToken cancellationToken)
        => _host.Client.GetPolicyAsync(cancellationToken);

    public Task<CloudAccount> GetAccountAsync(Guid sessionIdentity, CancellationToken cancellationToken)
        => _host.Client.GetAccountAsync(sessionIdentity, cancellationToken);

    public Task<bool> NeedsTranscodeAsync(
        string path,
        CloudPlan plan,
        CloudMediaPolicy media,
        CancellationToken cancellationToken)
        => _host.Client.NeedsTranscodeAsync(path, plan, media, cancellationToken);

    /// <summary>
    /// The client call is deferred into a delegate that uses the token the host hands it, not the
    /// caller's token directly; origin goes only to the host and never reaches the client.
    /// </summary>
    public Task<CloudUploadResult> UploadAsync(
        CloudUploadOrigin origin,
        string path,
        string title,
        CloudPlan plan,
        CloudMediaPolicy media,
        CloudUploadOptions options,
        IProgress<CloudUploadProgress> progress,
        CancellationToken cancellationToken)
        => _host.RunTransferAsync(
            origin,
            token => _host.Client.UploadAsync(path, title, plan, media, options, progress, token),
            cancellationToken);

    public Task<CloudUploadResult> ResumeAsync(
        CloudUploadOrigin origin,
        CloudUploadThrottle throttle,
        IProgress<CloudUploadProgress> progress,
        CancellationToken cancellationToken)
        => _host.RunTransferAsync(
            origin,
            token => _host.Client.ResumePendingUploadAsync(throttle, progress, token),
            cancellationToken);

    /// <summary>
    /// The hold from the host is taken before discarding and is disposed when the method leaves,
    /// whether the discard completes or throws.
    /// </summary>
    public async Task DiscardPendingAsync(CancellationToken cancellationToken)
    {
        using IDisposable transfers = await _host.HoldTransfersAsync(false, cancellationToken).ConfigureAwait(false);
        await _host.Client.DiscardPendingUploadAsync(cancellationToken).ConfigureAwait(false);
    }

    public void RelocatePendingUpload(string oldPath, string newPath)
        => _host.Client.RelocatePendingUpload(oldPath, newPath);
}
