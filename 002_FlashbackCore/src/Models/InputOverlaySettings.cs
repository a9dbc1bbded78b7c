/*
 * Copies and compares the fourteen input-overlay values of RecordingSettings, using a
 * with-expression so the target itself is left unchanged.
 */
namespace Flashback.Core.Models;

public static class InputOverlaySettings
{
    // Copies only the input-overlay group; every other setting keeps the
    // target's value.
    public static RecordingSettings CopyOverlay(
        RecordingSettings target,
        RecordingSettings source)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);
        // An overlay setting missing from this list is neither copied here nor compared by
        // OverlayEquals.
        return target with
        {
            InputOverlayEnabled = source.InputOverlayEnabled,
            InputOverlayPosition = source.InputOverlayPosition,
            InputOverlayScalePercent = source.InputOverlayScalePercent,
            InputOverlayPreset = source.InputOverlayPreset,
            InputOverlayStyle = source.InputOverlayStyle,
            InputOverlayOpacityPercent = source.InputOverlayOpacityPercent,
            InputOverlayMouseScalePercent = source.InputOverlayMouseScalePercent,
            InputOverlayKeyboardX = source.InputOverlayKeyboardX,
            InputOverlayKeyboardY = source.InputOverlayKeyboardY,
            InputOverlayMouseX = source.InputOverlayMouseX,
            InputOverlayMouseY = source.InputOverlayMouseY,
            InputOverlayKeys = source.InputOverlayKeys,
            InputOverlayPressedColor = source.InputOverlayPressedColor,
            InputOverlayShowClicksPerSecond = source.InputOverlayShowClicksPerSecond
        };
    }

    public static bool OverlayEquals(
        RecordingSettings first,
        RecordingSettings second)
    {
        // Both sides take every non-overlay value from first, so under record equality the result
        // is true only when each of the fourteen copied values in second matches first.
        return CopyOverlay(first, second) == first;
    }
}
