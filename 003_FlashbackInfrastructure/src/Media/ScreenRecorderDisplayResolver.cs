using ScreenRecorderLib;

namespace Flashback.Infrastructure.Media;

/// <summary>Maps a display setting to the name the recorder knows the display by.</summary>
internal static class ScreenRecorderDisplayResolver
{
    public static string? ResolveDeviceName(string? displayDeviceName) => Find(displayDeviceName)?.DeviceName;

    /// <summary>
    /// No setting means the main display; a set name that matches no connected display is null.
    /// </summary>
    public static RecordableDisplay? Find(string? displayDeviceName)
    {
        var displays = Recorder.GetDisplays();
        return string.IsNullOrWhiteSpace(displayDeviceName)
            ? displays.FirstOrDefault(candidate => candidate.IsPrimary) ?? displays.FirstOrDefault()
            : displays.FirstOrDefault(candidate => string.Equals(candidate.DeviceName, displayDeviceName.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
