/*
 * Tests audio processing on 48 kHz 16-bit PCM. The tests cover mixing a stereo microphone down to
 * mono, subtracting an excluded app's recording from the desktop track and then applying gain,
 * finding how far a segment is shifted at a join, and joining per-segment microphone files onto
 * one timeline with a denoiser. The WAV files are made by Write, which gives both channels the
 * same sample, and are read back through the left channel by Read.
 */
using Flashback.Core.Models;
using Flashback.Infrastructure.Media;
using NAudio.Wave;

namespace Flashback.Tests.Infrastructure.Media;

public class AudioRulesTests
{
    private const int Rate = 48_000;

    [Fact]
    public void MicrophoneMixerKeepsLiveChannelsAndAvoidsCancellation()
    {
        // Builds half a second of stereo frames, 4 bytes each with left then right, mixes them
        // into 2 bytes per frame of mono, and returns the mono samples.
        short[] Mixed(Func<int, short> left, Func<int, short> right, out MicrophoneChannelMixer mixer)
        {
            const int frames = Rate / 2;
            var client = new byte[frames * 4];
            for (int frame = 0; frame < frames; frame++)
            {
                BitConverter.TryWriteBytes(client.AsSpan(frame * 4), left(frame));
                BitConverter.TryWriteBytes(client.AsSpan(frame * 4 + 2), right(frame));
            }

            mixer = new MicrophoneChannelMixer(2, Rate, null, WaveFormatEncoding.Pcm, 16);
            var output = new byte[frames * 2];
            mixer.Mix(client, frames, output);
            return Enumerable.Range(0, frames).Select(frame => BitConverter.ToInt16(output, frame * 2)).ToArray();
        }

        // A 440 Hz sine wave with a peak of 8000.
        short Tone(int frame) => (short)(8000 * Math.Sin(frame * 2 * Math.PI * 440 / Rate));

        // One dead channel: the voice keeps its level instead of being halved.
        Assert.Equal(Enumerable.Range(0, Rate / 2).Select(Tone), Mixed(Tone, _ => 0, out var oneSided));
        Assert.Equal("channel 1", oneSided.Describe());
        // Opposite channels would cancel: the louder one is used alone.
        Assert.Equal(Enumerable.Range(0, Rate / 2).Select(Tone), Mixed(Tone, frame => (short)(-Tone(frame) / 2), out var inverted));
        Assert.False(inverted.IsPlainAverage);
        // Two live channels are averaged.
        Assert.Equal(Enumerable.Range(0, Rate / 2).Select(frame => (short)(Tone(frame) * 3 / 4)),
            Mixed(Tone, frame => (short)(Tone(frame) / 2), out var even), new ToleranceComparer(1));
        Assert.True(even.IsPlainAverage);
    }

    [Fact]
    public void GainAndSubtractionRewriteTheDesktopTrack()
    {
        using var media = new SampleMedia();
        short Game(int frame) => (short)(3000 * Math.Sin(frame * 2 * Math.PI * 440 / Rate));
        short Chat(int frame) => (short)(2000 * Math.Sin(frame * 2 * Math.PI * 1000 / Rate));
        var started = new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.Zero);
        // The chat app began a quarter second after the desktop track and is heard in it.
        var track = Write(media.Path("seg.system.wav"), Rate,
            frame => (short)(Game(frame) + (frame >= Rate / 4 ? Chat(frame - Rate / 4) : 0)));
        // The chat recording starts 0.25 s into the track and lasts 0.75 s, so it ends with the
        // track.
        var chat = Write(media.Path("seg.exclude-discord-7.wav"), Rate * 3 / 4, Chat);
        var mix = media.Path("seg.system-mix.wav");

        // Besides the chat source, a window from 0.5 to 0.6 s is passed with it, and a span from
        // 0.9 s with no end is passed last. The asserts below expect the track to hold the mix
        // file's samples in the window and silence in the span.
        var result = PcmWaveSubtractor.SubtractInPlace(track, started,
            [new TimedWaveSource(chat, started.AddSeconds(0.25), [new(started.AddSeconds(0.5), started.AddSeconds(0.6))])],
            [new(started.AddSeconds(0.9), DateTimeOffset.MaxValue)], mix);

        var samples = Read(track);
        Assert.Equal(new PcmWaveSubtractionResult(Rate / 10, Rate), result);
        // At 0.7 s the chat has been removed completely and only the game tone is left.
        Assert.Equal(Game(Rate * 7 / 10 + 7), samples[Rate * 7 / 10 + 7]);
        // Where the app played only elsewhere it is not subtracted, and unsafe time is silent.
        Assert.Equal(Read(mix)[Rate * 11 / 20 + 7], samples[Rate * 11 / 20 + 7]);
        Assert.NotEqual(Game(Rate * 11 / 20 + 7), samples[Rate * 11 / 20 + 7]);
        Assert.All(samples[(Rate * 9 / 10)..], sample => Assert.Equal(0, sample));

        // A volume change to 50 from the start is applied, and true is reported. The expected
        // sample is the game sample times CaptureVolume.ToGain(50), within 1.
        Assert.True(PcmWaveGain.ApplyInPlace(track, [new CaptureVolumeChange(0, 50)]));
        Assert.Equal(Game(Rate * 7 / 10 + 7) * CaptureVolume.ToGain(50), Read(track)[Rate * 7 / 10 + 7], 1.0);
    }

    [Fact]
    public void JoinAlignerFindsHowFarTheNextSegmentIsShifted()
    {
        using var media = new SampleMedia();
        // A fixed seed keeps the noise the same on every run.
        var random = new Random(1);
        var noise = Enumerable.Range(0, Rate * 2).Select(_ => (short)random.Next(-5000, 5000)).ToArray();
        var previous = Write(media.Path("a.wav"), Rate, frame => noise[frame]);
        // The next segment's join frame 4800 holds what the previous one has 100 frames after its join.
        var next = Write(media.Path("b.wav"), Rate / 2, frame => noise[40_100 - 4_800 + frame]);

        Assert.Equal(100, SeparateAudioJoinAligner.FindJoinShiftFrames(previous, 40_000, next, 4_800));
        // Unrelated noise has no match, so no shift is reported.
        Assert.Null(SeparateAudioJoinAligner.FindJoinShiftFrames(previous, 40_000, Write(media.Path("c.wav"), Rate / 2,
            _ => (short)random.Next(-5000, 5000)), 4_800));
    }

    [Fact]
    public void SavedMicrophoneTrackIsJoinedOnTheSegmentsTimelineAndCleanedAtItsStrength()
    {
        using var media = new SampleMedia();
        // Writes a mono file in which every frame holds the same value.
        string Mono(string name, int frames, short value)
        {
            using var writer = new WaveFileWriter(media.Path(name), new WaveFormat(Rate, 16, 1));
            var bytes = new byte[frames * 2];
            for (int frame = 0; frame < frames; frame++)
                BitConverter.TryWriteBytes(bytes.AsSpan(frame * 2), value);
            writer.Write(bytes, 0, bytes.Length);
            return media.Path(name);
        }

        // The second segment's microphone began a quarter second before its video and ended half
        // way through it.
        var plan = new[]
        {
            new SeparateAudioPlanEntry(Mono("a.microphone.wav", Rate, 1000), 0, false) { Duration = TimeSpan.FromSeconds(1) },
            new SeparateAudioPlanEntry(Mono("b.microphone.wav", Rate / 2, 2000), 1, false)
            {
                Inpoint = TimeSpan.FromSeconds(0.25), Duration = TimeSpan.FromSeconds(1),
            },
        };
        var output = media.Path("microphone.wav");
        // Each segment lasts one second, so the join spans 2 × 48000 frames.
        long frames = SeparateAudioTrackJoiner.Write(plan, SeparateAudioTrackJoiner.GetFormat(plan)!, output, CancellationToken.None,
            clean: stream => new DenoisingPcmStream(stream, new HalvingDenoiser(), cleanedShare: 0.75f));

        // Three quarters of the cleaned (halved) signal, on the segments' timeline, silence where the file ran out.
        using var reader = new WaveFileReader(output);
        var bytes = new byte[reader.Length];
        reader.ReadExactly(bytes);
        Assert.Equal(2 * Rate, frames);
        // Cleaned share 0.75 with a halving denoiser gives 0.75 × 500 + 0.25 × 1000 = 625, and
        // 0.75 × 1000 + 0.25 × 2000 = 1250. The 0.25 s inpoint leaves only a quarter second of the
        // second file. The output has no 480-sample gap at the start, so the denoiser's delay is
        // taken up.
        Assert.Equal(
            Enumerable.Repeat((short)625, Rate).Concat(Enumerable.Repeat((short)1250, Rate / 4)).Concat(Enumerable.Repeat((short)0, Rate * 3 / 4)),
            Enumerable.Range(0, bytes.Length / 2).Select(frame => BitConverter.ToInt16(bytes, frame * 2)));
    }

    /// <summary>A 48 kHz 16-bit stereo track of <paramref name="frames"/> frames, the same on both channels.</summary>
    private static string Write(string path, int frames, Func<int, short> sample)
    {
        // 16-bit stereo, 4 bytes per frame.
        using var writer = new WaveFileWriter(path, new WaveFormat(Rate, 16, 2));
        var bytes = new byte[frames * 4];
        for (int frame = 0; frame < frames; frame++)
        {
            BitConverter.TryWriteBytes(bytes.AsSpan(frame * 4), sample(frame));
            BitConverter.TryWriteBytes(bytes.AsSpan(frame * 4 + 2), sample(frame));
        }

        writer.Write(bytes, 0, bytes.Length);

        return path;
    }

    /// <summary>The left channel of a 16-bit stereo track.</summary>
    private static short[] Read(string path)
    {
        using var reader = new WaveFileReader(path);
        var bytes = new byte[reader.Length];
        reader.ReadExactly(bytes);
        // Each frame is 4 bytes and the left sample is its first two.
        return Enumerable.Range(0, bytes.Length / 4).Select(frame => BitConverter.ToInt16(bytes, frame * 4)).ToArray();
    }

    private sealed class ToleranceComparer(int tolerance) : IEqualityComparer<short>
    {
        public bool Equals(short x, short y) => Math.Abs(x - y) <= tolerance;

        /// <summary>
        /// A constant hash keeps hashing consistent with the tolerant Equals, since samples within
        /// the tolerance must hash alike.
        /// </summary>
        public int GetHashCode(short obj) => 0;
    }

    /// <summary>A denoiser one frame late that halves what it hears, in RNNoise's place.</summary>
    private sealed class HalvingDenoiser : IMicrophoneFrameDenoiser
    {
        /// <summary>
        /// Holds the previous input frame. With it the denoiser reports one frame, 480 samples, of
        /// delay.
        /// </summary>
        private readonly float[] _heard = new float[480];

        public int FrameSize => 480;

        public int DelaySamples => 480;

        /// <summary>
        /// Outputs the previous frame halved and then keeps the current one. The first frame out is
        /// silence.
        /// </summary>
        public void Process(float[] output, float[] input)
        {
            for (int i = 0; i < FrameSize; i++)
                output[i] = _heard[i] / 2;
            Array.Copy(input, _heard, FrameSize);
        }

        public void Dispose()
        {
        }
    }
}
