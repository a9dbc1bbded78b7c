/*
 * Defines the JSON messages exchanged with a capture worker process: a hello with process ids,
 * start time, version, nonce and proof, its acceptance, then command requests and responses whose
 * bodies are raw JSON elements read with the protocol's shared options.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Flashback.Infrastructure.Media;
internal sealed record CaptureWorkerHello(
    string SessionId,
    int ParentProcessId,
    int WorkerProcessId,
    long WorkerStartTimeUtcTicks,
    string AssemblyVersion,
    string Nonce,
    string AuthenticationProof);
internal sealed record CaptureWorkerHelloAccepted(
    string SessionId,
    int ParentProcessId,
    string AssemblyVersion);
internal sealed record CaptureWorkerRequest(string Command, JsonElement Body);
internal sealed record CaptureWorkerResponse(
    bool Success,
    string? ErrorCode,
    string? Error,
    JsonElement Body)
{
    /// <summary>
    /// Serializes with the shared protocol options so that ReadPayload decodes the body with
    /// matching settings.
    /// </summary>
    public static CaptureWorkerResponse Ok<T>(T body) =>
        new(
            true,
            null,
            null,
            JsonSerializer.SerializeToElement(body, CaptureWorkerProtocol.JsonOptions));

    /// <summary>
    /// Failures still serialize an EmptyBody, so Body holds an object rather than a default
    /// JsonElement.
    /// </summary>
    public static CaptureWorkerResponse Failed(string code, string error) =>
        new(
            false,
            code,
            error,
            JsonSerializer.SerializeToElement(new EmptyBody(), CaptureWorkerProtocol.JsonOptions));

    public T ReadPayload<T>() => CaptureWorkerProtocol.ReadPayload<T>(Body);
}

internal sealed record CaptureWorkerStartRequest(
    CaptureWorkerSettings Settings,
    CaptureVideoCodec Codec,
    string OutputPath,
    string AllowedBufferRoot,
    string AllowedCaptureRoot,
    bool SeparateAudioRequested,
    bool TrackEncodedFrames,
    bool RequireHardwareEncoder = true,
    bool SoftwareEncoder = false);
