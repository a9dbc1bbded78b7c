/*
 * Maps editor seconds to a player position by adding the playback offset, and back again by
 * subtracting it, clamping both results at zero.
 */
namespace Flashback.App.ViewModels;

internal static class EditorPlaybackTimeline
{
    public static TimeSpan ToPlayerPosition(double editorSeconds, double playbackOffsetSeconds)
    {
        var target = Finite(editorSeconds) + Finite(playbackOffsetSeconds);
        return TimeSpan.FromSeconds(Math.Max(0, target));
    }

    public static double ToEditorSeconds(
        TimeSpan playerPosition,
        double playbackOffsetSeconds) =>
        Math.Max(0, Finite(playerPosition.TotalSeconds) - Finite(playbackOffsetSeconds));

    /// <summary>
    /// NaN and infinities count as 0.
    /// </summary>
    private static double Finite(double value) => double.IsFinite(value) ? value : 0;
}
