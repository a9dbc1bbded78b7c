using Flashback.Core.Models;
using Flashback.Infrastructure.Media;

namespace Flashback.App.ViewModels;

/// <summary>
/// Words the codec choices for the settings picker from what this PC can record.
/// </summary>
public static class RecorderCodecCapabilityService
{
    /// <summary>
    /// What the picker assumes before the encoder check has answered.
    /// </summary>
    public static RecorderCodecCapabilities UnknownCapabilities() => RecorderCodecCapabilities.Conservative();

    /// <summary>
    /// "Auto (H.264)" for Automatic; a chosen codec by its name, with the codec used instead when this
    /// PC cannot record it.
    /// </summary>
    public static string DescribeCodec(CaptureVideoCodecPreference preference, RecorderCodecCapabilities capabilities)
    {
        var selection = RecorderCodecSelector.Select(preference, capabilities);
        var active = RecorderCodecSelector.DescribeCodec(selection.ActiveCodec);
        var chosen = preference switch
        {
            CaptureVideoCodecPreference.Av1 => "AV1",
            CaptureVideoCodecPreference.Hevc => "HEVC",
            _ => "H.264"
        };
        return preference == CaptureVideoCodecPreference.Automatic ? $"Auto ({active})"
            : selection.FellBack ? $"{chosen} (records {active} on this PC)"
            : chosen;
    }
}
