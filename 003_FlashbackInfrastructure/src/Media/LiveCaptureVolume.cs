using Flashback.Core.Models;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Holds the two live-capture gains so the capture callbacks and the viewer's sliders can
/// share them without locking.
/// </summary>
internal sealed class LiveCaptureVolume
{
    private int _systemAudioPercent;
    private int _microphonePercent;

    public LiveCaptureVolume(int systemAudioPercent = 100, int microphonePercent = 100)
    {
        // Routed through Set so constructor values are clamped like later updates.
        Set(systemAudioPercent, microphonePercent);
    }

    /// <summary>The system-audio gain in percent, 0 to 100.</summary>
    public int SystemAudioPercent => Volatile.Read(ref _systemAudioPercent);

    /// <summary>The microphone gain in percent, 0 to 100.</summary>
    public int MicrophonePercent => Volatile.Read(ref _microphonePercent);

    /// <summary>
    /// Sets both gains, clamped to 0 to 100.
    /// </summary>
    public void Set(int systemAudioPercent, int microphonePercent)
    {
        // The two gains are written separately; a reader may see the new system gain with the old
        // microphone gain.
        Volatile.Write(ref _systemAudioPercent, CaptureVolume.ClampPercent(systemAudioPercent));
        Volatile.Write(ref _microphonePercent, CaptureVolume.ClampPercent(microphonePercent));
    }
}
