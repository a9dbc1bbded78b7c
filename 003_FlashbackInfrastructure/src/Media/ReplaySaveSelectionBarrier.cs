namespace Flashback.Infrastructure.Media;

/// <summary>
/// Tracks save-request surface selections in flight. Every selector holds a lease for its whole resolve call;
/// <see cref="WaitForIdleAsync"/> completes once no selection is in flight.
/// </summary>
internal sealed class ReplaySaveSelectionBarrier
{
    private readonly object _gate = new();
    private int _pendingSelections;
    private TaskCompletionSource<bool>? _idle;

    /// <summary>
    /// Claims a selection slot; dispose the returned lease when the selection finishes.
    /// </summary>
    public SelectionLease BeginSelection()
    {
        lock (_gate)
        {
            // The first pending selection creates a fresh idle task; later ones share it until the
            // count returns to zero.
            if (_pendingSelections == 0)
            {
                // Continuations run asynchronously so waiters do not resume inside
                // CompleteSelection's caller.
                _idle = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            _pendingSelections++;
        }

        return new SelectionLease(this);
    }

    public Task WaitForIdleAsync(CancellationToken cancellationToken = default)
    {
        Task idle;
        lock (_gate)
        {
            if (_pendingSelections == 0)
            {
                // Nothing in flight returns at once rather than waiting on an already completed
                // source.
                return Task.CompletedTask;
            }

            idle = _idle!.Task;
        }

        // Cancellation ends only this wait; the pending count is untouched.
        return idle.WaitAsync(cancellationToken);
    }

    private void CompleteSelection()
    {
        TaskCompletionSource<bool>? releaseWaiters = null;
        lock (_gate)
        {
            // Guards against dropping below zero if completion runs more times than selections
            // began.
            if (_pendingSelections <= 0)
            {
                return;
            }

            _pendingSelections--;
            if (_pendingSelections == 0)
            {
                releaseWaiters = _idle;
                _idle = null;
            }
        }

        // Completed outside the lock so code woken by it cannot run while the gate is held.
        releaseWaiters?.TrySetResult(true);
    }

    /// <summary>
    /// Disposable arm released exactly once whether the selection completes or throws — a leak
    /// would stall every future save behind a selection that already returned.
    /// </summary>
    internal sealed class SelectionLease : IDisposable
    {
        private ReplaySaveSelectionBarrier? _owner;

        public SelectionLease(ReplaySaveSelectionBarrier owner) => _owner = owner;

        /// <summary>
        /// The exchange clears the owner once, so repeated Complete or Dispose calls release the
        /// slot only once.
        /// </summary>
        public void Complete() => Interlocked.Exchange(ref _owner, null)?.CompleteSelection();

        public void Dispose() => Complete();
    }
}
