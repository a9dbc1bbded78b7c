/*
 * Defines the records exchanged with a capture worker: settings built from recording settings and
 * checked before capture, the start result, a path request and a volume request.
 * FromRecordingSettings turns blank device ids into null and drops the audio exclusion when
 * separate audio is not requested. Each Validate method throws InvalidDataException on any
 * out-of-range value.
 */
using Flashback.Core.Models;

namespace Flashback.Infrastructure.Media;

internal sealed record CaptureWorkerSettings(
    OutputResolution OutputResolution,
    int FramesPerSecond,
    int BitrateMbps,
    CaptureApi CaptureApi,
    string? DisplayDeviceName,
    bool CaptureSystemAudio,
    bool CaptureMicrophone,
    string? MicrophoneDeviceId,
    bool CaptureCursor,
    EditableAudioExclusion AudioExclusion,
    string? CaptureSoakAudioOutputDeviceId,
    string? AudioOutputDeviceId = null,
    int SystemAudioVolumePercent = 100,
    int MicrophoneVolumePercent = 100)
{
    /// <summary>
    /// A non-null capture-soak output device takes precedence over the configured output device.
    /// </summary>
    public string? GetEffectiveAudioOutputDeviceId()
    {
        return CaptureSoakAudioOutputDeviceId ?? AudioOutputDeviceId;
    }

    public static CaptureWorkerSettings FromRecordingSettings(
        RecordingSettings settings,
        string? captureSoakAudioOutputDeviceId = null,
        bool separateAudioRequested = true)
    {
        ArgumentNullException.ThrowIfNull(settings);

        return new CaptureWorkerSettings(
            settings.OutputResolution,
            settings.FramesPerSecond,
            settings.BitrateMbps,
            settings.CaptureApi,
            settings.DisplayDeviceName,
            settings.CaptureSystemAudio,
            settings.CaptureMicrophone,
            settings.MicrophoneDeviceId,
            settings.CaptureCursor,
            separateAudioRequested ? settings.AudioExclusion : EditableAudioExclusion.None,
            string.IsNullOrWhiteSpace(captureSoakAudioOutputDeviceId)
                ? null
                : captureSoakAudioOutputDeviceId,
            settings.CaptureSystemAudio && !string.IsNullOrWhiteSpace(settings.AudioOutputDeviceId)
                ? settings.AudioOutputDeviceId
                : null,
            settings.SystemAudioVolumePercent,
            settings.MicrophoneVolumePercent);
    }

    public void Validate(bool separateAudioRequested)
    {
        // Because && binds tighter than ||, each device-id test groups as a single clause. For
        // example, FramesPerSecond 90 fails the fixed set of 30, 60, 120 and 240, and BitrateMbps
        // 3 falls below the 4–100 range. A device id longer than 2048 characters, an output id
        // without system audio, or separate audio without system audio also fails.
        if (!Enum.IsDefined(OutputResolution) ||
            FramesPerSecond is not (30 or 60 or 120 or 240) ||
            !Enum.IsDefined(CaptureApi) ||
            BitrateMbps is < 4 or > 100 ||
            DisplayDeviceName?.Length > 2048 ||
            MicrophoneDeviceId?.Length > 2048 ||
            CaptureSoakAudioOutputDeviceId?.Length > 2048 ||
            CaptureSoakAudioOutputDeviceId is not null &&
            (!CaptureSystemAudio || string.IsNullOrWhiteSpace(CaptureSoakAudioOutputDeviceId)) ||
            AudioOutputDeviceId?.Length > 2048 ||
            AudioOutputDeviceId is not null &&
            (!CaptureSystemAudio || string.IsNullOrWhiteSpace(AudioOutputDeviceId)) ||
            separateAudioRequested && !CaptureSystemAudio ||
            !AudioExclusion.IsSupportedCombination() ||
            !CaptureVolume.IsValidPercent(SystemAudioVolumePercent) ||
            !CaptureVolume.IsValidPercent(MicrophoneVolumePercent))
        {
            throw new InvalidDataException("The capture-worker settings are invalid.");
        }
    }
}

internal sealed record CaptureWorkerStartResult(
    string ActivePath,
    bool SeparateAudioActive,
    string? Warning,
    string? TechnicalDetail,
    DateTimeOffset MediaStartTimestampUtc,
    SegmentVideoFormat? VideoFormat = null);

internal sealed record CaptureWorkerPathRequest(string? Path);

internal sealed record CaptureWorkerVolumeRequest(
    int SystemAudioVolumePercent,
    int MicrophoneVolumePercent)
{
    public void Validate()
    {
        // Applies the same CaptureVolume percent rule that CaptureWorkerSettings.Validate uses for
        // its two levels.
        if (!CaptureVolume.IsValidPercent(SystemAudioVolumePercent) ||
            !CaptureVolume.IsValidPercent(MicrophoneVolumePercent))
        {
            throw new InvalidDataException("The recording levels are invalid.");
        }
    }
}
