namespace Flashback.App;

/// <summary>
/// Counts running pieces of asynchronous work so an owner can wait until none is left. Each
/// registration is ended by disposing it; once stopped, TryRegister accepts no more work.
/// </summary>
public sealed class AsyncWorkTracker
{
    private readonly object _gate = new();
    private int _running;
    private bool _stopped;
    private TaskCompletionSource? _idle;

    /// <summary>Registers work even after a stop, for work that has already begun.</summary>
    public IDisposable Register()
    {
        lock (_gate)
        {
            _running++;
            return new Registration(this);
        }
    }

    /// <summary>Null once the tracker is stopped.</summary>
    public IDisposable? TryRegister()
    {
        lock (_gate)
        {
            return _stopped ? null : Register();
        }
    }

    public Task WaitForIdleAsync()
    {
        lock (_gate)
        {
            if (_running == 0)
            {
                return Task.CompletedTask;
            }

            _idle ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            return _idle.Task;
        }
    }

    public Task StopAndWaitForIdleAsync()
    {
        lock (_gate)
        {
            _stopped = true;
            return WaitForIdleAsync();
        }
    }

    private void End()
    {
        TaskCompletionSource? idle = null;
        lock (_gate)
        {
            if (--_running == 0)
            {
                idle = _idle;
                _idle = null;
            }
        }

        idle?.TrySetResult();
    }

    private sealed class Registration(AsyncWorkTracker owner) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                owner.End();
            }
        }
    }
}
