namespace Flashback.App.ViewModels;

/// <summary>
/// A change seen in the capture folder. Generation names the binding that saw it; RequiresRebind
/// says the watcher itself failed (its buffer overflowed or the folder went away) and must be made
/// again before it reports anything more.
/// </summary>
public sealed record LibraryFolderChange(long Generation, bool RequiresRebind);

/// <summary>
/// Watches the capture folder and its subfolders for captures that appear, change, move or go, so
/// the library can be reconciled with the disk. Each Bind starts a new generation; a change from an
/// older generation is still reported, and Disable or Rebind for an older generation does nothing.
/// </summary>
public sealed class LibraryFolderMonitor : IDisposable
{
    private readonly Action<LibraryFolderChange> _changed;
    private readonly object _gate = new();
    private FileSystemWatcher? _watcher;
    private string? _directory;
    private long _generation;
    private bool _disposed;

    /// <param name="changed">Runs on a worker thread for each change.</param>
    public LibraryFolderMonitor(Action<LibraryFolderChange> changed)
    {
        _changed = changed;
    }

    public bool HasActiveWatcher
    {
        get
        {
            lock (_gate)
            {
                return _watcher is { EnableRaisingEvents: true };
            }
        }
    }

    /// <summary>
    /// The generation of the current binding; 0 before the first.
    /// </summary>
    public long Generation
    {
        get
        {
            lock (_gate)
            {
                return _generation;
            }
        }
    }

    /// <summary>
    /// Watches <paramref name="directory"/>. A folder already watched by a working watcher is kept;
    /// a missing folder is created. Throws what the file system throws for a bad path.
    /// </summary>
    public void Bind(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        var fullPath = Path.GetFullPath(directory);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_watcher is { EnableRaisingEvents: true }
                && string.Equals(_directory, fullPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Directory.CreateDirectory(fullPath);
            StartWatcher(fullPath);
        }
    }

    /// <summary>
    /// Makes the watcher of <paramref name="generation"/> again on the same folder. False when a
    /// newer binding replaced it, nothing was bound, or the folder can't be watched now.
    /// </summary>
    public bool Rebind(long generation)
    {
        lock (_gate)
        {
            if (_disposed || generation != _generation || _directory is null)
            {
                return false;
            }

            try
            {
                StartWatcher(_directory);
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or ArgumentException)
            {
                StopWatcher();
                return false;
            }
        }
    }

    /// <summary>
    /// Stops watching when <paramref name="generation"/> is still the current binding. The next
    /// Bind starts again.
    /// </summary>
    public void Disable(long generation)
    {
        lock (_gate)
        {
            if (generation == _generation)
            {
                StopWatcher();
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            StopWatcher();
        }
    }

    private void StartWatcher(string directory)
    {
        StopWatcher();
        var generation = ++_generation;
        var watcher = new FileSystemWatcher(directory)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size
                           | NotifyFilters.LastWrite,
            InternalBufferSize = 64 * 1024
        };
        FileSystemEventHandler onChange = (_, _) => Report(generation, false);
        watcher.Created += onChange;
        watcher.Changed += onChange;
        watcher.Deleted += onChange;
        watcher.Renamed += (_, _) => Report(generation, false);
        watcher.Error += (_, _) => Report(generation, true);
        watcher.EnableRaisingEvents = true;
        _watcher = watcher;
        _directory = directory;
    }

    private void StopWatcher()
    {
        if (_watcher is null)
        {
            return;
        }

        _watcher.EnableRaisingEvents = false;
        _watcher.Dispose();
        _watcher = null;
    }

    private void Report(long generation, bool requiresRebind)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
        }

        _changed(new LibraryFolderChange(generation, requiresRebind));
    }
}

/// <summary>
/// Limits automatic rebinding of a failing folder watcher: a few tries in a row, and a new allowance
/// only after the watcher has worked for a stable interval or the folder was bound again by hand.
/// </summary>
public sealed class LibraryMonitorRecoveryState
{
    internal const int MaximumAutomaticRecoveries = 3;
    internal static readonly TimeSpan StableInterval = TimeSpan.FromMinutes(1);

    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private int _recoveries;
    private long _lastRecoveryTimestamp;

    public LibraryMonitorRecoveryState(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
    }

    public void MarkHealthy()
    {
        lock (_gate)
        {
            _recoveries = 0;
        }
    }

    /// <summary>
    /// Takes one automatic rebind, or false once the allowance is used up.
    /// </summary>
    public bool TryBeginAutomaticRecovery()
    {
        lock (_gate)
        {
            if (_recoveries >= MaximumAutomaticRecoveries)
            {
                return false;
            }

            _recoveries++;
            _lastRecoveryTimestamp = _time.GetTimestamp();
            return true;
        }
    }

    /// <summary>
    /// Restores the allowance when the last automatic rebind is at least StableInterval old.
    /// </summary>
    public bool TryMarkHealthyAfterStableInterval()
    {
        lock (_gate)
        {
            if (_recoveries == 0 || _time.GetElapsedTime(_lastRecoveryTimestamp) < StableInterval)
            {
                return false;
            }

            _recoveries = 0;
            return true;
        }
    }
}
