/*
 * Tests the smart clip length feature. SmartClipGestureTracker turns shortcut presses, timed in
 * milliseconds, into tap or double-tap gestures. SmartClipLengthResolver then turns a gesture, the
 * default length in seconds and the settings into the duration to save, capped by how much history
 * is buffered.
 */
using Flashback.Core.Models;
using Flashback.Core.Services;

namespace Flashback.Tests.Core;

public class SmartClipLengthTests
{
    /// <summary>
    /// A double tap asks for 90 s. The tracker test below shows the double-tap window these
    /// settings give is 320 ms.
    /// </summary>
    private static readonly SmartClipLengthSettings Enabled = new() { Enabled = true, DoubleTapDurationSeconds = 90 };

    [Fact]
    public void DoubleTapAsksForTheLongerClipButIsCappedAtTheBufferedHistory()
    {
        // The default is 30 s and 40 s is buffered. The 90 s request exceeds that, so 40 s is
        // saved and the decision is flagged as limited.
        var decision = SmartClipLengthResolver.Resolve(
            new ClipLengthRequest(ClipLengthGesture.DoubleTap), 30, Enabled, TimeSpan.FromSeconds(40));

        Assert.Equal(TimeSpan.FromSeconds(90), decision.RequestedDuration);
        Assert.Equal(TimeSpan.FromSeconds(40), decision.SaveDuration);
        Assert.True(decision.WasLimitedByAvailableHistory);
    }

    [Fact]
    public void InvalidOrDisabledSettingsFallBackToTheDefaultLength()
    {
        // A 5 ms double-tap window is expected to make the settings invalid, which triggers the
        // fallback.
        var invalid = Enabled with { DoubleTapWindowMilliseconds = 5 };

        var disabled = SmartClipLengthResolver.Resolve(new ClipLengthRequest(ClipLengthGesture.DoubleTap), 30, Enabled with { Enabled = false });
        var fallback = SmartClipLengthResolver.Resolve(new ClipLengthRequest(ClipLengthGesture.DoubleTap), 30, invalid);

        Assert.Equal(TimeSpan.FromSeconds(30), disabled.SaveDuration);
        Assert.Equal(TimeSpan.FromSeconds(30), fallback.SaveDuration);
        Assert.True(fallback.UsedSafeFallback);
        // The buffer must hold the longer double-tap length, not the 30 s default.
        Assert.Equal(90, SmartClipLengthResolver.GetRequiredHistorySeconds(30, Enabled));
    }

    [Fact]
    public void ShortcutPressesBecomeATapAfterTheWindowOrADoubleTapWithin()
    {
        // Each press of the shortcut reaches the tracker as a key down and up at one instant.
        IReadOnlyList<ClipLengthGesture> Press(SmartClipGestureTracker tracker, long at) =>
            tracker.KeyDown(at).Concat(tracker.KeyUp(at)).ToArray();
        var tracker = new SmartClipGestureTracker(Enabled);

        // A lone press yields nothing yet because it may begin a double tap; the tracker waits
        // until 1000 + 320 ms.
        Assert.Empty(Press(tracker, 1_000));
        Assert.Equal(1_320, tracker.NextFlushAtMilliseconds);
        // A second press 200 ms later falls inside the window and yields a double tap at once.
        Assert.Equal([ClipLengthGesture.DoubleTap], Press(tracker, 1_200));
        Assert.Empty(Press(tracker, 5_000));
        // At 5100 the window opened at 5000 is still open; only at 5320 is the single press
        // flushed as a tap.
        Assert.Empty(tracker.Flush(5_100));
        Assert.Equal([ClipLengthGesture.Tap], tracker.Flush(5_320));
        // With the feature disabled, each press is a tap immediately, with nothing held back.
        Assert.Equal([ClipLengthGesture.Tap], Press(new SmartClipGestureTracker(Enabled with { Enabled = false }), 1_000));
    }
}
