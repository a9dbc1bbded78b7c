/*
 * Turns timestamped key presses and releases into clip gestures. A single tap is held back until
 * the double-tap window passes, so a second press inside the window can become a double tap
 * instead. KeyDown, KeyUp and Flush share the pressed time, the pending released tap and a
 * second-tap flag, and each first passes its timestamp through PrepareTimestamp. Calling Flush at
 * NextFlushAtMilliseconds emits a lone tap without waiting for another key event. With smart
 * length disabled, every release is an immediate Tap.
 */
using Flashback.Core.Models;

namespace Flashback.Core.Services;

public sealed class SmartClipGestureTracker
{
    private readonly SmartClipLengthSettings _settings;
    private long? _pressedAtMilliseconds;
    private long? _pendingTapReleasedAtMilliseconds;
    private bool _secondTapCandidate;
    private long _lastTimestampMilliseconds;

    public SmartClipGestureTracker(SmartClipLengthSettings settings)
    {
        // Settings that still fail validation after migration are replaced entirely by defaults
        // built from the same argument, not patched field by field.
        var migrated = SmartClipLengthSettings.Migrate(settings, 30);
        _settings = migrated.Validate().Count == 0
            ? migrated
            : SmartClipLengthSettings.CreateDefaults(30);
    }

    /// <summary>
    /// Has a value only while a released tap is waiting and the key is up; it is the moment
    /// FlushExpiredTap will emit that tap.
    /// </summary>
    public long? NextFlushAtMilliseconds =>
        _settings.Enabled
            ? _pressedAtMilliseconds is null && _pendingTapReleasedAtMilliseconds is { } expiredAt
                ? expiredAt + _settings.DoubleTapWindowMilliseconds
                : null
            : null;

    public IReadOnlyList<ClipLengthGesture> KeyDown(long timestampMilliseconds)
    {
        // A second KeyDown while the key is still held, such as auto-repeat, changes nothing.
        if (!PrepareTimestamp(timestampMilliseconds) || _pressedAtMilliseconds is not null)
            return Array.Empty<ClipLengthGesture>();

        // The expired tap is flushed before the second-tap check. With a 300 ms window, a release
        // at 1000 and a press at 1300 emits Tap and starts fresh, while a press at 1299 marks a
        // double-tap candidate.
        var expiredTap = FlushExpiredTap(timestampMilliseconds);
        _secondTapCandidate = _pendingTapReleasedAtMilliseconds is { } released &&
            timestampMilliseconds - released <= _settings.DoubleTapWindowMilliseconds;
        _pressedAtMilliseconds = timestampMilliseconds;
        return expiredTap;
    }

    public IReadOnlyList<ClipLengthGesture> KeyUp(long timestampMilliseconds)
    {
        if (!PrepareTimestamp(timestampMilliseconds) || _pressedAtMilliseconds is null)
            return Array.Empty<ClipLengthGesture>();

        _pressedAtMilliseconds = null;
        if (!_settings.Enabled)
        {
            _pendingTapReleasedAtMilliseconds = null;
            _secondTapCandidate = false;
            return new[] { ClipLengthGesture.Tap };
        }

        if (_secondTapCandidate)
        {
            _pendingTapReleasedAtMilliseconds = null;
            _secondTapCandidate = false;
            return new[] { ClipLengthGesture.DoubleTap };
        }

        // A first tap emits nothing yet; it waits until a second press arrives or the window
        // expires.
        _pendingTapReleasedAtMilliseconds = timestampMilliseconds;
        return Array.Empty<ClipLengthGesture>();
    }

    public IReadOnlyList<ClipLengthGesture> Flush(long timestampMilliseconds)
    {
        if (!PrepareTimestamp(timestampMilliseconds))
            return Array.Empty<ClipLengthGesture>();

        return FlushExpiredTap(timestampMilliseconds);
    }

    public void Reset()
    {
        _pressedAtMilliseconds = null;
        _pendingTapReleasedAtMilliseconds = null;
        _secondTapCandidate = false;
        _lastTimestampMilliseconds = 0;
    }

    private bool PrepareTimestamp(long timestampMilliseconds)
    {
        if (timestampMilliseconds < 0)
            return false;

        // If time goes backwards, all gesture state is discarded, including a pending tap, before
        // the new timestamp is recorded.
        if (timestampMilliseconds < _lastTimestampMilliseconds)
            Reset();
        _lastTimestampMilliseconds = timestampMilliseconds;
        return true;
    }

    private IReadOnlyList<ClipLengthGesture> FlushExpiredTap(long timestampMilliseconds)
    {
        if (!_settings.Enabled ||
            _pressedAtMilliseconds is not null ||
            _pendingTapReleasedAtMilliseconds is not { } released ||
            timestampMilliseconds - released < _settings.DoubleTapWindowMilliseconds)
        {
            return Array.Empty<ClipLengthGesture>();
        }

        _pendingTapReleasedAtMilliseconds = null;
        _secondTapCandidate = false;
        return new[] { ClipLengthGesture.Tap };
    }
}
