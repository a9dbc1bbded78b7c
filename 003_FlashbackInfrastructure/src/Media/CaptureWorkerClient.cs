/*
 * Launches and supervises a separate capture-worker process and talks to it over a
 * single-instance, current-user-only named pipe. StartAsync spawns the worker with a pipe name,
 * session id and parent identity on its command line, sends a secret over stdin, and checks the
 * worker's authenticated hello before it builds the client. The constructor starts three
 * background loops on one lifetime token: a message reader that completes request, heartbeat and
 * session waiters; a heartbeat watchdog; and a process-exit watcher. Any of these, or a caller,
 * can call Terminate; the first failure passed to it becomes the terminal failure that all later
 * calls rethrow. DisposeAsync tries a graceful shutdown first, then forces termination and
 * releases everything.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Owns the pipe, the connection, the process, the job and the stderr reader task handed over by
/// StartAsync, and releases all of them in DisposeAsync.
/// </summary>
internal sealed class CaptureWorkerClient : IAsyncDisposable
{
    /// <summary>
    /// The sum of the three shutdown phases: the shutdown request, the wait for the worker to exit,
    /// and the grace period for its response to be read. A dispose-time graceful shutdown therefore
    /// has room for each phase.
    /// </summary>
    internal static readonly TimeSpan GracefulDisposeTimeout =
        ScreenRecorderReplayService.CaptureShutdownTimeout +
        CaptureWorkerProtocol.GracefulShutdownTimeout +
        CaptureWorkerProtocol.ShutdownResponseDrainTimeout;
    /// <summary>
    /// How long a broken connection waits for the worker to exit before the break is classified as
    /// transport-failed instead of an exit.
    /// </summary>
    internal static readonly TimeSpan DisconnectExitObservationTimeout = TimeSpan.FromSeconds(2);

    private readonly NamedPipeServerStream _pipe;
    private readonly CaptureWorkerConnection _connection;
    private readonly Process _process;
    /// <summary>
    /// Cached at construction so ProcessId still answers after the Process object has been
    /// disposed.
    /// </summary>
    private readonly int _processId;
    /// <summary>
    /// Set just before the process is disposed, so IsAlive and Terminate stop touching it.
    /// </summary>
    private volatile bool _processDisposed;
    private readonly CaptureWorkerJob _job;
    private readonly Task<string>? _diagnostic;
    private readonly Task _reader;
    private readonly Task _heartbeatWatch;
    private readonly Task _processExitWatch;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Pending requests keyed by id; the reader completes entries, Terminate fails all of them, and
    /// RequestAsync removes its own entry when it finishes.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<CaptureWorkerResponse>> _requests = new();
    /// <summary>
    /// Serializes request registration, response completion, the shutdown acknowledgement and the
    /// clean-shutdown check against each other.
    /// </summary>
    private readonly object _responseStateLock = new();
    private readonly object _heartbeatLock = new();
    private readonly TaskCompletionSource<string> _sessionCompletion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private long _nextRequestId;
    /// <summary>
    /// Starts at construction time, so the watchdog measures the first heartbeat timeout from when
    /// the client was built.
    /// </summary>
    private long _lastHeartbeatTimestamp = Stopwatch.GetTimestamp();
    /// <summary>
    /// Replaced by a fresh source on every heartbeat; waiters hold the task they saw, so each
    /// waiter wakes on the next heartbeat only.
    /// </summary>
    private TaskCompletionSource<CaptureWorkerHeartbeat> _nextHeartbeat = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private CaptureWorkerHeartbeat? _lastHeartbeat;
    private Exception? _terminalFailure;
    /// <summary>
    /// Set to 1 once a terminal failure is published; it is an int so it can be written with
    /// Volatile.
    /// </summary>
    private int _terminated;
    /// <summary>
    /// Set to 1 whenever a worker-termination-required failure reaches Terminate, even when that
    /// failure is not the first one published.
    /// </summary>
    private int _workerTerminationRequired;
    private volatile bool _stopping;
    private volatile bool _shutdownResponseAcknowledged;
    /// <summary>
    /// Zero means no shutdown request yet; request ids start at 1 because Interlocked.Increment is
    /// applied to a counter that starts at zero.
    /// </summary>
    private long _shutdownRequestId;
    private bool _disposed;
    /// <summary>
    /// Guards DisposeAsync so that only the first call does the work.
    /// </summary>
    private int _disposeStarted;

    private CaptureWorkerClient(
        NamedPipeServerStream pipe,
        CaptureWorkerConnection connection,
        Process process,
        CaptureWorkerJob job,
        Task<string>? diagnostic)
    {
        _pipe = pipe;
        _connection = connection;
        _process = process;
        _processId = process.Id;
        _job = job;
        _diagnostic = diagnostic;
        // The three loops start here and share the lifetime token, so cancelling _lifetime in
        // Terminate or DisposeAsync stops all of them.
        _reader = ReadMessagesAsync(_lifetime.Token);
        _heartbeatWatch = WatchHeartbeatAsync(_lifetime.Token);
        _processExitWatch = WatchProcessExitAsync(_lifetime.Token);
    }

    public int ProcessId => _processId;

    public Task<string> SessionCompletion => _sessionCompletion.Task;

    public CaptureWorkerHeartbeat? LastHeartbeat => Volatile.Read(ref _lastHeartbeat);
    public bool WasTerminated => Volatile.Read(ref _terminated) != 0;
    public bool RequiresWorkerTermination => Volatile.Read(ref _workerTerminationRequired) != 0;
    /// <summary>
    /// False once the process is disposed or a terminal failure exists, even if the OS process is
    /// still running; HasExited can throw InvalidOperationException, which is also reported as not
    /// alive.
    /// </summary>
    public bool IsAlive
    {
        get
        {
            if (_processDisposed || _terminalFailure is not null)
            {
                return false;
            }
            try
            {
                return !_process.HasExited;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Returns the first heartbeat whose sequence is above afterSequence. For example, with
    /// afterSequence 5 and a last heartbeat of 5, it waits; when heartbeat 6 arrives it returns 6.
    /// Throws TimeoutException once the whole timeout has been used, and rethrows the terminal
    /// failure if the client is terminated while it waits.
    /// </summary>
    public async Task<CaptureWorkerHeartbeat> WaitForHeartbeatAfterAsync(
        long afterSequence,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        long startedAt = Stopwatch.GetTimestamp();
        using CancellationTokenSource combined = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _lifetime.Token);
        while (true)
        {
            ThrowIfFaulted();
            CaptureWorkerHeartbeat? observed;
            Task<CaptureWorkerHeartbeat> nextHeartbeat;
            // The latest heartbeat and the pending task are read together under the lock, so a
            // heartbeat that arrives between the two reads cannot be missed.
            lock (_heartbeatLock)
            {
                observed = _lastHeartbeat;
                if (observed is not null && observed.Sequence > afterSequence)
                {
                    return observed;
                }
                nextHeartbeat = _nextHeartbeat.Task;
            }
            // Measured from the first pass, so repeated wakeups share one overall timeout instead
            // of each getting a new one.
            TimeSpan remaining = timeout - Stopwatch.GetElapsedTime(startedAt);
            if (remaining <= TimeSpan.Zero)
            {
                throw new TimeoutException("The capture worker did not publish a newer heartbeat before the deadline.");
            }
            try
            {
                // Terminate cancels both the heartbeat source and the lifetime token; either
                // causes an OperationCanceledException, which the filter replaces with the stored
                // terminal failure. A cancellation by the caller alone propagates as is.
                await nextHeartbeat.WaitAsync(remaining, combined.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_terminalFailure is not null)
            {
                throw _terminalFailure;
            }
        }
    }

    /// <summary>
    /// Spawns and authenticates the worker. The order is: create the pipe, start the process, begin
    /// draining stderr, assign it to a job, send the secret, accept the connection, check the peer
    /// process id, and verify the hello. Any failure kills and disposes the worker and the pipe
    /// before the exception leaves.
    /// </summary>
    public static async Task<CaptureWorkerClient> StartAsync(
        CancellationToken cancellationToken,
        CaptureWorkerLaunchTarget? launchTarget = null)
    {
        string pipeName = CaptureWorkerProtocol.CreatePipeName();
        string sessionId = Guid.NewGuid().ToString("N");
        string secret = CaptureWorkerProtocol.CreateSecret();
        // The parent's id and start time go on the worker's command line and into the
        // authentication proof; Refresh gets the process information fresh before StartTime is
        // read.
        Process parent = Process.GetCurrentProcess();
        parent.Refresh();
        // Only one server instance is allowed and the pipe is limited to the current user; the
        // peer process id is checked again after connection.
        var server = new NamedPipeServerStream(
            pipeName,
            PipeDirection.InOut,
            maxNumberOfServerInstances: 1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly,
            inBufferSize: 64 * 1024,
            outBufferSize: 64 * 1024);
        Process? process = null;
        CaptureWorkerJob? job = null;
        Task<string>? diagnostic = null;
        try
        {
            ProcessStartInfo startInfo = CreateWorkerStartInfo(
                pipeName,
                sessionId,
                parent.Id,
                parent.StartTime.ToUniversalTime().Ticks,
                launchTarget);
            process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("The capture-worker process could not be started.");
            // Stderr is read from the start so the worker cannot stall on a full stderr buffer,
            // and its first line is kept as a possible failure reason.
            diagnostic = ReadBoundedDiagnosticAsync(process.StandardError);
            job = CaptureWorkerJob.Create();
            job.Assign(process);
            // The secret goes over stdin instead of the argument list, and stdin is closed right
            // after, so it is sent only once.
            await process.StandardInput.WriteLineAsync(secret.AsMemory(), cancellationToken).ConfigureAwait(false);
            await process.StandardInput.FlushAsync(cancellationToken).ConfigureAwait(false);
            process.StandardInput.Close();

            // One deadline covers the connection, the hello and the hello-accepted reply.
            using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            connectTimeout.CancelAfter(CaptureWorkerProtocol.ConnectTimeout);
            await server.WaitForConnectionAsync(connectTimeout.Token).ConfigureAwait(false);
            // Rejects a pipe client whose process id differs from the process just started.
            if (CaptureWorkerPipeIdentity.GetClientProcessId(server) != process.Id)
            {
                throw new InvalidOperationException("An unexpected process connected to the capture-worker pipe.");
            }
            var connection = new CaptureWorkerConnection(server, sessionId);
            CaptureWorkerEnvelope hello = await connection.ReceiveAsync(connectTimeout.Token).ConfigureAwait(false);
            if (hello.Type != "hello")
            {
                throw new InvalidDataException("The capture-worker did not begin with an authenticated hello.");
            }
            CaptureWorkerHello payload = CaptureWorkerProtocol.ReadPayload<CaptureWorkerHello>(hello);
            string expectedVersion = typeof(CaptureWorkerClient).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
            // The proof covers the secret, both process identities, the pipe, the session, the
            // version and the worker's nonce; a hello that differs in any of these fails.
            string expectedProof = CaptureWorkerProtocol.CreateAuthenticationProof(
                secret, sessionId, pipeName,
                parent.Id, parent.StartTime.ToUniversalTime().Ticks,
                process.Id, process.StartTime.ToUniversalTime().Ticks,
                expectedVersion, payload.Nonce);
            // Each identity field must match exactly, and the proof is compared with
            // FixedTimeEquals.
            if (payload.ParentProcessId != parent.Id ||
                payload.WorkerProcessId != process.Id ||
                payload.WorkerStartTimeUtcTicks != process.StartTime.ToUniversalTime().Ticks ||
                !string.Equals(payload.SessionId, sessionId, StringComparison.Ordinal) ||
                !string.Equals(payload.AssemblyVersion, expectedVersion, StringComparison.Ordinal) ||
                !CaptureWorkerProtocol.FixedTimeEquals(payload.AuthenticationProof, expectedProof))
            {
                throw new InvalidDataException("The capture-worker authentication proof or binary version is invalid.");
            }
            await connection.SendAsync(
                "hello-accepted",
                requestId: 0,
                new CaptureWorkerHelloAccepted(sessionId, parent.Id, expectedVersion),
                connectTimeout.Token).ConfigureAwait(false);
            // Ownership passes to the client; nulling the locals keeps the catch block below from
            // killing or disposing what the client now owns.
            var client = new CaptureWorkerClient(server, connection, process, job, diagnostic);
            process = null;
            job = null;
            return client;
        }
        catch (Exception exception)
        {
            // Cleanup order: end the job, kill the process tree, wait up to one second for exit,
            // then dispose. The stderr read is awaited after the kill, because the stream normally
            // ends only once the worker has gone.
            job?.Terminate(0xC000_013A);
            if (process is not null && !process.HasExited)
            {
                try { process.Kill(entireProcessTree: true); } catch (Exception) { }
            }
            if (process is not null)
            {
                try
                {
                    await process.WaitForExitAsync(CancellationToken.None)
                        .WaitAsync(TimeSpan.FromSeconds(1))
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is InvalidOperationException or TimeoutException) { }
            }
            job?.Dispose();
            string diagnostics = await ReadAvailableDiagnosticAsync(diagnostic).ConfigureAwait(false);
            process?.Dispose();
            server.Dispose();
            // A sanitized stderr code, when there is one, is wrapped as worker-bootstrap-failed
            // with the original exception inside; otherwise the original exception is rethrown
            // unchanged.
            if (!string.IsNullOrWhiteSpace(diagnostics))
            {
                throw new CaptureWorkerException(
                    "The capture worker could not start (" + diagnostics + ").",
                    "worker-bootstrap-failed",
                    exception);
            }
            throw;
        }
        finally
        {
            secret = string.Empty;
            // Runs on both success and failure; only the parent's Id and StartTime were needed.
            parent.Dispose();
        }
    }

    /// <summary>
    /// Sends one command and waits for the response that matches its id. A response with Success
    /// false becomes a CaptureWorkerException using the worker's message and code, or
    /// request-rejected when there is no code. Only a deadline expiry becomes a TimeoutException; a
    /// caller cancellation stays an OperationCanceledException.
    /// </summary>
    public async Task<TResponse> RequestAsync<TRequest, TResponse>(
        string command,
        TRequest request,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        ThrowIfFaulted();
        // Ids start at 1, which keeps zero free as the no-shutdown marker and as the hello's
        // request id.
        long requestId = Interlocked.Increment(ref _nextRequestId);
        var response = new TaskCompletionSource<CaptureWorkerResponse>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The shutdown id is written inside the same lock the reader takes before it compares ids,
        // so a shutdown response is never checked against a stale id.
        lock (_responseStateLock)
        {
            // Checked again inside the lock because a failure may have been published since the
            // first check.
            ThrowIfFaulted();
            _requests.TryAdd(requestId, response);
            if (command == "shutdown")
            {
                Volatile.Write(ref _shutdownRequestId, requestId);
            }
        }
        // The timer starts before the send, so sending time counts against the timeout; the send
        // itself can only be cancelled by the caller's token.
        using var deadline = new CancellationTokenSource(timeout);
        try
        {
            await _connection.SendAsync(command, requestId, request, cancellationToken).ConfigureAwait(false);
            CaptureWorkerResponse result = await WaitForResponseAsync(
                command,
                response.Task,
                deadline.Token,
                cancellationToken).ConfigureAwait(false);
            if (!result.Success)
            {
                throw new CaptureWorkerException(
                    result.Error ?? "The capture worker rejected the request.",
                    result.ErrorCode ?? "request-rejected");
            }
            // For configure, the entry is removed and the fault check made under the response
            // lock, the same lock the clean-shutdown check holds while it scans pending requests.
            if (command == "configure")
            {
                lock (_responseStateLock)
                {
                    _requests.TryRemove(requestId, out _);
                    ThrowIfFaulted();
                    return result.ReadPayload<TResponse>();
                }
            }
            ThrowIfFaulted();
            return result.ReadPayload<TResponse>();
        }
        catch (OperationCanceledException)
            when (deadline.IsCancellationRequested && command is "operation-state" or "shutdown")
        {
            throw new TimeoutException("The capture worker did not answer " + command + " before the deadline.");
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested)
        {
            throw new TimeoutException("The capture worker did not respond before the deadline.");
        }
        finally
        {
            // The entry is always removed, so a late response to a finished or failed request
            // finds no entry and is dropped by the reader.
            _requests.TryRemove(requestId, out _);
        }
    }

    /// <summary>
    /// For commands that need reconciliation after dispatch, the caller's token is ignored and only
    /// the deadline ends the wait, so the outcome of an already-sent command is still received. For
    /// all other commands, either token ends the wait.
    /// </summary>
    internal static async Task<CaptureWorkerResponse> WaitForResponseAsync(
        string command,
        Task<CaptureWorkerResponse> response,
        CancellationToken deadlineToken,
        CancellationToken callerToken)
    {
        if (CaptureWorkerProtocol.RequiresPostDispatchReconciliation(command))
        {
            return await response.WaitAsync(deadlineToken).ConfigureAwait(false);
        }

        using var combined = CancellationTokenSource.CreateLinkedTokenSource(deadlineToken, callerToken);
        return await response.WaitAsync(combined.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Does nothing if a shutdown has already begun, the client is faulted, or the process has
    /// exited. _stopping is set before the request so that the reader and the exit watcher judge
    /// the coming disconnect as part of a shutdown.
    /// </summary>
    public async Task ShutdownAsync(CancellationToken cancellationToken)
    {
        if (_stopping || _terminalFailure is not null || _process.HasExited)
        {
            return;
        }
        _stopping = true;
        try
        {
            await RequestAsync<object, CaptureWorkerStopResult>(
                "shutdown",
                new { },
                ScreenRecorderReplayService.CaptureShutdownTimeout,
                cancellationToken).ConfigureAwait(false);
            // An exit that takes longer than GracefulShutdownTimeout raises TimeoutException,
            // which the general catch below handles by containing the worker as shutdown-timeout.
            await _process.WaitForExitAsync(cancellationToken)
                .WaitAsync(CaptureWorkerProtocol.GracefulShutdownTimeout, cancellationToken)
                .ConfigureAwait(false);
            // A clean exit with the code mapped to worker-termination-required is still treated as
            // a failure: the worker is contained and the error is thrown to the caller.
            if (GetUnexpectedExitErrorCode(_process.ExitCode) is "worker-termination-required")
            {
                var nativeFailure = new CaptureWorkerException(
                    "The native capture pipeline required worker termination during shutdown.",
                    "worker-termination-required");
                Terminate(nativeFailure);
                await WaitForContainedExitAsync().ConfigureAwait(false);
                throw nativeFailure;
            }
        }
        catch (CaptureWorkerException exception)
            when (ShouldPreserveShutdownFailure(exception.Code))
        {
            Terminate(exception);
            await WaitForContainedExitAsync().ConfigureAwait(false);
            throw;
        }
        catch (CaptureWorkerException exception) when (ShouldImmediatelyContainFailure(exception.Code))
        {
            // The worker already classified a restart-required pipeline.
            throw;
        }
        catch (Exception exception)
        {
            // If another failure was published first, this call does not replace it but still ends
            // the job and kills the process.
            Terminate(new CaptureWorkerException(
                "The capture worker did not shut down cleanly.",
                "shutdown-timeout",
                exception));
            await WaitForContainedExitAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Only the first failure is kept. That call fails pending requests, cancels heartbeat waiters,
    /// fails SessionCompletion, stops the background loops, ends the job with the code
    /// DescribeExitCode labels as job termination, and kills the process tree. The
    /// termination-required flag is set before that check, so later calls can still set it.
    /// </summary>
    public void Terminate(Exception failure)
    {
        if (failure is CaptureWorkerException classified &&
            ShouldImmediatelyContainFailure(classified.Code))
        {
            Interlocked.Exchange(ref _workerTerminationRequired, 1);
        }
        if (!TryPublishTerminalFailure(ref _terminalFailure, ref _terminated, failure))
        {
            return;
        }
        foreach (TaskCompletionSource<CaptureWorkerResponse> pending in _requests.Values)
        {
            pending.TrySetException(failure);
        }
        // Taken under the heartbeat lock so the source being cancelled is the current one, not one
        // the reader is replacing at that moment.
        lock (_heartbeatLock)
        {
            _nextHeartbeat.TrySetCanceled();
        }
        _sessionCompletion.TrySetException(failure);
        _lifetime.Cancel();
        _job.Terminate(0xC000_013A);
        try
        {
            if (!_processDisposed && !_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The first caller swaps the failure in with a compare-exchange and gets true; all later
    /// callers get false. The terminated flag is written only after the failure is stored, so
    /// WasTerminated true means a failure is available.
    /// </summary>
    internal static bool TryPublishTerminalFailure(
        ref Exception? terminalFailure,
        ref int terminated,
        Exception failure)
    {
        if (Interlocked.CompareExchange(ref terminalFailure, failure, null) is not null)
        {
            return false;
        }
        Volatile.Write(ref terminated, 1);
        return true;
    }

    /// <summary>
    /// The reader loop for all messages from the worker. Any exception other than its own
    /// cancellation, including a protocol violation, is handled as a disconnect: it waits briefly
    /// for the process to exit, classifies the exit code, and terminates unless a clean shutdown
    /// has just finished.
    /// </summary>
    private async Task ReadMessagesAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                CaptureWorkerEnvelope envelope = await _connection.ReceiveAsync(cancellationToken)
                    .ConfigureAwait(false);
                switch (envelope.Type)
                {
                    case "response":
                        if (_requests.TryGetValue(envelope.RequestId, out var pending))
                        {
                            var response = CaptureWorkerProtocol.ReadPayload<CaptureWorkerResponse>(envelope);
                            // The result is set and the shutdown acknowledgement recorded under
                            // one lock, so IsCurrentShutdownDisconnectClean never sees a completed
                            // shutdown response without its acknowledgement.
                            lock (_responseStateLock)
                            {
                                pending.TrySetResult(response);
                                if (envelope.RequestId == Volatile.Read(ref _shutdownRequestId))
                                {
                                    _shutdownResponseAcknowledged = true;
                                }
                            }
                        }
                        break;
                    case "heartbeat":
                        CaptureWorkerHeartbeat heartbeat = CaptureWorkerProtocol.ReadPayload<CaptureWorkerHeartbeat>(envelope);
                        TaskCompletionSource<CaptureWorkerHeartbeat> publishedHeartbeat;
                        lock (_heartbeatLock)
                        {
                            CaptureWorkerHeartbeat? previousHeartbeat = _lastHeartbeat;
                            // Sequences must be positive and strictly increasing: after 7, a
                            // heartbeat of 7 or 3 throws. The exception leaves the loop and goes
                            // down the disconnect path, which reports transport-failed if the
                            // process is still running two seconds later.
                            if (heartbeat.Sequence <= 0 ||
                                previousHeartbeat is not null &&
                                heartbeat.Sequence <= previousHeartbeat.Sequence)
                            {
                                throw new InvalidDataException(
                                    "The capture-worker heartbeat sequence moved backwards.");
                            }
                            Volatile.Write(ref _lastHeartbeat, heartbeat);
                            publishedHeartbeat = _nextHeartbeat;
                            // The old source is completed outside the lock, after the replacement
                            // is in place; a waiter that wakes up therefore reads the new
                            // heartbeat and the new source.
                            _nextHeartbeat = new(TaskCreationOptions.RunContinuationsAsynchronously);
                        }
                        publishedHeartbeat.TrySetResult(heartbeat);
                        // The watchdog's timestamp changes only after the heartbeat has been
                        // accepted as valid.
                        Volatile.Write(ref _lastHeartbeatTimestamp, Stopwatch.GetTimestamp());
                        break;
                    case "session-completed":
                        CaptureWorkerSessionCompleted completed =
                            CaptureWorkerProtocol.ReadPayload<CaptureWorkerSessionCompleted>(envelope);
                        // A missing or blank error means success, with a null path reported as an
                        // empty string.
                        if (string.IsNullOrWhiteSpace(completed.Error))
                        {
                            _sessionCompletion.TrySetResult(completed.Path ?? "");
                        }
                        else
                        {
                            var failure = new CaptureWorkerException(
                                completed.Error,
                                string.IsNullOrWhiteSpace(completed.ErrorCode)
                                    ? "session-failed"
                                    : completed.ErrorCode);
                            // For termination-required, the worker is contained first; Terminate
                            // already fails SessionCompletion, so the TrySetException after it has
                            // no effect in that case.
                            if (ShouldImmediatelyContainFailure(completed.ErrorCode))
                            {
                                Terminate(failure);
                                await WaitForContainedExitAsync().ConfigureAwait(false);
                            }
                            _sessionCompletion.TrySetException(failure);
                        }
                        break;
                    default:
                        throw new InvalidDataException("The capture-worker sent an unknown message type.");
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception)
        {
            (bool processHasExited, int exitCode) = await ObserveDisconnectExitAsync().ConfigureAwait(false);
            string errorCode = ClassifyDisconnectErrorCode(processHasExited, exitCode);
            if (errorCode is "worker-termination-required")
            {
                Terminate(new CaptureWorkerException(
                    "The native capture pipeline required worker termination.",
                    "worker-termination-required"));
                return;
            }
            // During shutdown, this transport EOF is the accepted terminal
            // event only after its exact response was observed.
            if (!IsCurrentShutdownDisconnectClean())
            {
                    Terminate(new CaptureWorkerException(
                        DescribeUnexpectedDisconnect(processHasExited, exitCode),
                        errorCode,
                        exception));
            }
        }
    }

    /// <summary>
    /// For example: exited with 0 gives worker-exited, exited with 0xC0000005 gives worker-crashed,
    /// and still running gives transport-failed.
    /// </summary>
    internal static string ClassifyDisconnectErrorCode(bool processHasExited, int exitCode) =>
        processHasExited
            ? GetUnexpectedExitErrorCode(exitCode)
            : "transport-failed";

    /// <summary>
    /// Returns (false, 0) when the process does not exit in time or its state cannot be read.
    /// </summary>
    private async Task<(bool processHasExited, int exitCode)> ObserveDisconnectExitAsync()
    {
        try
        {
            if (!_process.HasExited)
            {
                try
                {
                    await _process.WaitForExitAsync(CancellationToken.None)
                        .WaitAsync(DisconnectExitObservationTimeout)
                        .ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    return (false, 0);
                }
            }
            return _process.HasExited ? (true, _process.ExitCode) : (false, 0);
        }
        catch (InvalidOperationException)
        {
            return (false, 0);
        }
    }

    private bool IsCurrentShutdownDisconnectClean()
    {
        lock (_responseStateLock)
        {
            return IsCleanShutdownDisconnect(
                _stopping,
                _shutdownResponseAcknowledged,
                _requests.Values.Any(request => !request.Task.IsCompleted));
        }
    }

    internal static bool IsCleanShutdownDisconnect(
        bool stopping,
        bool shutdownResponseAcknowledged,
        bool hasIncompleteRequests) =>
        stopping && shutdownResponseAcknowledged && !hasIncompleteRequests;

    /// <summary>
    /// Stops the watch once the shutdown response is acknowledged. If the gap since the watchdog's
    /// own previous tick exceeds the timeout minus the interval, the watchdog itself ran late, so
    /// it restarts the grace period instead of blaming the worker. Only otherwise is a heartbeat
    /// older than the timeout reason to contain the worker.
    /// </summary>
    internal static HeartbeatWatchDecision DecideHeartbeatWatch(
        bool shutdownResponseAcknowledged,
        TimeSpan sinceLastHeartbeat,
        TimeSpan sinceLastTick)
    {
        if (shutdownResponseAcknowledged)
        {
            return HeartbeatWatchDecision.StopWatching;
        }
        // Do not penalize an existing last heartbeat for ThreadPool or
        // execution-speed scheduling jitter on the first late observation.
        if (sinceLastTick > CaptureWorkerProtocol.HeartbeatTimeout -
            CaptureWorkerProtocol.HeartbeatInterval)
        {
            return HeartbeatWatchDecision.RestartGracePeriod;
        }
        return sinceLastHeartbeat > CaptureWorkerProtocol.HeartbeatTimeout
            ? HeartbeatWatchDecision.Contain
            : HeartbeatWatchDecision.Continue;
    }

    internal enum HeartbeatWatchDecision
    {
        Continue,
        StopWatching,
        RestartGracePeriod,
        Contain
    }

    private async Task WatchHeartbeatAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(CaptureWorkerProtocol.HeartbeatInterval);
        try
        {
            // Time is measured between the watchdog's own ticks, separately from the heartbeat
            // time, to detect when the watchdog was delayed.
            long lastTick = Stopwatch.GetTimestamp();
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                long now = Stopwatch.GetTimestamp();
                HeartbeatWatchDecision decision = DecideHeartbeatWatch(
                    _shutdownResponseAcknowledged,
                    Stopwatch.GetElapsedTime(Volatile.Read(ref _lastHeartbeatTimestamp), now),
                    Stopwatch.GetElapsedTime(lastTick, now));
                lastTick = now;
                switch (decision)
                {
                    case HeartbeatWatchDecision.StopWatching:
                        return;
                    case HeartbeatWatchDecision.RestartGracePeriod:
                        // Restarting the grace period moves the heartbeat time forward to now, so
                        // the worker gets a full timeout from this tick.
                        Volatile.Write(ref _lastHeartbeatTimestamp, now);
                        break;
                    case HeartbeatWatchDecision.Contain:
                        Terminate(new CaptureWorkerException(
                            "The capture worker stopped reporting its health and was contained.",
                            "heartbeat-timeout"));
                        return;
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
    }

    /// <summary>
    /// Waits for the process to exit and decides whether that exit is a failure. During a shutdown
    /// whose response has not yet been read, it first gives the reader a short time to publish that
    /// response, so a normal shutdown exit is not reported as unexpected.
    /// </summary>
    private async Task WatchProcessExitAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            if (_stopping && !_shutdownResponseAcknowledged)
            {
                await WaitForShutdownResponseDrainAsync(cancellationToken).ConfigureAwait(false);
            }
            // The termination-required code causes containment without reading stderr.
            string errorCode = GetUnexpectedExitErrorCode(_process.ExitCode);
            if (errorCode is "worker-termination-required")
            {
                Terminate(new CaptureWorkerException(
                    "The native capture pipeline required worker termination.",
                    errorCode));
                return;
            }
            // Other exits outside a clean shutdown are reported with the described exit code and,
            // when available, the sanitized stderr code, for example "code 0xC0000005 (access
            // violation) (pipe-denied)".
            if (!IsCurrentShutdownDisconnectClean())
            {
                string diagnostics = await ReadAvailableDiagnosticAsync(_diagnostic).ConfigureAwait(false);
                string suffix = string.IsNullOrWhiteSpace(diagnostics) ? string.Empty : " (" + diagnostics + ")";
                string code = GetUnexpectedExitErrorCode(_process.ExitCode);
                Terminate(new CaptureWorkerException(
                    "The capture worker exited unexpectedly with code " +
                    DescribeExitCode(_process.ExitCode) + suffix + ".",
                    code));
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
    }

    /// <summary>
    /// Polls every 10 ms and stops once the acknowledgement arrives, a terminal failure exists, the
    /// reader has finished, or ShutdownResponseDrainTimeout has passed since the first poll.
    /// </summary>
    private async Task WaitForShutdownResponseDrainAsync(CancellationToken cancellationToken)
    {
        // A short grace period for the shutdown response to be published.
        long deadline = Stopwatch.GetTimestamp();
        while (!_shutdownResponseAcknowledged &&
               _terminalFailure is null &&
               !_reader.IsCompleted &&
               Stopwatch.GetElapsedTime(deadline) < CaptureWorkerProtocol.ShutdownResponseDrainTimeout)
        {
            await Task.Delay(10, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A terminal failure takes priority over disposal and is rethrown as the same exception
    /// instance each time.
    /// </summary>
    private void ThrowIfFaulted()
    {
        if (_terminalFailure is not null)
        {
            throw _terminalFailure;
        }
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    internal static bool ShouldImmediatelyContainFailure(string errorCode) =>
        string.Equals(
            errorCode,
            "worker-termination-required",
            StringComparison.Ordinal);

    internal static bool ShouldPreserveShutdownFailure(string errorCode) =>
        string.Equals(
            errorCode,
            "display-target-unavailable",
            StringComparison.Ordinal);

    /// <summary>
    /// The executable is the launch target's path, or the current process path otherwise, and must
    /// exist as a file. The pipe name, session, parent identity and protocol 1 go in the argument
    /// list; the secret does not.
    /// </summary>
    internal static ProcessStartInfo CreateWorkerStartInfo(
        string pipeName,
        string sessionId,
        int parentProcessId,
        long parentStartTimeUtcTicks,
        CaptureWorkerLaunchTarget? launchTarget)
    {
        string executablePath = Path.GetFullPath(
            launchTarget?.ExecutablePath ??
            Environment.ProcessPath ??
            throw new InvalidOperationException("The Flashback executable path is unavailable."));
        if (!File.Exists(executablePath))
        {
            throw new FileNotFoundException(
                "The capture-worker executable was not found.",
                executablePath);
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardError = true
        };
        if (launchTarget?.EnvironmentVariables is not null)
        {
            foreach ((string name, string? value) in launchTarget.EnvironmentVariables)
            {
                startInfo.Environment[name] = value;
            }
        }

        // A managed app/test can pass its entry assembly explicitly;
        // Location remains only the shipped app default. Reject a process
        // that does not dispatch capture-worker mode.
        Assembly? entryAssembly = Assembly.GetEntryAssembly();
        string? managedEntryAssemblyPath =
            launchTarget?.ManagedEntryAssemblyPath ??
            entryAssembly?.Location;
        string? runningAssemblyName = entryAssembly?.GetName().Name;
        // Without a launch target, the entry assembly's name must be one of the two accepted
        // names; otherwise no worker is started.
        if (launchTarget is null &&
            runningAssemblyName is not ("Flashback" or "Flashback.CaptureSoak"))
        {
            throw new InvalidOperationException(
                "The current process does not dispatch capture-worker mode. " +
                "Supply a validated Flashback launch target for this test host.");
        }
        // When the executable is the dotnet host, the managed assembly path becomes the first
        // argument. Its assembly name is checked too when there is no launch target.
        if (string.Equals(Path.GetFileNameWithoutExtension(executablePath), "dotnet", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(managedEntryAssemblyPath))
        {
            // The managed soak host follows the DLL argument. The shipped app
            // uses a native apphost and therefore does not add this DLL.
            managedEntryAssemblyPath = Path.GetFullPath(managedEntryAssemblyPath);
            string? managedAppAssemblyName =
                AssemblyName.GetAssemblyName(managedEntryAssemblyPath).Name;
            if (launchTarget is null &&
                managedAppAssemblyName is not ("Flashback" or "Flashback.CaptureSoak"))
            {
                throw new InvalidOperationException(
                    "The current managed host does not dispatch capture-worker mode. " +
                    "Supply a validated Flashback launch target for this test host.");
            }
            startInfo.ArgumentList.Add(managedEntryAssemblyPath);
        }
        startInfo.ArgumentList.Add("--capture-worker");
        startInfo.ArgumentList.Add("--pipe");
        startInfo.ArgumentList.Add(pipeName);
        startInfo.ArgumentList.Add("--session-id");
        startInfo.ArgumentList.Add(sessionId);
        startInfo.ArgumentList.Add("--parent-pid");
        startInfo.ArgumentList.Add(parentProcessId.ToString(CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add("--parent-start-ticks");
        startInfo.ArgumentList.Add(parentStartTimeUtcTicks.ToString(CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add("--protocol");
        startInfo.ArgumentList.Add(1.ToString(CultureInfo.InvariantCulture));
        return startInfo;
    }

    /// <summary>
    /// Exit code 15 maps to worker-termination-required, crash codes to worker-crashed, and
    /// everything else to worker-exited. For example, 0, -1 and 0xC000013A all give worker-exited.
    /// </summary>
    internal static string GetUnexpectedExitErrorCode(int exitCode) =>
        exitCode == 15
            ? "worker-termination-required"
            : IsCrashExitCode(exitCode)
                ? "worker-crashed"
                : "worker-exited";

    internal static bool IsCrashExitCode(int exitCode)
    {
        // Reinterpreted as unsigned so negative ints compare in the high ranges; for example,
        // -1073741819 becomes 0xC0000005, which counts as a crash.
        uint value = unchecked((uint)exitCode);
        return value == 0x8000_0003 ||
            (value >= 0xC000_0000 &&
             value != 0xC000_013A &&
             value != uint.MaxValue);
    }

    /// <summary>
    /// Codes up to 65535 print in decimal and larger ones in eight-digit hex, with a name added
    /// when one is known. For example, 1 gives "1", and -1 gives "0xFFFFFFFF (terminated)".
    /// </summary>
    internal static string DescribeExitCode(int exitCode)
    {
        uint value = unchecked((uint)exitCode);
        string exitCodeText = value <= ushort.MaxValue
            ? exitCode.ToString(CultureInfo.InvariantCulture)
            : $"0x{value:X8}";
        string? name = value switch
        {
            0x8000_0003 => "breakpoint",
            0xC000_0005 => "access violation",
            0xC000_0017 => "out of memory",
            0xC000_001D => "illegal instruction",
            0xC000_0094 => "integer divide by zero",
            0xC000_00FD => "stack overflow",
            0xC000_0374 => "heap corruption",
            0xC000_0409 => "fail-fast or stack buffer overrun",
            0xC000_0602 => "fail-fast exception",
            0xE043_4352 => "unhandled .NET exception",
            0xC000_013A => "terminated through its job object",
            0x4001_0004 => "ended by Windows during sign-out, shutdown or restart",
            uint.MaxValue => "terminated",
            _ => null,
        };
        return name is null ? exitCodeText : exitCodeText + " (" + name + ")";
    }

    internal static string DescribeUnexpectedDisconnect(bool processHasExited, int exitCode) =>
        processHasExited
            ? (IsCrashExitCode(exitCode)
                ? "The capture worker crashed with exit code " + DescribeExitCode(exitCode) + "."
                : "The capture worker disconnected unexpectedly and exited with code " +
                    DescribeExitCode(exitCode) + ".")
            : "The capture worker disconnected unexpectedly.";

    /// <summary>
    /// Waits up to five seconds for the process to exit after containment; a timeout or an
    /// unreadable process state is ignored.
    /// </summary>
    private async Task WaitForContainedExitAsync()
    {
        try
        {
            if (!_process.HasExited)
            {
                await _process.WaitForExitAsync(CancellationToken.None)
                    .WaitAsync(TimeSpan.FromSeconds(5))
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException) { }
    }

    /// <summary>
    /// Swallows the exception from awaiting a background task when that task ended cancelled or
    /// faulted, so disposal can wait on all the loops without throwing.
    /// </summary>
    private static async Task ObserveAsync(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception) when (task.IsCanceled || task.IsFaulted)
        {
            // Dispose owns these long-running observers and may observe
            // their normal cancellation or shutdown-race disconnect errors.
        }
    }

    /// <summary>
    /// Keeps at most 256 characters, stopping early once a newline has been read, then keeps
    /// reading the rest of stderr until it ends or is disposed. The returned task therefore
    /// finishes only when the stream closes, which is why callers limit how long they wait on it.
    /// </summary>
    private static async Task<string> ReadBoundedDiagnosticAsync(StreamReader reader)
    {
        char[] firstLine = new char[256];
        int read = 0;
        while (read < firstLine.Length)
        {
            int count = await reader.ReadAsync(
                firstLine.AsMemory(read, firstLine.Length - read),
                CancellationToken.None).ConfigureAwait(false);
            if (count == 0)
            {
                break;
            }
            read += count;
            if (Array.IndexOf(firstLine, '\n', 0, read) >= 0)
            {
                break;
            }
        }
        string result = SanitizeDiagnostic(new string(firstLine, 0, read));
        // Keep draining buffered worker stderr so the worker cannot block on
        // a full pipe buffer before the parent observes it.
        char[] drain = new char[4096];
        try
        {
            while (await reader.ReadAsync(drain, CancellationToken.None).ConfigureAwait(false) > 0)
            {
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        return result;
    }

    /// <summary>
    /// Gives the stderr task up to one second and returns an empty string if it has not finished or
    /// failed.
    /// </summary>
    private static async Task<string> ReadAvailableDiagnosticAsync(Task<string>? diagnostic)
    {
        if (diagnostic is null)
        {
            return string.Empty;
        }
        try
        {
            return await diagnostic.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
        }
        catch (Exception ex) when (
            ex is TimeoutException or IOException or ObjectDisposedException or InvalidOperationException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Keeps only a trimmed value of 1 to 64 characters made of lowercase letters, digits and
    /// hyphens. For example, "pipe-denied" is kept, "Access denied" becomes "worker-failed", and
    /// whitespace becomes empty.
    /// </summary>
    internal static string SanitizeDiagnostic(string diagnostic)
    {
        string value = diagnostic.Trim();
        bool safe = value.Length is > 0 and <= 64 &&
            value.All(character => character is
                (>= 'a' and <= 'z') or
                (>= '0' and <= '9') or
                '-');
        return safe ? value : string.IsNullOrWhiteSpace(value) ? string.Empty : "worker-failed";
    }

    /// <summary>
    /// Runs once. It tries a graceful shutdown when the worker is alive and not faulted, then
    /// forces termination if the process is still running, then releases resources and waits up to
    /// two seconds for the background loops. A display-target-unavailable shutdown failure is
    /// rethrown only after all cleanup is done.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
        {
            return;
        }
        ExceptionDispatchInfo? preservedShutdownFailure = null;
        if (!_process.HasExited && _terminalFailure is null)
        {
            // One token bounds the whole graceful attempt by GracefulDisposeTimeout.
            using var shutdown = new CancellationTokenSource(GracefulDisposeTimeout);
            try
            {
                await ShutdownAsync(shutdown.Token).ConfigureAwait(false);
            }
            catch (CaptureWorkerException exception)
                when (ShouldImmediatelyContainFailure(exception.Code))
            {
            }
            catch (CaptureWorkerException exception)
                when (ShouldPreserveShutdownFailure(exception.Code))
            {
                // Rethrow after cleanup; DisposeAsync still has to contain
                // the worker resources.
                preservedShutdownFailure = ExceptionDispatchInfo.Capture(exception);
            }
        }
        // Reached when the graceful path was skipped or did not end the process; termination uses
        // a cleanup-termination code.
        if (!_process.HasExited)
        {
            Terminate(new CaptureWorkerException(
                "The capture worker was terminated during cleanup.",
                "cleanup-termination"));
            try { await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
            catch (TimeoutException) { }
        }
        _lifetime.Cancel();
        // Closing the connection and the pipe makes the reader's pending receive end, and
        // disposing stderr ends the diagnostic drain loop, so the wait below can finish.
        await _connection.DisposeAsync().ConfigureAwait(false);
        _pipe.Dispose();
        _job.Dispose();
        try
        {
            _process.StandardError.Dispose();
        }
        catch (InvalidOperationException) { }
        Task drainTask = Task.WhenAll(
            ObserveAsync(_reader),
            ObserveAsync(_heartbeatWatch),
            ObserveAsync(_processExitWatch),
            ObserveAsync(_diagnostic!));
        try { await drainTask.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
        catch (TimeoutException) { }
        // Set before the process is disposed, so IsAlive and Terminate stop touching it.
        _processDisposed = true;
        _process.Dispose();
        _lifetime.Dispose();
        _disposed = true;
        // Thrown last, so a preserved shutdown failure does not skip any release step.
        preservedShutdownFailure?.Throw();
    }
}
