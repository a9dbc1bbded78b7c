/*
 * Holds per-game overrides of the recording settings, where a null property means the game
 * inherits the global value. Validate checks only the values that are set and returns readable
 * messages instead of throwing. ApplyTo builds the effective settings for a game by merging these
 * overrides onto a global RecordingSettings. When an override names a preset other than Custom,
 * that preset's definition supplies any resolution, frame rate or bitrate the game does not set
 * itself.
 */
using System.Text.Json.Serialization;

namespace Flashback.Core.Models;

public sealed record GameRecordingOverrides
{
    /// <summary>
    /// Leaving out null properties means a saved profile lists only the overrides that are actually
    /// set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RecordingPreset? Preset { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OutputResolution? OutputResolution { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? FramesPerSecond { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? BitrateMbps { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ClipDurationSeconds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? SegmentDurationSeconds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CaptureApi? CaptureApi { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CaptureVideoCodecPreference? VideoCodecPreference { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? CaptureSystemAudio { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? CaptureMicrophone { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? SeparateAudioTracks { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? CaptureCursor { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? InputOverlayEnabled { get; init; }

    /// <summary>
    /// True only when every override is null. JsonIgnore keeps this computed value out of the
    /// serialized profile.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty =>
        Preset is null
        && OutputResolution is null
        && FramesPerSecond is null
        && BitrateMbps is null
        && ClipDurationSeconds is null
        && SegmentDurationSeconds is null
        && CaptureApi is null
        && VideoCodecPreference is null
        && CaptureSystemAudio is null
        && CaptureMicrophone is null
        && SeparateAudioTracks is null
        && CaptureCursor is null
        && InputOverlayEnabled is null;

    /// <summary>
    /// Collects every problem rather than stopping at the first one, so an empty list means the set
    /// values are valid. Values inherited from the global settings are not checked here.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var issues = new List<string>();

        // An enum property can hold a number with no named member, for example from a cast or a
        // numeric JSON value, so each enum override is checked with Enum.IsDefined.
        if (Preset is { } preset && !Enum.IsDefined(preset))
        {
            issues.Add("The game profile recording preset is not supported.");
        }

        if (OutputResolution is { } resolution && !Enum.IsDefined(resolution))
        {
            issues.Add("The game profile output resolution is not supported.");
        }

        if (CaptureApi is { } captureApi && !Enum.IsDefined(captureApi))
        {
            issues.Add("The game profile capture method is not supported.");
        }

        if (VideoCodecPreference is { } codecPreference && !Enum.IsDefined(codecPreference))
        {
            issues.Add("The game profile video codec preference is not supported.");
        }

        // Only these four rates are accepted; a value such as 90 is rejected.
        if (FramesPerSecond is { } frameRate && frameRate is not (30 or 60 or 120 or 240))
        {
            issues.Add("The game profile frame rate must be 30, 60, 120, or 240 FPS.");
        }

        if (BitrateMbps is { } bitrate && bitrate is < 4 or > 100)
        {
            issues.Add("The game profile bitrate must be between 4 and 100 Mbps.");
        }

        // The upper limit of 86,400 seconds is 24 hours.
        if (ClipDurationSeconds is { } clipDuration && clipDuration is < 15 or > 86_400)
        {
            issues.Add($"The game profile clip duration must be between {15} and {86_400} seconds.");
        }

        if (SegmentDurationSeconds is { } segmentDuration && segmentDuration is < 5 or > 300)
        {
            issues.Add($"The game profile segment duration must be between 5 and {300} seconds.");
        }

        // This check runs only when both durations are overridden. A segment override of 60 with
        // an inherited clip of 30 passes here, and ApplyTo clamps it instead.
        if (ClipDurationSeconds is { } clip
            && SegmentDurationSeconds is { } segment
            && segment > clip)
        {
            issues.Add("The game profile segment duration cannot be longer than its clip duration.");
        }

        return issues;
    }

    /// <summary>
    /// Each setting takes the game override first, then the preset definition where one applies,
    /// then the global value.
    /// </summary>
    internal RecordingSettings ApplyTo(RecordingSettings globalSettings)
    {
        var preset = Preset ?? globalSettings.Preset;
        // The definition is used only when the game overrides the preset itself. An inherited or
        // Custom preset leaves the global resolution, frame rate and bitrate unchanged.
        var definition = Preset is not null and not RecordingPreset.Custom
            ? RecordingPresetDefinition.Get(preset)
            : null;
        var clipDuration = ClipDurationSeconds ?? globalSettings.ClipDurationSeconds;
        // The segment never exceeds the clip. For example, a clip override of 20 with a global
        // segment of 30 gives a segment of 20.
        var segmentDuration = Math.Min(
            SegmentDurationSeconds ?? globalSettings.SegmentDurationSeconds,
            clipDuration);
        var systemAudio = CaptureSystemAudio ?? globalSettings.CaptureSystemAudio;
        var microphone = CaptureMicrophone ?? globalSettings.CaptureMicrophone;
        // Separate tracks need system audio, so they end up false whenever system audio is off,
        // even if this profile or the global settings turn them on.
        var separateAudioTracks = (SeparateAudioTracks ?? globalSettings.SeparateAudioTracks)
            && systemAudio;

        // The with expression copies every global field that is not listed here. Audio exclusion
        // survives only with separate tracks, and ExcludeDiscordAudio is always reset to false for
        // a game.
        return globalSettings with
        {
            Preset = preset,
            OutputResolution = OutputResolution
                ?? definition?.Resolution
                ?? globalSettings.OutputResolution,
            FramesPerSecond = FramesPerSecond
                ?? definition?.FramesPerSecond
                ?? globalSettings.FramesPerSecond,
            BitrateMbps = BitrateMbps
                ?? definition?.BitrateMbps
                ?? globalSettings.BitrateMbps,
            ClipDurationSeconds = clipDuration,
            SegmentDurationSeconds = segmentDuration,
            CaptureApi = CaptureApi ?? globalSettings.CaptureApi,
            VideoCodecPreference = VideoCodecPreference
                ?? globalSettings.VideoCodecPreference,
            CaptureSystemAudio = systemAudio,
            CaptureMicrophone = microphone,
            SeparateAudioTracks = separateAudioTracks,
            AudioExclusion = separateAudioTracks
                ? globalSettings.AudioExclusion
                : EditableAudioExclusion.None,
            ExcludeDiscordAudio = false,
            CaptureCursor = CaptureCursor ?? globalSettings.CaptureCursor,
            InputOverlayEnabled = InputOverlayEnabled ?? globalSettings.InputOverlayEnabled
        };
    }
}
