/*
 * Limits progress reports to at most one per interval across threads, with the interval measured
 * in Stopwatch ticks.
 */
using System.Diagnostics;
using System.Threading;

namespace Flashback.Infrastructure.Cloud;

internal sealed class TransferProgressGate
{
    internal static readonly TimeSpan DefaultInterval = TimeSpan.FromMilliseconds(100.0);
    private readonly long _intervalTicks;
    private long _nextAt;

    public TransferProgressGate(TimeSpan interval)
    {
        _intervalTicks = (long)(interval.TotalSeconds * (double)Stopwatch.Frequency);
    }

    public bool ShouldReport()
    {
        long timestamp = Stopwatch.GetTimestamp();
        long num = Interlocked.Read(ref _nextAt);
        if (timestamp < num)
        {
            return false;
        }
        // Only the thread whose compare-exchange succeeds moves the next deadline forward and
        // reports; any caller that loses the race gets false.
        return Interlocked.CompareExchange(ref _nextAt, timestamp + _intervalTicks, num) == num;
    }
}
