/*
 * Filters microphone frames from input to output, giving the frame size and delay in samples.
 */
namespace Flashback.Infrastructure.Media;

internal interface IMicrophoneFrameDenoiser : IDisposable
{
    int FrameSize { get; }

    int DelaySamples { get; }

    void Process(float[] output, float[] input);
}
