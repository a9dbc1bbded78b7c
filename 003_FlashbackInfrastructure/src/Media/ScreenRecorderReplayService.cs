using Flashback.Core.Models;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// The replay recording engine on ScreenRecorderLib: the recording a capture worker runs
/// (<see cref="WorkerRecording"/>), its timings and session states, and the display and game
/// rules the rest of the recorder shares.
/// </summary>
public sealed partial class ScreenRecorderReplayService
{
    /// <summary>How long one stop of the recorder, with its audio tracks, may take.</summary>
    public static readonly TimeSpan StopRunTimeout = TimeSpan.FromSeconds(15);

    /// <summary>How long the worker gets to answer a shutdown: a stop plus time to report it.</summary>
    public static readonly TimeSpan CaptureShutdownTimeout = StopRunTimeout + TimeSpan.FromSeconds(5);

    public enum RecorderSessionStatus
    {
        Idle,
        Starting,
        Recording,
        Stopping,
        Stopped,
        Failed
    }

    /// <summary>A finished segment: its file, when it started and ended, and how many frames it holds.</summary>
    public sealed record RecorderSegmentCompletion(
        string Path,
        DateTimeOffset StartedAt,
        DateTimeOffset CompletedAt,
        long FrameCount);

    /// <summary>A game, as opposed to no context or the desktop stand-in context.</summary>
    public static bool IsDetectedGame(GameContext? game) =>
        game is not null && !string.Equals(game.ProcessName, GameContext.Desktop(default).ProcessName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The size a display records at for a resolution setting: the display's own size, brought
    /// down to the setting's height with its shape kept and never enlarged; even in both
    /// directions, as the encoders need.
    /// </summary>
    /// <exception cref="InvalidOperationException">The display is not connected.</exception>
    public static (int Width, int Height) ResolveCaptureOutputSize(string? displayDeviceName, OutputResolution resolution)
    {
        var display = ScreenRecorderDisplayResolver.Find(displayDeviceName);
        if (display is null || display.Width <= 0 || display.Height <= 0)
        {
            throw new InvalidOperationException("The display to record is not connected.");
        }

        int targetHeight = resolution switch
        {
            OutputResolution.Hd720 => 720,
            OutputResolution.FullHd1080 => 1080,
            OutputResolution.QuadHd1440 => 1440,
            OutputResolution.UltraHd2160 => 2160,
            _ => display.Height,
        };
        if (targetHeight >= display.Height)
        {
            return (display.Width & ~1, display.Height & ~1);
        }

        var width = (int)Math.Round(display.Width * (double)targetHeight / display.Height);
        return (width & ~1, targetHeight & ~1);
    }
}
