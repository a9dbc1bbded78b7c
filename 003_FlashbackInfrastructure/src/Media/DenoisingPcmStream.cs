/*
 * Turns 16-bit little-endian mono samples written to it into denoised samples written to another
 * stream. Write pairs bytes into samples for Add, which holds the opening frames back until
 * StartCleaning warms the denoiser on them and then cleans them; later frames go straight through
 * ProcessFrame. The denoiser's output lags by DelaySamples, so ProcessFrame drops that lead, and
 * Complete must be called at the end to push zero frames until every input sample has come out. A
 * cleaned share below one blends each output sample with the original kept in a small ring.
 */
using System.Diagnostics;
using NAudio.Wave;

namespace Flashback.Infrastructure.Media;

/// Lets RNNoise listen to the opening first, then writes the cleaned microphone signal.
internal sealed class DenoisingPcmStream : Stream
{
    internal const int OpeningSamples = 24_000;
    private readonly Stream _destination;
    private readonly IMicrophoneFrameDenoiser _denoiser;
    private readonly float[] _input;
    private readonly float[] _output;
    private readonly byte[] _bytes;
    private readonly float _cleanedShare;
    private readonly float[]? _recorded;
    private readonly Action<DenoisingPcmStream>? _completedCallback;
    private readonly float[] _opening;
    private readonly float[] _frame;
    private int _openingFrames;
    private bool _started;
    private int _filled;
    private long _inputSamples;
    private long _processedSamples;
    private long _writtenSamples;
    private long _cleaningTicks;
    private bool _completed;
    /// <summary>
    /// Low byte of a sample split across two Write calls, or -1 when none is waiting.
    /// </summary>
    private int _pendingByte = -1;

    public DenoisingPcmStream(
        Stream destination,
        IMicrophoneFrameDenoiser denoiser,
        float cleanedShare = 1f,
        Action<DenoisingPcmStream>? completed = null)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(denoiser);
        if (denoiser.FrameSize <= 0 || denoiser.DelaySamples < 0)
        {
            throw new ArgumentException("The denoiser needs a frame size and a delay.", nameof(denoiser));
        }
        if (float.IsNaN(cleanedShare) || cleanedShare is < 0f or > 1f)
        {
            throw new ArgumentOutOfRangeException(
                nameof(cleanedShare),
                "The cleaned share is between zero and one.");
        }
        _destination = destination;
        _denoiser = denoiser;
        _input = new float[denoiser.FrameSize];
        _output = new float[denoiser.FrameSize];
        _bytes = new byte[denoiser.FrameSize * 2];
        _cleanedShare = cleanedShare;
        // The ring keeps the last DelaySamples + FrameSize inputs, just enough to find the
        // original behind every delayed output sample of the frame being processed; at a full
        // cleaned share nothing is blended, so there is no ring.
        _recorded = cleanedShare < 1f
            ? new float[denoiser.DelaySamples + denoiser.FrameSize]
            : null;
        _completedCallback = completed;
        // At least one frame, otherwise whole frames only: a 480-sample frame gives 24000 / 480 =
        // 50 frames, while a frame longer than 24,000 samples gives a single frame.
        _opening = new float[Math.Max(1, OpeningSamples / denoiser.FrameSize) * denoiser.FrameSize];
        _frame = new float[denoiser.FrameSize];
    }

    /// <summary>
    /// Write only decodes 16-bit mono samples, and the rate matches RnnoiseDenoiser.SampleRate.
    /// </summary>
    public static bool CanClean(WaveFormat format) =>
        format.Encoding == WaveFormatEncoding.Pcm &&
        format.BitsPerSample == 16 &&
        format.Channels == 1 &&
        format.SampleRate == 48_000;

    public long SamplesWritten => _writtenSamples;
    public float CleanedShare => _cleanedShare;
    /// <summary>
    /// Stopwatch ticks spent inside the denoiser, warm-up included, turned into a TimeSpan.
    /// </summary>
    public TimeSpan CleaningTime => Stopwatch.GetElapsedTime(0, _cleaningTicks);

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => !_completed;
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        ValidateBufferArguments(buffer, offset, count);
        Write(buffer.AsSpan(offset, count));
    }

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        if (_completed)
        {
            throw new InvalidOperationException("The cleaned track is already complete.");
        }
        var index = 0;
        // A byte left from the previous call is the low half of the next sample, so it pairs with
        // this buffer's first byte.
        if (_pendingByte >= 0 && buffer.Length > 0)
        {
            Add((short)(_pendingByte | (buffer[0] << 8)));
            _pendingByte = -1;
            index = 1;
        }
        while (index + 1 < buffer.Length)
        {
            Add((short)(buffer[index] | (buffer[index + 1] << 8)));
            index += 2;
        }
        // An odd trailing byte waits for the next call, or makes Complete throw if none comes.
        if (index < buffer.Length)
        {
            _pendingByte = buffer[index];
        }
    }

    public void Complete()
    {
        if (_completed)
        {
            return;
        }
        if (_pendingByte >= 0)
        {
            throw new InvalidDataException("The microphone track ended inside a sample.");
        }
        // A track shorter than the opening is still cleaned.
        if (!_started)
        {
            StartCleaning();
        }
        // Zero-padded frames flush the delayed output; the first pass also carries any partial
        // frame, and padding never counts as input. With a 960 delay, 480-sample frames and 1,000
        // inputs, the two opening frames write nothing, then three padded frames write 480, 480
        // and 40 samples.
        while (_writtenSamples < _inputSamples)
        {
            Array.Clear(_input, _filled, _input.Length - _filled);
            _filled = 0;
            ProcessFrame(_input);
        }
        _completed = true;
        if (_writtenSamples != _inputSamples)
        {
            throw new InvalidDataException("The cleaned microphone track does not match the recorded one.");
        }
        // The callback runs only after every sample has been written.
        _completedCallback?.Invoke(this);
    }

    /// <summary>
    /// Only what ProcessFrame already wrote can be flushed; samples held in the opening, a partial
    /// frame or the delay stay until Complete.
    /// </summary>
    public override void Flush() => _destination.Flush();
    public override int Read(byte[] buffer, int offset, int count) =>
        throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The stream owns the denoiser and disposes it; the destination is left to the caller.
            _denoiser.Dispose();
        }
        base.Dispose(disposing);
    }

    private void Add(short sample)
    {
        _input[_filled++] = sample;
        _inputSamples++;
        if (_filled < _input.Length)
        {
            return;
        }
        _filled = 0;
        if (_started)
        {
            ProcessFrame(_input);
            return;
        }
        // During the opening each full frame is stored in _opening instead of being cleaned.
        Array.Copy(_input, 0, _opening, _openingFrames * _input.Length, _input.Length);
        _openingFrames++;
        if (_openingFrames * _input.Length == _opening.Length)
        {
            StartCleaning();
        }
    }

    private void StartCleaning()
    {
        _started = true;
        var size = _frame.Length;
        // The opening is fed backwards first, so the denoiser already knows the noise at the first sample.
        var warmup = Stopwatch.GetTimestamp();
        for (var frame = _openingFrames - 1; frame >= 0; frame--)
        {
            for (var i = 0; i < size; i++)
            {
                _frame[i] = _opening[(frame * size) + size - 1 - i];
            }
            _denoiser.Process(_output, _frame);
        }
        _cleaningTicks += Stopwatch.GetTimestamp() - warmup;

        // After the warm-up the same frames are cleaned forwards and written, and the denoiser
        // state carries on into the frames that follow.
        for (var frame = 0; frame < _openingFrames; frame++)
        {
            Array.Copy(_opening, frame * size, _frame, 0, size);
            ProcessFrame(_frame);
        }
    }

    private void ProcessFrame(float[] frame)
    {
        if (_recorded is { } recorded)
        {
            // Each input goes into the ring at its absolute sample number modulo the ring length,
            // so it can be found again the same way.
            var write = (int)(_processedSamples % recorded.Length);
            for (var i = 0; i < frame.Length; i++)
            {
                recorded[write] = frame[i];
                write = write + 1 == recorded.Length ? 0 : write + 1;
            }
        }
        var before = Stopwatch.GetTimestamp();
        _denoiser.Process(_output, frame);
        _cleaningTicks += Stopwatch.GetTimestamp() - before;
        var delay = _denoiser.DelaySamples;
        var written = 0;
        for (var i = 0; i < _output.Length; i++)
        {
            // Output index i belongs to the input DelaySamples earlier: with a 960 delay and
            // 480-sample frames, the first two frames write nothing and the third writes inputs 0
            // to 479.
            var sourceSample = _processedSamples + i - delay;
            // The first samples out only cover the denoiser's delay.
            if (sourceSample < 0)
            {
                continue;
            }
            // Output beyond the real input comes from padding and is dropped.
            if (sourceSample >= _inputSamples)
            {
                break;
            }
            var cleaned = _output[i];
            if (_recorded is { } heard)
            {
                var original = heard[(int)(sourceSample % heard.Length)];
                // The share moves the value from the original towards the cleaned one: share 0.25,
                // original 1000 and cleaned 200 give 1000 + 0.25 × (200 − 1000) = 800, and a share
                // of zero keeps the original exactly.
                cleaned = _cleanedShare <= 0f ? original : original + (_cleanedShare * (cleaned - original));
            }
            // Values stay on the 16-bit scale, so they are rounded and clamped: 40000.4 becomes
            // 32767.
            var converted = (short)Math.Clamp((int)MathF.Round(cleaned), short.MinValue, short.MaxValue);
            _bytes[written * 2] = (byte)converted;
            _bytes[(written * 2) + 1] = (byte)(converted >> 8);
            written++;
        }
        // The processed count always advances by a whole frame, even when fewer samples were
        // written.
        _processedSamples += _output.Length;
        if (written > 0)
        {
            _destination.Write(_bytes, 0, written * 2);
            _writtenSamples += written;
        }
    }
}
