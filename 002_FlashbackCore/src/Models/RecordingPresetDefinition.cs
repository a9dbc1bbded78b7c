/*
 * A fixed catalogue of four recording presets pairs each preset identifier with a display name,
 * description, summary text, and the frame rate, bitrate and resolution it applies. Get looks one
 * up by identifier.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flashback.Core.Models;

public sealed record RecordingPresetDefinition(
    RecordingPreset Id,
    string Name,
    string Description,
    string Summary,
    int FramesPerSecond,
    int BitrateMbps,
    OutputResolution Resolution)
{
    /// <summary>
    /// Summary is literal text, not built from the numbers, so changing FramesPerSecond,
    /// BitrateMbps or Resolution means editing it too; for Quality it reads 1440p · 60 FPS · 21
    /// Mbps.
    /// </summary>
    public static IReadOnlyList<RecordingPresetDefinition> All { get; } =
    [
        new(RecordingPreset.Competitive, "Competitive", "Lowest overhead and storage use for games where frame time matters most.", "1080p · 60 FPS · 10 Mbps", 60, 10, OutputResolution.FullHd1080),
        new(RecordingPreset.Balanced, "Balanced", "Sharp motion with a lean everyday storage footprint.", "1080p · 60 FPS · 15 Mbps", 60, 15, OutputResolution.FullHd1080),
        new(RecordingPreset.Quality, "Quality", "Clean 1440p detail without an unnecessarily large bitrate.", "1440p · 60 FPS · 21 Mbps", 60, 21, OutputResolution.QuadHd1440),
        new(RecordingPreset.HighMotion, "High motion", "Extra temporal detail for fast competitive footage.", "1080p · 120 FPS · 24 Mbps", 120, 24, OutputResolution.FullHd1080)
    ];

    /// <summary>
    /// Replaces the record's generated listing of every member, so a preset renders as just its
    /// name, such as High motion.
    /// </summary>
    public override string ToString() => Name;

    /// <summary>
    /// Returns the first entry with a matching Id; an identifier with no entry in All makes First
    /// throw InvalidOperationException.
    /// </summary>
    public static RecordingPresetDefinition Get(RecordingPreset preset) =>
        All.First(definition => definition.Id == preset);
}
