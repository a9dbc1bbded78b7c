namespace Flashback.Core.Models;

/// <summary>
/// Computes a real-time clicks-per-second readout, like dedicated CPS overlays.
/// </summary>
public static class InputOverlayClicks
{
    /// <summary>
    /// One second: the conventional CPS measurement window.
    /// </summary>
    public const int WindowMilliseconds = 1000;

    /// <summary>
    /// Buttons that get a counter next to them.
    /// </summary>
    public static IReadOnlyList<string> CountedButtons { get; } = ["M1", "M2"];

    /// <summary>
    /// Gets every press of <paramref name="keyId"/> by its recording-relative
    /// time, sorted ascending.
    /// </summary>
    /// <remarks>
    /// Presses that already arrive in timestamp order are not sorted again.
    /// </remarks>
    public static int[] PressTimes(
        IEnumerable<InputOverlayCue> cues,
        string keyId,
        int offsetMilliseconds = 0)
    {
        var pressTimes = new List<int>();
        var previous = int.MinValue;
        var alreadySorted = true;
        foreach (var cue in cues ?? [])
        {
            if (cue is not null
                && cue.IsPressed
                && string.Equals(cue.KeyId, keyId, StringComparison.OrdinalIgnoreCase))
            {
                var milliseconds = cue.Milliseconds - offsetMilliseconds;
                // A single out-of-order press clears the flag, so the full list is sorted only in
                // that case.
                alreadySorted &= milliseconds >= previous;
                previous = milliseconds;
                pressTimes.Add(milliseconds);
            }
        }

        if (!alreadySorted)
        {
            pressTimes.Sort();
        }

        return pressTimes.ToArray();
    }

    /// <summary>
    /// Counts the presses within the window that ends at
    /// <paramref name="milliseconds"/>.
    /// </summary>
    public static int CountAt(IReadOnlyList<int> pressTimes, int milliseconds)
    {
        var count = 0;
        foreach (var time in pressTimes)
        {
            if (time > milliseconds)
            {
                break;
            }

            // Uses the same half-open window as Spans: presses in (milliseconds − 1000,
            // milliseconds] are counted. The early break assumes pressTimes is sorted ascending.
            if (time > milliseconds - WindowMilliseconds)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Describes when each count is on screen, derived from the press times
    /// alone. No knowledge of how fast a frame is rendered is needed.
    /// </summary>
    /// <remarks>
    /// While the set of presses inside a window is unchanged the displayed
    /// count cannot change, so each span covers the gap between consecutive
    /// press or expiry events and adjacent spans with equal counts merge.
    /// </remarks>
    public static IReadOnlyList<InputOverlayClickSpan> Spans(
        IReadOnlyList<int> pressTimes,
        int durationMilliseconds)
    {
        var spans = new List<InputOverlayClickSpan>();
        // A zero or negative duration yields no spans. Press times must be sorted, as PressTimes
        // returns them.
        if (durationMilliseconds <= 0)
        {
            return spans;
        }

        // [left, right) is the set of presses inside the window ending at
        // cursor. Neither index ever moves backwards, so the whole
        // computation is linear.
        var right = 0;
        var left = 0;
        var cursor = 0;
        while (cursor < durationMilliseconds)
        {
            while (right < pressTimes.Count && pressTimes[right] <= cursor)
            {
                right++;
            }

            // Presses leave the window exactly 1000 ms later. For example, a press at 200 is
            // counted for cursor values 200 through 1199.
            while (left < right && pressTimes[left] + WindowMilliseconds <= cursor)
            {
                left++;
            }

            var count = right - left;

            // The next event is the earliest of the next press, the oldest press expiring, or the
            // end of the duration. The count is constant until then.
            var end = durationMilliseconds;
            if (right < pressTimes.Count)
            {
                end = Math.Min(end, pressTimes[right]);
            }

            if (left < right)
            {
                end = Math.Min(end, pressTimes[left] + WindowMilliseconds);
            }

            // Equal counts can come from a press and an expiry that happen at the same time, so
            // the spans are merged and never two adjacent spans show the same count.
            if (spans.Count > 0 && spans[^1].Count == count)
            {
                var merged = spans[^1];
                spans[^1] = merged with { EndMilliseconds = end };
                cursor = end;
                continue;
            }

            spans.Add(new InputOverlayClickSpan(cursor, end, count));
            cursor = end;
        }

        return spans;
    }

    /// <summary>
    /// Formats a count the way CPS overlays conventionally show it.
    /// </summary>
    public static string Format(int count) => $"{count} CPS";
}

/// <summary>
/// Inclusive-exclusive span, in recording-relative milliseconds, during which a
/// counted button shows the same count.
/// </summary>
public readonly record struct InputOverlayClickSpan(
    int StartMilliseconds,
    int EndMilliseconds,
    int Count);
