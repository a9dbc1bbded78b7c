using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// The worker side of the capture-worker pipe: connects to the parent that started it, proves it
/// holds the session's secret, then runs the recording the parent asks for, answering each
/// request, reporting its health every heartbeat interval and announcing when a session ends.
/// Recording commands run one at a time; "operation-state" is answered even while one runs.
/// </summary>
internal sealed class CaptureWorkerHost : IAsyncDisposable
{
    private readonly CaptureWorkerConnection _connection;
    private readonly CaptureWorkerLaunchOptions _options;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly SemaphoreSlim _commandTurn = new(1, 1);
    private readonly LiveCaptureVolume _volume = new();
    private readonly List<Task> _handlers = [];
    private ScreenRecorderReplayService.WorkerRecording? _recording;
    private string? _bufferRoot;
    private CaptureWorkerOperationState _lastOperation = new(null, 0, true, true, null);
    private long _heartbeatSequence;
    private int _terminationRequired;

    private CaptureWorkerHost(CaptureWorkerConnection connection, CaptureWorkerLaunchOptions options)
    {
        _connection = connection;
        _options = options;
    }

    /// <summary>Set when the recorder got stuck and only ending the worker process can free it.</summary>
    public bool WorkerTerminationRequired => Volatile.Read(ref _terminationRequired) != 0;

    public static async Task<CaptureWorkerHost> ConnectAsync(
        CaptureWorkerLaunchOptions options,
        string secret,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(secret);
        // The parent named on the command line must be the running process that started at the
        // stated time, so a reused process id cannot stand in for it.
        using (var parent = Process.GetProcessById(options.ParentProcessId))
        {
            if (parent.StartTime.ToUniversalTime().Ticks != options.ParentStartTimeUtcTicks)
            {
                throw new ArgumentException("The capture-worker parent is not the process that started this worker.");
            }
        }

        var pipe = new NamedPipeClientStream(".", options.PipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        CaptureWorkerConnection? connection = null;
        try
        {
            await pipe.ConnectAsync(cancellationToken).ConfigureAwait(false);
            if (CaptureWorkerPipeIdentity.GetServerProcessId(pipe) != options.ParentProcessId)
            {
                throw new InvalidDataException("The capture-worker pipe is not served by the parent.");
            }

            connection = new CaptureWorkerConnection(pipe, options.SessionId);
            using var self = Process.GetCurrentProcess();
            var workerStart = self.StartTime.ToUniversalTime().Ticks;
            var version = typeof(CaptureWorkerHost).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
            var nonce = CaptureWorkerProtocol.CreateNonce();
            var proof = CaptureWorkerProtocol.CreateAuthenticationProof(
                secret, options.SessionId, options.PipeName,
                options.ParentProcessId, options.ParentStartTimeUtcTicks,
                self.Id, workerStart, version, nonce);
            await connection.SendAsync("hello", 0,
                new CaptureWorkerHello(options.SessionId, options.ParentProcessId, self.Id, workerStart, version, nonce, proof),
                cancellationToken).ConfigureAwait(false);
            var reply = await connection.ReceiveAsync(cancellationToken).ConfigureAwait(false);
            var accepted = reply.Type == "hello-accepted"
                ? CaptureWorkerProtocol.ReadPayload<CaptureWorkerHelloAccepted>(reply)
                : throw new InvalidDataException("The parent did not accept the capture worker.");
            if (accepted.ParentProcessId != options.ParentProcessId
                || !string.Equals(accepted.SessionId, options.SessionId, StringComparison.Ordinal)
                || !string.Equals(accepted.AssemblyVersion, version, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The parent's acceptance does not match this worker.");
            }

            return new CaptureWorkerHost(connection, options);
        }
        catch
        {
            if (connection is not null) await connection.DisposeAsync().ConfigureAwait(false);
            else await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Serves the parent until it asks for shutdown, the pipe closes, or the recorder needs the worker ended.</summary>
    public async Task RunAsync()
    {
        var heartbeats = SendHeartbeatsAsync(_lifetime.Token);
        try
        {
            while (!_lifetime.IsCancellationRequested)
            {
                CaptureWorkerEnvelope envelope;
                try
                {
                    envelope = await _connection.ReceiveAsync(_lifetime.Token).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is EndOfStreamException or OperationCanceledException)
                {
                    // The parent closed the pipe (or shutdown finished): the recording ends with it.
                    break;
                }

                if (envelope.Type == "operation-state")
                {
                    await RespondAsync(envelope.RequestId, CaptureWorkerResponse.Ok(Volatile.Read(ref _lastOperation))).ConfigureAwait(false);
                    continue;
                }

                var handler = Task.Run(() => HandleAsync(envelope));
                lock (_handlers) _handlers.Add(handler);
                if (envelope.Type == "shutdown")
                {
                    await handler.ConfigureAwait(false);
                    break;
                }
            }
        }
        finally
        {
            _lifetime.Cancel();
            Task[] handlers;
            lock (_handlers) handlers = [.. _handlers];
            await Task.WhenAll(handlers).ConfigureAwait(false);
            await heartbeats.ConfigureAwait(false);
        }
    }

    private async Task HandleAsync(CaptureWorkerEnvelope envelope)
    {
        await _commandTurn.WaitAsync().ConfigureAwait(false);
        var tracked = CaptureWorkerProtocol.RequiresPostDispatchReconciliation(envelope.Type);
        if (tracked)
        {
            Volatile.Write(ref _lastOperation, new CaptureWorkerOperationState(envelope.Type, envelope.RequestId, false, false, null));
        }

        CaptureWorkerResponse response;
        try
        {
            response = CaptureWorkerResponse.Ok(await ExecuteAsync(envelope).ConfigureAwait(false));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            var code = exception switch
            {
                CaptureWorkerException worker => worker.Code,
                UnauthorizedAccessException => "path-denied",
                InvalidDataException or JsonException or ArgumentException => "invalid-request",
                _ => "recorder-failed",
            };
            if (code == "worker-termination-required")
            {
                Interlocked.Exchange(ref _terminationRequired, 1);
            }

            response = CaptureWorkerResponse.Failed(code, exception.Message);
        }
        finally
        {
            _commandTurn.Release();
        }

        if (tracked)
        {
            Volatile.Write(ref _lastOperation, new CaptureWorkerOperationState(envelope.Type, envelope.RequestId, true, response.Success, response.Error));
        }

        await RespondAsync(envelope.RequestId, response).ConfigureAwait(false);
        if (WorkerTerminationRequired)
        {
            _lifetime.Cancel();
        }
    }

    private async Task<object> ExecuteAsync(CaptureWorkerEnvelope envelope)
    {
        var command = new CaptureWorkerRequest(envelope.Type, envelope.Payload);
        switch (command.Command)
        {
            case "start":
            {
                var request = CaptureWorkerProtocol.ReadPayload<CaptureWorkerStartRequest>(command.Body);
                if (_recording is not null)
                {
                    throw new CaptureWorkerException("A recording is already running.", "already-recording");
                }

                RequireUnder(request.OutputPath, request.AllowedBufferRoot);
                _volume.Set(request.Settings.SystemAudioVolumePercent, request.Settings.MicrophoneVolumePercent);
                var recording = ScreenRecorderReplayService.WorkerRecording.Start(request, _volume, out var result);
                recording.Failed += error => _ = OnRecordingFailedAsync(recording, error);
                _recording = recording;
                _bufferRoot = request.AllowedBufferRoot;
                return result;
            }
            case "rotate":
            {
                var request = CaptureWorkerProtocol.ReadPayload<CaptureWorkerPathRequest>(command.Body);
                var recording = _recording ?? throw new CaptureWorkerException("Nothing is being recorded.", "not-recording");
                RequireUnder(request.Path, _bufferRoot);
                return await recording.RotateAsync(request.Path!, _lifetime.Token).ConfigureAwait(false);
            }
            case "stop":
            case "shutdown":
                return await StopRecordingAsync().ConfigureAwait(false);
            case "volume":
            {
                var request = CaptureWorkerProtocol.ReadPayload<CaptureWorkerVolumeRequest>(command.Body);
                request.Validate();
                _volume.Set(request.SystemAudioVolumePercent, request.MicrophoneVolumePercent);
                return new EmptyBody();
            }
            default:
                throw new CaptureWorkerException("The capture worker does not know the command " + command.Command + ".", "unknown-command");
        }
    }

    private async Task<CaptureWorkerStopResult> StopRecordingAsync()
    {
        var recording = _recording;
        if (recording is null)
        {
            return new CaptureWorkerStopResult(null, null);
        }

        try
        {
            var result = await recording.StopAsync(CancellationToken.None).ConfigureAwait(false);
            await SendSafelyAsync("session-completed", new CaptureWorkerSessionCompleted(result.Path, null, null)).ConfigureAwait(false);
            return result;
        }
        finally
        {
            _recording = null;
            await recording.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task OnRecordingFailedAsync(ScreenRecorderReplayService.WorkerRecording recording, string error)
    {
        await _commandTurn.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!ReferenceEquals(_recording, recording)) return;
            _recording = null;
            var path = recording.ActivePath;
            await recording.DisposeAsync().ConfigureAwait(false);
            await SendSafelyAsync("session-completed", new CaptureWorkerSessionCompleted(path, error, "recorder-failed")).ConfigureAwait(false);
        }
        finally
        {
            _commandTurn.Release();
        }
    }

    private async Task SendHeartbeatsAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(CaptureWorkerProtocol.HeartbeatInterval);
        try
        {
            do
            {
                var recording = _recording;
                var continuity = recording?.ContinuityTotals;
                await _connection.SendAsync("heartbeat", 0, new CaptureWorkerHeartbeat(
                    Interlocked.Increment(ref _heartbeatSequence),
                    recording?.Status ?? ScreenRecorderReplayService.RecorderSessionStatus.Idle,
                    recording?.CurrentFrameNumber ?? 0,
                    Stopwatch.GetTimestamp(),
                    recording?.ActivePath,
                    continuity?.Microphone,
                    continuity?.SystemAudio), cancellationToken).ConfigureAwait(false);
            }
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or ObjectDisposedException)
        {
        }
    }

    private Task RespondAsync(long requestId, CaptureWorkerResponse response) =>
        SendSafelyAsync("response", response, requestId);

    private async Task SendSafelyAsync<T>(string type, T payload, long requestId = 0)
    {
        try
        {
            await _connection.SendAsync(type, requestId, payload, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            // The parent is gone; the receive loop sees the closed pipe and ends.
        }
    }

    /// <summary>Paths the parent names must lie inside the root it allowed.</summary>
    private static void RequireUnder(string? path, string? root)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root))
        {
            throw new UnauthorizedAccessException("The capture path is outside the allowed folder.");
        }

        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(path).StartsWith(fullRoot, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException("The capture path is outside the allowed folder.");
        }
    }

    public async ValueTask DisposeAsync()
    {
        _lifetime.Cancel();
        var recording = Interlocked.Exchange(ref _recording, null);
        if (recording is not null)
        {
            // The parent left without stopping: the segment is finished so it stays playable.
            try
            {
                await recording.StopAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                if (exception is CaptureWorkerException { Code: "worker-termination-required" })
                {
                    Interlocked.Exchange(ref _terminationRequired, 1);
                }
            }

            await recording.DisposeAsync().ConfigureAwait(false);
        }

        await _connection.DisposeAsync().ConfigureAwait(false);
        _lifetime.Dispose();
        _commandTurn.Dispose();
    }
}
