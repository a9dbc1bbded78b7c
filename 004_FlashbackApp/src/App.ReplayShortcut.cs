using System.Windows.Threading;
using Flashback.Core.Models;
using Flashback.Core.Services;

namespace Flashback.App;

/// <summary>
/// The replay shortcut's taps. Windows reports a registered shortcut's press alone, so each press
/// is one tap to the tracker. With smart clip lengths on, a tap waits out the double-tap window and
/// a second press within it saves the double-tap length instead; off, every press saves at once.
/// </summary>
public partial class App
{
    private SmartClipGestureTracker? _replayGestures;
    private SmartClipLengthSettings? _replayGestureSettings;
    private DispatcherTimer? _replayGestureFlush;

    private Task OnReplayShortcutPressedAsync()
    {
        var settings = _viewModel.SavedSettings.SmartClipLengths;
        if (_replayGestures is null || _replayGestureSettings != settings)
        {
            _replayGestures = new SmartClipGestureTracker(settings);
            _replayGestureSettings = settings;
        }

        var now = Environment.TickCount64;
        var gestures = _replayGestures.KeyDown(now).Concat(_replayGestures.KeyUp(now)).ToArray();
        ScheduleReplayGestureFlush();
        return SaveReplayGesturesAsync(gestures);
    }

    /// <summary>A tap still waiting becomes a plain tap once its window has passed.</summary>
    private void ScheduleReplayGestureFlush()
    {
        _replayGestureFlush?.Stop();
        if (_replayGestures?.NextFlushAtMilliseconds is not { } flushAt)
        {
            return;
        }

        if (_replayGestureFlush is null)
        {
            var timer = new DispatcherTimer(DispatcherPriority.Input);
            timer.Tick += async (_, _) =>
            {
                timer.Stop();
                var gestures = _replayGestures!.Flush(Environment.TickCount64);
                ScheduleReplayGestureFlush();
                await SaveReplayGesturesAsync(gestures);
            };
            _replayGestureFlush = timer;
        }

        _replayGestureFlush.Interval = TimeSpan.FromMilliseconds(Math.Max(1, flushAt - Environment.TickCount64));
        _replayGestureFlush.Start();
    }

    private async Task SaveReplayGesturesAsync(IReadOnlyList<ClipLengthGesture> gestures)
    {
        foreach (var gesture in gestures)
        {
            await SaveReplayFromShortcutAsync(new ClipLengthRequest(gesture));
        }
    }
}
