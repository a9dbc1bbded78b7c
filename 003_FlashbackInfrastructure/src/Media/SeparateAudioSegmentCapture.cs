/*
 * Records one replay segment's audio as separate WAV files: a loopback of the chosen or default
 * output device (or silence when there is none), an optional microphone track, and per-process
 * loopback captures of excluded apps. TryStart resolves the devices, starts an exclusion identity
 * monitor with retries inside a time budget, and opens the process captures before the main
 * tracks. On any start failure it disposes whatever was opened, deletes the files and turns the
 * exception into a failure result. While the segment is live, the monitor can call back to add
 * more process captures, up to a cap, under a lock it shares with stop. StopAsync closes that path
 * and stops every capture, then either subtracts excluded audio from the desktop file in place or
 * silences that file whole, applies recorded volume changes and reports the paths; the nested
 * WaveCaptureFile writes one capture into a WAV file and seals it on stop.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Flashback.Core.Models;
using Flashback.Core.Services;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Flashback.Infrastructure.Media;

public sealed partial class SeparateAudioSegmentCapture : IAsyncDisposable, ILiveAudioContinuity
{
    /// <summary>
    /// Game-and-desktop capture. Its file is rewritten in place at stop by subtraction or
    /// silencing, so after a stop its path holds the isolated desktop track, while any
    /// pre-subtraction copy lives at _systemMixPath.
    /// </summary>
    private readonly WaveCaptureFile _systemAudio;
    /// <summary>
    /// Null when the request turned the microphone off; StopAsync then treats the microphone stop
    /// as succeeded and every microphone step is skipped.
    /// </summary>
    private readonly WaveCaptureFile? _microphone;
    /// <summary>
    /// Process loopback captures, kept index-aligned with _subtractedTargets: both lists are
    /// appended together in TryStart and in TryExtendExclusion, and StopAsync pairs capture i with
    /// target i when it asks the monitor for that target's skipped spans.
    /// </summary>
    private readonly List<WaveCaptureFile> _subtractedProcessAudio;
    /// <summary>
    /// Null when nothing was subtractable or no output device existed; every use goes through a
    /// null check, so a segment without exclusions never touches a monitor.
    /// </summary>
    private readonly AudioExclusionIdentityMonitor? _audioExclusionMonitor;
    /// <summary>
    /// Computed once from the system track path by GetSystemMixPath; the file may never be written,
    /// which _systemMixWritten records.
    /// </summary>
    private readonly string _systemMixPath;
    /// <summary>
    /// Set only after a mix file was actually produced, so CreateResult reports the mix path and
    /// ApplyRecordingLevels applies gain to it only when it exists.
    /// </summary>
    private bool _systemMixWritten;
    /// <summary>
    /// Makes StopAsync run its stopping work once; later calls, including those from DisposeAsync
    /// and DiscardAsync, only rebuild the result.
    /// </summary>
    private bool _stopped;
    /// <summary>
    /// Cap on captures added by TryExtendExclusion in one segment; reservations count against it
    /// even when the capture then fails to open.
    /// </summary>
    internal const int MaximumCoverageExtensions = 4;
    /// <summary>
    /// Buffer directory plus the buffer file name without extension; every track, mix and exclusion
    /// path is built from it.
    /// </summary>
    private readonly string _stem;
    private readonly List<AudioProcessTarget> _subtractedTargets;
    /// <summary>
    /// Number of targets at construction, so StopAsync can report how many process families were
    /// added during the segment.
    /// </summary>
    private readonly int _initialSubtractedStreams;
    /// <summary>
    /// Guards _coverageExtensions, _extensionClosed and the paired list appends, which the monitor
    /// callback and StopAsync reach from different threads.
    /// </summary>
    private readonly object _processAudioGate = new();
    private int _coverageExtensions;
    private bool _extensionClosed;

    /// <summary>
    /// These three HRESULTs, together with WaveCaptureFile's two invalidation codes, are the ones
    /// IsTransientAudioDeviceRefusal treats as a transient refusal.
    /// </summary>
    private const int DeviceInUse = unchecked((int)0x8889000A);
    private const int EndpointCreateFailed = unchecked((int)0x8889000F);
    private const int AudioServiceNotRunning = unchecked((int)0x88890010);

    /// <summary>
    /// Failure code of a start that failed for any reason other than an
    /// audio device refusing the stream.
    /// </summary>
    internal const string SeparateAudioFallbackCode = "separate-audio-fallback";

    /// <summary>
    /// Failure code carried by ExcludedAudioNotRemoved, distinguishing a failed exclusion from a
    /// failed device.
    /// </summary>
    internal const string AudioExclusionRefreshFailureCode = "audio-exclusion-refresh";

    /// <summary>
    /// Total tries, counting the first, that StartWithExclusionRetry makes when the monitor start
    /// loses a race.
    /// </summary>
    internal const int ExclusionStartAttempts = 3;
    /// <summary>
    /// One budget, measured from a single timestamp in TryStart, covers both the monitor retries
    /// and the loop that opens each process capture.
    /// </summary>
    internal static readonly TimeSpan ExclusionStartBudget = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Process loopback activation timeout; it appears in both the start and stop upper bounds
    /// below.
    /// </summary>
    internal static readonly TimeSpan ProcessLoopbackActivationTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Upper bound on a start: 10 s of exclusion budget plus 5 s of activation, 15 s in all.
    /// </summary>
    internal static readonly TimeSpan MaximumStartWait =
        ExclusionStartBudget + ProcessLoopbackActivationTimeout;
    /// <summary>
    /// Upper bound on a stop: 5 s activation, the 120 ms in-flight audio wait, the 3 s completion
    /// wait and the monitor's own stop timeout, added up.
    /// </summary>
    internal static readonly TimeSpan MaximumStopWait = ProcessLoopbackActivationTimeout +
        WaveCaptureFile.InFlightAudioWait +
        WaveCaptureFile.StopCompletionTimeout +
        AudioExclusionIdentityMonitor.ExclusionMonitorStopTimeout;

    /// <summary>
    /// Process-wide set of channel mix notices already reported; TryAdd succeeds only the first
    /// time a given text appears, so each distinct notice is shown once across all segments, not
    /// once per segment.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> LoggedChannelMixes =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Facility shared by every <c>AUDCLNT_E_*</c> HRESULT, including the inner
    /// error WASAPI returns when Windows refuses a capture stream.
    /// </summary>
    private const int AudioClientFacilityMask = unchecked((int)0xFFFF0000);
    /// <summary>
    /// Compared against an HRESULT after masking its low 16 bits; for example DeviceInUse, masked
    /// with AudioClientFacilityMask, equals this value, so it counts as an audio-client refusal.
    /// </summary>
    private const int AudioClientFacility = unchecked((int)0x88890000);

    /// <summary>
    /// Announces why the editable game-and-desktop track is silent for a
    /// whole segment: no output device is connected. Arrives in
    /// <see cref="SeparateAudioCaptureStartResult.Warning"/> at segment start.
    /// </summary>
    internal const string NoOutputDeviceWarning =
        "No output device is connected, so this segment's game and desktop track is silent until one is.";

    /// <summary>
    /// Takes ownership of captures that are already running; only TryStart builds one, after every
    /// track has started.
    /// </summary>
    internal SeparateAudioSegmentCapture(
        string stem,
        WaveCaptureFile systemAudio,
        WaveCaptureFile? microphone,
        AudioExclusionIdentityMonitor? audioExclusionMonitor,
        IReadOnlyList<WaveCaptureFile> subtractedProcessAudio,
        IReadOnlyList<AudioProcessTarget> subtractedTargets)
    {
        _stem = stem;
        _systemAudio = systemAudio;
        _microphone = microphone;
        _audioExclusionMonitor = audioExclusionMonitor;
        // Spreads into new lists, so later appends from TryExtendExclusion never change the
        // caller's lists.
        _subtractedProcessAudio = [.. subtractedProcessAudio];
        _subtractedTargets = [.. subtractedTargets];
        _initialSubtractedStreams = _subtractedTargets.Count;
        _systemMixPath = GetSystemMixPath(systemAudio.Path);
        // Capture is live from here, so exclusions added during this segment
        // can be covered from their add time. When coverage is already closed
        // (stop raced ahead), this refuses and nothing starts.
        _audioExclusionMonitor?.EnableCoverageExtension(TryExtendExclusion);
    }

    /// <summary>
    /// Monitor callback that opens a capture for an exclusion added mid-segment and returns its
    /// start time, or null when refused. It reserves an index under the lock, opens the capture
    /// outside the lock because opening can block, then re-checks under the lock, because StopAsync
    /// may have closed coverage meanwhile.
    /// </summary>
    private DateTimeOffset? TryExtendExclusion(AudioExclusionCoverageRequest request)
    {
        int index;
        lock (_processAudioGate)
        {
            if (_extensionClosed || _coverageExtensions >= MaximumCoverageExtensions)
                return null;
            // The first accepted request gets index 1; once four reservations have been made,
            // every later request returns null, even if some earlier opens failed.
            index = ++_coverageExtensions;
        }

        // path[..^4] drops ".wav". For stem "D:\b\seg", Discord, PID 42:
        // "D:\b\seg.exclude-discord-42.wav" becomes "D:\b\seg.exclude-discord-42-added1.wav",
        // distinct from the capture TryStart may already hold for that PID.
        string path = $"{GetSubtractionPath(_stem, request.Exclusion, request.Target.ProcessId)}",
            extensionPath = $"{path[..^4]}-added{index}.wav";
        WaveCaptureFile capture;
        try
        {
            capture = WaveCaptureFile.StartProcessLoopback(
                extensionPath, request.Target.ProcessId,
                ProcessLoopbackMode.IncludeTargetProcessTree);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            // Removes any partial file the failed start left behind; TryDelete tolerates a file
            // that does not exist.
            TryDelete(extensionPath);
            return null;
        }

        // Second check under the same lock: if stop has closed coverage, the capture must not join
        // lists that StopAsync is already stopping and disposing.
        lock (_processAudioGate)
        {
            if (!_extensionClosed)
            {
                // The capture and its target are appended together, keeping the two lists
                // index-aligned.
                _subtractedProcessAudio.Add(capture);
                _subtractedTargets.Add(request.Target);
                return capture.StartedAt;
            }
        }

        // Stop won the race: this capture is discarded, never folded in.
        AudioResourceCleanup.Run(null, capture.Dispose);
        // The discarded capture's file goes too, so the stem's directory holds no unaccounted
        // exclusion file.
        TryDelete(extensionPath);
        return null;
    }

    /// <summary>
    /// Sets the flag under the lock first, so any callback still opening a capture discards it at
    /// its second check, then tells the monitor to stop calling back. StopAsync calls this before
    /// it stops any capture.
    /// </summary>
    private void CloseCoverageExtension()
    {
        lock (_processAudioGate)
            _extensionClosed = true;
        _audioExclusionMonitor?.DisableCoverageExtension();
    }

    /// <summary>Companion file keeping the desktop audio before excluded app audio was removed or silenced; the main track and the separate microphone file keep their original paths.</summary>
    internal static string GetSystemMixPath(string systemAudioPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(systemAudioPath);
        const string suffix = ".system.wav";
        // "seg.system.wav" becomes "seg.system-mix.wav"; any other name swaps its extension, so
        // "seg.wav" becomes "seg.mix.wav". The suffix test ignores case.
        return systemAudioPath.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
            ? systemAudioPath[..^suffix.Length] + ".system-mix.wav"
            : Path.ChangeExtension(systemAudioPath, null) + ".mix.wav";
    }

    /// <summary>Isolated microphone track diagnostics; absent when the microphone track is off.</summary>
    public AudioContinuityCounters MicrophoneContinuity =>
        _microphone?.Continuity ?? AudioContinuityCounters.Empty;

    /// <summary>
    /// True exactly when TryStart opened a microphone, that is when the request asked for one.
    /// </summary>
    public bool RecordsMicrophone => _microphone is not null;

    /// <summary>
    /// Whether a track's capture ended on its own before a stop was requested.
    /// </summary>
    public bool HasEndedTrack =>
        _systemAudio.HasEnded || _microphone?.HasEnded == true;

    /// <summary>
    /// Continuity diagnostics of the game-and-desktop track.
    /// </summary>
    public AudioContinuityCounters SystemAudioContinuity => _systemAudio.Continuity;

    /// <summary>
    /// Fails when the game-and-desktop or the microphone track cannot start.
    /// Process-subtraction failures become warnings so Flashback can keep
    /// the segment without requiring every optional feature.
    /// </summary>
    public static SeparateAudioCaptureStartResult TryStart(
        string bufferVideoPath,
        string? microphoneDeviceId,
        EditableAudioExclusion audioExclusion = EditableAudioExclusion.None) =>
        TryStart(bufferVideoPath, microphoneDeviceId, audioExclusion,
            captureSoakAudioOutputDeviceId: null);

    /// <summary>
    /// <paramref name="captureSoakAudioOutputDeviceId"/> names a virtual
    /// endpoint a capture soak renders into instead of the real default output.
    /// </summary>
    internal static SeparateAudioCaptureStartResult TryStart(
        string bufferVideoPath,
        string? microphoneDeviceId,
        EditableAudioExclusion audioExclusion,
        string? captureSoakAudioOutputDeviceId) =>
        TryStart(bufferVideoPath, new SeparateAudioCaptureRequest(
            CaptureMicrophone: true,
            microphoneDeviceId,
            audioExclusion,
            AudioOutputDeviceId: null,
            captureSoakAudioOutputDeviceId,
            null));

    /// <summary>
    /// Starts every track the user's settings ask for. The microphone track
    /// is optional: off means none of its device work happens, so a starved
    /// or removed microphone cannot fail the desktop tracks.
    /// <paramref name="request"/> carries the game-and-desktop endpoint the
    /// session chose; <see cref="SeparateAudioCaptureRequest.CaptureSoakAudioOutputDeviceId"/>
    /// stays above every choice because the soak schedule must render into
    /// its virtual endpoint on any machine.
    /// </summary>
    internal static SeparateAudioCaptureStartResult TryStart(
        string bufferVideoPath,
        SeparateAudioCaptureRequest request)
    {
        // Guards run before any device or file work, so bad arguments throw instead of becoming a
        // failure result.
        ArgumentException.ThrowIfNullOrWhiteSpace(bufferVideoPath);
        ArgumentNullException.ThrowIfNull(request);
        // A null exclusion set is treated as no exclusions.
        EditableAudioExclusion audioExclusion = request.AudioExclusion ?? EditableAudioExclusion.None;
        string? directory = Path.GetDirectoryName(bufferVideoPath)
            ?? throw new ArgumentException("The buffer path needs a parent folder.", nameof(bufferVideoPath));
        // For "D:\buf\seg.mp4" the stem is "D:\buf\seg", giving "D:\buf\seg.system.wav" and
        // "D:\buf\seg.microphone.wav".
        string stem = Path.Combine(directory, Path.GetFileNameWithoutExtension(bufferVideoPath)),
            systemPath = $"{stem}.system.wav",
            microphonePath = $"{stem}.microphone.wav";
        WaveCaptureFile? systemAudio = null, microphone = null;
        AudioExclusionIdentityMonitor? audioExclusionMonitor = null;
        var subtractedProcessAudio = new List<WaveCaptureFile>();
        var subtractedTargets = new List<AudioProcessTarget>();
        // Set just before a device open rethrows, so CreateStartFailure can name the device that
        // refused; it stays null for failures elsewhere.
        string? openingSource = null;

        try
        {
            // Creates the buffer directory before any WaveFileWriter opens a file in it.
            Directory.CreateDirectory(Path.GetDirectoryName(stem)!);
            using var enumerator = new MMDeviceEnumerator();
            MMDevice? outputDevice = null, inputDevice = null;
            // The body builds the session; the two trailing delegates dispose the resolved output
            // and input MMDevice objects.
            return AudioResourceCleanup.RunWithCleanup(
                () =>
                {
                    List<string> warnings = [];
                    // With the microphone off, ResolveMicrophone is never called, so a missing or
                    // starved microphone cannot fail the start.
                    if (request.CaptureMicrophone)
                        inputDevice = ResolveMicrophone(enumerator, request.MicrophoneDeviceId);
                    OutputDeviceResolution output = ResolveOutputDevice(
                        enumerator, request.CaptureSoakAudioOutputDeviceId,
                        request.AudioOutputDeviceId);
                    outputDevice = output.Device;
                    if (output.Warning is not null) warnings.Add(output.Warning);
                    // An unsupported combination drops every exclusion, not just some, and is
                    // reported as a warning rather than a failure.
                    EditableAudioExclusion requestedExclusions =
                        audioExclusion.IsSupportedCombination()
                            ? audioExclusion
                            : EditableAudioExclusion.None;
                    if (requestedExclusions != audioExclusion)
                    {
                        warnings.Add("The selected audio exclusions are not supported, so Flashback skipped them.");
                    }

                    var exclusions = requestedExclusions.EnumerateSelections().ToArray();
                    // One timestamp serves the monitor retry budget and the per-process open loop,
                    // so both phases together stay within ExclusionStartBudget.
                    long startedAt = Stopwatch.GetTimestamp();
                    ExclusionMonitoringStart monitoring;
                    if (outputDevice is not null)
                    {
                        // Copies the captured variable into a non-nullable local so the retry
                        // lambda sees a fixed device.
                        MMDevice capturedOutput = outputDevice;
                        // Retries only on AudioExclusionStartRaceException while the budget lasts;
                        // any other monitor failure leaves the body and fails the whole start.
                        monitoring = StartWithExclusionRetry(
                            () => StartExclusionMonitoring(
                                exclusions, capturedOutput.ID, output.FollowsDefault),
                            () => Stopwatch.GetElapsedTime(startedAt) < ExclusionStartBudget);
                    }
                    else
                    {
                        // No output device: exclusions are skipped outright, matching
                        // the main mix's graceful skip rather than failing the track.
                        monitoring = new(null, [], []);
                    }

                    audioExclusionMonitor = monitoring.Monitor;
                    warnings.AddRange(monitoring.Warnings);
                    // Expands each selection into one selection per target process, so every
                    // process gets its own loopback capture and file.
                    var usableSelections = SelectActiveSubtractions(monitoring.UsableSelections);
                    foreach (var selection in usableSelections)
                    {
                        AudioProcessTarget target = selection.Selection.Target!;
                        // Once the shared budget is spent, each remaining process is skipped with
                        // a warning instead of delaying the main tracks.
                        if (Stopwatch.GetElapsedTime(startedAt) >= ExclusionStartBudget)
                        {
                            warnings.Add($"{GetExclusionName(selection.Exclusion)} process audio " +
                                $"(PID {target.ProcessId}) took too long to open, so that exclusion was skipped.");
                            continue;
                        }

                        try
                        {
                            subtractedProcessAudio.Add(WaveCaptureFile.StartProcessLoopback(
                                GetSubtractionPath(stem, selection.Exclusion, target.ProcessId),
                                target.ProcessId, ProcessLoopbackMode.IncludeTargetProcessTree));
                            // Added only after the capture started, keeping targets aligned with
                            // captures.
                            subtractedTargets.Add(target);
                        }
                        catch (Exception failure) when (failure is not OutOfMemoryException)
                        {
                            // A process capture that fails to open drops just that exclusion; the
                            // segment still starts.
                            warnings.Add($"{GetExclusionName(selection.Exclusion)} process audio " +
                                $"(PID {target.ProcessId}) could not be opened, so that exclusion was skipped.");
                        }
                    }

                    // The volume delegates read the live settings, so level changes during the
                    // segment are recorded by each capture.
                    LiveCaptureVolume volume = request.Volume;
                    if (outputDevice is null)
                    {
                        // With no output device the desktop track is a silent capture, so the
                        // segment still gets a desktop file on its timeline.
                        systemAudio = WaveCaptureFile.StartSilence(systemPath);
                    }
                    else
                    {
                        try
                        {
                            systemAudio = WaveCaptureFile.StartLoopback(systemPath, outputDevice,
                                volume is null ? null : () => volume.SystemAudioPercent);
                        }
                        catch (Exception failure) when (failure is not OutOfMemoryException)
                        {
                            // Records which device refused before rethrowing to the outer catch.
                            openingSource = DescribeSource("output", outputDevice);
                            throw;
                        }
                    }

                    if (inputDevice is not null)
                    {
                        try
                        {
                            microphone = WaveCaptureFile.StartMicrophone(microphonePath, inputDevice,
                                volume is null ? null : () => volume.MicrophonePercent);
                        }
                        catch (Exception failure) when (failure is not OutOfMemoryException)
                        {
                            openingSource = DescribeSource("microphone", inputDevice);
                            throw;
                        }
                    }

                    // Warnings are joined by spaces into one message; null when there are none.
                    string? warning = warnings.Count == 0 ? null : string.Join(" ", warnings);
                    // The constructor enables coverage extension, so exclusions can be added only
                    // from this point on.
                    var session = new SeparateAudioSegmentCapture(
                        stem, systemAudio, microphone, audioExclusionMonitor, subtractedProcessAudio, subtractedTargets);
                    return SeparateAudioCaptureStartResult.Started(session, warning);
                },
                () =>
                {
                    if (outputDevice is not null)
                        NAudioCoreAudioCleanup.DisposeDevice(outputDevice);
                },
                () =>
                {
                    if (inputDevice is not null)
                        NAudioCoreAudioCleanup.DisposeDevice(inputDevice);
                });
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            try
            {
                // A monitor disposal failure is swallowed so the capture cleanup and file deletion
                // below still run.
                audioExclusionMonitor?.Dispose();
            }
            catch (Exception cleanupFailure) when (cleanupFailure is not OutOfMemoryException) { }
            // Passes the start failure as the first failure, so disposal errors cannot replace the
            // cause that is reported.
            DisposeCaptureFiles(failure, systemAudio, microphone, subtractedProcessAudio);
            foreach (var capture in subtractedProcessAudio) TryDelete(capture.Path);
            // Both main paths are deleted even when never created, since File.Delete does nothing
            // for a missing file.
            TryDelete(systemPath);
            TryDelete(microphonePath);
            return CreateStartFailure(failure, openingSource);
        }
    }

    /// <param name="source">
    /// What was being opened -- "the output" or "the microphone", with the
    /// device's name when it can be read; null when unknown.
    /// </param>
    internal static SeparateAudioCaptureStartResult CreateStartFailure(
        Exception exception,
        string? source)
    {
        // Chooses between two user messages: a refusal that is not transient gets the session-long
        // message naming the device; everything else, including a transient refusal, gets the
        // generic fallback. For example, a DeviceInUse failure is a refusal and transient, so it
        // gets the generic message, code "audio-device-unavailable" and IsTransientDeviceRefusal
        // true.
        ArgumentNullException.ThrowIfNull(exception);

        bool deviceRefusal = IsAudioDeviceRefusal(exception);
        bool transient = IsTransientAudioDeviceRefusal(exception);
        string detail = exception.Message;
        if (deviceRefusal)
        {
            // Prefers the first audio-client HRESULT in the chain, then the inner exception of an
            // AudioDeviceRefusedException, then the exception's own HResult.
            int hresult = FindAudioClientHResult(exception)
                ?? (exception is AudioDeviceRefusedException { InnerException: { } inner }
                    ? inner.HResult
                    : exception.HResult);
            // The detail reads "<source>: HRESULT 0xXXXXXXXX. <message>", with "An audio device"
            // when the source is unknown.
            detail = $"{source ?? "An audio device"}: HRESULT 0x{hresult:X8}. {exception.Message}";
        }

        return SeparateAudioCaptureStartResult.Failed(
            deviceRefusal && !transient
                ? "Windows would not let the editable audio tracks open " + (source ?? "an audio device") +
                    ", so this session records normal mixed audio: editable audio tracks and app audio exclusion are off until the next session."
                : "Separate audio tracks could not start. Flashback will keep recording with its normal mixed audio track.",
            detail,
            GetStartFailureCode(exception)) with { IsTransientDeviceRefusal = transient };
    }

    /// <summary>
    /// What the device being opened CALLS itself, for the open-failure
    /// announcement: a card's own name beats "the microphone". A device
    /// whose name cannot be read still gets an announcement,
    /// just a vaguer one.
    /// </summary>
    private static string DescribeSource(string kind, MMDevice device)
    {
        // Reading FriendlyName can throw, for example for a device that vanished; the catch keeps
        // the announcement. For kind "microphone" and name "USB Mic" this returns the microphone
        // "USB Mic" in quotes.
        try
        {
            return string.IsNullOrWhiteSpace(device.FriendlyName)
                ? "the " + kind
                : $"the {kind} \"{device.FriendlyName}\"";
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            return "the " + kind;
        }
    }

    /// <summary>
    /// Whether any exception in the chain is a transient device-open refusal:
    /// the device was invalidated or is in use, its endpoint could not be
    /// created, or the audio service is not running.
    /// </summary>
    internal static bool IsTransientAudioDeviceRefusal(Exception failure)
    {
        // Walks at most eight levels of the inner-exception chain. Any AudioDeviceRefusedException
        // counts here, as do the five listed HRESULTs. At an AggregateException it returns the
        // verdict of its inner exceptions and does not continue down the outer chain.
        for (int depth = 0; failure is not null && depth < 8; failure = failure.InnerException, depth++)
        {
            if (failure is AudioDeviceRefusedException ||
                failure.HResult is
                    WaveCaptureFile.DeviceInvalidated or // device invalidated
                    DeviceInUse or // device in use
                    EndpointCreateFailed or // endpoint create failed
                    AudioServiceNotRunning or // audio service not running
                    WaveCaptureFile.ResourcesInvalidated) // resources invalidated
            {
                return true;
            }

            if (failure is AggregateException { InnerExceptions: { Count: > 0 } inner })
            {
                return inner.Any(IsTransientAudioDeviceRefusal);
            }
        }

        return false;
    }

    /// <summary>
    /// First HRESULT of the audio client facility in the chain. WASAPI
    /// surrounds the device refusal with its own error; the specific code
    /// may live one level deeper.
    /// </summary>
    private static int? FindAudioClientHResult(Exception failure)
    {
        // Same bounded walk as the refusal checks; the first HRESULT whose high 16 bits match the
        // audio-client facility wins.
        for (int depth = 0; failure is not null && depth < 8; failure = failure.InnerException, depth++)
        {
            if ((failure.HResult & AudioClientFacilityMask) == AudioClientFacility)
                return failure.HResult;

            if (failure is AggregateException { InnerExceptions: { Count: > 0 } inner })
            {
                // Returns the first inner exception that has a code, or null when none of them
                // does.
                return inner.Select(FindAudioClientHResult).FirstOrDefault(hresult => hresult.HasValue);
            }
        }

        return null;
    }

    /// <summary>
    /// Refusals map to "audio-device-unavailable"; every other start failure maps to
    /// SeparateAudioFallbackCode.
    /// </summary>
    internal static string GetStartFailureCode(Exception exception) =>
        IsAudioDeviceRefusal(exception)
            ? "audio-device-unavailable"
            : SeparateAudioFallbackCode;

    /// <summary>
    /// Whether the failure said an audio device was not available to Flashback:
    /// the audio client facility (0x88890000-0x8889FFFF) means Windows
    /// refused the stream, which includes a microphone privacy denial.
    /// Ordinary exceptions speak through their CLR message instead.
    /// </summary>
    internal static bool IsAudioDeviceRefusal(Exception failure)
    {
        // The bounded walk used to tell refusals apart: an AudioDeviceRefusedException or any
        // audio-client-facility HRESULT anywhere in the chain, or inside an AggregateException,
        // makes it a refusal.
        for (int depth = 0; failure is not null && depth < 8; failure = failure.InnerException, depth++)
        {
            if (failure is AudioDeviceRefusedException ||
                (failure.HResult & AudioClientFacilityMask) == AudioClientFacility)
            {
                return true;
            }

            if (failure is AggregateException { InnerExceptions: { Count: > 0 } inner })
            {
                return inner.Any(IsAudioDeviceRefusal);
            }
        }

        return false;
    }

    /// <summary>
    /// Runs a monitor start that can lose a start race, retrying up to
    /// <see cref="ExclusionStartAttempts"/> times while the budget remains.
    /// </summary>
    internal static T StartWithExclusionRetry<T>(Func<T> start) =>
        StartWithExclusionRetry(start, () => true);

    /// <summary>
    /// The filter decides retry or rethrow. With three attempts, races on attempts 1 and 2 retry
    /// and a race on attempt 3 propagates; when withinBudget returns false, the first race
    /// propagates at once. Other exceptions are never caught here.
    /// </summary>
    internal static T StartWithExclusionRetry<T>(Func<T> start, Func<bool> withinBudget)
    {
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(withinBudget);
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return start();
            }
            catch (AudioExclusionStartRaceException) when (attempt < ExclusionStartAttempts && withinBudget())
            {
            }
        }
    }

    /// <summary>
    /// Observes which processes match each exclusion, drops ambiguous matches and those playing on
    /// several endpoints with warnings, and starts an identity monitor only for what remains. The
    /// subtractable selections it returns are what TryStart opens captures for.
    /// </summary>
    private static ExclusionMonitoringStart StartExclusionMonitoring(
        EditableAudioExclusion[] exclusions,
        string capturedEndpointId,
        bool followsDefaultEndpoint)
    {
        List<string> warnings = [];
        AudioExclusionObservation initialObservation =
            AudioProcessLocator.GetCurrentObservation(exclusions);
        // An exclusion the observation has no entry for is treated as ambiguous, so it is skipped
        // rather than guessed.
        AudioExclusionSelection[] allSelections = exclusions
            .Select(exclusion => new AudioExclusionSelection(
                exclusion,
                initialObservation.Selections.TryGetValue(
                    exclusion, out AudioProcessSelection observation)
                    ? observation
                    : new AudioProcessSelection(
                        AudioProcessSelectionState.Ambiguous, null, null)))
            .ToArray();
        AudioExclusionSelection[] usableSelections = allSelections
            .Where(selection =>
                selection.Selection.State != AudioProcessSelectionState.Ambiguous)
            .ToArray();
        EditableAudioExclusion[] ambiguousSelections = allSelections
            .Where(selection =>
                selection.Selection.State == AudioProcessSelectionState.Ambiguous)
            .Select(selection => selection.Exclusion)
            .ToArray();
        // One warning lists all the ambiguous exclusions together through GetExclusionSummary.
        if (ambiguousSelections.Length > 0)
        {
            warnings.Add(
                $"{GetExclusionSummary(ambiguousSelections)} audio exclusion " +
                "was skipped because matching sessions could not be identified safely.");
        }

        // Routes by the endpoint being captured; only OnSeveralEndpoints is warned about here,
        // while exclusions playing only elsewhere stay subtractable.
        AudioExclusionRouting routing = PartitionByCapturedEndpoint(
            usableSelections, initialObservation, capturedEndpointId);
        if (routing.OnSeveralEndpoints.Length > 0)
        {
            warnings.Add(
                GetExclusionSummary(routing.OnSeveralEndpoints) +
                " audio plays on more than one output device, so it could not be left out safely.");
        }

        // No monitor starts when nothing is subtractable; the session then has no coverage
        // extension either.
        AudioExclusionIdentityMonitor? monitor = routing.Subtractable.Length == 0
            ? null
            : AudioExclusionIdentityMonitor.Start(
                routing.Subtractable, capturedEndpointId,
                followsDefaultEndpoint: followsDefaultEndpoint);
        return new ExclusionMonitoringStart(monitor, routing.Subtractable, warnings);
    }

    private sealed record ExclusionMonitoringStart(
        AudioExclusionIdentityMonitor? Monitor,
        AudioExclusionSelection[] UsableSelections,
        IReadOnlyList<string> Warnings);

    /// <summary>
    /// Stops the coverage path first, then every capture, then the monitor, and disposes all
    /// captures before deciding anything. It then returns a failure and deletes the files, or
    /// processes excluded audio and returns the tracks.
    /// </summary>
    public async Task<SeparateAudioCaptureStopResult> StopAsync(
        CancellationToken cancellationToken = default)
    {
        // A repeated call does no stopping work and rebuilds the result from the current state and
        // files.
        if (_stopped)
            return CreateResult();

        _stopped = true;
        // Closed before the capture list is read below, so no added capture can join after
        // StopAsync has started stopping the others.
        CloseCoverageExtension();

        Exception? stopFailure = null;
        WaveCaptureFile.WaveCaptureStopResult systemStop = default;
        // Defaults to success so a session without a microphone passes the success check.
        WaveCaptureFile.WaveCaptureStopResult microphoneStop = WaveCaptureFile.WaveCaptureStopResult.Succeeded;
        WaveCaptureFile.WaveCaptureStopResult[] processStops = [];
        AudioExclusionMonitorResult monitorResult = AudioExclusionMonitorResult.Clean;
        try
        {
            // Captures are stopped with CancellationToken.None so every file is sealed; the
            // caller's token is honoured only after all stopping has finished.
            var systemTask = _systemAudio.StopAsync(CancellationToken.None);
            var microphoneTask = _microphone?.StopAsync(CancellationToken.None) ??
                Task.FromResult(WaveCaptureFile.WaveCaptureStopResult.Succeeded);
            var processTasks = _subtractedProcessAudio
                .Select(capture => capture.StopAsync(CancellationToken.None)).ToArray();
            // Waits for every stop before reading any result; if any task faults, the catch below
            // records the failure instead of leaving tasks unobserved.
            await Task.WhenAll(new Task[] { systemTask, microphoneTask }.Concat(processTasks))
                .ConfigureAwait(false);
            systemStop = await systemTask.ConfigureAwait(false);
            microphoneStop = await microphoneTask.ConfigureAwait(false);
            processStops = await Task.WhenAll(processTasks).ConfigureAwait(false);
            AddEndedEarlyNotice("game and desktop", systemStop);
            AddEndedEarlyNotice("microphone", microphoneStop);
            // The mix notice is added only the first time this text is seen in the process.
            if (_microphone?.ChannelMixNotice is { } mixNotice &&
                LoggedChannelMixes.TryAdd(mixNotice, 0))
            {
                AppendNotice($"The microphone track is made from {mixNotice} of the microphone.");
            }
        }
        catch (Exception failure)
        {
            // Catches everything, including out-of-memory, so the monitor stop and disposal still
            // run; out-of-memory is rethrown further down.
            stopFailure = failure;
        }

        if (_audioExclusionMonitor is not null)
        {
            try
            {
                // The monitor stops after the captures; its result supplies the spans to silence
                // and the skipped spans per target.
                monitorResult = await _audioExclusionMonitor.StopAsync().ConfigureAwait(false);
            }
            catch (Exception failure)
            {
                stopFailure ??= failure;
            }
        }

        // Every capture is disposed on every path, before any file is read, moved or deleted.
        stopFailure = DisposeCaptureFiles(
            stopFailure, _systemAudio, _microphone, _subtractedProcessAudio);
        if (stopFailure is OutOfMemoryException outOfMemory)
        {
            // Rethrows out-of-memory with its original stack only after disposal, skipping the
            // file deletion and result building.
            ExceptionDispatchInfo.Capture(outOfMemory).Throw();
        }
        if (stopFailure is not null)
        {
            // Any thrown failure discards all separate audio, including exclusion files and any
            // mix.
            DeleteAudioFiles();
            return SeparateAudioCaptureStopResult.Failed(
                "A separate audio device could not finish cleanly. Flashback will return to its normal mixed audio track.",
                stopFailure.Message,
                DiskSpace.IsDiskFull(stopFailure) ? "disk-full" : null);
        }

        // A capture that reported an unsuccessful stop, without throwing, also discards
        // everything; DescribeFailedAudioStop takes the first failure's detail.
        if (!systemStop.Success ||
            !microphoneStop.Success ||
            processStops.Any(result => !result.Success))
        {
            DeleteAudioFiles();
            return DescribeFailedAudioStop([
                systemStop,
                microphoneStop,
                .. processStops]);
        }
        // Cancellation is checked only after all captures are sealed and disposed; the files are
        // deleted before the exception is thrown.
        if (cancellationToken.IsCancellationRequested)
        {
            DeleteAudioFiles();
            cancellationToken.ThrowIfCancellationRequested();
        }

        // Non-empty when the monitor saw a change or failure; these spans are silenced in the
        // isolated desktop track.
        var skippedSpans = GetSilencedSpans(monitorResult);
        // An ended-early desktop track still counts as a successful stop, but its timeline no
        // longer lines up for subtraction.
        bool desktopEndedEarly = systemStop.EndedEarly is not null;

        // Excluded app audio is lined up with the desktop track by their
        // clocks. When the desktop capture ended early or any clock is
        // unreliable, the subtraction is abandoned: the desktop audio as
        // captured is kept as the mix and the isolated desktop track is
        // silenced whole. The microphone track is untouched.
        if (_subtractedProcessAudio.Count > 0 &&
            (desktopEndedEarly || HasUnreliableClock(_systemAudio.Continuity) ||
                _subtractedProcessAudio.Any(processAudio =>
                    HasUnreliableClock(processAudio.Continuity))))
        {
            // If even copying the mix and silencing fail, both the exclusion files and the main
            // files are deleted and the stop fails with the exclusion failure code.
            if (!TryKeepMixAndSilenceWholeTrack(_systemAudio.Path, _systemMixPath))
            {
                DeleteExclusionFiles();
                DeleteAudioFiles();
                return ExcludedAudioNotRemoved(
                    "Excluded app audio could not be lined up with desktop audio, whose device reported unusable timestamps.");
            }

            // The copy now holds the desktop audio as captured, so CreateResult reports it as the
            // mix.
            _systemMixWritten = true;
            DeleteExclusionFiles();
            AppendNotice(desktopEndedEarly
                ? "The desktop audio capture stopped early, so excluded app audio could not be subtracted from it: this segment's isolated desktop track was silenced; the main mix and the microphone track were kept."
                : "The desktop audio device reported unusable timestamps, so excluded app audio could not be lined up with it: this segment's isolated desktop track was silenced; the main mix and the microphone track were kept.");
            // Levels are applied here too because this path returns early.
            ApplyRecordingLevels();
            return CreateResult();
        }

        // Also runs with no process captures when spans must be silenced, for example when the
        // monitor failed and no capture was open.
        if (_subtractedProcessAudio.Count > 0 || skippedSpans.Count > 0)
        {
            try
            {
                PcmWaveSubtractionResult subtraction;
                try
                {
                    // The desktop file is aligned with each process file by their start times,
                    // each process source carries the spans where its target was not subtractable,
                    // and a mix path is passed only when spans will be silenced.
                    subtraction = PcmWaveSubtractor.SubtractInPlace(
                        _systemAudio.Path, _systemAudio.StartedAt,
                        _subtractedProcessAudio.Select((capture, index) => new TimedWaveSource(
                            capture.Path,
                            capture.StartedAt,
                            monitorResult.SkippedSpansFor(_subtractedTargets[index]))).ToArray(),
                        skippedSpans,
                        skippedSpans.Count > 0 ? _systemMixPath : null);
                    // The mix is recorded as written only when spans were passed, since only then
                    // was a mix path given to the subtractor.
                    _systemMixWritten = skippedSpans.Count > 0;
                    if (DescribeSilencedAudio(monitorResult, subtraction) is { } silencedNote)
                    {
                        AppendNotice(silencedNote);
                    }
                    // Targets with skipped spans are named once each, comparing "name (PID n)"
                    // without case, since one target may appear twice.
                    string[] partiallyCovered = _subtractedTargets
                        .Where(target => monitorResult.SkippedSpansFor(target).Count > 0)
                        .Select(target => $"{target.ProcessName} (PID {target.ProcessId})")
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                    if (partiallyCovered.Length > 0)
                    {
                        string note = "Excluded audio from " +
                            string.Join(", ", partiallyCovered) +
                            " played only on another output device for part of this segment, so it was not subtracted there.";
                        StopNotice = StopNotice is null ? note : $"{StopNotice} {note}";
                    }

                    // Counts captures added by TryExtendExclusion: with two at start and three at
                    // stop, this is 1 and the note reads "Started excluding 1 new excluded-app
                    // process family during this segment."
                    int addedStreams = _subtractedTargets.Count - _initialSubtractedStreams;
                    if (addedStreams > 0)
                    {
                        string note = $"Started excluding {addedStreams} new excluded-app process " +
                            $"famil{(addedStreams == 1 ? "y" : "ies")} during this segment.";
                        StopNotice = StopNotice is null ? note : $"{StopNotice} {note}";
                    }
                }
                catch (Exception failure) when (failure is not OutOfMemoryException)
                {
                    // Keep the desktop audio as captured as the mix and
                    // silence the isolated desktop track whole.
                    if (!TryKeepMixAndSilenceWholeTrack(_systemAudio.Path, _systemMixPath))
                    {
                        DeleteAudioFiles();
                        return ExcludedAudioNotRemoved(
                            $"Excluded app audio could not be subtracted from desktop audio: {failure.Message}");
                    }

                    _systemMixWritten = true;
                    AppendNotice("Excluded app audio could not be subtracted from desktop audio, " +
                        "so this segment's isolated desktop track was silenced; the main mix and the " +
                        $"microphone track were kept: {failure.Message}");
                }
            }
            finally
            {
                // Runs on every outcome, including the early return above, so no exclusion file
                // outlives the stop.
                DeleteExclusionFiles();
            }
        }

        ApplyRecordingLevels();
        return CreateResult();
    }

    /// <summary>
    /// Rides the levels the user switched during the segment onto every
    /// track sample (<see cref="PcmWaveGain"/>), the desktop track and its
    /// mix in lockstep.
    /// </summary>
    private void ApplyRecordingLevels()
    {
        // Each capture records its volume changes as a timeline; an absent microphone contributes
        // an empty list.
        IReadOnlyList<CaptureVolumeChange> systemChanges = _systemAudio.VolumeChanges;
        IReadOnlyList<CaptureVolumeChange> microphoneChanges =
            _microphone?.VolumeChanges ?? [];
        // When neither timeline departs from unity gain, no file is rewritten.
        if (CaptureVolumeTimeline.IsUnity(systemChanges) &&
            CaptureVolumeTimeline.IsUnity(microphoneChanges))
        {
            return;
        }

        try
        {
            // The desktop track and its mix get the same change list, keeping their levels in
            // step.
            PcmWaveGain.ApplyInPlace(_systemAudio.Path, systemChanges);
            if (_systemMixWritten)
                PcmWaveGain.ApplyInPlace(_systemMixPath, systemChanges);
            if (_microphone is not null)
                PcmWaveGain.ApplyInPlace(_microphone.Path, microphoneChanges);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            // A gain failure keeps the files and only adds a note; the stop still succeeds.
            string note = "The recording volume could not be fully applied to this segment's audio: " +
                failure.Message;
            StopNotice = StopNotice is null ? note : $"{StopNotice} {note}";
        }
    }

    /// <summary>
    /// What happened to this segment's tracks while they were captured and
    /// stopped -- for the renderer's banner and the log.
    /// </summary>
    public string? StopNotice { get; private set; }

    private void AddEndedEarlyNotice(
        string track,
        WaveCaptureFile.WaveCaptureStopResult result)
    {
        // A null reason means the track ran until stop, so no notice is added.
        string? reason = result.EndedEarly;
        if (reason is null)
            return;

        AppendNotice(
            $"The {track} capture stopped before the segment ended ({reason}), " +
            $"so that track is silent from there to the segment's end.");
    }

    /// <summary>
    /// Notices accumulate into one space-separated string in the order they were added.
    /// </summary>
    private void AppendNotice(string notice) =>
        StopNotice = StopNotice is null ? notice : $"{StopNotice} {notice}";

    /// <summary>
    /// Spans of the isolated desktop track to silence: none when the monitor
    /// saw no change and no failure, its recorded spans otherwise, or the
    /// whole track when it recorded none.
    /// </summary>
    internal static IReadOnlyList<AudioExclusionUnsafeSpan> GetSilencedSpans(
        AudioExclusionMonitorResult monitorResult)
    {
        // With no changed selections and no failure, nothing is silenced. With changes but no
        // recorded spans, one span from DateTimeOffset.MinValue to MaxValue covers the whole
        // track.
        ArgumentNullException.ThrowIfNull(monitorResult);
        if (monitorResult.ChangedSelections.Length == 0 && monitorResult.Failure is null)
            return [];

        return monitorResult.Spans.Count > 0
            ? monitorResult.Spans
            : [new(DateTimeOffset.MinValue, DateTimeOffset.MaxValue)];
    }

    /// <summary>
    /// Describes how much of the isolated desktop track was silenced and why.
    /// Returns null when nothing was silenced.
    /// </summary>
    internal static string? DescribeSilencedAudio(
        AudioExclusionMonitorResult monitorResult,
        PcmWaveSubtractionResult subtraction)
    {
        ArgumentNullException.ThrowIfNull(monitorResult);
        // Returns null only when nothing was silenced and no selection changed; a change with zero
        // silenced frames still produces a note.
        if (subtraction.SilencedFrames <= 0 && monitorResult.ChangedSelections.Length == 0)
            return null;

        // Frames are converted to seconds at a fixed 48 kHz. For example, 96,000 silenced of
        // 1,440,000 total frames reads "Silenced 2.0 of 30.0 seconds".
        const double sampleRate = 48_000;
        double silencedSeconds = subtraction.SilencedFrames / sampleRate;
        double totalSeconds = subtraction.TotalFrames / sampleRate;
        // Uses the monitor's reasons when it has any; otherwise names the changed exclusions, such
        // as "Discord and Spotify changed audio sessions".
        string reason = monitorResult.ReasonList.Count > 0
            ? string.Join("; ", monitorResult.ReasonList)
            : GetExclusionSummary(monitorResult.ChangedSelections) + " changed audio sessions";
        return $"Silenced {silencedSeconds.ToString("0.0", CultureInfo.InvariantCulture)} of " +
            $"{totalSeconds.ToString("0.0", CultureInfo.InvariantCulture)} seconds of the isolated desktop track " +
            $"where excluded app audio could not be confirmed removed ({reason}); the main mix, the rest of the " +
            "desktop track and the microphone track were kept.";
    }

    /// <summary>
    /// Whether more than a tenth of the placed frames were placed by their
    /// arrival time rather than by the device clock.
    /// </summary>
    internal static bool HasUnreliableClock(AudioContinuityCounters counters) =>
        counters.PlacedFrames > 0 &&
        counters.ArrivalPlacedFrames * 10 > counters.PlacedFrames;

    /// <summary>
    /// Copies the file to the mix path, overwriting any earlier copy, then silences the original
    /// over one unbounded span with no sources and no mix path. Any failure except out-of-memory
    /// becomes false.
    /// </summary>
    private static bool TryKeepMixAndSilenceWholeTrack(string path, string mixPath)
    {
        try
        {
            File.Copy(path, mixPath, overwrite: true);
            PcmWaveSubtractor.SubtractInPlace(path, DateTimeOffset.MinValue, [],
                [new(DateTimeOffset.MinValue, DateTimeOffset.MaxValue)], null);
            return true;
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only I/O, timeout and invalid-operation failures from the stop are handled here, by
    /// disposing the captures again and deleting every file; other exceptions propagate to the
    /// caller.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            await StopAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is IOException or TimeoutException or InvalidOperationException)
        {
            DisposeCaptureFiles(failure, _systemAudio, _microphone, _subtractedProcessAudio);
            DeleteAudioFiles();
        }
    }

    /// <summary>
    /// Stops normally so captures are sealed and disposed, then deletes every file, even when the
    /// stop succeeded or threw.
    /// </summary>
    public async ValueTask DiscardAsync()
    {
        try
        {
            await StopAsync(CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            // Include the kept mixes too.
            DeleteAudioFiles();
        }
    }

    internal static SeparateAudioCaptureStopResult DescribeFailedAudioStop(
        IReadOnlyList<WaveCaptureFile.WaveCaptureStopResult> results)
    {
        // The detail comes from the first unsuccessful result; the disk-full code is set when any
        // result reports disk full.
        return SeparateAudioCaptureStopResult.Failed(
            "A separate audio device stopped during capture. Flashback will return to its normal mixed audio track.",
            results.FirstOrDefault(result => !result.Success).Detail,
            results.Any(result => result.DiskFull) ? "disk-full" : null);
    }

    internal static SeparateAudioCaptureStopResult ExcludedAudioNotRemoved(string detail)
    {
        return SeparateAudioCaptureStopResult.Failed(
            "Excluded app audio could not be removed from this replay segment, so Flashback discarded its separate audio.",
            detail,
            AudioExclusionRefreshFailureCode);
    }

    private SeparateAudioCaptureStopResult CreateResult()
    {
        // The mix path is reported only when a mix was written; the microphone fields are null
        // without a microphone.
        var tracks = new SeparateAudioSegmentTracks(
            _systemAudio.Path, _systemAudio.StartedAt,
            _microphone?.Path, _microphone?.StartedAt,
            _systemAudio.Continuity, _microphone?.Continuity)
        {
            SystemMixAudioPath = _systemMixWritten ? _systemMixPath : null,
        };
        // FilesAreUsable decides between the tracks and a generic failure.
        return tracks.FilesAreUsable
            ? SeparateAudioCaptureStopResult.Stopped(tracks)
            : SeparateAudioCaptureStopResult.Failed("Separate audio capture did not produce usable tracks. Flashback will return to its normal mixed audio track.");
    }

    private static MMDevice ResolveMicrophone(MMDeviceEnumerator enumerator, string? microphoneDeviceId)
    {
        // A blank ID selects the default capture endpoint for the console role.
        if (string.IsNullOrWhiteSpace(microphoneDeviceId))
        {
            return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
        }

        // A named device must be active and a capture device; otherwise it is disposed and the
        // start fails with an exception.
        var device = enumerator.GetDevice(microphoneDeviceId);
        if (device.State == DeviceState.Active && device.DataFlow == DataFlow.Capture)
            return device;

        NAudioCoreAudioCleanup.DisposeDevice(device);
        throw new InvalidOperationException("The selected microphone is not available.");
    }

    private static OutputDeviceResolution ResolveOutputDevice(
        MMDeviceEnumerator enumerator,
        string? captureSoakAudioOutputDeviceId,
        string? chosenOutputDeviceId)
    {
        // Order of choice: the soak endpoint, then the user's chosen device, then the default
        // output, then no device at all.
        if (!string.IsNullOrWhiteSpace(captureSoakAudioOutputDeviceId))
        {
            // Bypasses every production branch below, including the
            // unavailable-output-is-not-a-failure one: the qualification run
            // must FAIL when its virtual endpoint is missing rather than
            // silently rendering into whatever output this machine has.
            var virtualOutput = enumerator.GetDevice(captureSoakAudioOutputDeviceId!);
            if (virtualOutput.State == DeviceState.Active &&
                virtualOutput.DataFlow == DataFlow.Render)
            {
                return new OutputDeviceResolution(virtualOutput, FollowsDefault: true, Warning: null);
            }

            NAudioCoreAudioCleanup.DisposeDevice(virtualOutput);
            throw new InvalidOperationException(
                "The capture-qualification virtual system-audio endpoint is not available.");
        }

        // Holds a warning about the chosen device so it survives the fallback to the default
        // output.
        string? warning = null;
        if (!string.IsNullOrWhiteSpace(chosenOutputDeviceId))
        {
            MMDevice? selected = null;
            try
            {
                // A device that no longer exists throws COMException; that is treated like an
                // inactive device.
                selected = enumerator.GetDevice(chosenOutputDeviceId!);
            }
            catch (COMException)
            {
                // Unplugged or gone since it was listed.
            }

            if (selected is not null)
            {
                // An explicitly chosen device is reported with FollowsDefault false, so the
                // monitor does not track default-device changes.
                if (selected.State == DeviceState.Active && selected.DataFlow == DataFlow.Render)
                    return new OutputDeviceResolution(selected, FollowsDefault: false, Warning: null);
                // An inactive or non-render device is disposed before falling back.
                NAudioCoreAudioCleanup.DisposeDevice(selected);
            }
            warning = "The selected output device isn't connected, so this segment records the Windows default output.";
        }

        // No default render endpoint gives a null device, which TryStart turns into a silent
        // desktop track; the chosen-device warning takes precedence over the no-output warning.
        if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Console))
        {
            return new OutputDeviceResolution(null, FollowsDefault: true,
                warning ?? NoOutputDeviceWarning);
        }

        return new OutputDeviceResolution(
            enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console), FollowsDefault: true, warning);
    }

    private readonly record struct OutputDeviceResolution(
        MMDevice? Device,
        bool FollowsDefault,
        string? Warning);

    private static void TryDelete(string path)
    {
        try
        {
            // Only I/O and access failures are swallowed; a missing file is not an error for
            // File.Delete.
            File.Delete(path);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            // A leftover temporary file is better than a segment that cannot stop.
        }
    }

    private void DeleteAudioFiles()
    {
        // The mix path is deleted even when no mix was written; that deletion does nothing.
        TryDelete(_systemAudio.Path);
        TryDelete(_systemMixPath);
        if (_microphone is not null)
            TryDelete(_microphone.Path);
        DeleteExclusionFiles();
    }

    private void DeleteExclusionFiles()
    {
        // Covers both initial and added process captures, since both live in the same list.
        foreach (var capture in _subtractedProcessAudio)
        {
            TryDelete(capture.Path);
        }
    }

    // Disposes every capture file, keeping the first failure and collecting
    // any later ones.
    internal static Exception? DisposeCaptureFiles(
        Exception? firstFailure,
        WaveCaptureFile? systemAudio,
        WaveCaptureFile? microphone,
        IEnumerable<WaveCaptureFile> processAudio)
    {
        // The system and microphone captures are disposed first, then the process captures, all
        // through AudioResourceCleanup.Run with the given first failure; its result is what the
        // callers keep as the failure.
        ArgumentNullException.ThrowIfNull(processAudio);
        var actions = new List<Action>();
        if (systemAudio is not null) actions.Add(systemAudio.Dispose);
        if (microphone is not null) actions.Add(microphone.Dispose);
        actions.AddRange(processAudio.Select(capture => (Action)capture.Dispose));
        return AudioResourceCleanup.Run(firstFailure, [.. actions]);
    }

    internal static long CalculateMissingTimelineBytes(
        IWaveIn capture,
        TimeSpan elapsed,
        int bytesRecorded,
        long bytesWritten)
    {
        // Timestamp-aligned captures place their own audio on the timeline, so no gap is computed
        // for them.
        if (capture is ITimestampAlignedWaveCapture)
            return 0;

        // Example at 48 kHz 16-bit stereo (192,000 bytes per second): after 1 s with a 3,840-byte
        // packet and 180,000 bytes written, the expected size is 192,000, minus the packet
        // 188,160, minus what was written gives 8,160 missing bytes.
        long expectedBytes = (long)Math.Round(elapsed.TotalSeconds *
            capture.WaveFormat.AverageBytesPerSecond);
        return Math.Max(0, expectedBytes - bytesRecorded) - bytesWritten;
    }

    internal static long CalculateMissingTailTimelineBytes(
        WaveFormat waveFormat,
        TimeSpan elapsed,
        long bytesWritten)
    {
        ArgumentNullException.ThrowIfNull(waveFormat);
        // Int128 keeps ticks times bytes per second from overflowing. Example: 2.5 s is 25,000,000
        // ticks; times 192,000 and divided by 10,000,000 gives 480,000 bytes, so 470,000 written
        // leaves 10,000 missing. A negative elapsed time counts as zero.
        long totalBytes = (long)((Int128)Math.Max(0, elapsed.Ticks) *
            waveFormat.AverageBytesPerSecond / TimeSpan.TicksPerSecond);
        return Math.Max(0, totalBytes - bytesWritten);
    }

    /// <summary>
    /// Runs the start of a capture, cleaning up on failure. The caller still
    /// owns disposal: once <paramref name="startRecording"/> succeeds, later caller
    /// failures must not tear down a track that NAudio may have published.
    /// </summary>
    internal static void ExecuteStartupTransaction(Action startRecording, Action cleanup)
    {
        ArgumentNullException.ThrowIfNull(startRecording);
        ArgumentNullException.ThrowIfNull(cleanup);
        // Only startRecording is covered; once it returns, this method never calls cleanup.
        try
        {
            startRecording();
        }
        catch
        {
            // The cleanup callback contains only intermediate stream/file work.
            // It must not join or dispose the completed capture itself.
            try
            {
                // A cleanup failure is swallowed so the start failure is what propagates.
                cleanup();
            }
            catch (Exception failure) when (failure is not OutOfMemoryException) { }
            throw;
        }
    }

    /// <summary>
    /// Unknown exclusion values are named "Selected app", which also appears in their subtraction
    /// file names.
    /// </summary>
    private static string GetExclusionName(EditableAudioExclusion exclusion) => exclusion switch
    {
        EditableAudioExclusion.Discord => "Discord",
        EditableAudioExclusion.Spotify => "Spotify",
        EditableAudioExclusion.Browser => "Browser",
        _ => "Selected app",
    };

    private static string GetExclusionSummary(EditableAudioExclusion exclusions) =>
        GetExclusionSummary(exclusions.EnumerateSelections());

    private static string GetExclusionSummary(IEnumerable<EditableAudioExclusion> exclusions)
    {
        // Zero names give "Selected app"; two give "A and B"; three give "Discord, Spotify, and
        // Browser".
        string[] names = exclusions.Select(GetExclusionName).ToArray();
        return names.Length switch
        {
            0 => "Selected app",
            1 => names[0],
            2 => names[0] + " and " + names[1],
            _ => string.Join(", ", names[..^1]) + ", and " + names[^1],
        };
    }

    /// <summary>
    /// For stem "D:\b\seg", Spotify, PID 7: "D:\b\seg.exclude-spotify-7.wav".
    /// </summary>
    private static string GetSubtractionPath(string stem, EditableAudioExclusion exclusion, int processId) =>
        $"{stem}.exclude-{GetExclusionName(exclusion).ToLowerInvariant()}-{processId}.wav";

    internal static AudioExclusionRouting PartitionByCapturedEndpoint(
        IReadOnlyList<AudioExclusionSelection> selections,
        AudioExclusionObservation observation,
        string capturedEndpointId)
    {
        ArgumentNullException.ThrowIfNull(selections);
        ArgumentNullException.ThrowIfNull(observation);
        // Endpoint IDs are compared without case throughout.
        ArgumentException.ThrowIfNullOrWhiteSpace(capturedEndpointId);
        var subtractable = new List<AudioExclusionSelection>(selections.Count);
        var elsewhere = new List<EditableAudioExclusion>();
        var onSeveralEndpoints = new List<EditableAudioExclusion>();
        foreach (var selection in selections)
        {
            // When the observation lists no endpoint for an exclusion, it is kept as subtractable.
            if (!observation.ActiveRenderEndpointIds.TryGetValue(selection.Exclusion, out var endpoints) ||
                endpoints.Count == 0)
            {
                subtractable.Add(selection);
                continue;
            }

            bool onCaptured = endpoints.Contains(capturedEndpointId, StringComparer.OrdinalIgnoreCase);
            bool onOther = endpoints.Any(endpoint =>
                !string.Equals(endpoint, capturedEndpointId, StringComparison.OrdinalIgnoreCase));
            // Playing on the captured endpoint and another one at once makes it unsafe, so it is
            // left out.
            if (onCaptured && onOther)
            {
                onSeveralEndpoints.Add(selection.Exclusion);
            }
            else if (onCaptured)
            {
                subtractable.Add(selection);
            }
            else
            {
                // Playing only elsewhere is noted in the routing and still kept as subtractable.
                elsewhere.Add(selection.Exclusion);
                subtractable.Add(selection);
            }
        }

        return new AudioExclusionRouting(
            subtractable.ToArray(), elsewhere.ToArray(), onSeveralEndpoints.ToArray());
    }

    internal static AudioExclusionSelection[] SelectActiveSubtractions(
        IReadOnlyList<AudioExclusionSelection> selections)
    {
        ArgumentNullException.ThrowIfNull(selections);
        // An exclusion matching three processes becomes three selections, each holding one
        // selected target.
        return selections
            .SelectMany(selection => selection.Selection.Targets.Select(target =>
                new AudioExclusionSelection(
                    selection.Exclusion, AudioProcessSelection.Selected(new[] { target }))))
            .ToArray();
    }

    internal sealed partial class WaveCaptureFile : IDisposable
    {
        private readonly IWaveIn _capture;
        private readonly WaveFileWriter _writer;
        /// <summary>
        /// Completes with the exception from RecordingStopped, or null on a clean stop;
        /// asynchronous continuations keep awaiters off the capture's callback thread.
        /// </summary>
        private readonly TaskCompletionSource<Exception?> _completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Stopwatch timestamp taken just before StartRecording; tail padding measures elapsed time
        /// from here.
        /// </summary>
        private readonly long _captureStartedTimestamp;
        /// <summary>
        /// Guards the writer, _bytesWritten and _sealed, so sealing, padding and disposal do not
        /// interleave with writes.
        /// </summary>
        private readonly object _writeLock = new();
        /// <summary>
        /// True for device-backed tracks: their failures and stop timeouts become ended-early notes
        /// with a silent tail instead of failed stops.
        /// </summary>
        private readonly bool _endsWithSilenceWhenDeviceIsRemoved;
        private readonly CaptureVolumeRecorder? _volume;
        /// <summary>
        /// A write failure fails the stop and suppresses padding, the empty-file silence and the
        /// final flush.
        /// </summary>
        private Exception? _writeFailure;
        private long _bytesWritten;
        private bool _disposed;
        private bool _sealed;
        /// <summary>
        /// Set by StopAsync so HasEnded stops reporting a track that ended only because a stop was
        /// asked for.
        /// </summary>
        private volatile bool _stopRequested;

        /// <summary>
        /// One stop timeout per track name is tolerated; the next one fails the stop.
        /// </summary>
        internal const int StopTimeoutsBeforeFailing = 1;
        internal const int DeviceInvalidated = unchecked((int)0x88890004);
        internal const int ResourcesInvalidated = unchecked((int)0x88890026);

        /// <summary>
        /// Creates the writer and subscribes to both events before starting, so the first packet
        /// has a file and a failed start is reported.
        /// </summary>
        internal WaveCaptureFile(string path, IWaveIn capture,
            bool endsWithSilenceWhenDeviceIsRemoved = false,
            Func<int>? volumePercent = null)
        {
            Path = path;
            _capture = capture;
            _endsWithSilenceWhenDeviceIsRemoved = endsWithSilenceWhenDeviceIsRemoved;
            // The recording volume, observed from the start: its change
            // boundaries become the track's gain timeline.
            _volume = volumePercent is null ? null : new CaptureVolumeRecorder(volumePercent);
            // Records the starting level at offset zero, so the gain timeline begins with the
            // first sample.
            _volume?.Observe(0);
            _writer = new WaveFileWriter(path, capture.WaveFormat);
            _capture.DataAvailable += OnDataAvailable;
            _capture.RecordingStopped += OnRecordingStopped;
            var observedStart = DateTimeOffset.UtcNow;
            _captureStartedTimestamp = Stopwatch.GetTimestamp();
            // If StartRecording throws, CleanupFailedStart unsubscribes, closes the writer and
            // deletes the file before the exception propagates.
            SeparateAudioSegmentCapture.ExecuteStartupTransaction(
                _capture.StartRecording, CleanupFailedStart);

            // A timestamp-aligned capture publishes its own timeline start;
            // any other capture is placed at the observed start.
            StartedAt = capture is ITimestampAlignedWaveCapture timestampAligned
                ? timestampAligned.TimelineStartedAtUtc
                : observedStart;
        }

        public string Path { get; }
        public DateTimeOffset StartedAt { get; }

        /// <summary>
        /// True only when the capture completed without a stop request, meaning the device ended
        /// it.
        /// </summary>
        public bool HasEnded => !_stopRequested && _completion.Task.IsCompleted;

        public IReadOnlyList<CaptureVolumeChange> VolumeChanges =>
            _volume?.Changes ?? [];

        /// <summary>
        /// The capture's live health diagnostics; zero when the capture does
        /// not expose an audio clock to read them from.
        /// </summary>
        public AudioContinuityCounters Continuity =>
            (_capture as IAudioContinuitySource)?.Continuity ?? AudioContinuityCounters.Empty;

        /// <summary>
        /// Opens loopback on the device in 48 kHz 16-bit stereo; a construction failure afterwards
        /// disposes that capture before rethrowing.
        /// </summary>
        public static WaveCaptureFile StartLoopback(string path, MMDevice device,
            Func<int>? volumePercent = null)
        {
            var capture = OpenEndpointCapture(() => new EndpointAudioCapture(device, true,
                new WaveFormat(48_000, 16, 2)));
            try
            {
                return new(path, capture, endsWithSilenceWhenDeviceIsRemoved: true, volumePercent);
            }
            catch
            {
                AudioResourceCleanup.Run(null, capture.Dispose);
                throw;
            }
        }

        public static WaveCaptureFile StartMicrophone(string path, MMDevice device,
            Func<int>? volumePercent = null)
        {
            var capture = OpenMicrophoneCapture(device);
            try
            {
                // Microphone tracks also end with silence on device loss rather than failing.
                return new(path, capture, endsWithSilenceWhenDeviceIsRemoved: true, volumePercent);
            }
            catch
            {
                AudioResourceCleanup.Run(null, capture.Dispose);
                throw;
            }
        }

        /// <summary>
        /// Opens the microphone in its own client format when the device
        /// reports one. A refused or unavailable format takes the 16-bit
        /// mono path; a transient device refusal is passed on.
        /// </summary>
        internal static EndpointAudioCapture OpenMicrophoneCapture(MMDevice device)
        {
            // Both microphone routes deliver 48 kHz 16-bit mono; the device's own client format,
            // when reported, is passed as the format to open in.
            var mono = new WaveFormat(48_000, 16, 1);
            var microphoneFormat = EndpointAudioCapture.GetMicrophoneClientFormat(
                device, mono.SampleRate);
            if (microphoneFormat is not null)
            {
                try
                {
                    return OpenEndpointCapture(() =>
                        new EndpointAudioCapture(device, false, mono, microphoneFormat));
                }
                catch (Exception failure) when (failure is not OutOfMemoryException &&
                    !IsTransientAudioDeviceRefusal(failure)) { }
            }

            return OpenEndpointCapture(() => new EndpointAudioCapture(device, false, mono));
        }

        internal static EndpointAudioCapture OpenEndpointCapture(
            Func<EndpointAudioCapture> open)
        {
            ArgumentNullException.ThrowIfNull(open);
            try
            {
                // An UnauthorizedAccessException is wrapped as AudioDeviceRefusedException, which
                // both refusal checks recognise.
                return open();
            }
            catch (UnauthorizedAccessException failure)
            {
                throw new AudioDeviceRefusedException(
                    "Windows refused access to the audio device. Its privacy settings may keep desktop apps from the microphone.",
                    failure);
            }
        }

        public static WaveCaptureFile StartSilence(string path)
        {
            // A silent track is not device-backed, so it never gets ended-early handling and has
            // no volume timeline.
            var capture = new SilentWaveCapture { WaveFormat = new WaveFormat(48_000, 16, 2) };
            return new(path, capture);
        }

        public static WaveCaptureFile StartProcessLoopback(
            string path,
            int processId,
            ProcessLoopbackMode mode)
        {
            // Process loopback tracks are not device-backed, so a failure or timeout fails their
            // stop.
            var capture = new ProcessLoopbackCapture(processId, mode);
            try
            {
                return new(path, capture);
            }
            catch
            {
                AudioResourceCleanup.Run(null, capture.Dispose);
                throw;
            }
        }

        /// <summary>
        /// Waits briefly for audio delivered up to the stop request, requests
        /// the native stop, waits for it to complete and seals the file,
        /// padding its tail with silence when the capture ended without a
        /// failure.
        /// </summary>
        public async Task<WaveCaptureStopResult> StopAsync(CancellationToken cancellationToken)
        {
            // Taken before any waiting, so tail padding extends the track exactly to the stop
            // request.
            long stopRequestedTimestamp = Stopwatch.GetTimestamp();
            // A completion before the stop request means the device ended on its own.
            bool completedBeforeStop = _completion.Task.IsCompleted;
            _stopRequested = true;
            try
            {
                await WaitForInFlightAudioAsync(
                    _capture, stopRequestedTimestamp, cancellationToken).ConfigureAwait(false);
                _capture.StopRecording();
                // Waits at most 3 s for RecordingStopped after the native stop; a timeout is
                // handled by the catches below.
                var completedAfterStop = await _completion.Task.WaitAsync(StopCompletionTimeout, cancellationToken)
                    .ConfigureAwait(false);
                string? captureFailureReason = null;
                // For a device-backed track, a capture failure other than disk full becomes an
                // ended-early reason and is cleared, so the track is kept and padded.
                if (_endsWithSilenceWhenDeviceIsRemoved &&
                    completedAfterStop is not null && !DiskSpace.IsDiskFull(completedAfterStop))
                {
                    captureFailureReason = IsDeviceRemoval(completedAfterStop)
                        ? "the device was removed or its audio engine reset"
                        : DescribeCaptureFailure(completedAfterStop);
                    completedAfterStop = null;
                }
                else if (_endsWithSilenceWhenDeviceIsRemoved &&
                    completedAfterStop is null && completedBeforeStop)
                {
                    // A clean completion before stop on a device-backed track still means audio
                    // stopped early.
                    captureFailureReason = "the device stopped delivering audio";
                }

                // Padding runs only when no capture failure remains; a remaining failure fails the
                // stop anyway.
                FinishTrack(stopRequestedTimestamp, padTail: completedAfterStop is null);
                if (_endsWithSilenceWhenDeviceIsRemoved)
                    StopTimeouts.TryRemove(StopTimeoutKey, out _);
                Exception? failure = _writeFailure ?? completedAfterStop;
                return failure is null
                    ? WaveCaptureStopResult.Succeeded with { EndedEarly = captureFailureReason }
                    : WaveCaptureStopResult.Failed(failure);
            }
            // The first stop timeout of a device-backed track seals the
            // committed audio and keeps the track; a repeated timeout for the
            // same track name fails the stop.
            catch (TimeoutException) when (_endsWithSilenceWhenDeviceIsRemoved &&
                StopTimeouts.AddOrUpdate(StopTimeoutKey, 1, (_, count) => count + 1)
                    <= StopTimeoutsBeforeFailing)
            {
                // First tolerated timeout: the committed audio is sealed and padded to the stop
                // instant, and the track is kept with an ended-early note.
                FinishTrack(stopRequestedTimestamp, padTail: true);
                return _writeFailure is null
                    ? WaveCaptureStopResult.Succeeded with
                    {
                        EndedEarly = "the device did not confirm the stop in time",
                    }
                    : WaveCaptureStopResult.Failed(_writeFailure);
            }
            catch (TimeoutException)
            {
                // A timeout on a process capture, or a repeated one on a device track, fails the
                // stop without sealing the file.
                return new(false, "The audio device did not stop in time.");
            }
            catch (Exception failure) when (failure is not OperationCanceledException)
            {
                // Cancellation from the in-flight wait propagates to the caller instead of
                // becoming a failed result.
                return WaveCaptureStopResult.Failed(failure);
            }
        }

        internal readonly record struct WaveCaptureStopResult(
            bool Success,
            string? Detail,
            bool DiskFull = false)
        {
            public string? EndedEarly { get; init; }

            public static WaveCaptureStopResult Succeeded { get; } =
                new(true, null, false);

            public static WaveCaptureStopResult Failed(Exception failure)
            {
                // The disk-full flag is derived from the exception so the session can report
                // "disk-full".
                return new(false, failure.Message, DiskSpace.IsDiskFull(failure));
            }
        }

        /// <summary>
        /// Seals the file at most once. It pads the tail with silence rounded down to whole frames
        /// and gives an empty file 20 ms of silence. For example, at a BlockAlign of 4, 10,002
        /// missing bytes write 10,000; an empty 192,000-byte-per-second track gets 3,840 bytes.
        /// </summary>
        private void FinishTrack(long stopRequestedTimestamp, bool padTail)
        {
            lock (_writeLock)
            {
                if (_sealed)
                    return;

                _sealed = true;
                if (_writeFailure is null && padTail)
                {
                    long missingBytes = SeparateAudioSegmentCapture.CalculateMissingTailTimelineBytes(_capture.WaveFormat,
                        Stopwatch.GetElapsedTime(_captureStartedTimestamp, stopRequestedTimestamp), _bytesWritten);
                    if (missingBytes >= _capture.WaveFormat.BlockAlign)
                        WriteSilence(missingBytes - missingBytes % _capture.WaveFormat.BlockAlign);
                }

                if (_bytesWritten == 0 && _writeFailure is null)
                {
                    byte[] silence = new byte[Math.Max(4, _capture.WaveFormat.AverageBytesPerSecond / 50)];
                    _writer.Write(silence, 0, silence.Length);
                    _bytesWritten = silence.Length;
                }

                if (_writeFailure is null)
                    _writer.Flush();
            }
        }

        /// <summary>
        /// Produces text such as "COMException 0x" followed by the code as eight hex digits; the
        /// code stays zero when no exception in the chain has one.
        /// </summary>
        internal static string DescribeCaptureFailure(Exception failure)
        {
            // Names the failure type and the first non-zero HRESULT in its chain.
            int hresult = failure.HResult;
            for (Exception? inner = failure.InnerException; inner is not null && hresult == 0;
                inner = inner.InnerException)
            {
                hresult = inner.HResult;
            }

            return $"{failure.GetType().Name} 0x{hresult:X8}";
        }

        internal static async Task WaitForInFlightAudioAsync(
            IWaveIn capture,
            long stopRequestedTimestamp,
            CancellationToken cancellationToken)
        {
            // Captures that cannot report delivered audio skip the wait entirely.
            if (capture is not IDeliveredAudioClock clock)
                return;

            // The stop instant in 100 ns units of the QPC clock the capture
            // stamps its packets with; wait in 5 ms steps until audio through
            // it has been delivered or the wait runs out.
            long stopQpc = (long)((Int128)stopRequestedTimestamp *
                TimeSpan.TicksPerSecond / Stopwatch.Frequency);

            // The deadline is 120 ms after the stop request, counted in Stopwatch ticks.
            long deadline = stopRequestedTimestamp + (long)(Stopwatch.Frequency * InFlightAudioWait.TotalSeconds);
            while (!clock.HasDeliveredAudioThrough(stopQpc) &&
                Stopwatch.GetTimestamp() < deadline)
            {
                await Task.Delay(5, cancellationToken).ConfigureAwait(false);
            }
        }

        internal static readonly TimeSpan InFlightAudioWait = TimeSpan.FromMilliseconds(120);
        internal static readonly TimeSpan StopCompletionTimeout = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Static and keyed by track name, so a timeout counted in one segment carries into the
        /// next segment's track of the same name.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> StopTimeouts =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Clears the timeout counts for all track names.
        /// </summary>
        internal static void ResetStopTimeouts() => StopTimeouts.Clear();

        private string StopTimeoutKey
        {
            get
            {
                // Keeps the part after the last dot of the file name without extension:
                // "seg.system.wav" gives "system", and "seg.exclude-discord-42.wav" gives
                // "exclude-discord-42".
                string name = System.IO.Path.GetFileNameWithoutExtension(Path);
                int separator = name.LastIndexOf('.');
                return separator < 0 ? name : name[(separator + 1)..];
            }
        }

        /// <summary>
        /// Why this track is NOT a plain left-plus-right downmix, or null
        /// when it is (or the capture cannot say -- silence, or a 16-bit
        /// fallback route).
        /// </summary>
        public string? ChannelMixNotice =>
            (_capture as TimestampAlignedWasapiCapture) is { MixesChannelsPlainly: false } wasapi
                ? wasapi.DescribeChannels()
                : null;

        internal static bool IsDeviceRemoval(Exception failure)
        {
            for (int depth = 0; failure is not null && depth < 8;
                failure = failure.InnerException, depth++)
            {
                // Only the two invalidation codes count as removal; any other failure is described
                // by DescribeCaptureFailure.
                if (failure.HResult is DeviceInvalidated or ResourcesInvalidated)
                    return true;
                if (failure is AggregateException { InnerExceptions: { Count: > 0 } inner })
                    return inner.Any(IsDeviceRemoval);
            }

            return false;
        }

        public void Dispose()
        {
            // Repeated calls do nothing, which lets StopAsync and the DisposeAsync catch both
            // dispose the same captures.
            if (_disposed) return;
            _disposed = true;
            // Unsubscribed first so no late packet or stop event reaches a writer being disposed.
            _capture.DataAvailable -= OnDataAvailable;
            _capture.RecordingStopped -= OnRecordingStopped;
            // An already-stopped capture is not stopped again; stop errors at this point are
            // ignored.
            if (!_completion.Task.IsCompleted)
            {
                try
                {
                    _capture.StopRecording();
                }
                catch (Exception failure) when (failure is InvalidOperationException or COMException) { }
            }
            // Sequential rather than nested: one disposal failure must not
            // skip the other.
            AudioResourceCleanup.RunAndThrow(
                () =>
                {
                    // Taken under the write lock so disposal waits for any write in progress.
                    lock (_writeLock)
                    {
                        _writer.Dispose();
                    }
                },
                () =>
                {
                    // WASAPI captures are released through the shared cleanup helper; any other
                    // capture is disposed directly.
                    if (_capture is WasapiCapture capture)
                        NAudioCoreAudioCleanup.DisposeCapture(capture);
                    else
                        _capture.Dispose();
                });
        }

        private void OnRecordingStopped(object? sender, StoppedEventArgs args)
        {
            // TrySetResult ignores a second stop event, so only the first outcome counts.
            _completion.TrySetResult(args.Exception);
        }

        private void CleanupFailedStart()
        {
            // Unsubscribes first so the capture cannot write into the file being deleted.
            _capture.DataAvailable -= OnDataAvailable;
            _capture.RecordingStopped -= OnRecordingStopped;
            AudioResourceCleanup.Run(
                null,
                _writer.Dispose,
                () => TryDelete(Path));
        }

        private void WriteSilence(long byteCount)
        {
            // Zeroed 8 KB stack buffer, written repeatedly; 20,000 bytes go out as 8,192, 8,192
            // and 3,616, each added to _bytesWritten.
            Span<byte> silence = stackalloc byte[8192];
            silence.Clear();
            while (byteCount > 0)
            {
                var count = (int)Math.Min(silence.Length, byteCount);
                _writer.Write(silence[..count]);
                _bytesWritten += count;
                byteCount -= count;
            }
        }
    }
}
