using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Flashback.App.Windows;

/// <summary>
/// Measures how long each stage of startup takes, against the moment the process started,
/// so the log shows where a slow begin to capturing time went rather than only how long
/// capture took once it began. Every mark is elapsed from the process start, as worked out
/// in <see cref="Begin"/>. The whole run is reported exactly once.
/// </summary>
internal static class StartupTimeline
{
    /// <summary>
    /// The mark taken when the replay is requested.
    /// </summary>
    internal const string ReplayRequestedStep = "replay requested";
    private static readonly object Sync = new();
    private static readonly List<(string Step, double Milliseconds)> Steps = [];
    private static long _originTimestamp;
    private static bool _begun;
    private static bool _reported;

    /// <summary>
    /// Called as each mark is taken, with the mark's name - also after this run's report
    /// has already been taken. <see langword="null"/> until something asks to be told.
    /// </summary>
    internal static Action<string>? Observer { get; set; }

    internal static void Begin()
    {
        var now = Stopwatch.GetTimestamp();

        // Taken before the lock; a process start time that cannot be read counts as 0 ms.
        var
            sinceProcessStarted = TryGetElapsedSinceProcessStart() ?? TimeSpan.Zero;

        lock (Sync)
        {
            // A second Begin keeps the first origin and adds no second runtime step.
            if (_begun)
            {
                return;
            }

            _begun = true;
            // Moves the origin back by the time already passed, so every later mark is measured
            // from process start; for example 120 ms since start makes the first Mark read about
            // 120 ms plus the time since Begin.
            _originTimestamp = now - (long)(sinceProcessStarted.TotalSeconds * Stopwatch.Frequency);

            // From the process's own start time rather than zero, which is how long the
            // runtime took before anything else could be marked.
            Steps.Add(("runtime", Math.Max(0, sinceProcessStarted.TotalMilliseconds)));
        }
        // Raised outside the lock so an observer that calls Mark or TakeReport cannot deadlock.
        Observer?.Invoke("runtime");
    }

    internal static void Mark(string step)
    {
        var now = Stopwatch.GetTimestamp();

        lock (Sync)
        {
            // Marks before Begin are dropped and not even passed to the observer, because there is
            // no origin to measure them against.
            if (!_begun)
            {
                return;
            }

            // After the report has been taken, the run is over as far as it was reported:
            // later marks are released to the observer and kept out of the list.
            if (!_reported)
            {
                Steps.Add((step, Stopwatch.GetElapsedTime(_originTimestamp, now).TotalMilliseconds));
            }
        }
        Observer?.Invoke(step);
    }

    internal static string? TakeReport()
    {
        lock (Sync)
        {
            if (!_begun || _reported)
            {
                return null;
            }

            // Set before formatting, so a second call returns null even while this report is being
            // built.
            _reported = true;
            return Describe(Steps);
        }
    }

    /// <summary>
    /// Pure formatting: the total time to the last step, then each step with how much it
    /// added on top of the one before.
    /// </summary>
    internal static string Describe(IReadOnlyList<(string Step, double Milliseconds)> steps)
    {
        if (steps.Count == 0)
        {
            return "Flashback started; no startup steps were timed.";
        }

        var builder = new StringBuilder();

        var (_, last) = steps[^1];
        builder.Append(CultureInfo.InvariantCulture,
            $"Flashback was ready to start the replay buffer {last:0} ms after it started (ms:");

        var previous = 0.0;

        for (var index = 0; index < steps.Count; index++)
        {
            var (step, milliseconds) = steps[index];

            builder.Append(CultureInfo.InvariantCulture,
                $"{(index == 0 ? " " : ", ")}{step} {Math.Max(0, milliseconds - previous):0}");

            previous = milliseconds;
        }

        return builder.Append(").").ToString();
    }

    // The process start time is a wall-clock DateTime, which cannot be compared against
    // Stopwatch ticks, so only the distance from it is returned.
    private static TimeSpan? TryGetElapsedSinceProcessStart()
    {
        try
        {
            using var process = Process.GetCurrentProcess();

            // Wall-clock distance, so a clock change while starting skews it; Begin clamps a
            // negative result to 0 ms.
            return DateTime.Now - process.StartTime;
        }
        catch (Exception exception)
            when (exception is InvalidOperationException or System.ComponentModel.Win32Exception
                or NotSupportedException)
        {
            return null;
        }
    }
}
