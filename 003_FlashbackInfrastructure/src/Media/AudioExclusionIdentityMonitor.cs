/*
 * Watches the audio sessions of excluded apps and keeps a tracker's record of their render
 * identities current until stopped. Start builds the monitor, registers session notifications,
 * takes one synchronous sample, and throws instead of returning if that sample already shows a
 * violation. Afterwards a pool-thread loop samples once per poll interval, or sooner whenever a
 * notification, a coverage extension or shutdown signals the one-slot semaphore. Every sample runs
 * under one lock, feeds the observation provider's result into the tracker, and then offers
 * pending coverage requests to an optional extender. Stopping is shared by all callers, bounded by
 * a timeout, and returns the tracker's snapshot; failures go to the tracker instead of being
 * thrown, except out-of-memory.
 */
using Flashback.Core.Models;
using NAudio.CoreAudioApi.Interfaces;

namespace Flashback.Infrastructure.Media;

/// <summary>Rejects exclusion sessions that remapped in the first resampling gap after startup.</summary>
internal sealed class AudioExclusionStartRaceException : InvalidOperationException
{
    /// <summary>
    /// Thrown only by Start, when its first synchronous sample already reports a violation; Start
    /// disposes the monitor before this propagates.
    /// </summary>
    public AudioExclusionStartRaceException() : base("An excluded app changed audio sessions while monitoring started.")
    {
    }
}

/// <summary>Tracks the concrete render identity that existed each time a stable exclusion opens.</summary>
internal sealed class AudioExclusionIdentityMonitor : IDisposable
{
    /// <summary>
    /// Longest wait between loop samples; a resample signal ends the wait early.
    /// </summary>
    internal static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Bounds both the whole stop in StopWithinTimeoutAsync and the inner wait for the loop task,
    /// so StopAsync returns after about five seconds even if the inner wait is still pending.
    /// </summary>
    internal static readonly TimeSpan ExclusionMonitorStopTimeout = TimeSpan.FromSeconds(5);

    private readonly AudioExclusionIdentityTracker _tracker;
    /// <summary>
    /// Initial count 0, max 1: any number of RequestResample calls before the loop wakes leave one
    /// pending signal, so a burst costs one extra sample.
    /// </summary>
    private readonly SemaphoreSlim _resampleRequested = new(0, 1);
    private readonly CancellationTokenSource _stopSource = new();
    private readonly Func<IReadOnlyList<EditableAudioExclusion>, AudioExclusionObservation> _observationProvider;
    private readonly Func<int, IReadOnlyList<EditableAudioExclusion>, IReadOnlyList<AudioSessionProcessMatch>> _sessionClassifier;
    /// <summary>
    /// Serializes samples from Start, the loop and shutdown, together with the coverage extension
    /// that follows each one.
    /// </summary>
    private readonly object _sampleGate = new();
    private readonly object _stopGate = new();
    private readonly TimeSpan _pollInterval;
    private readonly string _defaultRenderEndpointId;
    private readonly bool _followsDefaultEndpoint;
    /// <summary>
    /// Swapped to null during stop, so it is disposed at most once.
    /// </summary>
    private IDisposable? _notificationSource;
    private Func<AudioExclusionCoverageRequest, DateTimeOffset?>? _coverageExtender;
    private Task _monitorTask = Task.CompletedTask;
    private Task<AudioExclusionMonitorResult>? _stopTask;
    /// <summary>
    /// Each sample takes the next number here and writes it to _lastObservationFinished when done,
    /// which lets the stop timeout tell whether a sample begun after stop started has completed.
    /// </summary>
    private long _observationsStarted;
    private long _lastObservationFinished;

    private AudioExclusionIdentityMonitor(
        IReadOnlyList<AudioExclusionSelection> baselines,
        string defaultRenderEndpointId,
        Func<IReadOnlyList<EditableAudioExclusion>, AudioExclusionObservation> observationProvider,
        Func<int, IReadOnlyList<EditableAudioExclusion>, IReadOnlyList<AudioSessionProcessMatch>> sessionClassifier,
        TimeSpan pollInterval,
        bool followsDefaultEndpoint,
        Func<DateTimeOffset> clock)
    {
        // Zero or negative intervals would make the loop's wait return at once and spin.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(pollInterval, TimeSpan.Zero);
        ArgumentException.ThrowIfNullOrWhiteSpace(defaultRenderEndpointId);

        _tracker = new AudioExclusionIdentityTracker(baselines, clock);
        _defaultRenderEndpointId = defaultRenderEndpointId;
        _followsDefaultEndpoint = followsDefaultEndpoint;
        _observationProvider = observationProvider;
        _sessionClassifier = sessionClassifier;
        _pollInterval = pollInterval;
    }

    /// <summary>Starts session and periodic monitoring after exclusions have stable provider restart identities.</summary>
    /// <exception cref="AudioExclusionStartRaceException">An exclusion changed identity while monitoring started.</exception>
    internal static AudioExclusionIdentityMonitor Start(
        IReadOnlyList<AudioExclusionSelection> baselines,
        string defaultRenderEndpointId,
        Func<IReadOnlyList<EditableAudioExclusion>, AudioExclusionObservation>? observationProvider = null,
        Func<int, IReadOnlyList<EditableAudioExclusion>, IReadOnlyList<AudioSessionProcessMatch>>? sessionClassifier = null,
        Func<Action<AudioRenderSessionEvent>, Action<Exception>, Action, Action, IDisposable>? notificationFactory = null,
        TimeSpan? pollInterval = null,
        bool followsDefaultEndpoint = true,
        Func<DateTimeOffset>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(baselines);
        // An empty list is rejected before any notification source or task exists.
        if (baselines.Count == 0)
        {
            throw new ArgumentException("At least one audio exclusion is required.", nameof(baselines));
        }

        var monitor = new AudioExclusionIdentityMonitor(
            baselines,
            defaultRenderEndpointId,
            observationProvider ?? AudioProcessLocator.GetCurrentObservation,
            sessionClassifier ?? AudioProcessLocator.ClassifyAudioSessionProcess,
            pollInterval ?? DefaultPollInterval,
            followsDefaultEndpoint,
            clock);
        try
        {
            // Either factory receives the same four callbacks that route session events, failures,
            // topology changes and wake-ups into this monitor; the default one also gets
            // ShouldObserveSessionState as its filter. A null source counts as a start failure.
            monitor._notificationSource = (notificationFactory ??
                    ((sessionCreated, observationFailed, topologyChanged, resampleRequested) =>
                        AudioRenderSessionCreationWatcher.Start(
                            sessionCreated,
                            observationFailed,
                            topologyChanged,
                            resampleRequested,
                            monitor.ShouldObserveSessionState)))(
                            monitor.ObserveSessionEvent,
                            monitor.ObserveFailure,
                            ObserveTopologyChange,
                            monitor.RequestResample)
                ?? throw new InvalidOperationException("Audio exclusion session monitoring did not start.");
            // Sampling happens only after notifications are registered; a violation already
            // visible here is reported as a start race.
            monitor.ObserveCurrentSelections();
            if (monitor._tracker.Snapshot().HasViolation)
            {
                throw new AudioExclusionStartRaceException();
            }

            // The loop starts only after every check passes, so a failed Start never leaves it
            // running.
            monitor._monitorTask = Task.Run(monitor.MonitorLoopAsync);
            return monitor;
        }
        catch
        {
            try
            {
                // Runs the normal stop path, which also works when the loop never started because
                // _monitorTask is still the completed task.
                monitor.Dispose();
            }
            catch (Exception disposeFailure) when (disposeFailure is not OutOfMemoryException)
            {
                // Preserve the original start failure over cleanup failures.
            }
            throw;
        }
    }

    /// <summary>Requests cancellation and waits for the single monitoring task and its resources.</summary>
    internal Task<AudioExclusionMonitorResult> StopAsync()
    {
        lock (_stopGate)
        {
            // ??= under the lock makes every caller, Dispose included, share one stop attempt.
            return _stopTask ??= StopWithinTimeoutAsync();
        }
    }

    private async Task<AudioExclusionMonitorResult> StopWithinTimeoutAsync()
    {
        // For example, 7 here means the first shutdown sample will be number 8.
        var observationsBeforeStop = Volatile.Read(ref _observationsStarted);
        // Task.Run keeps a blocking sample or a blocking notification disposal inside
        // StopCoreAsync from holding the caller past the timeout.
        var stop = Task.Run(StopCoreAsync);
        try
        {
            return await stop.WaitAsync(ExclusionMonitorStopTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException timeout)
        {
            // Let the abandoned cleanup attempt finish, and consume an eventual failure.
            _ = stop.ContinueWith(
                static completed => completed.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            // With 7 captured, a _lastObservationFinished of 7 or less means shutdown sample 8 has
            // not finished, so the stop is recorded as a failure.
            if (Volatile.Read(ref _lastObservationFinished) <= observationsBeforeStop)
            {
                // A sample still running when the timeout occurs fails closed even if
                // worker cancellation later prevents its provider callback from returning.
                ObserveFailure(new TimeoutException(
                    $"Audio exclusion monitoring did not stop within {ExclusionMonitorStopTimeout.TotalSeconds:0} seconds.",
                    timeout));
            }
            try
            {
                // The source may already have been disposed by the stop path finishing meanwhile.
                _stopSource.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            // Wakes the loop so it reaches the cancelled token instead of waiting out the
            // interval.
            RequestResample();
            return _tracker.Snapshot();
        }
    }

    private async Task<AudioExclusionMonitorResult> StopCoreAsync()
    {
        Exception? firstFailure = null;
        // Cancellation should execute bounded render-coverage cleanup rather than
        // append new failures while the final shutdown sample is blocked.
        DisableCoverageExtension();
        try
        {
            // ObserveCurrentSelections records non-out-of-memory failures itself; what reaches
            // this catch, such as out-of-memory, becomes firstFailure.
            ObserveCurrentSelections();
        }
        catch (Exception failure)
        {
            firstFailure = failure;
            ObserveFailure(failure);
        }

        // Serializes disposal with callbacks and then drains callbacks that entered
        // just before the COM notification was unregistered.
        var notificationSource = Interlocked.Exchange(ref _notificationSource, null);
        if (notificationSource is not null)
        {
            try
            {
                notificationSource.Dispose();
            }
            catch (Exception failure)
            {
                firstFailure ??= failure;
                ObserveFailure(failure);
            }
        }

        try
        {
            // A second sample after the notification source is gone catches changes whose events
            // could no longer be delivered.
            ObserveCurrentSelections();
        }
        catch (Exception failure)
        {
            firstFailure ??= failure;
            ObserveFailure(failure);
        }

        // Cancel, then release, so the loop wakes even while it is waiting on the semaphore.
        _stopSource.Cancel();
        RequestResample();
        var monitorCompleted = false;
        try
        {
            await _monitorTask.WaitAsync(ExclusionMonitorStopTimeout).ConfigureAwait(false);
            monitorCompleted = true;
        }
        catch (OperationCanceledException) when (_stopSource.IsCancellationRequested)
        {
            monitorCompleted = true;
        }
        catch (TimeoutException timeout)
        {
            firstFailure ??= timeout;
            ObserveFailure(timeout);
        }
        catch (Exception failure)
        {
            firstFailure ??= failure;
            ObserveFailure(failure);
        }
        finally
        {
            // The semaphore and token source are disposed only once the loop has ended, because a
            // loop still inside a sample would touch both when it returns to its wait.
            if (monitorCompleted)
            {
                _stopSource.Dispose();
                _resampleRequested.Dispose();
            }
            else
            {
                // Timeout/failure disposes only after the unfinished provider call finishes.
                var stopSource = _stopSource;
                var resampleRequested = _resampleRequested;
                // Deferred disposal runs whenever the loop task ends, whether it faulted or not; a
                // concurrent disposal is tolerated.
                _ = _monitorTask.ContinueWith(_ =>
                {
                    try
                    {
                        stopSource.Dispose();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    try
                    {
                        resampleRequested.Dispose();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            }
        }

        // Cleanup failure remains observable in the result, but cannot stop an asynchronous
        // recording flush while a provider callback is still returning a resource.
        if (firstFailure is OutOfMemoryException)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(firstFailure).Throw();
        }

        return _tracker.Snapshot();
    }

    private async Task MonitorLoopAsync()
    {
        // Signaled session events preempt the interval so coverage respects its deadline.
        while (true)
        {
            try
            {
                // Returns either on a signal or after _pollInterval; both lead to a sample, so the
                // result is ignored.
                await _resampleRequested.WaitAsync(_pollInterval, _stopSource.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_stopSource.IsCancellationRequested)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                // The semaphore was disposed by a completed stop.
                break;
            }

            // Collapse bursts of process/session notifications into one current observation.
            while (_resampleRequested.Wait(0))
            {
            }
            // Out-of-memory escapes here and faults the loop task, which StopCoreAsync then
            // records.
            ObserveCurrentSelections();
        }
    }

    private void ObserveCurrentSelections()
    {
        lock (_sampleGate)
        {
            // The number is reserved before calling the provider, so a provider that blocks leaves
            // a started-but-unfinished gap that the timeout path can detect.
            var observationNumber = Interlocked.Increment(ref _observationsStarted);
            try
            {
                // The time is read before the provider call, so a slow provider does not shift the
                // observation time.
                var observedAtUtc = _tracker.Now;
                _tracker.ObserveRoutes(
                    _observationProvider(_tracker.Exclusions),
                    _defaultRenderEndpointId,
                    _followsDefaultEndpoint,
                    observedAtUtc);
            }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            {
                ObserveFailure(failure);
            }

            // Written even after a failed sample, so a failure still counts as finished.
            Volatile.Write(ref _lastObservationFinished, observationNumber);
            // Runs inside the same lock, so coverage requests are taken and answered before the
            // next sample.
            ExtendCoverage();
        }
    }

    private void ExtendCoverage()
    {
        var extender = Volatile.Read(ref _coverageExtender);
        if (extender is null)
        {
            return;
        }

        // Requests are taken only when an extender is set, so disabling it leaves them with the
        // tracker.
        var requests = _tracker.TakeCoverageRequests();
        if (requests.Count == 0)
        {
            return;
        }

        var extended = false;
        foreach (var request in requests)
        {
            DateTimeOffset? endpoint;
            try
            {
                // A throwing extender is treated like a null result: that request stays uncovered,
                // and the remaining requests are still tried.
                endpoint = extender(request);
            }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            {
                endpoint = null;
            }

            if (endpoint is not null)
            {
                _tracker.AddCoverage(request, endpoint.Value);
                extended = true;
            }
        }

        if (extended)
        {
            // Resampling at once lets the tracker evaluate the added coverage without waiting for
            // the poll interval.
            RequestResample();
        }
    }

    internal void EnableCoverageExtension(Func<AudioExclusionCoverageRequest, DateTimeOffset?> extender)
    {
        ArgumentNullException.ThrowIfNull(extender);
        Volatile.Write(ref _coverageExtender, extender);
    }

    internal void DisableCoverageExtension()
    {
        Volatile.Write(ref _coverageExtender, null);
    }

    private void ObserveSessionEvent(AudioRenderSessionEvent sessionEvent)
    {
        try
        {
            // Classification and tracking both run on the notification thread, so their failures
            // are caught here and recorded.
            _tracker.ObserveSessionEvent(sessionEvent, _sessionClassifier(sessionEvent.ProcessId, _tracker.Exclusions), _defaultRenderEndpointId);
        }
        catch (AudioSessionProcessExitedException) when (sessionEvent.State != AudioSessionState.AudioSessionStateActive)
        {
            // A stale Inactive notification for a reused process ID cannot affect current tracking.
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            ObserveFailure(failure);
        }
    }

    private bool ShouldObserveSessionState(int processId)
    {
        try
        {
            // Acts as the watcher's filter: only processes matching at least one exclusion are
            // observed.
            return _sessionClassifier(processId, _tracker.Exclusions).Count > 0;
        }
        catch (AudioSessionProcessExitedException)
        {
            return false;
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            ObserveFailure(failure);
            return false;
        }
    }

    /// <summary>
    /// Topology notifications take no action; the separate resample callback is what triggers
    /// sampling.
    /// </summary>
    private static void ObserveTopologyChange()
    {
    }

    private void ObserveFailure(Exception failure)
    {
        // Every failure path in this class ends here, in the tracker.
        _tracker.RecordFailure(failure);
    }

    private void RequestResample()
    {
        try
        {
            // SemaphoreFullException means a wake is already pending, so the extra request merges
            // into it.
            _resampleRequested.Release();
        }
        catch (SemaphoreFullException)
        {
        }
        catch (ObjectDisposedException)
        {
            // Shutdown already ended asynchronous monitoring.
        }
    }

    /// <summary>Completes monitoring on a worker, without continuations optionally capturing UI state.</summary>
    public void Dispose()
    {
        // Blocks until the shared stop completes or times out; the returned snapshot is discarded.
        StopAsync().GetAwaiter().GetResult();
    }
}
