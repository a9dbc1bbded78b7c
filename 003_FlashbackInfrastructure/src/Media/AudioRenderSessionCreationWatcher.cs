/*
 * Watches Windows Core Audio playback endpoints through NAudio and passes audio-session activity
 * to caller-supplied delegates. Start builds the watcher on an MTA thread and registers for
 * endpoint notifications. It then hooks session creation on every active render device, and state
 * changes on each existing session whose process passes the filter. Every callback enters a
 * lock-guarded counter, reports through the delegates, requests a resample and leaves the counter.
 * Dispose first blocks new callbacks and waits up to three seconds for running ones to finish. It
 * then releases sessions, managers, devices, the collection and the enumerator, and rethrows the
 * first cleanup error.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Payload for the session-changed delegate. IsNewSession is true when raised by session creation
/// and false when raised by a state change on a session found at startup.
/// </summary>
internal readonly record struct AudioRenderSessionEvent(
    string EndpointId,
    int ProcessId,
    AudioSessionState State,
    bool IsNewSession);

internal sealed class AudioRenderSessionCreationWatcher : IDisposable, IMMNotificationClient
{
    /// <summary>
    /// Upper bound on how long Dispose waits for in-flight callbacks before releasing the objects
    /// they may be using.
    /// </summary>
    private static readonly TimeSpan CallbackDrainTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Devices, session-manager registrations and observed sessions are recorded as they are
    /// acquired, so Dispose can release whatever was set up, even after a partial Initialize.
    /// </summary>
    private readonly List<MMDevice> _devices = [];
    private readonly List<SessionRegistration> _sessionRegistrations = [];
    private readonly List<ObservedSession> _observedSessions = [];
    private readonly Action<AudioRenderSessionEvent> _sessionChanged;
    private readonly Action<Exception> _observationFailed;
    private readonly Action _topologyChanged;
    private readonly Action _resampleRequested;
    private readonly Func<int, bool> _shouldObserveState;
    /// <summary>
    /// Guards _stoppingCallbacks and _activeCallbacks, and is also the monitor that ExitCallback
    /// pulses and WaitForCallbacksToDrain waits on.
    /// </summary>
    private readonly object _callbackGate = new();
    private MMDeviceEnumerator? _enumerator;
    private MMDeviceCollection? _deviceCollection;
    private bool _endpointNotificationsRegistered;
    private bool _stoppingCallbacks;
    private int _activeCallbacks;
    /// <summary>
    /// An int rather than a bool so that Interlocked.Exchange can make Dispose run only once.
    /// </summary>
    private int _disposed;

    private AudioRenderSessionCreationWatcher(
        Action<AudioRenderSessionEvent> sessionChanged,
        Action<Exception> observationFailed,
        Action topologyChanged,
        Action resampleRequested,
        Func<int, bool> shouldObserveState)
    {
        _sessionChanged = sessionChanged;
        _observationFailed = observationFailed;
        _topologyChanged = topologyChanged;
        _resampleRequested = resampleRequested;
        _shouldObserveState = shouldObserveState;
    }

    internal static AudioRenderSessionCreationWatcher Start(
        Action<AudioRenderSessionEvent> sessionChanged,
        Action<Exception> observationFailed,
        Action topologyChanged,
        Action resampleRequested,
        Func<int, bool>? shouldObserveState = null)
    {
        ArgumentNullException.ThrowIfNull(sessionChanged);
        ArgumentNullException.ThrowIfNull(observationFailed);
        ArgumentNullException.ThrowIfNull(topologyChanged);
        ArgumentNullException.ThrowIfNull(resampleRequested);
        // Any apartment state other than MTA is refused before any COM object is created.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.MTA)
        {
            throw new InvalidOperationException("Audio exclusion monitoring must start on a multithreaded Windows audio thread.");
        }

        var watcher = new AudioRenderSessionCreationWatcher(
            sessionChanged,
            observationFailed,
            topologyChanged,
            resampleRequested,
            shouldObserveState ?? (_ => true));
        // If Initialize fails partway, Dispose releases what was already registered. Its own
        // errors are swallowed, except out-of-memory, so the caller sees the original Initialize
        // exception.
        try
        {
            watcher.Initialize();
            return watcher;
        }
        catch
        {
            try
            {
                watcher.Dispose();
            }
            catch (Exception disposeException) when (disposeException is not OutOfMemoryException)
            {
            }

            throw;
        }
    }

    private void Initialize()
    {
        _enumerator = new MMDeviceEnumerator();
        // Registered before enumeration, so device changes that happen while sessions are being
        // hooked still reach NotifyTopologyChanged. A nonzero HRESULT aborts startup.
        var registration = _enumerator.RegisterEndpointNotificationCallback(this);
        if (registration != 0)
        {
            throw new InvalidOperationException($"Windows could not monitor audio endpoint changes (0x{registration:X8}).");
        }
        // Set only after success, so Dispose unregisters only a callback that was actually
        // registered.
        _endpointNotificationsRegistered = true;

        _deviceCollection = _enumerator.EnumerateAudioEndPoints(
            DataFlow.Render,
            DeviceState.Active);
        // An empty list of active render devices is treated as a startup failure, not as a watcher
        // with nothing to watch.
        if (_deviceCollection.Count == 0)
        {
            throw new InvalidOperationException("Windows did not report an active playback device for audio exclusion monitoring.");
        }

        for (var deviceIndex = 0; deviceIndex < _deviceCollection.Count; deviceIndex++)
        {
            var device = _deviceCollection[deviceIndex];
            // Added before the try so that Dispose releases the device even if its session setup
            // below throws.
            _devices.Add(device);
            AudioSessionManager? sessionManager = null;
            SessionCollection? sessions = null;
            var sessionRegistrationAdded = false;
            try
            {
                sessionManager = device.AudioSessionManager;
                sessions = sessionManager.Sessions ?? throw new InvalidOperationException("Windows did not expose audio sessions for an active playback device.");
                var endpointId = device.ID;
                // The lambda captures this device's ID, so sessions created later are reported
                // against the endpoint that raised them.
                AudioSessionManager.SessionCreatedDelegate handler =
                    (sender, session) => OnSessionCreated(endpointId, sender, session);
                sessionManager.OnSessionCreated += handler;
                // From here on, Dispose owns the manager and the session collection. The flag
                // tells the catch below not to release them a second time.
                _sessionRegistrations.Add(new SessionRegistration(sessionManager, sessions, handler));
                sessionRegistrationAdded = true;

                _ = sessions.Count;
                for (var sessionIndex = 0; sessionIndex < sessions.Count; sessionIndex++)
                {
                    RegisterExistingSession(endpointId, sessions[sessionIndex]);
                }
            }
            catch
            {
                // Before the registration is recorded, nothing else holds the manager, so it is
                // released here. Cleanup errors are dropped so that the original exception
                // propagates.
                if (!sessionRegistrationAdded && sessionManager is not null)
                {
                    try
                    {
                        NAudioCoreAudioCleanup.DisposeSessionManager(sessionManager, sessions);
                    }
                    catch (Exception cleanupException) when (cleanupException is not OutOfMemoryException)
                    {
                    }
                }
                throw;
            }
        }
    }

    private void OnSessionCreated(
        string endpointId,
        object sender,
        NAudio.CoreAudioApi.Interfaces.IAudioSessionControl newSession)
    {
        // Returns early once Dispose has started, so no delegate runs after teardown begins.
        if (!TryEnterCallback())
        {
            return;
        }

        try
        {
            // Wraps the raw COM interface only for this call and disposes the wrapper at scope
            // end. No state-change handler is attached to sessions that arrive this way.
            using var sessionControl = new AudioSessionControl(newSession);
            var processId = sessionControl.GetProcessID;
            // Process IDs outside 1..int.MaxValue are not reported, which keeps the int cast from
            // overflowing. For example, 0 is dropped, while 1234 becomes ProcessId 1234.
            if (processId is > 0 and <= int.MaxValue)
            {
                _sessionChanged(new AudioRenderSessionEvent(
                    endpointId,
                    (int)processId,
                    sessionControl.State,
                    IsNewSession: true));
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Failures from reading the session or from the delegate go to the failure delegate
            // instead of escaping into the COM callback.
            _observationFailed(exception);
        }
        finally
        {
            // A resample is requested even when the event failed. ExitCallback still runs if the
            // resample delegate throws, so the drain count cannot stay raised.
            try
            {
                _resampleRequested();
            }
            finally
            {
                ExitCallback();
            }
        }
    }

    private void RegisterExistingSession(
        string endpointId,
        AudioSessionControl session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // This method owns the session: on every path it is either stored in _observedSessions for
        // Dispose or disposed here.
        AudioSessionStateHandler? handler = null;
        try
        {
            var processId = session.GetProcessID;
            // Sessions with process ID 0, or with an ID too large for int, are not observed. The
            // filter is consulted only for IDs that fit.
            if (processId is 0 or > int.MaxValue)
            {
                session.Dispose();
                return;
            }
            if (!_shouldObserveState((int)processId))
            {
                session.Dispose();
                return;
            }
            // The handler follows the same enter, report, resample and exit sequence as
            // OnSessionCreated, with IsNewSession set to false.
            handler = new AudioSessionStateHandler(
                state =>
                {
                    if (!TryEnterCallback())
                    {
                        return;
                    }

                    try
                    {
                        _sessionChanged(new AudioRenderSessionEvent(
                            endpointId,
                            (int)processId,
                            state,
                            IsNewSession: false));
                    }
                    catch (Exception exception) when (exception is not OutOfMemoryException)
                    {
                        _observationFailed(exception);
                    }
                    finally
                    {
                        try
                        {
                            _resampleRequested();
                        }
                        finally
                        {
                            ExitCallback();
                        }
                    }
                });
            // The session is added to _observedSessions only after registration succeeds, so
            // Dispose never unregisters a handler that was never registered.
            session.RegisterEventClient(handler);
            _observedSessions.Add(new ObservedSession(session, handler));
        }
        catch
        {
            if (handler is not null)
            {
                try
                {
                    session.UnRegisterEventClient(handler);
                }
                catch (Exception cleanupException) when (cleanupException is not OutOfMemoryException)
                {
                }
            }

            session.Dispose();
            throw;
        }
    }

    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
    {
        // Only default-device changes for render or all flows count; changes to the capture
        // default are ignored.
        if (flow is DataFlow.Render or DataFlow.All)
        {
            NotifyTopologyChanged();
        }
    }

    public void OnDeviceStateChanged(string deviceId, DeviceState newState)
        => NotifyTopologyChanged();

    public void OnDeviceAdded(string pwstrDeviceId)
        => NotifyTopologyChanged();

    public void OnDeviceRemoved(string deviceId)
        => NotifyTopologyChanged();

    public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
    {
        // Endpoint names and icons do not affect process-level WASAPI sessions.
    }

    private void NotifyTopologyChanged()
    {
        if (!TryEnterCallback())
        {
            return;
        }

        try
        {
            // The topology delegate runs before the resample request. If it throws, the resample
            // is skipped, but ExitCallback still runs.
            _topologyChanged();
            _resampleRequested();
        }
        finally
        {
            ExitCallback();
        }
    }

    /// <summary>
    /// Entry half of the drain protocol. While teardown has not begun, each callback increments
    /// _activeCallbacks under the lock and must pair this with ExitCallback.
    /// </summary>
    private bool TryEnterCallback()
    {
        lock (_callbackGate)
        {
            if (_stoppingCallbacks)
            {
                return false;
            }

            _activeCallbacks++;
            return true;
        }
    }

    private void ExitCallback()
    {
        lock (_callbackGate)
        {
            _activeCallbacks--;
            // Waking waiters only at zero lets WaitForCallbacksToDrain sleep until the last
            // in-flight callback leaves.
            if (_activeCallbacks == 0)
            {
                Monitor.PulseAll(_callbackGate);
            }
        }
    }

    public void Dispose()
    {
        // Only the first caller proceeds; later or concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        lock (_callbackGate)
        {
            // Set under the lock, so any callback entering after this point sees the flag and
            // returns, while callbacks already counted are waited for below.
            _stoppingCallbacks = true;
        }

        Exception? cleanupException = null;
        if (_endpointNotificationsRegistered && _enumerator is not null)
        {
            try
            {
                // Unregistering before the drain stops further endpoint notifications. A nonzero
                // HRESULT is recorded, but teardown continues.
                var result = _enumerator.UnregisterEndpointNotificationCallback(this);
                if (result != 0)
                {
                    throw new InvalidOperationException($"Windows could not stop audio endpoint monitoring (0x{result:X8}).");
                }
            }
            catch (Exception exception)
            {
                cleanupException ??= exception;
            }

            _endpointNotificationsRegistered = false;
        }

        // A timeout is recorded only if no earlier error exists, and cleanup goes on either way,
        // even with callbacks still running.
        if (!WaitForCallbacksToDrain(
                _callbackGate,
                () => _activeCallbacks,
                CallbackDrainTimeout) &&
            cleanupException is null)
        {
            cleanupException = new TimeoutException(
                "Windows did not finish an in-flight audio-session notification before cleanup.");
        }

        // Each release step records only the first exception and carries on, so one failing object
        // does not keep the rest from being released.
        foreach (var observedSession in _observedSessions)
        {
            try
            {
                observedSession.Session.UnRegisterEventClient(observedSession.Handler);
            }
            catch (Exception exception)
            {
                cleanupException ??= exception;
            }

            try
            {
                observedSession.Session.Dispose();
            }
            catch (Exception exception)
            {
                cleanupException ??= exception;
            }
        }
        _observedSessions.Clear();

        foreach (var registration in _sessionRegistrations)
        {
            try
            {
                // The creation handler is unhooked before its manager is released.
                registration.Manager.OnSessionCreated -= registration.Handler;
                NAudioCoreAudioCleanup.DisposeSessionManager(registration.Manager, registration.Sessions);
            }
            catch (Exception exception)
            {
                cleanupException ??= exception;
            }
        }
        _sessionRegistrations.Clear();

        // Devices are released after their session managers, and the enumerator last, in reverse
        // order of acquisition.
        foreach (var device in _devices)
        {
            try
            {
                NAudioCoreAudioCleanup.DisposeDevice(device);
            }
            catch (Exception exception)
            {
                cleanupException ??= exception;
            }
        }
        _devices.Clear();
        if (_deviceCollection is not null)
        {
            try
            {
                NAudioCoreAudioCleanup.ReleaseDeviceCollection(_deviceCollection);
            }
            catch (Exception exception)
            {
                cleanupException ??= exception;
            }
            _deviceCollection = null;
        }
        if (_enumerator is not null)
        {
            try
            {
                _enumerator.Dispose();
            }
            catch (Exception exception)
            {
                cleanupException ??= exception;
            }
            _enumerator = null;
        }

        if (cleanupException is not null)
        {
            // After all cleanup has been attempted, rethrows the first recorded error with its
            // original stack trace.
            ExceptionDispatchInfo.Capture(cleanupException).Throw();
        }
    }

    /// <summary>
    /// Returns true once the count reaches zero and false if the timeout elapses first.
    /// Monitor.Wait releases the gate so that ExitCallback can take it and pulse.
    /// </summary>
    internal static bool WaitForCallbacksToDrain(
        object callbackGate,
        Func<int> activeCallbackCount,
        TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(callbackGate);
        ArgumentNullException.ThrowIfNull(activeCallbackCount);
        var startedAt = Stopwatch.GetTimestamp();
        lock (callbackGate)
        {
            while (activeCallbackCount() > 0)
            {
                // The remaining time is recomputed after each wake, since a pulse can arrive while
                // other callbacks are still active. For example, with a 3 s timeout, a wake at 1.2
                // s with one callback left waits up to 1.8 s more.
                var remaining = timeout - Stopwatch.GetElapsedTime(startedAt);
                if (remaining <= TimeSpan.Zero || !Monitor.Wait(callbackGate, remaining))
                {
                    // On timeout the count is checked once more, so a callback that left just as
                    // the wait expired still counts as drained.
                    return activeCallbackCount() == 0;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Holds what Dispose needs to unhook and release one device's session manager.
    /// </summary>
    private sealed record SessionRegistration(
        AudioSessionManager Manager,
        SessionCollection Sessions,
        AudioSessionManager.SessionCreatedDelegate Handler);

    private sealed record ObservedSession(
        AudioSessionControl Session,
        AudioSessionStateHandler Handler);

    /// <summary>
    /// Forwards only state changes to the supplied delegate and ignores the other session events.
    /// </summary>
    private sealed class AudioSessionStateHandler(
        Action<AudioSessionState> stateChanged)
        : NAudio.CoreAudioApi.Interfaces.IAudioSessionEventsHandler
    {
        public void OnVolumeChanged(float volume, bool isMuted) { }
        public void OnDisplayNameChanged(string displayName) { }
        public void OnIconPathChanged(string iconPath) { }
        public void OnChannelVolumeChanged(uint channelCount, IntPtr newVolumes, uint channelIndex) { }
        public void OnGroupingParamChanged(ref Guid groupingId) { }
        public void OnStateChanged(AudioSessionState state) => stateChanged(state);
        public void OnSessionDisconnected(AudioSessionDisconnectReason disconnectReason) { }
    }
}
