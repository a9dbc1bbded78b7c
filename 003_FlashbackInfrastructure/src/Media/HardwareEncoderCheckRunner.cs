namespace Flashback.Infrastructure.Media;

/// <summary>
/// Runs one hardware-encoder availability check in the background and hands its result
/// over once it has finished.
/// </summary>
internal sealed class HardwareEncoderCheckRunner
{
    private Task<bool?>? _check;
    private CancellationTokenSource? _cancellation;
    private DateTimeOffset _startedAt;

    /// <summary>Whether a check has been started and its result not yet taken.</summary>
    public bool IsRunning => _check is not null;

    /// <summary>The running check, if any.</summary>
    public Task? Running => _check;

    /// <summary>
    /// Starts <paramref name="check"/> unless one is already running, and calls
    /// <paramref name="onHardwareAvailable"/> when it reports hardware available.
    /// </summary>
    public void Start(
        Func<CancellationToken, Task<bool?>> check,
        DateTimeOffset now,
        Action onHardwareAvailable,
        CancellationToken cancellationToken)
    {
        // Only one check runs at a time; a second Start before the result is taken is ignored.
        if (_check is not null) return;

        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _startedAt = now;
        var token = _cancellation.Token;
        // Run on the pool so a check that blocks synchronously before its first await does not
        // block Start's caller.
        var running = Task.Run<bool?>(async () =>
        {
            try
            {
                return await check(token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Any failure, including cancellation, becomes null, so the task itself ends
                // successfully with no result.
                return null;
            }
        }, CancellationToken.None);
        _check = running;

        // The callback runs on a pool thread, not the caller's; it is skipped once the token is
        // cancelled, even if the check answered true.
        _ = running.ContinueWith(finished =>
            {
                if (finished.Result != true || token.IsCancellationRequested) return;
                try
                {
                    onHardwareAvailable();
                }
                catch (Exception exception) when
                    (exception is ObjectDisposedException or InvalidOperationException)
                {
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.NotOnFaulted
            | TaskContinuationOptions.NotOnCanceled
            | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Takes the finished check's result and how long it ran; false while nothing has finished.
    /// </summary>
    public bool TryTakeResult(DateTimeOffset now, out bool? hardwareAvailable, out TimeSpan elapsed)
    {
        hardwareAvailable = null;
        elapsed = TimeSpan.Zero;
        var check = _check;
        if (check is null || !check.IsCompleted) return false;

        hardwareAvailable = check.IsCompletedSuccessfully ? check.Result : null;
        // A clock that moved backwards yields zero rather than a negative elapsed time.
        elapsed = now >= _startedAt ? now - _startedAt : TimeSpan.Zero;
        _check = null;
        // The source is disposed only after the check completed, so the running check never sees a
        // disposed token.
        _cancellation?.Dispose();
        _cancellation = null;
        return true;
    }

    /// <summary>Cancels and forgets the running check.</summary>
    public void Discard()
    {
        // The task is forgotten without waiting; it may still finish, but its continuation sees
        // the cancelled token and skips the callback.
        Cancel();
        _check = null;
        _cancellation?.Dispose();
        _cancellation = null;
    }

    /// <summary>Asks the running check to stop.</summary>
    public void Cancel()
    {
        try
        {
            _cancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
