using System.Runtime.InteropServices;

using Flashback.Core.Models;

using NAudio.Wave;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Bakes a capture's gain timeline into a whole 16-bit PCM wave (§7.14, §7.14.2): the live
/// gain is frozen in the bytes the moment it was written, so applying a volume change
/// afterwards means rewriting the file.
/// </summary>
internal static class PcmWaveGain
{
    private const int BufferBytes = 64 * 1024;

    /// <summary>
    /// Scales every sample by the timeline's gain, writing beside <paramref name="path" />
    /// and replacing it only once the copy is complete. A timeline with nothing to apply
    /// leaves the file alone.
    /// </summary>
    /// <returns>Whether the file was rewritten.</returns>
    public static bool ApplyInPlace(string path, IReadOnlyList<CaptureVolumeChange> changes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(changes);
        // A timeline that changes nothing leaves the file and its timestamps untouched.
        if (CaptureVolumeTimeline.IsUnity(changes)) return false;

        string directory = Path.GetDirectoryName(path)
                           ?? throw new ArgumentException("The audio path needs a parent folder.", nameof(path));
        // A unique name beside the original keeps the final move on the same volume and avoids
        // clashing with another rewrite.
        string written = Path.Combine(directory,
            $"{Path.GetFileNameWithoutExtension(path)}.level-{Guid.NewGuid():N}.wav");
        try
        {
            using (var reader = new WaveFileReader(path))
            {
                var format = reader.WaveFormat;
                // Everything capture writes and the muxer reads is 16-bit PCM; anything
                // else means the file is not one of ours to interpret.
                if (format.Encoding != WaveFormatEncoding.Pcm
                    || format.BitsPerSample != 16
                    || format.Channels <= 0)
                {
                    throw new InvalidDataException(Path.GetFileName(path) + " is not 16-bit PCM audio.");
                }

                using var writer = new WaveFileWriter(written, format);
                var processor = new Processor(writer, format, changes);

                // Rounded down to whole frames; e.g. BlockAlign 6 gives 65532 bytes.
                int blockAligned = BufferBytes - (BufferBytes % format.BlockAlign);
                var buffer = new byte[blockAligned];
                int read;
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // A trailing partial frame is dropped rather than split across reads.
                    read -= read % format.BlockAlign;
                    if (read == 0) break;
                    processor.Write(buffer.AsSpan(0, read));
                }
                processor.Finish();
            }

            // The original is replaced only after the writer is disposed and the copy is complete.
            File.Move(written, path, overwrite: true);
            return true;
        }
        catch
        {
            // A half-written copy must never be left where a later attach could find it.
            try { File.Delete(written); }
            catch (Exception ignored) when (ignored is IOException or UnauthorizedAccessException) { }
            // The original exception still reaches the caller after cleanup.
            throw;
        }
    }

    /// <summary>
    /// Scales, limits and re-chunks PCM one caller buffer at a time, carrying the partial
    /// frame and the limiter's tail across calls so chunking never changes the product
    /// (§7.14).
    /// </summary>
    private sealed class Processor
    {
        private readonly WaveFileWriter _writer;
        private readonly int _channels;
        private readonly CaptureVolumeTimeline _timeline;
        private readonly CaptureGainLimiter _limiter;
        private readonly double[] _frame;
        private readonly short[] _limited;
        private readonly byte[] _pending;
        private int _pendingBytes;
        private long _frameIndex;
        private double _gain;
        private long _gainConstantUntil;

        public Processor(WaveFileWriter writer, WaveFormat format, IReadOnlyList<CaptureVolumeChange> changes)
        {
            _writer = writer;
            _channels = format.Channels;
            _timeline = new CaptureVolumeTimeline(changes, format.SampleRate);
            _limiter = new CaptureGainLimiter(format.SampleRate, _channels);
            _frame = new double[_channels];
            _limited = new short[_channels];
            // Sized like the read buffer, a whole number of frames, so Emit never crosses its end.
            _pending = new byte[BufferBytes - (BufferBytes % format.BlockAlign)];
        }

        public void Write(ReadOnlySpan<byte> pcm)
        {
            // Assumes little-endian 16-bit samples matching the platform's short layout.
            var samples = MemoryMarshal.Cast<byte, short>(pcm);
            int frames = samples.Length / _channels;
            for (int frame = 0; frame < frames; frame++)
            {
                // The timeline answers piecewise: a long recording is thousands of
                // points and millions of frames, so the producer derives the gain
                // once per plateau rather than re-scanning per sample.
                if (_frameIndex >= _gainConstantUntil)
                {
                    // The gain is taken at the frame about to be produced, then held until
                    // ConstantUntil.
                    _gain = _timeline.GainAt(_frameIndex);
                    _gainConstantUntil = _timeline.ConstantUntil(_frameIndex);
                }
                _frameIndex++;
                int offset = frame * _channels;
                for (int channel = 0; channel < _channels; channel++)
                    _frame[channel] = samples[offset + channel] * _gain;

                // The limiter may hold frames back; it reports true each time a limited frame is
                // ready.
                if (_limiter.Push(_frame, _limited)) Emit();
            }
        }

        public void Finish()
        {
            while (_limiter.Flush(_limited)) Emit();
            if (_pendingBytes > 0)
            {
                _writer.Write(_pending, 0, _pendingBytes);
                _pendingBytes = 0;
            }
        }

        private void Emit()
        {
            var destination = MemoryMarshal.Cast<byte, short>(_pending.AsSpan(_pendingBytes, _channels * 2));
            _limited.AsSpan(0, _channels).CopyTo(destination);
            _pendingBytes += _channels * 2;
            if (_pendingBytes == _pending.Length)
            {
                _writer.Write(_pending, 0, _pendingBytes);
                _pendingBytes = 0;
            }
        }
    }
}
