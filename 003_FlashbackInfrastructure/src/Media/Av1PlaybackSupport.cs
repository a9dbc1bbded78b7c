using System;
using System.Diagnostics;

namespace Flashback.Infrastructure.Media;

/// <summary>Enables AV1 playback when the app starts, so gallery playback works right away.</summary>
public static class Av1PlaybackSupport
{
    private static bool _registered;
    private static long? _failedAt;

    internal static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(30);
    private static readonly object Gate = new();

    /// <summary>Must be called on the thread that owns the application message loop. Safe to call again: a success is cached, and a failure is retried at a bounded rate instead of being latched for the life of the process.</summary>
    public static bool EnsureEnabled()
    {
        lock (Gate)
        {
            // Success is cached for the process; nothing here clears it.
            if (_registered) return true;
            // Within RetryInterval of the last failure this returns false without calling Register
            // again.
            if (_failedAt is { } previous && Stopwatch.GetElapsedTime(previous) < RetryInterval) return false;
            _registered = Register();
            // The failure time is kept only after a failed registration, and a success clears it.
            _failedAt = _registered ? null : Stopwatch.GetTimestamp();
            return _registered;
        }
    }

    /// <summary>Allows another attempt now, without waiting for the retry interval.</summary>
    public static void Retry()
    {
        lock (Gate)
        {
            _failedAt = null;
        }
    }

    private static bool Register()
    {
        // On other systems registration always fails, and is then retried at most once per
        // interval.
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            return ScreenRecorderLib.Recorder.EnableAv1Playback();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return false; }
    }
}
