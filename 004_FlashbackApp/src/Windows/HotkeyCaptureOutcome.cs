/*
 * Hotkey capture results: accepted, canceled, or four other outcomes.
 */
namespace Flashback.App.Windows;

public enum HotkeyCaptureOutcome
{
    Accepted,
    Canceled,
    NeedsModifier,
    Unsupported,
    InUse,
    Reserved
}
