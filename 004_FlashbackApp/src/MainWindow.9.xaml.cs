/*
 * Holds the main window's shared pieces: an edge-brush dependency property, a static poster mask,
 * settings heading style names, two plan records and two thread-safe helper classes.
 * CaptureMutationGate lets at most one capture mutation run at a time, and once a stop is
 * requested it refuses all later ones and lets a caller await the end of the running one.
 * EditorStorageProtectionState keeps at most one active protection object. Each load gets a
 * numbered LoadAttempt that is finished exactly once, by Commit or Abandon. A version counter lets
 * stale attempts be detected so their protection is disposed instead of installed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Flashback.Core.Models;

namespace Flashback.App;

public partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Registered with a null default, so the window starts with no edge brush; every change is
    /// routed through OnWindowEdgeBrushChanged.
    /// </summary>
    private static readonly DependencyProperty WindowEdgeBrushProperty =
        DependencyProperty.Register(
            nameof(WindowEdgeBrush),
            typeof(Brush),
            typeof(MainWindow),
            new PropertyMetadata(null, OnWindowEdgeBrushChanged));
    private static readonly LinearGradientBrush PosterOverflowMask = CreatePosterOverflowMask();

    internal static readonly string[] SettingsHeadingStyles = ["SectionTitle", "EyebrowText", "MetaLabel"];

    internal readonly record struct LibrarySelectionSynchronizationPlan(
        bool SelectAll,
        bool ClearAll,
        IReadOnlyList<ClipItem> Remove,
        IReadOnlyList<ClipItem> Add);

    internal readonly record struct SettingsApplyFailurePresentation(
        bool RestorePreviousHotkeys,
        bool ContinueAsApplied,
        bool KeepInterfaceVisible,
        string Title,
        string Detail);

    /// <summary>
    /// A caller that gets true from TryBegin must call End afterwards. Otherwise the gate stays
    /// active and stop waiters never complete.
    /// </summary>
    internal sealed class CaptureMutationGate
    {
        private readonly object _lock = new();
        private bool _active;
        private bool _stopRequested;
        private TaskCompletionSource<bool>? _idleCompletion;

        internal bool IsActive
        {
            get
            {
                lock (_lock)
                {
                    return _active;
                }
            }
        }

        /// <summary>
        /// Matches the refusal test in TryBegin, so a true value here means TryBegin would return
        /// false right now.
        /// </summary>
        internal bool IsUnavailable
        {
            get
            {
                lock (_lock)
                {
                    return _active || _stopRequested;
                }
            }
        }

        internal bool IsStopRequested
        {
            get
            {
                lock (_lock)
                {
                    return _stopRequested;
                }
            }
        }

        internal bool TryBegin()
        {
            lock (_lock)
            {
                if (_active || _stopRequested)
                {
                    return false;
                }

                _active = true;
                return true;
            }
        }

        /// <summary>
        /// The stop flag is never cleared here, so after this call every TryBegin fails. If no
        /// mutation is running, the returned task is already complete.
        /// </summary>
        internal Task RequestStopAndWaitForIdleAsync()
        {
            lock (_lock)
            {
                _stopRequested = true;
                if (!_active)
                {
                    return Task.CompletedTask;
                }

                // All callers share one completion source through ??=. Asynchronous continuations
                // keep awaiting code from running inline inside End's TrySetResult.
                _idleCompletion ??= new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                return _idleCompletion.Task;
            }
        }

        internal void End()
        {
            TaskCompletionSource<bool>? completion = null;
            lock (_lock)
            {
                _active = false;
                // A completion source only exists when a stop was requested while the gate was
                // active, so waiters are released only in that case.
                if (_stopRequested)
                {
                    completion = _idleCompletion;
                    _idleCompletion = null;
                }
            }

            // The task is completed after the lock is released, so nothing else is done while the
            // lock is held.
            completion?.TrySetResult(true);
        }
    }

    /// <summary>
    /// Both BeginLoad and Release bump the load version. Any attempt begun before the latest bump
    /// is therefore treated as stale.
    /// </summary>
    internal sealed class EditorStorageProtectionState : IDisposable
    {
        private readonly object _lock = new();
        private IDisposable? _activeProtection;
        private long _loadVersion;

        /// <summary>
        /// The _finished flag lets only the first Commit or Abandon act. Exchanging the candidate
        /// with null hands it to the owner exactly once.
        /// </summary>
        internal sealed class LoadAttempt
        {
            private readonly EditorStorageProtectionState _owner;
            private IDisposable? _candidateProtection;
            private int _finished;

            internal LoadAttempt(
                EditorStorageProtectionState owner,
                long version,
                IDisposable? capturedProtection,
                string? previousSourcePath,
                IDisposable? candidateProtection)
            {
                _owner = owner;
                Version = version;
                CapturedProtection = capturedProtection;
                PreviousSourcePath = previousSourcePath;
                _candidateProtection = candidateProtection;
            }

            internal long Version { get; }
            internal IDisposable? CapturedProtection { get; }
            internal string? PreviousSourcePath { get; }

            internal void Commit()
            {
                if (Interlocked.Exchange(ref _finished, 1) != 0)
                {
                    return;
                }

                _owner.Commit(this, Interlocked.Exchange(
                    ref _candidateProtection,
                    null));
            }

            internal bool Abandon(string? currentSourcePath)
            {
                if (Interlocked.Exchange(ref _finished, 1) != 0)
                {
                    return false;
                }

                return _owner.Abandon(
                    this,
                    Interlocked.Exchange(ref _candidateProtection, null),
                    currentSourcePath);
            }
        }

        /// <summary>
        /// Each call takes the next version and records the active protection at that moment. If
        /// the version is 3, two calls yield attempts 4 and 5, and only attempt 5 can install its
        /// candidate.
        /// </summary>
        internal LoadAttempt BeginLoad(
            string? previousSourcePath,
            IDisposable? candidateProtection)
        {
            lock (_lock)
            {
                return new LoadAttempt(
                    this,
                    ++_loadVersion,
                    _activeProtection,
                    previousSourcePath,
                    candidateProtection);
            }
        }

        /// <summary>
        /// Bumping the version here makes every in-flight attempt stale, so their later commits
        /// dispose their candidates.
        /// </summary>
        internal void Release()
        {
            IDisposable? releasedByThisCall;
            lock (_lock)
            {
                _loadVersion++;
                releasedByThisCall = _activeProtection;
                _activeProtection = null;
            }

            releasedByThisCall?.Dispose();
        }

        public void Dispose()
        {
            Release();
        }

        private void Commit(
            LoadAttempt attempt,
            IDisposable? candidateProtection)
        {
            IDisposable? superseded;
            lock (_lock)
            {
                // For a stale attempt, for example version 4 while the counter is 5, the candidate
                // is disposed and the active protection is kept.
                if (attempt.Version != _loadVersion)
                {
                    superseded = candidateProtection;
                }
                else
                {
                    // The newest attempt replaces the active protection, and the old one is
                    // disposed after the lock is released.
                    superseded = _activeProtection;
                    _activeProtection = candidateProtection;
                }
            }

            superseded?.Dispose();
        }

        private bool Abandon(
            LoadAttempt attempt,
            IDisposable? candidateProtection,
            string? currentSourcePath)
        {
            // On abandon the attempt's own candidate is always disposed first, whatever happens
            // next.
            candidateProtection?.Dispose();
            // If the previous path still refers to the same file, the active protection is kept.
            // The result is true only when this attempt is still the latest.
            if (PathsReferToSameFile(attempt.PreviousSourcePath, currentSourcePath))
            {
                lock (_lock)
                {
                    return attempt.Version == _loadVersion;
                }
            }

            IDisposable? releasedByThisCall = null;
            lock (_lock)
            {
                // The active protection is released only if it is still the one captured at
                // BeginLoad. A protection committed by a later load is left in place.
                if (ReferenceEquals(
                    _activeProtection,
                    attempt.CapturedProtection))
                {
                    releasedByThisCall = _activeProtection;
                    _activeProtection = null;
                }
            }

            releasedByThisCall?.Dispose();
            return false;
        }
    }
}
