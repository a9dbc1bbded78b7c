/*
 * Microphone noise reduction levels, Full first with value zero, then Medium, Light.
 */
namespace Flashback.Core.Models;

public enum MicrophoneNoiseReductionStrength
{
    Full,
    Medium,
    Light
}
