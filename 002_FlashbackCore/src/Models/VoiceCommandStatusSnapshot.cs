/*
 * Immutable voice status; static Off is one shared instance whose microphone name is null.
 */
namespace Flashback.Core.Models;

public sealed record VoiceCommandStatusSnapshot(
    VoiceCommandState State,
    string Message,
    string? MicrophoneName = null)
{
    public static VoiceCommandStatusSnapshot Off { get; } = new(VoiceCommandState.Off, "Voice controls are off.");
}
