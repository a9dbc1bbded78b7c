using ScreenRecorderLib;

namespace Flashback.Infrastructure.Media;

/// <summary>Maps a display setting to the name the recorder knows the display by.</summary>
internal static class ScreenRecorderDisplayResolver
{
    /// <summary>
    /// No setting means the main display; a set name that matches no connected display is null.
    /// </summary>
    public static string? ResolveDeviceName(string? displayDeviceName)
    {
        var displays = Recorder.GetDisplays();
        var display = string.IsNullOrWhiteSpace(displayDeviceName)
            ? displays.FirstOrDefault(candidate => candidate.IsPrimary) ?? displays.FirstOrDefault()
            : displays.FirstOrDefault(candidate => string.Equals(candidate.DeviceName, displayDeviceName.Trim(), StringComparison.OrdinalIgnoreCase));
        return display?.DeviceName;
    }
}
