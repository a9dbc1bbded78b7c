using Flashback.Core.Models;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Records a session's gain moves against the recording frame they were made at.
/// </summary>
internal sealed class CaptureVolumeRecorder
{
    private readonly Func<int> _currentPercent;
    private readonly List<CaptureVolumeChange> _changes = [];
    private readonly object _gate = new();

    /// <param name="currentPercent">Reads the live gain, e.g. <see cref="LiveCaptureVolume.SystemAudioPercent" />.</param>
    public CaptureVolumeRecorder(Func<int> currentPercent)
        => _currentPercent = (currentPercent ?? throw new ArgumentNullException(nameof(currentPercent)));

    /// <summary>Records a change unless the gain is unmoved since the last one.</summary>
    /// <param name="frame">The recording frame of the chunk the gain was read alongside.</param>
    public void Observe(long frame)
    {
        // The gain is read outside the lock; concurrent observers may record in either order.
        int percent = CaptureVolume.ClampPercent(_currentPercent());
        lock (_gate)
        {
            // A chunk lands at a fixed rate whether or not the slider moved between
            // two of them, and only a change is worth a point.
            if (_changes.Count != 0 && _changes[^1].Percent == percent) return;
            // Negative frames are clamped to 0 so the timeline never starts before the recording.
            _changes.Add(new CaptureVolumeChange(Math.Max(0, frame), percent));
        }
    }

    /// <summary>A copy of the recorded changes, in order.</summary>
    public IReadOnlyList<CaptureVolumeChange> Changes
    {
        get { lock (_gate) return [.. _changes]; }
    }
}
