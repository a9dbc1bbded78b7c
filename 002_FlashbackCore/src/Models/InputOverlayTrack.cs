using System.Text.Json.Serialization;

namespace Flashback.Core.Models;

/// <summary>
/// The input overlay kept with one clip: the overlay settings as they were while it was recorded,
/// plus the key and mouse cues, read back from the clip's metadata.
/// </summary>
public sealed record InputOverlayTrack
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string? Keys { get; init; }
    public InputOverlayPreset? Layout { get; init; }
    public InputOverlayStyle Style { get; init; }
    public int OpacityPercent { get; init; } = 88;
    public int KeyboardScalePercent { get; init; } = 100;
    public int MouseScalePercent { get; init; } = 100;
    public int KeyboardX { get; init; } = InputOverlayPlacement.DefaultKeyboardX;
    public int KeyboardY { get; init; } = InputOverlayPlacement.DefaultKeyboardY;
    public int MouseX { get; init; } = InputOverlayPlacement.DefaultMouseX;
    public int MouseY { get; init; } = InputOverlayPlacement.DefaultMouseY;
    public string? PressedColor { get; init; }
    public bool ShowClicksPerSecond { get; init; }
    public long DurationMilliseconds { get; init; }
    public InputOverlayCue[]? Events { get; init; }

    /// <summary>
    /// A track can be drawn when its schema is known, it has a length and at least one of its
    /// keys or mouse buttons is in the layout table.
    /// </summary>
    [JsonIgnore]
    public bool IsUsable => SchemaVersion is > 0 and <= CurrentSchemaVersion
        && DurationMilliseconds > 0
        && InputOverlayLayout.ParseKeys(Keys ?? string.Empty).Count > 0;

    /// <summary>
    /// Fits the track to a clip of <paramref name="duration"/>: cues of unknown keys or outside
    /// the clip are dropped, the rest sorted by time, and placement and scale pinned to the
    /// editor's ranges.
    /// </summary>
    public InputOverlayTrack Normalize(TimeSpan duration)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(duration, TimeSpan.Zero);
        var milliseconds = checked((long)Math.Ceiling(duration.TotalMilliseconds));
        var keys = InputOverlayLayout.ParseKeys(Keys ?? string.Empty);
        return this with
        {
            Keys = InputOverlayLayout.NormalizeKeys(keys),
            OpacityPercent = Math.Clamp(OpacityPercent, 0, 100),
            KeyboardScalePercent = Math.Clamp(KeyboardScalePercent, InputOverlayGeometry.MinimumScalePercent, InputOverlayGeometry.MaximumScalePercent),
            MouseScalePercent = Math.Clamp(MouseScalePercent, InputOverlayGeometry.MinimumScalePercent, InputOverlayGeometry.MaximumScalePercent),
            KeyboardX = InputOverlayPlacement.Clamp(KeyboardX),
            KeyboardY = InputOverlayPlacement.Clamp(KeyboardY),
            MouseX = InputOverlayPlacement.Clamp(MouseX),
            MouseY = InputOverlayPlacement.Clamp(MouseY),
            DurationMilliseconds = milliseconds,
            Events = (Events ?? [])
                .Where(cue => cue is not null
                    && cue.Milliseconds >= 0
                    && cue.Milliseconds <= milliseconds
                    && InputOverlayLayout.TryGetKey(cue.KeyId, out _))
                .OrderBy(cue => cue.Milliseconds)
                .ToArray()
        };
    }
}
