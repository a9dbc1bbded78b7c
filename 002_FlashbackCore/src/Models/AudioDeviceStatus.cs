/*
 * Tracks dropout counters for the microphone and system audio, and turns them into a dropout
 * warning and per-clip summaries. Observe turns running totals into deltas against the last valid
 * totals and stores an entry when either delta has packets. It then prunes old entries and
 * re-evaluates the warning. Every public method that touches state takes the same lock.
 */
namespace Flashback.Core.Models;

public sealed record CaptureDeviceInfo(string Id, string Name, bool IsDefault = false, bool IsAvailable = true)
{
    /// <summary>
    /// Only Name is returned, so anything that formats the record as text shows just the device
    /// name.
    /// </summary>
    public override string ToString() => Name;
}

public sealed class AudioContinuityHistory
{
    public const int WarningDropoutsPerMinute = 3;
    public const string HelpText = "Try a USB port on the back of the PC instead of a hub or front-panel port, update the device's driver, and turn off USB power saving for it.";
    public static readonly TimeSpan WarningWindow = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan CounterReportingDelay = TimeSpan.FromSeconds(3);

    private readonly TimeSpan _retention;
    private readonly List<Entry> _entries = [];
    private readonly object _lock = new();
    private AudioContinuityCounters? _lastMicrophone, _lastSystemAudio;
    private bool _warningActive;

    public AudioContinuityHistory(TimeSpan retention)
    {
        // Retention must cover at least the one-minute warning window, otherwise Prune could drop
        // entries that EvaluateLocked still counts.
        ArgumentOutOfRangeException.ThrowIfLessThan(retention, WarningWindow);
        _retention = retention;
    }

    public MicrophoneHealthSnapshot Observe(DateTimeOffset observedAt, AudioContinuityCounters? microphoneTotal, AudioContinuityCounters? systemAudioTotal)
    {
        lock (_lock)
        {
            // Totals are cumulative, so only the change since the last valid total is kept; an
            // invalid total gives no delta and leaves the baseline as it was.
            var microphoneDelta = microphoneTotal is { IsValid: true } ? microphoneTotal.Since(_lastMicrophone) : null;
            var systemDelta = systemAudioTotal is { IsValid: true } ? systemAudioTotal.Since(_lastSystemAudio) : null;
            if (microphoneTotal is { IsValid: true }) _lastMicrophone = microphoneTotal;
            if (systemAudioTotal is { IsValid: true }) _lastSystemAudio = systemAudioTotal;
            // Observations with no new packets on either side add no entry, but they still prune
            // and re-evaluate.
            if ((microphoneDelta?.Packets ?? 0) > 0 || (systemDelta?.Packets ?? 0) > 0)
                _entries.Add(new Entry(observedAt, microphoneDelta, systemDelta));
            Prune(observedAt);
            return EvaluateLocked(observedAt);
        }
    }

    public void ResetSession()
    {
        // Only the baselines reset, so new totals are not diffed against an ended session; stored
        // entries and warning state stay.
        lock (_lock) { _lastMicrophone = null; _lastSystemAudio = null; }
    }

    public void Clear()
    {
        lock (_lock) { _entries.Clear(); _lastMicrophone = null; _lastSystemAudio = null; _warningActive = false; }
    }

    public MicrophoneHealthSnapshot Evaluate(DateTimeOffset now)
    {
        lock (_lock) return EvaluateLocked(now);
    }

    public ClipAudioContinuity? Summarize(DateTimeOffset from, DateTimeOffset to)
    {
        if (to <= from) return null;
        lock (_lock)
        {
            AudioContinuityCounters? microphone = null, systemAudio = null;
            var any = false;
            foreach (var entry in _entries)
            {
                // The window reaches CounterReportingDelay past the clip end; a clip from 0s to
                // 30s sums entries stamped after 0s up to 33s.
                var upperBound = to + CounterReportingDelay;
                if (entry.At <= from || entry.At > upperBound) continue;
                any = true;
                if (entry.Microphone is not null) microphone = (microphone ?? AudioContinuityCounters.Empty).Add(entry.Microphone);
                if (entry.SystemAudio is not null) systemAudio = (systemAudio ?? AudioContinuityCounters.Empty).Add(entry.SystemAudio);
            }
            // Null means no entry fell in the span, which callers can tell apart from all-zero
            // counts.
            return any ? new ClipAudioContinuity(microphone, systemAudio, to - from) : null;
        }
    }

    public static string FormatWarning(int dropouts) =>
        $"Your microphone dropped audio {dropouts} {(dropouts == 1 ? "time" : "times")} in the last minute. " +
        "This usually comes from the audio device, its driver or USB power settings, not from Flashback.";

    private MicrophoneHealthSnapshot EvaluateLocked(DateTimeOffset now)
    {
        var earliest = now - WarningWindow;
        long dropouts = 0;
        foreach (var entry in _entries)
            if (entry.At > earliest && entry.At <= now) dropouts += entry.Microphone?.DeviceDropouts ?? 0;
        var count = (int)Math.Min(int.MaxValue, dropouts);
        // The warning turns on at three or more microphone dropouts in the last minute and stays
        // on until the count is zero, so counts 3, 1, 0 give on, on, off.
        _warningActive = _warningActive ? count > 0 : count >= WarningDropoutsPerMinute;
        return _warningActive ? new MicrophoneHealthSnapshot(count, true, FormatWarning(count)) : new MicrophoneHealthSnapshot(count, false, null);
    }

    private void Prune(DateTimeOffset now)
    {
        var cutoff = now - _retention;
        // Entries stamped more than five minutes after now are dropped too, so far-future
        // timestamps do not linger.
        _entries.RemoveAll(entry => entry.At < cutoff || entry.At > now + TimeSpan.FromMinutes(5));
    }

    private sealed record Entry(DateTimeOffset At, AudioContinuityCounters? Microphone, AudioContinuityCounters? SystemAudio);
}
