using System.Buffers.Binary;
using System.Collections.Concurrent;
using NAudio.Wave;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Mixes a multi-channel microphone down to 16-bit mono. Channels are averaged evenly until half a
/// second of audible sound shows how the microphone uses them: a channel far quieter than the
/// loudest carries nothing and is left out (so a one-sided microphone keeps its level), and
/// channels that cancel each other when summed are replaced by the loudest alone. The choice is
/// remembered per device for the life of the process, so later segments start with it.
/// </summary>
internal sealed class MicrophoneChannelMixer
{
    /// <summary>A channel quieter than this share of the loudest one's level counts as silent.</summary>
    internal const double SilentChannelRatio = 0.1;

    /// <summary>A mix quieter than this share of its channels' mean level means they cancel.</summary>
    internal const double CancellationRatio = 0.5;

    /// <summary>Level (RMS, full scale 1) below which a block is too quiet to judge by.</summary>
    internal const double AudibleLevel = 0.001;

    private static readonly ConcurrentDictionary<string, int[]> RememberedSelections = new(StringComparer.OrdinalIgnoreCase);

    private readonly int _channels;
    private readonly int _bytesPerSample;
    private readonly WaveFormatEncoding _encoding;
    private readonly string? _selectionKey;
    private readonly long _framesToJudge;
    private readonly double[] _channelEnergy;
    private readonly double[] _pairEnergy;
    private long _judgedFrames;
    private int[]? _selection;

    public MicrophoneChannelMixer(int channels, int sampleRate, string? selectionKey, WaveFormatEncoding encoding, int bitsPerSample)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(channels, 2);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        if (!IsSupportedSample(encoding, bitsPerSample))
        {
            throw new ArgumentException("The microphone sample format cannot be mixed.", nameof(bitsPerSample));
        }

        _channels = channels;
        _bytesPerSample = bitsPerSample / 8;
        _encoding = encoding;
        _selectionKey = selectionKey;
        _framesToJudge = Math.Max(1, sampleRate / 2);
        _channelEnergy = new double[channels];
        _pairEnergy = new double[channels * channels];
        if (selectionKey is not null && RememberedSelections.TryGetValue(selectionKey, out var remembered)
            && remembered.All(channel => channel < channels))
        {
            _selection = remembered;
        }
    }

    /// <summary>16-, 24- and 32-bit PCM and 32-bit float can be mixed.</summary>
    public static bool IsSupportedSample(WaveFormatEncoding encoding, int bitsPerSample) =>
        encoding == WaveFormatEncoding.Pcm && bitsPerSample is 16 or 24 or 32
        || encoding == WaveFormatEncoding.IeeeFloat && bitsPerSample == 32;

    /// <summary>True while every channel is averaged evenly.</summary>
    public bool IsPlainAverage => _selection is null || _selection.Length == _channels;

    /// <summary>Which channels the track is made from, for the user.</summary>
    public string Describe()
    {
        if (IsPlainAverage)
        {
            return $"an even mix of all {_channels} channels";
        }

        var names = _selection!.Select(channel => (channel + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        return names.Length == 1
            ? "channel " + names[0]
            : "channels " + string.Join(", ", names[..^1]) + " and " + names[^1];
    }

    /// <summary>
    /// Mixes <paramref name="frames"/> interleaved frames of <paramref name="client"/> into 16-bit
    /// mono samples in <paramref name="output"/>.
    /// </summary>
    public void Mix(byte[] client, int frames, byte[] output)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(output);
        int frameBytes = _channels * _bytesPerSample;
        if (frames < 0 || client.Length < (long)frames * frameBytes || output.Length < frames * 2L)
        {
            throw new ArgumentOutOfRangeException(nameof(frames));
        }

        if (_selection is null)
        {
            Judge(client, frames);
        }

        var selection = _selection;
        Span<double> samples = stackalloc double[_channels];
        for (int frame = 0; frame < frames; frame++)
        {
            ReadFrame(client, frame * frameBytes, samples);
            double sum = 0;
            int count;
            if (selection is null)
            {
                for (int channel = 0; channel < _channels; channel++) sum += samples[channel];
                count = _channels;
            }
            else
            {
                foreach (var channel in selection) sum += samples[channel];
                count = selection.Length;
            }

            var mono = Math.Clamp(sum / count, -1.0, 32767.0 / 32768.0);
            BinaryPrimitives.WriteInt16LittleEndian(output.AsSpan(frame * 2), (short)Math.Round(mono * 32768.0));
        }
    }

    /// <summary>Adds the block's energy to the running judgement and decides once enough audible sound was heard.</summary>
    private void Judge(byte[] client, int frames)
    {
        int frameBytes = _channels * _bytesPerSample;
        Span<double> samples = stackalloc double[_channels];
        var blockEnergy = 0.0;
        var channelEnergy = new double[_channels];
        var pairEnergy = new double[_channels * _channels];
        for (int frame = 0; frame < frames; frame++)
        {
            ReadFrame(client, frame * frameBytes, samples);
            for (int first = 0; first < _channels; first++)
            {
                channelEnergy[first] += samples[first] * samples[first];
                blockEnergy += samples[first] * samples[first];
                for (int second = first + 1; second < _channels; second++)
                {
                    var sum = samples[first] + samples[second];
                    pairEnergy[first * _channels + second] += sum * sum;
                }
            }
        }

        // Quiet blocks say nothing about the channels and are not counted.
        if (frames == 0 || Math.Sqrt(blockEnergy / ((long)frames * _channels)) < AudibleLevel)
        {
            return;
        }

        for (int index = 0; index < _channelEnergy.Length; index++) _channelEnergy[index] += channelEnergy[index];
        for (int index = 0; index < _pairEnergy.Length; index++) _pairEnergy[index] += pairEnergy[index];
        _judgedFrames += frames;
        if (_judgedFrames < _framesToJudge)
        {
            return;
        }

        _selection = Choose(_channelEnergy, _pairEnergy, _channels);
        if (_selectionKey is not null)
        {
            RememberedSelections[_selectionKey] = _selection;
        }
    }

    /// <summary>The channels to keep, from each channel's energy and each pair's summed energy.</summary>
    internal static int[] Choose(double[] channelEnergy, double[] pairEnergy, int channels)
    {
        var loudest = Enumerable.Range(0, channels).MaxBy(channel => channelEnergy[channel]);
        var loudestLevel = Math.Sqrt(channelEnergy[loudest]);
        var active = Enumerable.Range(0, channels)
            .Where(channel => Math.Sqrt(channelEnergy[channel]) >= loudestLevel * SilentChannelRatio)
            .ToArray();
        foreach (var first in active)
        {
            foreach (var second in active.Where(channel => channel > first))
            {
                // Two live channels whose sum is much quieter than each one carry the same sound
                // with opposite sign: averaging them would cancel the voice.
                var mean = (Math.Sqrt(channelEnergy[first]) + Math.Sqrt(channelEnergy[second])) / 2;
                if (Math.Sqrt(pairEnergy[first * channels + second]) / 2 < mean * CancellationRatio)
                {
                    return [loudest];
                }
            }
        }

        return active;
    }

    private void ReadFrame(byte[] client, int offset, Span<double> samples)
    {
        for (int channel = 0; channel < _channels; channel++)
        {
            var sample = client.AsSpan(offset + channel * _bytesPerSample, _bytesPerSample);
            samples[channel] = _encoding == WaveFormatEncoding.IeeeFloat
                ? BinaryPrimitives.ReadSingleLittleEndian(sample)
                : _bytesPerSample switch
                {
                    2 => BinaryPrimitives.ReadInt16LittleEndian(sample) / 32768.0,
                    3 => ((sample[2] << 24) | (sample[1] << 16) | (sample[0] << 8)) / 2147483648.0,
                    _ => BinaryPrimitives.ReadInt32LittleEndian(sample) / 2147483648.0,
                };
        }
    }
}
