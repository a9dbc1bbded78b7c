using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Timestamp-aligned capture of one audio endpoint: the loopback of a playback device, or a
/// microphone. Windows converts the device's own format to the requested one.
/// </summary>
internal sealed class EndpointAudioCapture : TimestampAlignedWasapiCapture
{
    /// <summary>100 ms of device buffer.</summary>
    private const long BufferDurationHundredNanoseconds = 1_000_000;

    /// <param name="clientFormat">A multi-channel format the microphone is opened in, mixed down to <paramref name="waveFormat"/>.</param>
    public EndpointAudioCapture(MMDevice device, bool loopback, WaveFormat waveFormat, WaveFormat? clientFormat = null)
        : base(
            device.AudioClient,
            waveFormat,
            (loopback ? AudioClientStreamFlags.Loopback : AudioClientStreamFlags.None)
                | AudioClientStreamFlags.AutoConvertPcm | AudioClientStreamFlags.SrcDefaultQuality,
            BufferDurationHundredNanoseconds,
            loopback ? "Flashback output capture" : "Flashback microphone capture",
            clientFormat,
            clientFormat is null ? null : device.ID)
    {
    }

    /// <summary>
    /// The microphone's own channel layout at <paramref name="sampleRate"/> as 32-bit float, when it
    /// has more than one channel; null for a mono device or when the device cannot say.
    /// </summary>
    public static WaveFormat? GetMicrophoneClientFormat(MMDevice device, int sampleRate)
    {
        AudioClient? client = null;
        try
        {
            client = device.AudioClient;
            var mix = client.MixFormat;
            return mix.Channels > 1 ? WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, mix.Channels) : null;
        }
        catch (COMException)
        {
            return null;
        }
        finally
        {
            if (client is not null) NAudioCoreAudioCleanup.DisposeAudioClient(client);
        }
    }
}
