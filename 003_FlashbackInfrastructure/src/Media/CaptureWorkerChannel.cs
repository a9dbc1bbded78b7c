using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Flashback.Core.Models;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// The rules both ends of the capture-worker pipe share: timings, message encoding, the pipe name
/// and bootstrap secret, and the hello proof that ties a worker to its parent.
/// </summary>
internal static class CaptureWorkerProtocol
{
    public const int ProtocolVersion = 1;

    /// <summary>Largest message either side accepts.</summary>
    public const int MaximumMessageBytes = 4 * 1024 * 1024;

    /// <summary>Covers starting the worker, its bootstrap read, the pipe connection and the hello.</summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(1);
    /// <summary>A worker silent for this long is contained.</summary>
    public static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromSeconds(15);
    /// <summary>How long a worker that answered shutdown gets to exit.</summary>
    public static readonly TimeSpan GracefulShutdownTimeout = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan ShutdownResponseDrainTimeout = TimeSpan.FromMilliseconds(500);
    public static readonly TimeSpan WorkerSchedulingMargin = TimeSpan.FromSeconds(2);

    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        MaxDepth = 32,
    };

    /// <summary>A fresh pipe name of letters, digits and dots, as the worker's launch options require.</summary>
    public static string CreatePipeName() => "Flashback.CaptureWorker." + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    /// <summary>The bootstrap secret handed to the worker on its standard input.</summary>
    public static string CreateSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    public static string CreateNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// HMAC-SHA256, keyed by the secret, over every identity field of the hello: a worker proves
    /// it holds the secret for this session, pipe, parent and process, and a proof made for one
    /// of them fails for any other.
    /// </summary>
    public static string CreateAuthenticationProof(
        string secret,
        string sessionId,
        string pipeName,
        int parentProcessId,
        long parentStartTimeUtcTicks,
        int workerProcessId,
        long workerStartTimeUtcTicks,
        string assemblyVersion,
        string nonce)
    {
        ArgumentException.ThrowIfNullOrEmpty(secret);
        var message = string.Join('\n',
            "flashback-capture-worker/" + ProtocolVersion,
            sessionId,
            pipeName,
            parentProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            parentStartTimeUtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture),
            workerProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            workerStartTimeUtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture),
            assemblyVersion,
            nonce);
        return Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(message)));
    }

    /// <summary>Compares two proofs in time that does not depend on where they differ.</summary>
    public static bool FixedTimeEquals(string? actual, string expected) =>
        actual is not null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(actual), Encoding.UTF8.GetBytes(expected));

    public static T ReadPayload<T>(CaptureWorkerEnvelope envelope) => ReadPayload<T>(envelope.Payload);

    /// <summary>Reads a message body; a missing or malformed body is a protocol error.</summary>
    public static T ReadPayload<T>(JsonElement body)
    {
        try
        {
            return body.Deserialize<T>(JsonOptions) ?? throw new InvalidDataException("The capture-worker message has no body.");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        {
            throw new InvalidDataException("The capture-worker message body is invalid.", ex);
        }
    }

    /// <summary>
    /// Commands that change the recording. Once sent, the worker may already have acted, so only
    /// the deadline ends the wait, and a caller that still times out asks "operation-state".
    /// </summary>
    public static bool RequiresPostDispatchReconciliation(string command) =>
        command is "start" or "rotate" or "stop";
}

/// <summary>One message on the pipe; the session id is checked on every receive.</summary>
internal sealed record CaptureWorkerEnvelope(string Type, long RequestId, string SessionId, JsonElement Payload);

/// <summary>The body of requests and replies that carry nothing.</summary>
internal sealed record EmptyBody;

/// <summary>What the worker knows of the last recording command it received, for a caller whose wait ran out.</summary>
internal sealed record CaptureWorkerOperationState(string? Command, long RequestId, bool Completed, bool Succeeded, string? Error);

/// <summary>Periodic health report of the worker's recording, with its audio continuity totals.</summary>
internal sealed record CaptureWorkerHeartbeat(
    long Sequence,
    ScreenRecorderReplayService.RecorderSessionStatus Status,
    int CurrentFrameNumber,
    long FrameSampleTimestamp,
    string? ActivePath = null,
    AudioContinuityCounters? MicrophoneContinuity = null,
    AudioContinuityCounters? SystemAudioContinuity = null);

/// <summary>The recording ended on its own: its file, or why it failed.</summary>
internal sealed record CaptureWorkerSessionCompleted(string? Path, string? Error, string? ErrorCode);

/// <summary>A capture-worker failure with a short machine-readable code.</summary>
internal sealed class CaptureWorkerException(string message, string code, Exception? innerException = null)
    : Exception(message, innerException)
{
    public string Code { get; } = code;
}

/// <summary>
/// Length-prefixed JSON messages over the worker pipe. Sends may come from several threads; only
/// one reader receives.
/// </summary>
internal sealed class CaptureWorkerConnection(Stream stream, string sessionId) : IAsyncDisposable
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public async Task SendAsync<T>(string type, long requestId, T payload, CancellationToken cancellationToken)
    {
        var envelope = new CaptureWorkerEnvelope(type, requestId, sessionId,
            JsonSerializer.SerializeToElement(payload, CaptureWorkerProtocol.JsonOptions));
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(envelope, CaptureWorkerProtocol.JsonOptions);
        if (body.Length > CaptureWorkerProtocol.MaximumMessageBytes)
        {
            throw new InvalidDataException("The capture-worker message is too large.");
        }

        var message = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(message, body.Length);
        body.CopyTo(message, 4);
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await stream.WriteAsync(message, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>Reads the next message; the end of the pipe is an <see cref="EndOfStreamException"/>.</summary>
    public async Task<CaptureWorkerEnvelope> ReceiveAsync(CancellationToken cancellationToken)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length <= 0 || length > CaptureWorkerProtocol.MaximumMessageBytes)
        {
            throw new InvalidDataException("The capture-worker message length is invalid.");
        }

        var body = new byte[length];
        await stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
        CaptureWorkerEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<CaptureWorkerEnvelope>(body, CaptureWorkerProtocol.JsonOptions);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The capture-worker message is not valid.", exception);
        }

        if (envelope is null || string.IsNullOrWhiteSpace(envelope.Type)
            || !string.Equals(envelope.SessionId, sessionId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The capture-worker message does not belong to this session.");
        }

        return envelope;
    }

    public async ValueTask DisposeAsync()
    {
        await stream.DisposeAsync().ConfigureAwait(false);
        _sendLock.Dispose();
    }
}
