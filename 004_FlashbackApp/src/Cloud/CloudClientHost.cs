using System.IO;
using System.Net.Http;
using Flashback.Infrastructure;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.Cloud;

/// <summary>
/// Signals that Flashback deliberately stopped an automatic upload so the
/// account's plan change or sign-out can own the single-client Cloud boundary.
/// This is not a user cancellation and never becomes a local file failure.
/// </summary>
internal sealed class CloudTransfersHeldException : OperationCanceledException
{
    public CloudTransfersHeldException(Exception? innerException = null)
        : base("Automatic uploads are held while the Cloud session changes.", innerException)
    {
    }
}

/// <summary>
/// One process-wide <see cref="FlashbackCloudClient"/> for all concurrent
/// workspaces.
/// </summary>
/// <remarks>
/// The API client owns the one session load/refresh/replace boundary and its
/// disposal releases that state. Disposing a shared instance from preview or
/// publish would therefore return the current workspace to <c>Unknown</c> and
/// let another window delete a session that supersede proved still valid.
///
/// Workspaces borrow leases instead. They may fail those workspaces, but they
/// never dispose the process' current session. The aggregate's unfinished-save
/// fence calls <see cref="RunTransferAsync{T}"/>, so every upload borrowing this
/// host is admitted only while it is still current.
/// </remarks>
internal sealed class CloudClientHost
{
    /// <summary>Workspaces that borrow this same host's one API client.</summary>
    public FlashbackCloudClient Client => _client.Value;

    /// <summary>Whether a borrower has already started this host's API client.</summary>
    internal bool IsClientCreated => _client.IsValueCreated;

    /// <summary>
    /// Admits one automatic or manual Cloud upload on the shared client.
    /// Direct CLI uploads never use this host; a manual publish here waits for
    /// any active automatic upload to finish.
    /// </summary>
    public async Task<T> RunTransferAsync<T>(
        CloudUploadOrigin origin,
        Func<CancellationToken, Task<T>> upload,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(upload);

        // Only one upload or hold owns the shared client at a time; waiting here can be canceled
        // by the caller before anything is admitted.
        await _transferGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // A linked source lets a hold cancel just this upload without touching the caller's token.
        var transfer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            lock (_stateLock)
            {
                // A sign-out/plan publish intentionally pauses automatic work.
                // Do not let a later queued manual publish overlap the binary
                // upload/finalize boundary and disposal of replaced or failed
                // publications. Manual work waits for a publicly consistent
                // account snapshot instead.
                if (_cancellingHolds > 0 && origin != CloudUploadOrigin.Manual)
                {
                    // The gate was taken above but the outer finally only disposes the token
                    // source, so it must be released here before throwing.
                    _transferGate.Release();
                    throw new CloudTransfersHeldException();
                }

                _transferOrigin = origin;
                _transferCancellation = transfer;
            }
            try
            {
                TransferStateChanged?.Invoke(this, EventArgs.Empty);
                return await upload(transfer.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (
                transfer.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                throw new CloudTransfersHeldException(ex);
            }
            finally
            {
                // Clear the current transfer before releasing the gate so a hold never cancels a
                // source that belongs to a finished upload.
                lock (_stateLock)
                {
                    _transferOrigin = null;
                    _transferCancellation = null;
                }

                _transferGate.Release();
                TransferStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        finally
        {
            transfer.Dispose();
        }
    }

    /// <summary>
    /// Starts a cancellation-first lifecycle hold. Use this from sign-out or a
    /// Cloud plan change: it interrupts automatic uploads without canceling a
    /// manual publish, then joins the same gate that admits manual publishes so
    /// neither operation can move the one shared client from under the other.
    /// </summary>
    public async Task<IDisposable> HoldTransfersAsync(bool cancelRunning, CancellationToken cancellationToken)
    {
        if (cancelRunning)
        {
            CancellationTokenSource? crossing;
            lock (_stateLock)
            {
                // Raised before looking at the running transfer, so any upload admitted after this
                // point is refused by the check in RunTransferAsync.
                _cancellingHolds++;
                // Manual publishes are deliberately left running; the hold then waits for them at
                // the gate.
                crossing = _transferOrigin is CloudUploadOrigin.Automatic
                    or CloudUploadOrigin.Voice
                    ? _transferCancellation
                    : null;
            }

            try
            {
                // Cancel runs outside the state lock so cancellation callbacks cannot block on it.
                crossing?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The transfer just completed; there is no remaining boundary.
            }
        }

        try
        {
            // Waits for the running upload, canceled or manual, to leave before the hold owns the
            // gate.
            await _transferGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A hold that never got the gate must still undo its counter, or automatic uploads
            // would stay refused.
            if (cancelRunning)
            {
                EndCancellingHold();
            }

            throw;
        }

        return new TransferHold(this, cancelRunning);
    }

    /// <summary>
    /// Paired with the increment in HoldTransfersAsync; automatic uploads are admitted again only
    /// when every cancelling hold has ended.
    /// </summary>
    private void EndCancellingHold()
    {
        lock (_stateLock)
        {
            _cancellingHolds--;
        }
    }

    /// <summary>
    /// The window's distinction between a publish task that is queued behind
    /// the upload gate and one that really owns the shared client.
    /// </summary>
    public CloudUploadOrigin? TransferOrigin
    {
        get
        {
            lock (_stateLock)
            {
                return _transferOrigin;
            }
        }
    }

    /// <summary>Whether an upload owns the shared client right now, whichever borrower started it.</summary>
    public bool IsTransferring => TransferOrigin is not null;

    public event EventHandler? TransferStateChanged;

    private static readonly object RegistryLock = new();
    /// <summary>
    /// Ordinal ignore-case so differently cased spellings of the same cloud directory share one
    /// host.
    /// </summary>
    private static readonly Dictionary<string, CloudClientHost> Hosts =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly string? _key;
    private readonly Lazy<FlashbackCloudClient> _client;
    private readonly SemaphoreSlim _transferGate = new(1, 1);
    private readonly object _stateLock = new();
    private int _leases;
    private int _cancellingHolds;
    private CloudUploadOrigin? _transferOrigin;
    private CancellationTokenSource? _transferCancellation;

    private CloudClientHost(string? key, Func<FlashbackCloudClient> createClient)
    {
        _key = key;
        // Lazy so a host whose leases never touch Client never creates or disposes an API client.
        _client = new Lazy<FlashbackCloudClient>(() =>
        {
            var client = createClient();
            client.SessionChanged += (_, args) => SessionChanged?.Invoke(this, args);
            return client;
        });
    }

    /// <summary>Propagates a borrowed client's account-session boundary.</summary>
    public event EventHandler? SessionChanged;

    /// <summary>
    /// Returns a reference to this user-profile/API-origin client.
    /// </summary>
    public static CloudClientLease Acquire(ApplicationPaths paths, Uri? apiOrigin)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var origin = apiOrigin ?? FlashbackCloudClient.DefaultApiOrigin;
        // Paths own case/trailing-separator spelling; the trailing slash
        // follows those paths with a '|' the API host can never contain.
        var key = Path.TrimEndingDirectorySeparator(Path.GetFullPath(paths.CloudDirectory)) + "|" + origin.AbsoluteUri;
        lock (RegistryLock)
        {
            if (!Hosts.TryGetValue(key, out var host))
            {
                // Passes apiOrigin as given, which may be null, while the key uses the resolved
                // default origin.
                host = new CloudClientHost(key, () => new FlashbackCloudClient(paths, apiOrigin));
                Hosts.Add(key, host);
            }

            // Counted under the registry lock so a concurrent Release cannot remove the host
            // between lookup and increment.
            host._leases++;
            return new CloudClientLease(host);
        }
    }

    /// <summary>
    /// Creates a lease for a client that intentionally is not an app-wide shared
    /// account-session host. A direct CLI command may recreate the OS account
    /// lease with the current project settings; its disposal releases only that
    /// object rather than an app-wide HTTP client and account state.
    /// </summary>
    internal static CloudClientLease CreateDetached(
        Func<FlashbackCloudClient> createClient)
    {
        ArgumentNullException.ThrowIfNull(createClient);

        // Key is null, so this host is never registered and Release only disposes its own client.
        var host = new CloudClientHost(null, createClient);
        lock (RegistryLock)
        {
            host._leases++;
        }

        return new CloudClientLease(host);
    }

    internal void Release()
    {
        var dispose = false;
        lock (RegistryLock)
        {
            _leases--;
            if (_leases <= 0)
            {
                dispose = true;
                // Removes only if the registry still maps the key to this instance.
                if (_key is not null && Hosts.TryGetValue(_key, out var host) && ReferenceEquals(host, this))
                {
                    Hosts.Remove(_key);
                }
            }
        }

        // Disposal runs outside the registry lock; a client never created is left alone.
        if (dispose && _client.IsValueCreated)
        {
            _client.Value.Dispose();
        }
    }

    /// <summary>
    /// Serializes preview, publish, sign-out, and automatic upload without a
    /// long-lived gate accepting work for a user who left this OS profile.
    /// </summary>
    private sealed class TransferHold : IDisposable
    {
        private readonly CloudClientHost _host;
        private readonly bool _cancelling;
        private int _released;

        public TransferHold(CloudClientHost host, bool cancelling)
        {
            _host = host;
            _cancelling = cancelling;
        }

        public void Dispose()
        {
            // Makes a second Dispose a no-op, so the gate and counter are released exactly once.
            if (Interlocked.Exchange(ref _released, 1) != 0)
            {
                return;
            }

            if (_cancelling)
            {
                _host.EndCancellingHold();
            }

            _host._transferGate.Release();
        }
    }
}

/// <summary>A window/aggregate use of the one process-wide Cloud client.</summary>
internal sealed class CloudClientLease : IDisposable
{
    private CloudClientHost? _host;

    internal CloudClientLease(CloudClientHost host)
    {
        _host = host;
    }

    public CloudClientHost Host => _host ?? throw new ObjectDisposedException(nameof(CloudClientLease));

    public void Dispose()
    {
        // Exchange makes repeated or concurrent Dispose release the host only once; Host then
        // throws.
        Interlocked.Exchange(ref _host, null)?.Release();
    }
}
