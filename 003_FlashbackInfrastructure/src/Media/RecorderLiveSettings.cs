using Flashback.Core.Models;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// The settings a running recording takes without a restart: the capture levels, game
/// recognition and naming, and what is decided when a replay is saved.
/// </summary>
public static class RecorderLiveSettings
{
    /// <summary><paramref name="settings"/> with the live values of <paramref name="live"/>.</summary>
    public static RecordingSettings Copy(RecordingSettings settings, RecordingSettings live)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(live);
        return settings with
        {
            SystemAudioVolumePercent = live.SystemAudioVolumePercent,
            MicrophoneVolumePercent = live.MicrophoneVolumePercent,
            GameRecognitionEnabled = live.GameRecognitionEnabled,
            GameNamingRules = live.GameNamingRules,
            GameProfiles = live.GameProfiles,
            DesktopName = live.DesktopName,
            DesktopFolderName = live.DesktopFolderName,
            ClipFileNameTemplate = live.ClipFileNameTemplate,
            SortClipsIntoGameFolders = live.SortClipsIntoGameFolders,
            SortClipsIntoMonthFolders = live.SortClipsIntoMonthFolders,
            ClipDurationSeconds = live.ClipDurationSeconds,
            SmartClipLengths = live.SmartClipLengths,
        };
    }

    /// <summary>Whether the two settings agree on every live value.</summary>
    public static bool Equal(RecordingSettings first, RecordingSettings second) =>
        Copy(first, second) == first;
}
