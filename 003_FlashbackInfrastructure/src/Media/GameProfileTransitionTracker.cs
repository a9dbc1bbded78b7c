/*
 * Decides which game profile resolution the recorder should use as foreground observations arrive,
 * smoothing over short switches away from the held game. Observe is the entry point. Each call
 * records when a detected game was last seen, then either adopts the observed pair or returns the
 * held resolution. That choice depends on whether a detected game is held, how long non-matching
 * observations have lasted against the grace period, and whether the held game's process still
 * runs. StableGame and RecentGame read the same state under the same lock.
 */
using System.Diagnostics;
using Flashback.Core.Models;
using Flashback.Core.Services;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Keeps the last non-desktop game observed by ScreenRecorder visible for a short
/// window after it disappears, so brief alt-tab/Explorer foreground changes do
/// not change which game a clip is attributed to.
/// </summary>
internal sealed class GameProfileTransitionTracker
{
    /// <summary>
    /// With the default 8 seconds, non-matching observations at 0 s, 3 s and 7.9 s stay inside the
    /// window, while one at 8 s does not, because the comparison is strict.
    /// </summary>
    internal static readonly TimeSpan DefaultDesktopGracePeriod = TimeSpan.FromSeconds(8);

    private readonly TimeSpan _desktopGracePeriod;
    /// <summary>
    /// Liveness probe that the constructor can replace; it defaults to IsProcessRunning.
    /// </summary>
    private readonly Func<GameContext, bool> _isProcessRunning;
    private readonly object _gate = new();
    private GameContext _stableGame;
    private GameProfileResolution _stableResolution;
    /// <summary>
    /// Start of the current run of non-matching observations; it is null while the stable pair is
    /// current.
    /// </summary>
    private DateTimeOffset? _desktopObservedAt;
    /// <summary>
    /// Time of the latest observation of any detected game, not only the stable one; RecentGame
    /// measures its window from here.
    /// </summary>
    private DateTimeOffset? _stableGameSeenAt;

    public GameProfileTransitionTracker(
        GameContext initialGame,
        GameProfileResolution initialResolution,
        TimeSpan? desktopGracePeriod = null,
        Func<GameContext, bool>? isProcessRunning = null)
    {
        _stableGame = initialGame;
        _stableResolution = initialResolution;
        _desktopGracePeriod = desktopGracePeriod ?? DefaultDesktopGracePeriod;
        _isProcessRunning = isProcessRunning ?? IsProcessRunning;
        // With a zero period, the elapsed zero of the first non-matching observation is not below
        // it, so that observation already falls past the window.
        if (_desktopGracePeriod < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(desktopGracePeriod));
    }

    public GameProfileResolution Observe(
        GameContext observedGame,
        GameProfileResolution observedResolution,
        DateTimeOffset observedAt)
    {
        lock (_gate)
        {
            var observedIsGame = ScreenRecorderReplayService.IsDetectedGame(observedGame);
            if (observedIsGame)
                _stableGameSeenAt = observedAt;

            // Adopt at once when no detected game is held, so the first detected game or a desktop
            // replacing a desktop takes over, or when the same game is seen again.
            if (!ScreenRecorderReplayService.IsDetectedGame(_stableGame)
                || (observedIsGame && IsSameGame(observedGame, _stableGame)))
            {
                return Adopt(observedGame, observedResolution);
            }

            // The window start is kept across later mismatches: with 8 s grace, observations at 0
            // s, 2 s and 5 s all return the held resolution.
            _desktopObservedAt ??= observedAt;
            if (observedAt - _desktopObservedAt.Value < _desktopGracePeriod)
            {
                // Inside the grace window a detected game replaces the stable
                // one only when the stable game's process is no longer running.
                var adoptRecognizedReplacement = observedIsGame
                    && !_isProcessRunning(_stableGame);
                return adoptRecognizedReplacement
                    ? Adopt(observedGame, observedResolution)
                    : _stableResolution;
            }

            if (observedIsGame && WaitsForRunningGame(observedGame, observedResolution))
            {
                if (_isProcessRunning(_stableGame))
                {
                    // Keep the current profile and restart the grace window
                    // while the stable game is still running.
                    _desktopObservedAt = observedAt;
                    return _stableResolution;
                }

                return Adopt(observedGame, observedResolution);
            }

            // Any other detected game seen past the window takes over, even if the stable process
            // still runs.
            if (observedIsGame)
                return Adopt(observedGame, observedResolution);

            // For a non-game observation past the window, the held game survives only if its
            // profile was applied; an unprofiled stable game yields to the desktop even while
            // running.
            if (_stableResolution.ProfileApplied && _isProcessRunning(_stableGame))
            {
                // A desktop window is not a replacement game while the profiled
                // game is still running.
                _desktopObservedAt = observedAt;
                return _stableResolution;
            }

            return Adopt(observedGame, observedResolution);
        }
    }

    public GameContext StableGame
    {
        get
        {
            lock (_gate) return _stableGame;
        }
    }

    /// <summary>
    /// If a detected game was seen at 10 s with 8 s grace, now at 18 s returns it (8 is not above
    /// 8) and 18.1 s returns null; a now before the sighting also returns null.
    /// </summary>
    public GameContext? RecentGame(DateTimeOffset now)
    {
        lock (_gate)
        {
            if (!ScreenRecorderReplayService.IsDetectedGame(_stableGame)
                || _stableGameSeenAt is not { } seenAt
                || now < seenAt
                || now - seenAt > _desktopGracePeriod)
            {
                return null;
            }

            return _stableGame;
        }
    }

    private GameProfileResolution Adopt(
        GameContext observedGame,
        GameProfileResolution observedResolution)
    {
        // Clearing the window start makes the next mismatch begin a fresh grace period.
        _desktopObservedAt = null;
        _stableGame = observedGame;
        _stableResolution = observedResolution;
        return _stableResolution;
    }

    private bool WaitsForRunningGame(
        GameContext observedGame,
        GameProfileResolution observedResolution)
    {
        // A profiled stable application never blocks replacement.
        if (_stableGame.IsProfiledApplication)
            return false;
        if (observedGame.IsProfiledApplication)
            return true;

        // A continuing profiled/configured game may temporarily resolve to a
        // folder-only subprocess until its executable is enumerated. A random
        // folder-only desktop executable must not keep an old game profile.
        return observedGame.IsRecognizedByFolderOnly
            && !observedResolution.ProfileApplied
            && _stableResolution.ProfileApplied;
    }

    /// <summary>
    /// Both the normalized executable names and the trimmed display names must match ignoring case;
    /// two null names are equal, but null and blank are not.
    /// </summary>
    private static bool IsSameGame(GameContext first, GameContext second)
    {
        return string.Equals(
                   ClipNaming.NormalizeExecutableName(first.ProcessName),
                   ClipNaming.NormalizeExecutableName(second.ProcessName),
                   StringComparison.OrdinalIgnoreCase)
               && string.Equals(first.Name?.Trim(), second.Name?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    internal static bool MatchesProcessIdentity(
        GameContext game,
        int processId,
        string processName,
        long? startedAtUtcTicks)
    {
        if (game.ProcessId is { } expectedProcessId && expectedProcessId != processId)
            return false;

        var expectedExecutable = ClipNaming.NormalizeExecutableName(game.ProcessName);
        var actualExecutable = ClipNaming.NormalizeExecutableName(processName);
        if (!string.Equals(expectedExecutable, actualExecutable, StringComparison.OrdinalIgnoreCase))
            return false;

        // A start time disqualifies only when both sides supply one; a missing value on either
        // side counts as a match.
        return game.ProcessStartedAtUtcTicks is not { } expectedStartedAt
               || startedAtUtcTicks is not { } actualStartedAt
               || expectedStartedAt == actualStartedAt;
    }

    internal static bool IsProcessRunning(GameContext game)
    {
        // Only positive ids take this path; zero, negative or missing ids fall through to the
        // search by name.
        if (game.ProcessId is > 0 and { } expectedProcessId)
        {
            try
            {
                using var process = Process.GetProcessById(expectedProcessId);
                if (process.HasExited
                    || !MatchesProcessIdentity(
                        game,
                        process.Id,
                        process.ProcessName,
                        null))
                {
                    return false;
                }

                // StartTime is read only when the context carries an expected start time.
                return game.ProcessStartedAtUtcTicks is not { } expectedStartedAt
                       || MatchesProcessIdentity(
                           game,
                           process.Id,
                           process.ProcessName,
                           process.StartTime.ToUniversalTime().Ticks);
            }
            catch (ArgumentException)
            {
                // No process with this identifier is running.
                return false;
            }
            catch (InvalidOperationException)
            {
                // The process state could not be read, so it is treated as not running.
                return false;
            }
            catch (Exception exception)
                when (exception is System.ComponentModel.Win32Exception
                    or UnauthorizedAccessException or NotSupportedException)
            {
                // Permission or platform failures cannot prove the process has
                // exited, so treat it as still running.
                return true;
            }
        }

        Process[] processes;
        try
        {
            // Any process with the same normalized executable name counts as the game running.
            processes = Process.GetProcessesByName(
                ClipNaming.NormalizeExecutableName(game.ProcessName));
        }
        catch (Exception exception)
            when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // When the liveness check cannot inspect processes at all, rejecting
            // replay candidates would silently disable clipping.
            return true;
        }

        try
        {
            return processes.Length > 0;
        }
        finally
        {
            // Every returned Process is disposed once the count is taken.
            foreach (var process in processes) process.Dispose();
        }
    }
}
