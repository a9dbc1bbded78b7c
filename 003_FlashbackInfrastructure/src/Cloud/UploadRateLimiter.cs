using System.Diagnostics;

namespace Flashback.Infrastructure.Cloud;

/// <summary>
/// Paces an upload. While the user's throttle says to limit, bytes flow at no more than its rate; a
/// limiter made with a request rate also spaces the starts of part requests. Each caller reserves
/// the next free slot and waits until it comes, so parallel parts share one budget.
/// </summary>
internal sealed class UploadRateLimiter
{
    private readonly CloudUploadThrottle? _throttle;
    private readonly Func<long> _clock;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly long _requestIntervalTicks;
    private readonly Lock _gate = new();
    private long _nextByteAt;
    private long _nextRequestAt;

    /// <param name="clock">Stopwatch ticks; null uses <see cref="Stopwatch.GetTimestamp"/>.</param>
    /// <param name="delay">How a wait is spent; null uses <see cref="Task.Delay(TimeSpan, CancellationToken)"/>.</param>
    public UploadRateLimiter(CloudUploadThrottle? throttle, Func<long>? clock, Func<TimeSpan, CancellationToken, Task>? delay)
    {
        _throttle = throttle;
        _clock = clock ?? Stopwatch.GetTimestamp;
        _delay = delay ?? Task.Delay;
    }

    public UploadRateLimiter(double requestsPerSecond) : this(null, null, null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(requestsPerSecond);
        _requestIntervalTicks = (long)(Stopwatch.Frequency / requestsPerSecond);
    }

    /// <summary>True while the throttle asks for a limited upload.</summary>
    public bool LimitNow => _throttle?.LimitNow() == true;

    /// <summary>Waits for this request's turn to start.</summary>
    public Task WaitForRequestAsync(CancellationToken cancellationToken) =>
        _requestIntervalTicks == 0 ? Task.CompletedTask : WaitForSlotAsync(ref _nextRequestAt, _requestIntervalTicks, cancellationToken);

    /// <summary>Waits until <paramref name="count"/> more bytes may be sent.</summary>
    public Task WaitForBytesAsync(int count, CancellationToken cancellationToken)
    {
        if (_throttle is not { BytesPerSecond: > 0 } throttle || !LimitNow)
        {
            // Unlimited time builds up no allowance for later.
            lock (_gate) _nextByteAt = 0;
            return Task.CompletedTask;
        }
        return WaitForSlotAsync(ref _nextByteAt, (long)((double)count * Stopwatch.Frequency / throttle.BytesPerSecond),
            cancellationToken);
    }

    private Task WaitForSlotAsync(ref long nextAt, long costTicks, CancellationToken cancellationToken)
    {
        long now = _clock();
        long startAt;
        lock (_gate)
        {
            startAt = Math.Max(now, nextAt);
            nextAt = startAt + costTicks;
        }
        return startAt <= now
            ? Task.CompletedTask
            : _delay(TimeSpan.FromSeconds((double)(startAt - now) / Stopwatch.Frequency), cancellationToken);
    }
}
