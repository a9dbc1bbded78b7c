/*
 * Immutable records capture what the recorder is doing at one moment, with optional detail such as
 * buffer timing, active display, game and profile, notices, and the encoder's current settings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flashback.Core.Models;

/// <summary>
/// Only State is required; every other member defaults to null, zero or false, so callers set just
/// what applies. Snapshots compare member by member, as records do.
/// </summary>
public sealed record RecorderStatusSnapshot(
    RecordingState State,
    DateTimeOffset? BufferStartedAt = null,
    TimeSpan BufferedDuration = default,
    string? Message = null,
    string? ActiveDisplay = null,
    string? ActiveGame = null,
    CapturePerformanceSnapshot? Performance = null,
    string? ActiveProcess = null,
    string? ActiveProfile = null,
    MicrophoneHealthSnapshot? MicrophoneHealth = null,
    string? AudioNotice = null,
    string? BlindCaptureGame = null,
    string? ActiveProfileId = null,
    string? ProfileNotice = null,
    bool IsWaiting = false,
    RecordingEncodingNow? Encoding = null)
{
    /// <summary>
    /// Built once, so every read returns the same instance, which holds State Stopped and all other
    /// defaults.
    /// </summary>
    public static RecorderStatusSnapshot Stopped { get; } = new(RecordingState.Stopped);
}

/// <summary>What the encoder is actually doing this second.</summary>
public sealed record RecordingEncodingNow(
    string Codec,
    OutputResolution Resolution,
    int FramesPerSecond,
    int BitrateMbps,
    bool OnCpu,
    string? Note = null);
