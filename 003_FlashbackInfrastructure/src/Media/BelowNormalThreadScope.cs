/*
 * Enter saves the current thread and its priority and lowers it, and Dispose writes the saved
 * priority back, so callers wrap native work in a using block.
 */
namespace Flashback.Infrastructure.Media;

/// Lowers the calling thread for native work and restores its priority afterwards.
internal readonly struct BelowNormalThreadScope : IDisposable
{
    private readonly Thread? _thread;
    private readonly ThreadPriority _previous;

    private BelowNormalThreadScope(Thread thread, ThreadPriority previous)
    {
        _thread = thread;
        _previous = previous;
    }

    public static BelowNormalThreadScope Enter(bool when)
    {
        if (!when)
        {
            return default;
        }
        var thread = Thread.CurrentThread;
        var previous = thread.Priority;
        // Threads already at Lowest or BelowNormal are left as they are, so the scope never raises
        // a priority.
        if (previous > ThreadPriority.BelowNormal)
        {
            thread.Priority = ThreadPriority.BelowNormal;
        }
        return new BelowNormalThreadScope(thread, previous);
    }

    public void Dispose()
    {
        // A default scope holds no thread and does nothing, and disposing on another thread leaves
        // priorities alone.
        if (_thread is not null && ReferenceEquals(Thread.CurrentThread, _thread))
        {
            _thread.Priority = _previous;
        }
    }
}
