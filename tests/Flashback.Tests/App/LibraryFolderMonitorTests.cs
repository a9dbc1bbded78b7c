/*
 * The first test binds a real watcher to a temp capture folder and polls for a change. Each
 * change, rebind and disable carries a generation number that ties it to one binding. The second
 * test uses a stepped clock to check that the recovery state allows three automatic rebinds, then
 * refuses more until the watcher has stayed healthy for StableInterval.
 */
using Flashback.App.ViewModels;
using Flashback.Tests.Infrastructure;

namespace Flashback.Tests.App;

/// <summary>The capture folder watch: changes reported by binding, and how often a failing watcher is rebound on its own.</summary>
public sealed class LibraryFolderMonitorTests
{
    [Fact]
    public async Task ACaptureWrittenIntoTheFolderIsReportedForTheCurrentBinding()
    {
        using var folder = new TempFolder();
        var changes = new System.Collections.Concurrent.ConcurrentQueue<LibraryFolderChange>();
        using var monitor = new LibraryFolderMonitor(changes.Enqueue);
        monitor.Bind(folder.Captures);
        // Binding the same folder again leaves Generation at 1, so it does not start a new
        // binding.
        monitor.Bind(folder.Captures);
        Assert.Equal(1, monitor.Generation);

        folder.WriteCapture("Game/clip.mp4", 10);
        // Polls at most 50 times at 100 ms, about five seconds, because watcher events arrive on
        // another thread.
        for (var wait = 0; wait < 50 && changes.IsEmpty; wait++)
            await Task.Delay(100);

        Assert.Contains(changes, change => change is { Generation: 1, RequiresRebind: false });
        // A rebind for generation 1 succeeds once; a second request with the same stale generation
        // is refused.
        Assert.True(monitor.Rebind(1));
        Assert.False(monitor.Rebind(1));
        // Disabling with generation 1, which the rebind made stale, leaves the watcher running;
        // generation 2 turns it off.
        monitor.Disable(1);
        Assert.True(monitor.HasActiveWatcher);
        monitor.Disable(2);
        Assert.False(monitor.HasActiveWatcher);
    }

    [Fact]
    public void AutomaticRebindsStopAfterThreeUntilTheWatcherStaysHealthy()
    {
        var time = new SteppedTime();
        var recovery = new LibraryMonitorRecoveryState(time);

        // Three automatic recoveries are allowed in a row, and the fourth is refused.
        Assert.True(recovery.TryBeginAutomaticRecovery());
        Assert.True(recovery.TryBeginAutomaticRecovery());
        Assert.True(recovery.TryBeginAutomaticRecovery());
        Assert.False(recovery.TryBeginAutomaticRecovery());
        // No time has passed yet, so the watcher cannot count as stable.
        Assert.False(recovery.TryMarkHealthyAfterStableInterval());

        // After exactly StableInterval it is marked healthy, which reopens automatic recovery.
        time.Advance(LibraryMonitorRecoveryState.StableInterval);
        Assert.True(recovery.TryMarkHealthyAfterStableInterval());
        Assert.True(recovery.TryBeginAutomaticRecovery());
        // After MarkHealthy, the interval-based check has nothing left to mark and returns false.
        recovery.MarkHealthy();
        Assert.False(recovery.TryMarkHealthyAfterStableInterval());
    }

    /// <summary>
    /// Timestamps are ticks at a frequency of ticks per second, so elapsed time equals exactly the
    /// sum passed to Advance.
    /// </summary>
    private sealed class SteppedTime : TimeProvider
    {
        private long _ticks;

        public override long TimestampFrequency => TimeSpan.TicksPerSecond;

        public override long GetTimestamp() => _ticks;

        public void Advance(TimeSpan by) => _ticks += by.Ticks;
    }
}
