using Flashback.Core.Models;

namespace Flashback.App.Services;

/// <summary>The presses recorded beside the buffer, which each saved clip keeps as its input overlay track.</summary>
public sealed partial class CaptureWorkerReplayRecorder
{
    private readonly InputOverlayRecorder _inputs = new();

    /// <summary>The overlay's settings apply to the next save; "record inputs" starts or stops at once.</summary>
    public async Task<bool> TryApplyInputOverlaySettingsAsync(RecordingSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_session is not { } session)
                return false;
            session.Settings = InputOverlaySettings.CopyOverlay(session.Settings, settings);
            ApplyInputRecording(session.Settings);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private void ApplyInputRecording(RecordingSettings settings)
    {
        if (settings.InputOverlayEnabled)
            _inputs.Start(ContinuityRetention(settings));
        else
            _inputs.Stop();
    }
}
