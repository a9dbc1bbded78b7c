namespace Flashback.Core.Models;

/// <summary>
/// Decides which capture conditions deserve a runtime health evaluation.
/// Keeping these rules outside the shell allows them to be tested without
/// requiring a game, encoder, or Avalonia dispatcher.
/// </summary>
public static class CapturePerformancePolicy
{
    /// <summary>
    /// Returns whether a target is demanding enough for DWM frame statistics.
    /// More casual 15-24 fps targets are usually capped by the game/display,
    /// so sampling them would add noise without actionable guidance.
    /// </summary>
    public static bool RequiresFrameMonitoring(int targetFramesPerSecond) =>
        targetFramesPerSecond >= 30;

    /// <summary>
    /// Combines the state of the user's target with a directly foregrounded game
    /// window so a stale app frame observed in the background cannot masquerade
    /// as live performance guidance.
    /// </summary>
    public static bool ShouldEvaluate(
        int targetFramesPerSecond,
        bool isGameActive) =>
        RequiresFrameMonitoring(targetFramesPerSecond) && isGameActive;

    /// <summary>
    /// Optional encoder pressure is checked for monitored 4K captures and for
    /// targets above 60 fps. Lower resolutions at 60 fps or less are usually
    /// bound by the game/display rather than by hardware encoder throughput.
    /// </summary>
    public static bool ShouldCheckEncoderCapacity(
        int targetFramesPerSecond,
        int outputHeight) =>
        RequiresFrameMonitoring(targetFramesPerSecond) &&
        (targetFramesPerSecond > 60 || outputHeight >= 2_160);
}
