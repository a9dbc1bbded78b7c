using Flashback.Core.Models;

namespace Flashback.App.Windows;

// Decision state for voice-fault balloon notifications.
// A fresh listening window after a fault always permits one notification,
// even when the retained fault remains the current state.
internal sealed class VoiceFaultNotificationTracker
{
    private readonly object _gate = new();
    private bool _canNotify = true;

    /// <summary>
    /// Returns true at most once for each error after a Listening state; Listening rearms and never
    /// notifies itself.
    /// </summary>
    internal bool ShouldNotify(
        VoiceCommandState state,
        bool canShowFaultNotification)
    {
        lock (_gate)
        {
            if (state == VoiceCommandState.Listening)
            {
                _canNotify = true;
                return false;
            }

            // A refused error does not use up the allowance, so a later error can still notify.
            if (state != VoiceCommandState.Faulted ||
                !canShowFaultNotification ||
                !_canNotify)
            {
                return false;
            }

            _canNotify = false;
            return true;
        }
    }
}
