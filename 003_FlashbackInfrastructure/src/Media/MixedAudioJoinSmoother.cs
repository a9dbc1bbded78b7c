/*
 * Wraps a destination stream as a write-only filter that forwards most bytes unchanged. Bytes near
 * each join are copied into a per-join window buffer, faded in place once the window is full, and
 * then written on. Joins are given as frame positions, and `_nextJoin` walks them in order as the
 * byte counter `_position` advances. Passed-through bytes and released windows never interleave,
 * so the destination sees the bytes in their original order. `Complete` or `CompleteAsync` must
 * follow the last write so that a window cut short at the end of the stream is still smoothed and
 * forwarded; after that, writes throw `ObjectDisposedException`.
 */
using System.Buffers;
using System.Runtime.InteropServices;

namespace Flashback.Infrastructure.Media;

// Smooths the joins between consecutive parts of a mixed 32-bit float PCM
// stream. A window of frames around each join is held back. If a near-silent
// hole starts at the join, the audio before the join gets a short cosine
// fade-out. If the hole ends within the maximum hole length, the audio after
// it gets a cosine fade-in. A window never reaches into the fade-out region
// of the next join.
internal sealed class MixedAudioJoinSmoother : Stream
{
    /// <summary>
    /// `JoinFadeShape.For` turns these lengths into whole frames, each at least one; at 48 kHz that
    /// gives a 96-frame fade-out, a 48-frame fade-in, and holes of 96 to 960 frames.
    /// </summary>
    internal static readonly TimeSpan FadeOutLength = TimeSpan.FromMilliseconds(2);
    internal static readonly TimeSpan FadeInLength = TimeSpan.FromMilliseconds(1);
    internal static readonly TimeSpan MinimumHoleLength = TimeSpan.FromMilliseconds(2);
    internal static readonly TimeSpan MaximumHoleLength = TimeSpan.FromMilliseconds(20);

    /// <summary>
    /// A frame is silent only when every channel's absolute sample is at or below this value; a NaN
    /// sample fails the comparison, so its frame counts as sound.
    /// </summary>
    internal const float NearSilence = 0.0001f;

    private readonly Stream _destination;
    private readonly int _channels;
    private readonly int _frameBytes;
    private readonly long[] _joinFrames;
    private readonly JoinFadeShape _shape;
    /// <summary>
    /// Index of the next join whose window has not been opened yet.
    /// </summary>
    private int _nextJoin;
    /// <summary>
    /// Byte count consumed from callers so far, including bytes still held in the window.
    /// </summary>
    private long _position;
    private byte[]? _window;
    private int _windowFilled;
    /// <summary>
    /// Frame offset of the current window's join, counted from the window's first frame.
    /// </summary>
    private int _windowJoinFrame;
    private bool _completed;

    public MixedAudioJoinSmoother(
        Stream destination,
        int sampleRate,
        int channels,
        IReadOnlyList<long> joinFrames)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(joinFrames);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(sampleRate, 0);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(channels, 0);

        _destination = destination;
        _channels = channels;
        _frameBytes = channels * sizeof(float);
        _shape = JoinFadeShape.For(sampleRate);
        // Joins must be positive and strictly increasing, because windows are opened one after
        // another in this order.
        _joinFrames = joinFrames.ToArray();
        for (var i = 0; i < _joinFrames.Length; i++)
        {
            if (_joinFrames[i] <= 0 || (i > 0 && _joinFrames[i] <= _joinFrames[i - 1]))
            {
                throw new ArgumentException(
                    "Join positions must be positive and increasing.",
                    nameof(joinFrames));
            }
        }
    }

    public int SmoothedJoins { get; private set; }

    /// <summary>
    /// Running sums of part lengths give the joins, leaving out the end of the last part. Sums that
    /// are not positive or not increasing, such as those caused by zero-length parts, are dropped
    /// so the constructor will accept the result; for example, parts of 100, 0, 50 and 70 frames
    /// give [100, 150].
    /// </summary>
    internal static long[] JoinFrames(IReadOnlyList<FfmpegClipExporter.MixedAudioPart> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        var joins = new List<long>(Math.Max(0, parts.Count - 1));
        long start = 0;
        for (var i = 0; i < parts.Count - 1; i++)
        {
            start += parts[i].Frames;
            if (start <= 0 || (joins.Count > 0 && start <= joins[^1]))
            {
                continue;
            }
            joins.Add(start);
        }

        return joins.ToArray();
    }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => !_completed;
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count)
        => throw new NotSupportedException();

    public override long Seek(long offset, SeekOrigin origin)
        => throw new NotSupportedException();

    public override void SetLength(long value)
        => throw new NotSupportedException();

    public override void Flush()
        => _destination.Flush();

    public override Task FlushAsync(CancellationToken cancellationToken)
        => _destination.FlushAsync(cancellationToken);

    public override void Write(byte[] buffer, int offset, int count)
        => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(_completed, this);
        while (!buffer.IsEmpty)
        {
            // Each step either passes bytes straight through or consumes them into the window, and
            // in the second case may hand back the finished window.
            var step = Step(buffer);
            if (step.PassThrough > 0)
            {
                _destination.Write(buffer[..step.PassThrough]);
                buffer = buffer[step.PassThrough..];
                continue;
            }

            buffer = buffer[step.Buffered..];
            if (step.Released is { } released)
            {
                _destination.Write(released.Span);
            }
        }
    }

    public override Task WriteAsync(
        byte[] buffer,
        int offset,
        int count,
        CancellationToken cancellationToken)
        => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override async ValueTask WriteAsync(
        ReadOnlyMemory<byte> buffer,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_completed, this);
        while (!buffer.IsEmpty)
        {
            var step = Step(buffer.Span);
            if (step.PassThrough > 0)
            {
                await _destination.WriteAsync(
                    buffer[..step.PassThrough],
                    cancellationToken).ConfigureAwait(false);
                buffer = buffer[step.PassThrough..];
                continue;
            }

            buffer = buffer[step.Buffered..];
            if (step.Released is { } released)
            {
                await _destination.WriteAsync(released, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Safe to call more than once; only the first call flushes a partially filled window.
    /// </summary>
    public async Task CompleteAsync(CancellationToken cancellationToken)
    {
        if (_completed)
        {
            return;
        }

        _completed = true;
        if (TakePartialWindow() is { } released)
        {
            await _destination
                .WriteAsync(released, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public void Complete()
    {
        if (_completed)
        {
            return;
        }

        _completed = true;
        if (TakePartialWindow() is { } released)
        {
            _destination.Write(released.Span);
        }
    }

    /// <summary>
    /// With no window open, bytes pass through up to the next window's start; the `Math.Min` with
    /// the buffer length keeps the count within int range even when that start is `long.MaxValue`.
    /// </summary>
    private WriteStep Step(ReadOnlySpan<byte> buffer)
    {
        if (_window is null)
        {
            var start = NextWindowStart();
            if (_position < start)
            {
                var passThrough = checked((int)Math.Min(buffer.Length, start - _position));
                _position += passThrough;
                return new WriteStep(passThrough, 0, null);
            }

            OpenWindow();
        }

        var window = _window!;
        var copied = Math.Min(buffer.Length, window.Length - _windowFilled);
        buffer[..copied].CopyTo(window.AsSpan(_windowFilled));
        _windowFilled += copied;
        _position += copied;
        // The window is released as soon as its last byte arrives, so its fade is computed only
        // when all of its frames are present.
        return _windowFilled == window.Length ? new WriteStep(0, copied, ReleaseWindow(window.Length)) : new WriteStep(0, copied, null);
    }

    /// <summary>
    /// Returns the byte offset where the next join's window opens, which is `FadeOutFrames` before
    /// the join but never behind the current position. For example, with a join at frame 1000, a
    /// 96-frame fade-out and stereo (8 bytes per frame), the window opens at byte 7232.
    /// </summary>
    private long NextWindowStart()
    {
        if (_nextJoin >= _joinFrames.Length)
        {
            return long.MaxValue;
        }

        var start = Math.Max(0, _joinFrames[_nextJoin] - _shape.FadeOutFrames) * _frameBytes;
        return Math.Max(_position, start);
    }

    /// <summary>
    /// The window runs from the current frame to the join plus the maximum hole plus the fade-in,
    /// so a hole of allowed length and its fade-in both fit. It is capped at the next join's
    /// fade-out start but always holds at least one frame past the join. Example: a join at 1000
    /// gives an end of 2008 at 48 kHz, or 1404 if the next join is at 1500.
    /// </summary>
    private void OpenWindow()
    {
        var join = _joinFrames[_nextJoin];
        var start = _position / _frameBytes;
        var end = join + _shape.MaximumHoleFrames + _shape.FadeInFrames;
        if (_nextJoin + 1 < _joinFrames.Length)
        {
            end = Math.Min(
                end,
                Math.Max(join + 1, _joinFrames[_nextJoin + 1] - _shape.FadeOutFrames));
        }

        _windowJoinFrame = checked((int)(join - start));
        _window = new byte[checked((int)(end - start) * _frameBytes)];
        _windowFilled = 0;
        _nextJoin++;
    }

    /// <summary>
    /// Only the whole-frame prefix is smoothed, so a trailing partial frame left by an early
    /// `Complete` stays untouched. Clearing `_window` makes the next `Step` look for the following
    /// join.
    /// </summary>
    private ReadOnlyMemory<byte> ReleaseWindow(int bytes)
    {
        var window = _window!;
        var aligned = bytes - (bytes % _frameBytes);
        var samples = MemoryMarshal.Cast<byte, float>(window.AsSpan(0, aligned));
        var result = SmoothJoin(samples, _channels, _windowJoinFrame, _shape);
        if (result.Faded)
        {
            SmoothedJoins++;
        }

        _window = null;
        _windowFilled = 0;
        return window.AsMemory(0, bytes);
    }

    private ReadOnlyMemory<byte>? TakePartialWindow()
    {
        if (_window is null)
        {
            return null;
        }

        if (_windowFilled == 0)
        {
            _window = null;
            return null;
        }

        return ReleaseWindow(_windowFilled);
    }

    /// <summary>
    /// Counts silent frames starting at the join. A hole shorter than `MinimumHoleFrames` is
    /// ignored, unless the window ends first and every remaining frame is silent; for instance, 50
    /// silent frames out of 50 available still qualify.
    /// </summary>
    internal static JoinSmoothing SmoothJoin(
        Span<float> samples,
        int channels,
        int joinFrame,
        JoinFadeShape shape)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(channels, 0);
        var frames = samples.Length / channels;
        if (joinFrame <= 0 || joinFrame >= frames)
        {
            return default;
        }

        var available = frames - joinFrame;
        var hole = 0;
        while (hole < available
            && IsNearSilent(samples.Slice((joinFrame + hole) * channels, channels)))
        {
            hole++;
        }
        if (hole < Math.Min(shape.MinimumHoleFrames, available))
        {
            return new JoinSmoothing(false, hole, false);
        }

        // The fade-out is shortened when the window starts less than `FadeOutFrames` before the
        // join.
        var out_ = Math.Min(shape.FadeOutFrames, joinFrame);
        for (var i = 0; i < out_; i++)
        {
            // Sampling at i+0.5 keeps the gain strictly between 0 and 1; with two frames the gains
            // are about 0.854 and 0.146.
            var gain = (float)(0.5 * (1.0 + Math.Cos(Math.PI * (i + 0.5) / out_)));
            Scale(samples.Slice((joinFrame - out_ + i) * channels, channels), gain);
        }

        // A fade-in is applied only when sound resumes inside the window after a hole no longer
        // than the maximum; audio after a longer hole keeps its level.
        var in_ = hole < available && hole <= shape.MaximumHoleFrames;
        if (in_)
        {
            // The fade-in is shortened when the window ends before `FadeInFrames` frames of sound.
            var inFrames = Math.Min(shape.FadeInFrames, available - hole);
            for (var i = 0; i < inFrames; i++)
            {
                var gain = (float)(0.5 * (1.0 - Math.Cos(Math.PI * (i + 0.5) / inFrames)));
                Scale(samples.Slice((joinFrame + hole + i) * channels, channels), gain);
            }
        }

        return new JoinSmoothing(true, hole, in_);
    }

    private static bool IsNearSilent(ReadOnlySpan<float> frame)
    {
        foreach (var sample in frame)
        {
            if (!(MathF.Abs(sample) <= NearSilence))
            {
                return false;
            }
        }

        return true;
    }

    private static void Scale(Span<float> frame, float gain)
    {
        for (var i = 0; i < frame.Length; i++)
        {
            frame[i] *= gain;
        }
    }

    internal readonly record struct JoinFadeShape(
        int FadeOutFrames,
        int FadeInFrames,
        int MinimumHoleFrames,
        int MaximumHoleFrames)
    {
        public static JoinFadeShape For(int sampleRate)
            => new(
                Frames(FadeOutLength, sampleRate),
                Frames(FadeInLength, sampleRate),
                Frames(MinimumHoleLength, sampleRate),
                Frames(MaximumHoleLength, sampleRate));

        /// <summary>
        /// Rounds to the nearest frame with a floor of one, so very low rates still get a one-frame
        /// fade.
        /// </summary>
        private static int Frames(TimeSpan length, int sampleRate)
            => Math.Max(1, (int)Math.Round(length.TotalSeconds * sampleRate));
    }

    /// <summary>
    /// `HoleFrames` is the silent run counted from the join; the default value means the join fell
    /// outside the window's frames.
    /// </summary>
    internal readonly record struct JoinSmoothing(
        bool Faded,
        int HoleFrames,
        bool FadedIn);

    /// <summary>
    /// `PassThrough` and `Buffered` are never both nonzero; `Released` is set only when a window
    /// has just filled.
    /// </summary>
    private readonly record struct WriteStep(
        int PassThrough,
        int Buffered,
        ReadOnlyMemory<byte>? Released);
}
