namespace Flashback.Core.Models;

/// <summary>
/// The replay lengths the pickers offer and the longest one a profile or custom entry may hold.
/// </summary>
public static class ClipDurationOptionPolicy
{
    /// <summary>
    /// The longest replay a custom length or a profile may hold: 24 hours.
    /// </summary>
    public const int MaximumClipDurationSeconds = RecordingSettings.MaximumClipSeconds;

    public static IReadOnlyList<int> PickerDurationsSeconds { get; } = [15, 30, 60, 120, 300, 600];
}
