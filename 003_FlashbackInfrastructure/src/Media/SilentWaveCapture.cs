using NAudio.Wave;

namespace Flashback.Infrastructure.Media;

/// <summary>Signals that an audio endpoint refused to start capturing.</summary>
/// <param name="message">WASAPI or endpoint-specific refusal message.</param>
/// <param name="innerException">Startup exception retained for logging.</param>
internal sealed class AudioDeviceRefusedException(string message, Exception innerException) : IOException(message, innerException);

/// <summary>No-data capture publishing time so retrying a transiently busy endpoint cannot hang on zeros.</summary>
internal sealed class SilentWaveCapture : ITimestampAlignedWaveCapture
{
    private DateTimeOffset _timelineStartedAtUtc;

    /// <summary>
    /// Assigned by the owner; reading it before assignment returns null despite the non-null type.
    /// </summary>
    public WaveFormat WaveFormat { get; set; } = null!;

    public DateTimeOffset TimelineStartedAtUtc =>
        _timelineStartedAtUtc != default
            ? _timelineStartedAtUtc
            : throw new InvalidOperationException("Audio capture has not started its timeline.");

    // Never raises: its writer must remain idle so finalization cannot wait on zeros.
    public event EventHandler<WaveInEventArgs>? DataAvailable
    {
        add { }
        remove { }
    }

    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        // Recording the start time is the only action; TimelineStartedAtUtc throws until this
        // runs.
        _timelineStartedAtUtc = DateTimeOffset.UtcNow;
    }

    public void StopRecording()
    {
        // Raises the stop event synchronously with no error, so the owner finishes as if a real
        // device stopped cleanly.
        RecordingStopped?.Invoke(this, new StoppedEventArgs(null));
    }

    public void Dispose()
    {
    }
}
