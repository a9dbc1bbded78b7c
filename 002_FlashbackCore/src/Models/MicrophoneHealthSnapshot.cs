/*
 * Recent microphone dropout summary; Healthy is a shared zero-dropout instance without a warning.
 */
namespace Flashback.Core.Models;

public sealed record MicrophoneHealthSnapshot(
    int DropoutsInLastMinute,
    bool IsDroppingAudio,
    string? Warning)
{
    public static MicrophoneHealthSnapshot Healthy { get; } = new(0, false, null);
}
