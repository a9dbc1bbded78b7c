namespace Flashback.Infrastructure.Media;

using Flashback.Core.Models;

/// <summary>
/// One enabled exclusion paired with the audio process selection it resolves to.
/// </summary>
internal sealed record AudioExclusionSelection(
    EditableAudioExclusion Exclusion,
    AudioProcessSelection Selection);

/// <summary>
/// How the enabled exclusions are routed for one recording.
/// </summary>
/// <param name="Subtractable">The selections whose audio is subtracted.</param>
/// <param name="OnlyOnOtherEndpoints">The exclusions that apply only on other endpoints.</param>
/// <param name="OnSeveralEndpoints">The exclusions that apply on several endpoints.</param>
internal sealed record AudioExclusionRouting(
    AudioExclusionSelection[] Subtractable,
    EditableAudioExclusion[] OnlyOnOtherEndpoints,
    EditableAudioExclusion[] OnSeveralEndpoints);

/// <summary>
/// The separate audio capture settings for a recording.
/// </summary>
/// <param name="CaptureMicrophone">Whether the microphone is captured.</param>
/// <param name="MicrophoneDeviceId">The microphone endpoint ID.</param>
/// <param name="AudioExclusion">The enabled audio exclusion, if any.</param>
/// <param name="AudioOutputDeviceId">The system render endpoint ID.</param>
/// <param name="CaptureSoakAudioOutputDeviceId">The speaker endpoint captured by the soak input sessions.</param>
/// <param name="Volume">The capture volume, if set.</param>
internal sealed record SeparateAudioCaptureRequest(
    bool CaptureMicrophone,
    string? MicrophoneDeviceId,
    EditableAudioExclusion? AudioExclusion,
    string? AudioOutputDeviceId,
    string? CaptureSoakAudioOutputDeviceId,
    LiveCaptureVolume? Volume = null);
