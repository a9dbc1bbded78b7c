using System;
using Flashback.Core.Models;

namespace Flashback.Infrastructure.Media;

/// <summary>The AV1 encode path is a display-path property: device, size, frame rate and bitrate decide it.</summary>
public sealed record Av1ProbeKey(string DisplayDeviceName, OutputResolution Resolution, int FramesPerSecond, int BitrateMbps)
{
    /// <summary>Binds a probe to what a recording passed, so checking a different display or size cannot stand in for this one's answer.</summary>
    public static Av1ProbeKey From(RecordingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A display name is trimmed, and a missing one becomes empty, so names differing only by
        // surrounding spaces give equal keys.
        return new(settings.DisplayDeviceName?.Trim() ?? string.Empty, settings.OutputResolution, settings.FramesPerSecond, settings.BitrateMbps);
    }
}
