/*
 * Holds the user's recording, audio, overlay, library, naming and startup options as one immutable
 * record whose property initializers supply the defaults, plus the numeric limits those options
 * must respect. Properties use init accessors, so changed settings are new copies made with
 * with-expressions. Validate walks the values in a fixed order and gathers a readable message for
 * each failed check. It then checks that the three nested settings groups are present and appends
 * their own Validate results. IsHexColor is the helper behind the two color checks.
 */
using System;
using Flashback.Core.Services;

namespace Flashback.Core.Models;

public sealed record RecordingSettings
{
    /// <summary>
    /// Validate rejects any SchemaVersion below 1 or above this value, so settings written under a
    /// higher schema number fail validation instead of loading silently.
    /// </summary>
    public const int CurrentSchemaVersion = 22;
    public const int MinimumClipSeconds = 15;
    /// <summary>
    /// 86400 seconds is 24 hours, the longest clip duration Validate accepts.
    /// </summary>
    public const int MaximumClipSeconds = 86400;
    /// <summary>
    /// Upper bound only; Validate hard-codes the lower segment bound of 5 seconds.
    /// </summary>
    public const int MaximumSegmentSeconds = 300;
    /// <summary>
    /// Applies to each of the four device id strings checked in Validate; a null id always passes.
    /// </summary>
    public const int MaximumDeviceIdLength = 2048;
    public const int MinimumStorageLimitGb = 1;
    public const int MaximumStorageLimitGb = 2048;
    /// <summary>
    /// Validate checks BitrateMbps inclusively, so both 4 and 100 are accepted.
    /// </summary>
    public const int MinimumBitrateMbps = 4;
    public const int MaximumBitrateMbps = 100;
    public const string DefaultSaveHotkey = "Ctrl+Shift+F10";
    public const string DefaultScreenshotHotkey = "Ctrl+Shift+F11";
    /// <summary>
    /// The device choices that follow the system: an empty id is stored as null, which records on
    /// the primary display and the default audio devices.
    /// </summary>
    public const string AnyDisplayDeviceName = "";
    public const string DefaultMicrophoneDeviceId = "";
    public const string DefaultAudioOutputDeviceId = "";
    public const string AnyVoiceMicrophoneDeviceId = "";

    /// <summary>
    /// New instances take the current version, which passes the schema check.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public bool ReplayBufferEnabled { get; init; } = true;
    /// <summary>
    /// The defaults give a 30-second clip and a 30-second segment, which passes because the segment
    /// check rejects only a segment strictly longer than the clip.
    /// </summary>
    public int ClipDurationSeconds { get; init; } = 30;
    public int SegmentDurationSeconds { get; init; } = 30;
    public RecordingPreset Preset { get; init; } = RecordingPreset.Balanced;
    public OutputResolution OutputResolution { get; init; } = OutputResolution.FullHd1080;
    /// <summary>
    /// Validate accepts only 30, 60, 120 or 240, so the default of 60 is valid.
    /// </summary>
    public int FramesPerSecond { get; init; } = 60;
    public int BitrateMbps { get; init; } = 15;
    public CaptureVideoCodecPreference VideoCodecPreference { get; init; } = CaptureVideoCodecPreference.Automatic;
    public bool Av1OfferAnswered { get; init; }
    public CaptureApi CaptureApi { get; init; } = CaptureApi.DesktopDuplication;
    public string? DisplayDeviceName { get; init; }
    public bool CaptureSystemAudio { get; init; } = true;
    public string? AudioOutputDeviceId { get; init; }
    public bool CaptureMicrophone { get; init; }
    public bool SeparateAudioTracks { get; init; } = true;
    public EditableAudioExclusion AudioExclusion { get; init; }
    public bool ReduceMicrophoneNoise { get; init; }
    public MicrophoneNoiseReductionStrength MicrophoneNoiseReductionStrength { get; init; }
    public bool ExcludeDiscordAudio { get; init; }
    /// <summary>
    /// The schema 20 audio exception, read only so that loading can migrate it to AudioExclusion.
    /// </summary>
    [Obsolete("Schema 20 only; use AudioExclusion.")]
    public AudioExceptionType AudioException { get; init; }
    public string? MicrophoneDeviceId { get; init; }
    public int SystemAudioVolumePercent { get; init; } = 100;
    public int MicrophoneVolumePercent { get; init; } = 100;
    public bool VoiceCommandsEnabled { get; init; }
    public string? VoiceMicrophoneDeviceId { get; init; }
    /// <summary>
    /// Must stay within 0 to 100, the range Validate checks.
    /// </summary>
    public int VoiceCommandSensitivity { get; init; } = 55;
    public bool CaptureCursor { get; init; } = true;
    public bool EnableSounds { get; init; } = true;
    public int SoundVolumePercent { get; init; } = 30;
    public ClipSoundPreset ClipSoundPreset { get; init; }
    public string? CustomClipSoundPath { get; init; }
    public AppTheme Theme { get; init; }
    public LibraryViewMode LibraryViewMode { get; init; }
    public LibrarySortOrder LibrarySortOrder { get; init; }
    public int StorageLimitGb { get; init; } = 20;
    public bool UnlimitedStorage { get; init; }
    public bool WindowOutlineEnabled { get; init; }
    /// <summary>
    /// Nine characters in #AARRGGBB form; InputOverlayPressedColor uses the seven-character #RRGGBB
    /// form, and IsHexColor accepts both.
    /// </summary>
    public string WindowOutlineColor { get; init; } = "#FFFFFFFF";
    public bool StartWithWindows { get; init; }
    public bool StartMinimized { get; init; }
    public bool MinimizeToTrayOnClose { get; init; } = true;
    public bool GhostModeEnabled { get; init; }
    public bool DiscordRichPresenceEnabled { get; init; } = true;
    public bool AnonymousUserCountEnabled { get; init; } = true;
    public bool AutoInstallUpdates { get; init; } = true;
    public bool InputOverlayEnabled { get; init; }
    public InputOverlayPosition InputOverlayPosition { get; init; } = InputOverlayPosition.BottomCenter;
    public int InputOverlayScalePercent { get; init; } = 100;
    public InputOverlayPreset InputOverlayPreset { get; init; } = InputOverlayPreset.BattleRoyale;
    public InputOverlayStyle InputOverlayStyle { get; init; } = InputOverlayStyle.FullRow;
    public int InputOverlayOpacityPercent { get; init; } = 88;
    public int InputOverlayMouseScalePercent { get; init; } = 100;
    /// <summary>
    /// Each of these four coordinates must fall between 0 and
    /// InputOverlayPlacement.CoordinateMaximum, or Validate reports the position as outside the
    /// frame.
    /// </summary>
    public int InputOverlayKeyboardX { get; init; } = 69;
    public int InputOverlayKeyboardY { get; init; } = 869;
    public int InputOverlayMouseX { get; init; } = 164;
    public int InputOverlayMouseY { get; init; } = 881;
    public string InputOverlayKeys { get; init; } = InputOverlayLayout.DefaultKeys;
    public string InputOverlayPressedColor { get; init; } = "#FFFFFF";
    public bool InputOverlayShowClicksPerSecond { get; init; } = true;
    public bool GameRecognitionEnabled { get; init; } = true;
    public bool SortClipsIntoGameFolders { get; init; } = true;
    public bool SortClipsIntoMonthFolders { get; init; } = true;
    public string DesktopName { get; init; } = NamingPatternSettings.DefaultDesktopName;
    public string DesktopFolderName { get; init; } = NamingPatternSettings.DefaultDesktopFolderName;
    public string ClipFileNameTemplate { get; init; } = NamingPatternSettings.DefaultClipFilePattern;
    public string ScreenshotFileNameTemplate { get; init; } = NamingPatternSettings.DefaultScreenshotFilePattern;
    /// <summary>
    /// Validate does not check this value, so the empty default is accepted.
    /// </summary>
    public string GameNamingRules { get; init; } = string.Empty;
    public string SaveHotkey { get; init; } = DefaultSaveHotkey;
    public string ScreenshotHotkey { get; init; } = DefaultScreenshotHotkey;
    /// <summary>
    /// Validate does not check ClipDirectory, so null passes.
    /// </summary>
    public string? ClipDirectory { get; init; }
    /// <summary>
    /// These groups start as new instances, but an init accessor still lets a caller set them to
    /// null, which Validate reports as a message instead of throwing.
    /// </summary>
    public SmartClipLengthSettings SmartClipLengths { get; init; } = new();
    public GameProfileSet GameProfiles { get; init; } = new();
    public CloudSharingSettings CloudSharing { get; init; } = new();

    /// <summary>
    /// Returns every problem found rather than stopping at the first; an empty list means the
    /// settings are valid.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        // Every failed check adds its message here, so one call can report several unrelated
        // problems.
        var problems = new List<string>();
        if (SchemaVersion is < 1 or > CurrentSchemaVersion)
            problems.Add("The settings version is not supported.");
        if (ClipDurationSeconds is < MinimumClipSeconds or > MaximumClipSeconds)
            problems.Add($"The clip duration must be between {MinimumClipSeconds} and {MaximumClipSeconds} seconds.");
        // The else branch compares segment and clip only when the segment is already in range. For
        // example, a segment of 60 with a clip of 30 yields the "longer than the clip" message,
        // while a segment of 400 yields only the range message.
        if (SegmentDurationSeconds is < 5 or > MaximumSegmentSeconds)
            problems.Add($"The segment duration must be between 5 and {MaximumSegmentSeconds} seconds.");
        else if (SegmentDurationSeconds > ClipDurationSeconds)
            problems.Add("The segment duration cannot be longer than the clip duration.");
        // Only these four exact rates pass; a value such as 144 fails.
        if (FramesPerSecond is not (30 or 60 or 120 or 240))
            problems.Add("The frame rate must be 30, 60, 120, or 240 FPS.");
        if (BitrateMbps is < MinimumBitrateMbps or > MaximumBitrateMbps)
            problems.Add($"The bitrate must be between {MinimumBitrateMbps} and {MaximumBitrateMbps} Mbps.");
        // Catches enum values that hold an undefined integer. One shared message covers all
        // thirteen enums, so it does not say which one failed.
        if (!Enum.IsDefined(Preset) || !Enum.IsDefined(OutputResolution) || !Enum.IsDefined(VideoCodecPreference)
            || !Enum.IsDefined(CaptureApi) || !Enum.IsDefined(AudioExclusion) || !Enum.IsDefined(MicrophoneNoiseReductionStrength)
            || !Enum.IsDefined(ClipSoundPreset) || !Enum.IsDefined(Theme) || !Enum.IsDefined(LibraryViewMode)
            || !Enum.IsDefined(LibrarySortOrder) || !Enum.IsDefined(InputOverlayPosition) || !Enum.IsDefined(InputOverlayPreset)
            || !Enum.IsDefined(InputOverlayStyle))
            problems.Add("A setting has a value this version does not support.");
        // The null-conditional turns a null id's length into null, and the lifted comparison is
        // then false, so unset devices pass.
        if (new[] { DisplayDeviceName, AudioOutputDeviceId, MicrophoneDeviceId, VoiceMicrophoneDeviceId }
            .Any(id => id?.Length > MaximumDeviceIdLength))
            problems.Add("A device id is too long.");
        // The bounds come from CaptureVolume and are the same for system audio and the microphone.
        if (!CaptureVolume.IsValidPercent(SystemAudioVolumePercent) || !CaptureVolume.IsValidPercent(MicrophoneVolumePercent))
            problems.Add($"Capture volume must be between {CaptureVolume.MinimumPercent}% and {CaptureVolume.MaximumPercent}%.");
        // Three separate 0-to-100 checks share one message.
        if (SoundVolumePercent is < 0 or > 100 || VoiceCommandSensitivity is < 0 or > 100 || InputOverlayOpacityPercent is < 0 or > 100)
            problems.Add("Sound volume, voice sensitivity and overlay opacity must be between 0 and 100.");
        // The limit is range-checked even when UnlimitedStorage is true.
        if (StorageLimitGb is < MinimumStorageLimitGb or > MaximumStorageLimitGb)
            problems.Add($"The storage limit must be between {MinimumStorageLimitGb} and {MaximumStorageLimitGb} GB.");
        if (!IsHexColor(WindowOutlineColor) || !IsHexColor(InputOverlayPressedColor))
            problems.Add("Colors must be written as #RRGGBB or #AARRGGBB.");
        if (new[] { InputOverlayScalePercent, InputOverlayMouseScalePercent }
            .Any(scale => scale is < InputOverlayGeometry.MinimumScalePercent or > InputOverlayGeometry.MaximumScalePercent))
            problems.Add($"The overlay scale must be between {InputOverlayGeometry.MinimumScalePercent}% and {InputOverlayGeometry.MaximumScalePercent}%.");
        if (new[] { InputOverlayKeyboardX, InputOverlayKeyboardY, InputOverlayMouseX, InputOverlayMouseY }
            .Any(coordinate => coordinate is < 0 or > InputOverlayPlacement.CoordinateMaximum))
            problems.Add("The overlay position is outside the frame.");
        // Only emptiness is checked here; the hotkey text itself is not parsed.
        if (string.IsNullOrWhiteSpace(SaveHotkey) || string.IsNullOrWhiteSpace(ScreenshotHotkey))
            problems.Add("Both shortcuts must be set.");
        if (string.IsNullOrWhiteSpace(ClipFileNameTemplate) || string.IsNullOrWhiteSpace(ScreenshotFileNameTemplate))
            problems.Add("File name templates cannot be empty.");
        // The null check must come first, because calling Validate on a missing group would throw.
        // Nested messages are appended in the order smart clip lengths, game profiles, cloud
        // sharing.
        if (SmartClipLengths is null || GameProfiles is null || CloudSharing is null)
            problems.Add("The settings file is missing a settings group.");
        else
            problems.AddRange(SmartClipLengths.Validate().Concat(GameProfiles.Validate()).Concat(CloudSharing.Validate()));
        // An empty list means every check passed.
        return problems;
    }

    /// <summary>
    /// Accepts '#' followed by exactly 6 or 8 hex digits. For example, "#FF00AA" passes, "#FF00AG"
    /// fails at 'G', and "#FFF" fails on length.
    /// </summary>
    private static bool IsHexColor(string? value)
    {
        // The null and whitespace test runs first, so value[0] is never read on an empty string.
        if (string.IsNullOrWhiteSpace(value) || value[0] != '#' || value.Length is not (7 or 9))
        {
            return false;
        }

        // The span starts at index 1 so the leading '#' is not tested as a digit.
        foreach (var c in value.AsSpan(1))
        {
            // Uri.IsHexDigit accepts 0-9 and both upper- and lowercase a-f.
            if (!Uri.IsHexDigit(c))
            {
                return false;
            }
        }

        // Reached only when the length and every character after '#' have passed.
        return true;
    }
}
