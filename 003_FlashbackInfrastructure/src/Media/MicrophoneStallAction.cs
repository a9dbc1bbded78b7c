/*
 * Responses to a microphone stall: none, reopen the microphone, or use mixed audio.
 */
namespace Flashback.Infrastructure.Media;

internal enum MicrophoneStallAction
{
    None,
    ReopenMicrophone,
    UseMixedAudio
}
