/*
 * Decides which Windows audio endpoints a recording should use, and tracks whether they change
 * while it runs. AudioCaptureRoute.Resolve checks saved device choices against an
 * IAudioEndpointProbe and keeps a choice unless the probe reports it definitely inactive. ApplyTo
 * then writes the result back into RecordingSettings. AudioEndpointObservation.Observe snapshots
 * the default endpoint ids and raw device formats for that route, and comparing two snapshots
 * shows whether the default device or the recorded format changed. WasapiAudioEndpointProbe
 * answers these questions through NAudio's MMDeviceEnumerator, mapping COM failures to false
 * (absent) or null (unknown), and AudioContinuityLedger adds up continuity counters across capture
 * sessions that are swapped during one recording.
 */
using Flashback.Core.Models;
using NAudio.CoreAudioApi;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Read-only audio endpoint information used to route a recording.
/// </summary>
internal interface IAudioEndpointProbe
{
    /// <summary>
    /// The answers have three states: true for active, false when the endpoint is known to be
    /// absent or inactive, and null when the probe could not find out. Resolve treats only false as
    /// missing.
    /// </summary>
    bool? IsActiveRenderEndpoint(string endpointId);

    bool? IsActiveCaptureEndpoint(string endpointId);

    bool? HasDefaultCaptureEndpoint();

    string? GetDefaultEndpointId(DataFlow flow);

    /// <summary>Id of the device Windows designates the <i>Communications</i> default for <paramref name="flow"/>, or <c>null</c> when the probe cannot say.</summary>
    /// <remarks>
    /// Distinct from <see cref="GetDefaultEndpointId"/>: Windows lets one device fill the Console slot while another is Communications.
    /// </remarks>
    string? GetDefaultCommunicationsEndpointId(DataFlow flow) => null;

    /// <summary>Whether an endpoint can be opened the same way WASAPI loopback and microphone capture open it.</summary>
    bool? CanOpenForRecording(DataFlow flow, string? endpointId) => null;

    /// <summary>The endpoint's friendly, user-facing name, or <c>null</c> when the device is gone or the probe cannot read it.</summary>
    string? GetEndpointName(DataFlow flow, string? endpointId) => null;

    /// <summary>A comparable description of the endpoint's current shared-mode format, or <c>null</c> when it is unavailable.</summary>
    string? GetDeviceFormat(DataFlow flow, string? endpointId) => null;
}

/// <summary>
/// The endpoints a live recording is allowed to use after separating a saved preference from current availability.
/// </summary>
internal sealed record AudioCaptureRoute(
    string? OutputDeviceId,
    bool OutputDeviceMissing,
    bool MicrophoneMissing,
    bool ChosenMicrophoneMissing = false)
{
    /// <summary>
    /// The route used when no saved device applies: system audio follows the default output, and
    /// nothing is reported missing.
    /// </summary>
    public static AudioCaptureRoute Default { get; } = new(OutputDeviceId: null, OutputDeviceMissing: false, MicrophoneMissing: false);

    /// <summary>
    /// A saved output id is kept unless the probe answers false, so an unknown (null) answer still
    /// keeps it. For example, a disconnected output with CaptureSystemAudio on gives OutputDeviceId
    /// null and OutputDeviceMissing true, and ApplyTo then makes the recording follow the default
    /// output. When system audio is off or no output id is saved, the probe is not called and both
    /// values stay null/false.
    /// </summary>
    public static AudioCaptureRoute Resolve(RecordingSettings settings, IAudioEndpointProbe probe)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(probe);

        var outputId = (string?)null;
        var outputMissing = false;
        if (settings.CaptureSystemAudio && !string.IsNullOrWhiteSpace(settings.AudioOutputDeviceId))
        {
            var active = probe.IsActiveRenderEndpoint(settings.AudioOutputDeviceId);
            if (active == false)
            {
                outputMissing = true;
            }
            else
            {
                outputId = settings.AudioOutputDeviceId;
            }
        }

        // With a chosen microphone, that specific id is checked; without one, the check is only
        // whether an active default capture endpoint exists. When CaptureMicrophone is off,
        // nothing is probed and the microphone is never reported missing.
        var microphoneMissing = settings.CaptureMicrophone
            ? !string.IsNullOrWhiteSpace(settings.MicrophoneDeviceId)
                ? probe.IsActiveCaptureEndpoint(settings.MicrophoneDeviceId) == false
                : probe.HasDefaultCaptureEndpoint() == false
            : false;

        // Separates "the chosen microphone is gone" from "no microphone at all" so DescribeNotice
        // can word its message. It is true only when a specific id was saved and that device was
        // found missing.
        var microphoneSelectionMissing = microphoneMissing && !string.IsNullOrWhiteSpace(settings.MicrophoneDeviceId);
        return new AudioCaptureRoute(outputId, outputMissing, microphoneMissing, microphoneSelectionMissing);
    }

    /// <summary>
    /// Returns null when nothing is missing; otherwise returns one or both sentences joined by a
    /// space, with the output sentence first.
    /// </summary>
    public string? DescribeNotice()
    {
        var notes = new List<string>(capacity: 2);
        if (OutputDeviceMissing)
        {
            notes.Add("The selected output device isn't connected, so Flashback is recording the Windows default output.");
        }

        if (MicrophoneMissing)
        {
            notes.Add(ChosenMicrophoneMissing
                ? "The selected microphone isn't connected, so clips won't include it until it's back."
                : "No microphone is connected, so clips won't include one until one is plugged in.");
        }

        return notes.Count == 0 ? null : string.Join(" ", notes);
    }

    /// <summary>
    /// Copies the settings with the resolved route applied. The output id becomes the resolved one
    /// (null meaning the default output) and is cleared when system audio is off. Microphone
    /// capture is switched off while its device is missing. The with-expression carries every other
    /// setting over unchanged.
    /// </summary>
    public RecordingSettings ApplyTo(RecordingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings with
        {
            AudioOutputDeviceId = settings.CaptureSystemAudio ? OutputDeviceId : null,
            CaptureMicrophone = settings.CaptureMicrophone && !MicrophoneMissing,
        };
    }
}

/// <summary>Observations that determine whether the effective devices changed after a capture started.</summary>
internal sealed record AudioEndpointObservation(
    AudioCaptureRoute Route,
    string? DefaultOutputId,
    string? DefaultMicrophoneId,
    string? OutputFormat = null,
    string? MicrophoneFormat = null)
{
    /// <summary>
    /// Default ids are recorded only for sources that follow the default: system audio with no
    /// routed output, and a microphone with no saved id. Otherwise they stay null, so a
    /// default-device switch cannot trigger DefaultEndpointChanged. When the probe returns null
    /// (unknown) for a default id, the previous observation's value is reused, so a transient read
    /// failure does not look like a change. An empty-string answer from the WASAPI probe means no
    /// default exists and is recorded as is.
    /// </summary>
    public static AudioEndpointObservation Observe(
        RecordingSettings settings,
        AudioCaptureRoute route,
        IAudioEndpointProbe probe,
        AudioEndpointObservation? previous = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(probe);
        var systemFollowsDefaultOutput = settings.CaptureSystemAudio && route.OutputDeviceId is null;
        var microphoneFollowsDefaultInput = settings.CaptureMicrophone && string.IsNullOrWhiteSpace(settings.MicrophoneDeviceId);
        var outputDefault = systemFollowsDefaultOutput
            ? probe.GetDefaultEndpointId(DataFlow.Render) ?? previous?.DefaultOutputId
            : null;
        var microphoneDefault = microphoneFollowsDefaultInput
            ? probe.GetDefaultEndpointId(DataFlow.Capture) ?? previous?.DefaultMicrophoneId
            : null;
        // With no routed output, the default render endpoint's format is read. If the read fails,
        // the previous format is reused only when the previous observation targeted the same
        // routed output and the same default output, so a stale format is never carried across a
        // device switch.
        var outputFormat = settings.CaptureSystemAudio
            ? probe.GetDeviceFormat(DataFlow.Render, route.OutputDeviceId)
                ?? (previous is not null
                    && string.Equals(previous.Route.OutputDeviceId, route.OutputDeviceId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(previous.DefaultOutputId, outputDefault, StringComparison.OrdinalIgnoreCase)
                        ? previous.OutputFormat
                        : null)
            : null;
        // The format is read from the saved microphone id, or from the default capture endpoint
        // when none is saved, and is skipped while the microphone is missing. After a failed read,
        // the previous format is reused only if the previous route also had the microphone present
        // and the default microphone id is unchanged.
        var microphoneFormat = settings.CaptureMicrophone && !route.MicrophoneMissing
            ? probe.GetDeviceFormat(DataFlow.Capture, string.IsNullOrWhiteSpace(settings.MicrophoneDeviceId) ? null : settings.MicrophoneDeviceId)
                ?? (previous is not null
                    && !previous.Route.MicrophoneMissing
                    && string.Equals(previous.DefaultMicrophoneId, microphoneDefault, StringComparison.OrdinalIgnoreCase)
                        ? previous.MicrophoneFormat
                        : null)
            : null;

        return new AudioEndpointObservation(route, outputDefault, microphoneDefault, outputFormat, microphoneFormat);
    }

    /// <summary>
    /// Ids are compared ignoring case. Two nulls count as equal, but a null against an empty string
    /// counts as a change.
    /// </summary>
    public static bool DefaultEndpointChanged(AudioEndpointObservation previous, AudioEndpointObservation current)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);
        return !string.Equals(previous.DefaultOutputId, current.DefaultOutputId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(previous.DefaultMicrophoneId, current.DefaultMicrophoneId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A format counts as changed only when both sides are known and their hex text differs. For
    /// example, previous "AB01" with current null is not a change, while "AB01" against "AB02" is.
    /// </summary>
    public static bool RecordedFormatChanged(AudioEndpointObservation previous, AudioEndpointObservation current)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);
        return Changed(previous.OutputFormat, current.OutputFormat)
            || Changed(previous.MicrophoneFormat, current.MicrophoneFormat);

        static bool Changed(string? before, string? after)
            => before is not null && after is not null && !string.Equals(before, after, StringComparison.Ordinal);
    }
}

/// <summary>
/// Read-only WASAPI endpoint inspection. It never activates an endpoint as a renderer or a capture source.
/// Every member constructs and disposes its own enumerator inside the call.
/// </summary>
internal sealed class WasapiAudioEndpointProbe : IAudioEndpointProbe
{
    /// <summary>
    /// These HRESULTs are compared with exception HResult values. ElementNotFound is read as an
    /// absent device, and the rest feed ClassifyOpenFailure. AudioClientFacilityMask keeps the
    /// upper 16 bits so they can be matched against AudioClientFacility.
    /// </summary>
    private const int ElementNotFound = unchecked((int)0x80070490);
    private const int AudioClientFacilityMask = unchecked((int)0xFFFF0000);
    private const int AudioClientFacility = unchecked((int)0x88890000);
    private const int AccessDenied = unchecked((int)0x80070005);
    /// <summary>
    /// The property key GetDeviceFormat reads; DescribeFormat turns its value into hex text.
    /// </summary>
    private static readonly PropertyKey DeviceFormatKey = new(new Guid("f19f064d-082c-4e27-bc73-6882a1bb8e4c"), 0);

    /// <summary>
    /// The class holds only static constants, so one shared instance can serve every caller.
    /// </summary>
    public static WasapiAudioEndpointProbe Instance { get; } = new();

    public bool? IsActiveRenderEndpoint(string endpointId) => IsActive(endpointId, DataFlow.Render);

    public bool? IsActiveCaptureEndpoint(string endpointId) => IsActive(endpointId, DataFlow.Capture);

    /// <summary>
    /// Looks only at the Console-role default capture device. It returns false when none exists,
    /// when the device is not active, or when lookup raises ElementNotFound, and null for other
    /// COM, cast or access failures. The device is disposed in finally even if reading State
    /// throws.
    /// </summary>
    public bool? HasDefaultCaptureEndpoint()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console))
            {
                return false;
            }

            var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
            try
            {
                return device.State == DeviceState.Active;
            }
            finally
            {
                NAudioCoreAudioCleanup.DisposeDevice(device);
            }
        }
        catch (System.Runtime.InteropServices.COMException exception) when (exception.HResult == ElementNotFound)
        {
            return false;
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException or InvalidCastException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public string? GetDefaultEndpointId(DataFlow flow) => GetDefaultEndpointId(flow, Role.Console);

    public string? GetDefaultCommunicationsEndpointId(DataFlow flow) => GetDefaultEndpointId(flow, Role.Communications);

    /// <summary>
    /// Returns the device id for the given role. It returns string.Empty when Windows has no
    /// default for that role (including ElementNotFound) and null only when the lookup failed some
    /// other way. Observe relies on this split: null falls back to the previous id, while an empty
    /// string is recorded as "no default".
    /// </summary>
    private static string? GetDefaultEndpointId(DataFlow flow, Role role)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (!enumerator.HasDefaultAudioEndpoint(flow, role))
            {
                return string.Empty;
            }

            var device = enumerator.GetDefaultAudioEndpoint(flow, role);
            try
            {
                return device.ID ?? string.Empty;
            }
            finally
            {
                NAudioCoreAudioCleanup.DisposeDevice(device);
            }
        }
        catch (System.Runtime.InteropServices.COMException exception) when (exception.HResult == ElementNotFound)
        {
            return string.Empty;
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException or InvalidCastException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Tests openability by initializing a shared-mode audio client in the endpoint's own mix
    /// format, with the loopback flag for render endpoints. Success gives true, and a missing
    /// default or an inactive state gives false. A saved id that no longer exists throws from
    /// GetDevice and is classified through ClassifyOpenFailure, like any refused Initialize. The
    /// audio client is released before the device, each in its own finally.
    /// </summary>
    public bool? CanOpenForRecording(DataFlow flow, string? endpointId)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var device = OpenEndpoint(enumerator, flow, endpointId);
            if (device is null)
            {
                return false;
            }

            try
            {
                if (device.State != DeviceState.Active)
                {
                    return false;
                }

                var audioClient = device.AudioClient;
                try
                {
                    audioClient.Initialize(
                        AudioClientShareMode.Shared,
                        flow == DataFlow.Render ? AudioClientStreamFlags.Loopback : AudioClientStreamFlags.None,
                        bufferDuration: 2_000_000,
                        periodicity: 0,
                        waveFormat: audioClient.MixFormat,
                        audioSessionGuid: Guid.Empty);
                    return true;
                }
                finally
                {
                    NAudioCoreAudioCleanup.DisposeAudioClient(audioClient);
                }
            }
            finally
            {
                NAudioCoreAudioCleanup.DisposeDevice(device);
            }
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException or InvalidCastException or UnauthorizedAccessException or ArgumentException)
        {
            return ClassifyOpenFailure(exception);
        }
    }

    /// <summary>
    /// Returns false when the HRESULT is ElementNotFound or AccessDenied, or when its upper 16 bits
    /// equal AudioClientFacility's. Any other exception yields null, so callers treat it as unknown
    /// rather than absent. For example, any HResult sharing AudioClientFacility's upper half gives
    /// false, whatever its lower bits.
    /// </summary>
    internal static bool? ClassifyOpenFailure(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // Only an HRESULT from the WASAPI/audio-client contract is evidence the device refused to open.
        int[] unavailableResults =
        [
            ElementNotFound,
            AccessDenied,
        ];
        if (!unavailableResults.Contains(exception.HResult) && (exception.HResult & AudioClientFacilityMask) != AudioClientFacility)
        {
            return null;
        }

        return false;
    }

    /// <summary>
    /// Returns null for a missing default, an inactive device, an absent property or any caught
    /// failure, so a null format always means "unknown" to Observe and RecordedFormatChanged.
    /// </summary>
    public string? GetDeviceFormat(DataFlow flow, string? endpointId)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var device = OpenEndpoint(enumerator, flow, endpointId);
            if (device is null)
            {
                return null;
            }

            try
            {
                if (device.State != DeviceState.Active)
                {
                    return null;
                }

                var properties = device.Properties;
                return properties.Contains(DeviceFormatKey)
                    ? DescribeFormat(properties[DeviceFormatKey].Value)
                    : null;
            }
            finally
            {
                NAudioCoreAudioCleanup.DisposeDevice(device);
            }
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException
            or InvalidCastException or UnauthorizedAccessException or ArgumentException or NotImplementedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Hex-encodes the raw property bytes so two formats can be compared as plain strings. Anything
    /// other than a non-empty byte array gives null.
    /// </summary>
    internal static string? DescribeFormat(object? value)
        => value is byte[] raw && raw.Length > 0 ? Convert.ToHexString(raw) : null;

    /// <summary>
    /// A blank friendly name gives null, the same result as a missing device or a failed read.
    /// </summary>
    public string? GetEndpointName(DataFlow flow, string? endpointId)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var device = OpenEndpoint(enumerator, flow, endpointId);
            if (device is null)
            {
                return null;
            }

            try
            {
                return string.IsNullOrWhiteSpace(device.FriendlyName) ? null : device.FriendlyName;
            }
            finally
            {
                NAudioCoreAudioCleanup.DisposeDevice(device);
            }
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException or InvalidCastException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// A non-blank id is looked up directly and throws if the device no longer exists, leaving the
    /// caller's catch to classify that. A blank id selects the Console-role default for the flow,
    /// or null when there is none.
    /// </summary>
    private static MMDevice? OpenEndpoint(MMDeviceEnumerator enumerator, DataFlow flow, string? endpointId)
    {
        if (!string.IsNullOrWhiteSpace(endpointId))
        {
            return enumerator.GetDevice(endpointId);
        }

        return enumerator.HasDefaultAudioEndpoint(flow, Role.Console) ? enumerator.GetDefaultAudioEndpoint(flow, Role.Console) : null;
    }

    /// <summary>
    /// Requires both the Active state and a matching data flow, so a capture id passed to
    /// IsActiveRenderEndpoint reports false. A blank id returns false without creating an
    /// enumerator.
    /// </summary>
    private static bool? IsActive(string? endpointId, DataFlow flow)
    {
        if (string.IsNullOrWhiteSpace(endpointId))
        {
            return false;
        }

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var device = enumerator.GetDevice(endpointId);
            try
            {
                return device.State == DeviceState.Active && device.DataFlow == flow;
            }
            finally
            {
                NAudioCoreAudioCleanup.DisposeDevice(device);
            }
        }
        catch (System.Runtime.InteropServices.COMException exception) when (exception.HResult == ElementNotFound)
        {
            return false;
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException or InvalidCastException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

/// <summary>
/// Continuity data needed while one or two capture sessions are still live.
/// </summary>
internal interface ILiveAudioContinuity
{
    AudioContinuityCounters MicrophoneContinuity { get; }
    AudioContinuityCounters SystemAudioContinuity { get; }

    /// <summary>Whether the completed session's source produced microphone payloads.</summary>
    bool RecordsMicrophone => MicrophoneContinuity.Packets > 0;

    /// <summary>
    /// Defaults to false, so HasLiveEndedTrack reports true only for captures that supply their own
    /// value.
    /// </summary>
    bool HasEndedTrack => false;
}

/// <summary>
/// Preserves continuity from captures that have already stopped while replacements may still be running.
/// All updates are serialized; the snapshot methods are therefore atomic.
/// </summary>
internal sealed class AudioContinuityLedger
{
    /// <summary>
    /// Guards every field below and UsesSeparateAudio, so counters and the live list change
    /// together.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Captures still running. Track checks Contains, so each capture appears at most once.
    /// </summary>
    private readonly List<ILiveAudioContinuity> _live = [];
    /// <summary>
    /// Totals from retired captures; ReadTotals adds the live captures' counters on top of these.
    /// </summary>
    private AudioContinuityCounters _completedMicrophone = AudioContinuityCounters.Empty;
    private AudioContinuityCounters _completedSystemAudio = AudioContinuityCounters.Empty;
    /// <summary>
    /// Stays true once any retired capture recorded microphone, so ReadTotals still reports a
    /// microphone total when the summed counters show no packets.
    /// </summary>
    private bool _completedRecordedMicrophone;

    public bool IsTracking
    {
        get { lock (_lock) { return UsesSeparateAudio; } }
    }

    /// <summary>
    /// Set only by StartSession; it is true when the first capture was non-null. While it is false,
    /// ReadTotals returns (null, null) and HasLiveEndedTrack returns false.
    /// </summary>
    private bool UsesSeparateAudio { get; set; }

    /// <summary>
    /// Clears the live list and all completed totals from any previous session before adopting the
    /// first capture. Track and Retire never reset totals, so each new recording must start here.
    /// </summary>
    public void StartSession(ILiveAudioContinuity? firstCapture)
    {
        lock (_lock)
        {
            _live.Clear();
            _completedMicrophone = AudioContinuityCounters.Empty;
            _completedSystemAudio = AudioContinuityCounters.Empty;
            _completedRecordedMicrophone = false;
            UsesSeparateAudio = firstCapture is not null;
            if (firstCapture is not null)
            {
                _live.Add(firstCapture);
            }
        }
    }

    /// <summary>
    /// Adding a capture that is already tracked is ignored, so its counters are not counted twice
    /// in ReadTotals.
    /// </summary>
    public void Track(ILiveAudioContinuity? capture)
    {
        if (capture is null) { return; }
        lock (_lock)
        {
            if (!_live.Contains(capture)) { _live.Add(capture); }
        }
    }

    /// <summary>
    /// Only a capture currently in the live list is folded into the completed totals, so retiring
    /// an unknown or already retired capture does nothing and cannot double-count. Removal and
    /// accumulation happen under one lock, so ReadTotals sees a retiring capture in exactly one
    /// place.
    /// </summary>
    public void Retire(ILiveAudioContinuity? capture)
    {
        if (capture is null) { return; }
        lock (_lock)
        {
            if (!_live.Remove(capture)) { return; }
            _completedMicrophone = _completedMicrophone.Add(capture.MicrophoneContinuity);
            _completedRecordedMicrophone = _completedRecordedMicrophone || capture.RecordsMicrophone;
            _completedSystemAudio = _completedSystemAudio.Add(capture.SystemAudioContinuity);
        }
    }

    /// <summary>Whether any live capture reports an ended track.</summary>
    public bool HasLiveEndedTrack()
    {
        lock (_lock)
        {
            // Retired captures are not consulted, only those still in the live list.
            return UsesSeparateAudio && _live.Any(capture => capture.HasEndedTrack);
        }
    }

    /// <summary>
    /// Combines the completed totals with each live capture's current counters through
    /// AudioContinuityCounters.Add. The microphone total is returned when it has packets or any
    /// capture reported recording microphone; system audio is returned only when it has packets;
    /// otherwise each is null. For example, with no microphone packets anywhere but
    /// _completedRecordedMicrophone true, the microphone total is still returned.
    /// </summary>
    public (AudioContinuityCounters? Microphone, AudioContinuityCounters? SystemAudio) ReadTotals()
    {
        lock (_lock)
        {
            if (!UsesSeparateAudio)
            {
                return (null, null);
            }

            var microphone = _completedMicrophone;
            var systemAudio = _completedSystemAudio;
            var recordedMicrophone = _completedRecordedMicrophone;
            foreach (var capture in _live)
            {
                microphone = microphone.Add(capture.MicrophoneContinuity);
                systemAudio = systemAudio.Add(capture.SystemAudioContinuity);
                recordedMicrophone = recordedMicrophone || capture.RecordsMicrophone;
            }

            return (
                (microphone.Packets > 0 || recordedMicrophone) ? microphone : null,
                systemAudio.Packets > 0 ? systemAudio : null);
        }
    }
}
