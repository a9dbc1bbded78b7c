namespace Flashback.Core.Models;

public sealed record CapturePerformanceSnapshot(
    int TargetFramesPerSecond,
    double EffectiveFramesPerSecond,
    bool IsStruggling,
    string? Warning = null);

/// <summary>
/// Tracks whether the encoder is sustaining the target frame rate. The value is smoothed so one
/// capture callback spike does not cause a warning, while sustained slow output is still reported.
/// </summary>
public sealed class CapturePerformanceTracker
{
    private const double StrugglingRatio = 0.85;
    private const double RecoveredRatio = 0.93;
    private const int RequiredConsecutiveSamples = 3;

    private readonly int _targetFramesPerSecond;
    private readonly bool _encodesH264;
    private readonly int _outputHeight;
    private int _slowSamples;
    private int _healthySamples;
    private bool _isStruggling;
    private double? _smoothedFramesPerSecond;

    public CapturePerformanceTracker(
        int targetFramesPerSecond,
        bool encodesH264 = false,
        int outputHeight = 0)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetFramesPerSecond);
        _targetFramesPerSecond = targetFramesPerSecond;
        _encodesH264 = encodesH264;
        _outputHeight = outputHeight;
    }

    public CapturePerformanceSnapshot AddSample(long encodedFrames, TimeSpan elapsed)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(encodedFrames);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(elapsed, TimeSpan.Zero);

        var measuredFramesPerSecond = encodedFrames / elapsed.TotalSeconds;
        // Exponential smoothing with weight 0.45 on the newest sample: from 60 FPS, a 30 FPS
        // reading gives 60 * 0.55 + 30 * 0.45 = 46.5.
        _smoothedFramesPerSecond = _smoothedFramesPerSecond is null
            ? measuredFramesPerSecond
            : _smoothedFramesPerSecond.Value * 0.55 + measuredFramesPerSecond * 0.45;

        var ratio = _smoothedFramesPerSecond.Value / _targetFramesPerSecond;
        // Slow below 85% and healthy at 93% or more of target, so a 60 FPS target needs under 51
        // to count as slow and at least 55.8 to recover.
        if (ratio < StrugglingRatio)
        {
            _slowSamples++;
            _healthySamples = 0;
            // The struggling flag flips only after three consecutive samples on the same side, so
            // a single spike changes neither state.
            if (_slowSamples >= RequiredConsecutiveSamples)
            {
                _isStruggling = true;
            }
        }
        else if (ratio >= RecoveredRatio)
        {
            _healthySamples++;
            _slowSamples = 0;
            if (_healthySamples >= RequiredConsecutiveSamples)
            {
                _isStruggling = false;
            }
        }
        else
        {
            // A mixed sample resets both streaks so noisy boundary measurements do not flip-flop.
            _slowSamples = 0;
            _healthySamples = 0;
        }

        var effective = Math.Max(0, _smoothedFramesPerSecond.Value);
        return new CapturePerformanceSnapshot(
            _targetFramesPerSecond,
            effective,
            _isStruggling,
            _isStruggling ? BuildWarning(effective) : null);
    }

    public void Reset()
    {
        _slowSamples = 0;
        _healthySamples = 0;
        _isStruggling = false;
        _smoothedFramesPerSecond = null;
    }

    private string BuildWarning(double effectiveFramesPerSecond)
    {
        // An output height of zero means unknown, so only a frame rate above 120 marks H.264 load
        // in that case.
        var highH264Load = _encodesH264 && (_outputHeight >= 2160 || _targetFramesPerSecond > 120);
        var action = _targetFramesPerSecond switch
        {
            > 120 when highH264Load => "Try 120 FPS first, a lower resolution, or HEVC or AV1 in Settings.",
            > 120 => "Try 120 FPS first, or lower the resolution.",
            > 60 when highH264Load => "Try 60 FPS, a lower resolution, or HEVC or AV1 in Settings.",
            > 60 => "Try 60 FPS, or lower the resolution.",
            _ when highH264Load => "Lower the frame rate or resolution, or try HEVC or AV1 in Settings.",
            _ => "Lower the frame rate or resolution.",
        };

        // The effective rate is rounded to a whole number for display, so 46.5 shows as 46 or 47.
        return $"Flashback is sustaining about {effectiveFramesPerSecond:0} of {_targetFramesPerSecond} FPS. " +
            $"{action} Your current clip may look hitchy.";
    }
}

/// <summary>
/// Represents the capture loudness setting as a percentage. 100% is unity gain,
/// lower values reduce the signal, and higher values boost it up to a safety ceiling.
/// </summary>
public static class CaptureVolume
{
    public const int MinimumPercent = 0;
    public const int MaximumPercent = 200;
    public const int DefaultPercent = 100;

    public static bool IsValidPercent(int percent) => percent is >= MinimumPercent and <= MaximumPercent;

    public static int ClampPercent(int percent) => Math.Clamp(percent, MinimumPercent, MaximumPercent);

    public static float ToGain(int percent)
    {
        // Out-of-range percentages are clamped first, so the gain is always between 0 and 2.
        return ClampPercent(percent) / 100.0f;
    }
}

/// <summary>
/// A peak limiter for boosted loopback audio. Samples are delayed by one short lookahead window,
/// so the required attenuation is known before the louder sample is emitted. The gain envelope eases
/// back to unity after peaks.
/// </summary>
public sealed class CaptureGainLimiter
{
    public const double FullScale = 32_767.0;
    public const double LookaheadMilliseconds = 5.0;
    public const double ReleaseMilliseconds = 50.0;

    private readonly int _channels;
    private readonly int _window;
    private readonly double[] _samples;
    private readonly double[] _required;
    private readonly double[] _held;
    private readonly long[] _minimumFrames;
    private readonly int[] _minimumSlots;
    private readonly double _releasePerFrame;
    private int _minimumHead;
    private int _minimumCount;
    private int _nextSlot;
    private int _heldBelowUnity;
    private double _heldSum;
    private double _envelope = 1;
    private long _pushed;
    private long _realFrames;
    private long _emitted;

    public CaptureGainLimiter(int sampleRate, int channels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        _channels = channels;
        // The window holds the lookahead plus the frame being emitted, so at 48000 Hz it is 240 +
        // 1 = 241 frames and Lookahead reports 240.
        _window = Math.Max(1, (int)Math.Round(sampleRate * LookaheadMilliseconds / 1000.0)) + 1;
        _samples = new double[_window * channels];
        _required = new double[_window];
        _held = new double[_window];
        Array.Fill(_held, 1.0);
        _heldSum = _window;
        _minimumFrames = new long[_window];
        _minimumSlots = new int[_window];
        // Per-frame fraction of the remaining gap to unity that the envelope recovers, giving a 50
        // ms time constant; at 48000 Hz this is 1 - e^(-1/2400), about 0.000417.
        _releasePerFrame = 1 - Math.Exp(-1000.0 / (ReleaseMilliseconds * sampleRate));
    }

    public int Lookahead => _window - 1;

    public double Reduction => _envelope;

    public bool Limited { get; private set; }

    /// <summary>
    /// Accepts one real source frame and emits the frame from Lookahead frames earlier.
    /// The first Lookahead calls therefore return false.
    /// </summary>
    public bool Push(ReadOnlySpan<double> frame, Span<short> output)
    {
        if (frame.Length != _channels || output.Length < _channels)
        {
            throw new ArgumentException("A frame needs one sample for each channel.");
        }

        _realFrames++;
        return PushCore(frame, output);
    }

    /// <summary>
    /// Pushes silent frames until the next delayed frame is released.
    /// Returns false when nothing remains.
    /// </summary>
    public bool Flush(Span<short> output)
    {
        // Only frames that came from Push count, so padding silence is never emitted once every
        // real frame has left.
        if (_emitted >= _realFrames)
        {
            return false;
        }

        Span<double> silence = stackalloc double[_channels];
        silence.Clear();
        // Silence needs no attenuation, so each silent push only advances the delay line until a
        // buffered real frame comes out.
        while (!PushCore(silence, output))
        {
        }

        return true;
    }

    private bool PushCore(ReadOnlySpan<double> frame, Span<short> output)
    {
        var frameNumber = _pushed++;
        var producerSlot = _nextSlot;
        _nextSlot = (_nextSlot + 1) % _window;

        var peak = 0.0;
        for (var index = 0; index < _channels; index++)
        {
            _samples[producerSlot * _channels + index] = frame[index];
            peak = Math.Max(peak, Math.Abs(frame[index]));
        }

        // Peaks up to 32768 still fit after rounding and clamping, so only louder peaks get a gain
        // below one, such as 32767 / 65534 = 0.5 for a doubled full-scale sample.
        var required = peak > 32_768.0 ? FullScale / peak : 1.0;
        if (required < 1)
        {
            Limited = true;
        }
        else if (_heldBelowUnity == 0 && _envelope == 1)
        {
            // Common boost-off case: once the delayed audio has drained, pass samples through directly.
            _required[producerSlot] = 1;
            _minimumHead = 0;
            _minimumCount = 1;
            _minimumFrames[0] = frameNumber;
            _minimumSlots[0] = producerSlot;
            if (frameNumber < _window - 1)
            {
                return false;
            }

            // After the advance, _nextSlot points at the oldest slot, which holds the frame pushed
            // Lookahead frames earlier.
            var centre = _nextSlot * _channels;
            for (var index = 0; index < _channels; index++)
            {
                output[index] = (short)Math.Clamp(
                    Math.Round(_samples[centre + index], MidpointRounding.AwayFromZero),
                    short.MinValue,
                    FullScale);
            }

            _emitted++;
            return true;
        }

        // A frame leaves the sliding minimum once it is a full window old, so the held value
        // covers exactly the frames still buffered.
        var expiredFrame = frameNumber - _window;
        while (_minimumCount > 0 && _minimumFrames[_minimumHead] <= expiredFrame)
        {
            _minimumHead = (_minimumHead + 1) % _window;
            _minimumCount--;
        }

        _required[producerSlot] = required;
        // Monotonic queue: entries whose requirement is not lower than the new one can never be
        // the minimum again, so the head always holds the window's strongest attenuation.
        while (_minimumCount > 0)
        {
            var tail = _minimumHead + _minimumCount - 1;
            if (tail >= _window)
            {
                tail -= _window;
            }

            if (_required[_minimumSlots[tail]] < required)
            {
                break;
            }

            _minimumCount--;
        }

        var insert = _minimumHead + _minimumCount;
        if (insert >= _window)
        {
            insert -= _window;
        }

        _minimumFrames[insert] = frameNumber;
        _minimumSlots[insert] = producerSlot;
        _minimumCount++;

        var heldRequired = _required[_minimumSlots[_minimumHead]];
        var previousHeld = _held[producerSlot];
        // The running sum of held requirements makes the average over the window available without
        // rescanning it.
        _heldSum += heldRequired - previousHeld;
        _held[producerSlot] = heldRequired;
        if (previousHeld < 1)
        {
            _heldBelowUnity--;
        }

        if (heldRequired < 1)
        {
            _heldBelowUnity++;
        }

        if (_heldBelowUnity == 0)
        {
            // Re-anchoring the sum when every held value is unity stops floating-point drift from
            // piling up across long limited stretches.
            _heldSum = _window;
        }

        if (frameNumber - (_window - 1) < 0)
        {
            return false;
        }

        // Averaging the held minima lets the gain fall smoothly across the lookahead before a peak
        // rather than dropping in one frame.
        var instantGain = Math.Min(1.0, _heldSum / _window);
        var releasedGain = _envelope + (1 - _envelope) * _releasePerFrame;
        // Once the remaining reduction would move full scale by less than half a step, the
        // envelope snaps to unity so the pass-through path can resume.
        if ((1 - releasedGain) * FullScale < 0.5)
        {
            releasedGain = 1;
        }

        // The lower of attack and release wins, so a new peak always overrides a recovery still in
        // progress.
        _envelope = Math.Min(instantGain, releasedGain);

        var consumerSlot = _nextSlot;
        for (var index = 0; index < _channels; index++)
        {
            var value = _samples[consumerSlot * _channels + index];
            if (_envelope != 1)
            {
                value *= _envelope;
            }

            output[index] = (short)Math.Clamp(
                Math.Round(value, MidpointRounding.AwayFromZero),
                short.MinValue,
                FullScale);
        }

        _emitted++;
        return true;
    }
}

/// <summary>
/// Applies the stable frame-indexed volume timeline without audible stair-step changes.
/// The gain changes over roughly ten milliseconds from the start frame of the change.
/// </summary>
public sealed class CaptureVolumeTimeline
{
    public const double RampMilliseconds = 10.0;

    private readonly CaptureVolumeChange[] _changes;
    private readonly long _rampFrames;
    private int _next;
    private double _gain;
    private double _target;
    private double _step;

    public CaptureVolumeTimeline(IReadOnlyList<CaptureVolumeChange> changes, int sampleRate)
    {
        ArgumentNullException.ThrowIfNull(changes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);

        // Sorting by frame lets GainAt consume changes with one forward cursor; changes on the
        // same frame keep their input order, so the later one wins.
        _changes = [.. changes.OrderBy(change => change.Frame)];
        _rampFrames = Math.Max(1L, (long)Math.Round(sampleRate * RampMilliseconds / 1000.0));
        _gain = _changes.Length == 0 ? 1 : CaptureVolume.ToGain(_changes[0].Percent);
        _target = _gain;
        _next = _changes.Length == 0 ? 0 : 1;

        // A change stamped at or before the start replaces the initial value immediately, without a ramp.
        while (_next < _changes.Length && _changes[_next].Frame <= 0)
        {
            _gain = _target = CaptureVolume.ToGain(_changes[_next].Percent);
            _next++;
        }
    }

    public static bool IsUnity(IReadOnlyList<CaptureVolumeChange>? changes)
        => changes?.All(change => CaptureVolume.ClampPercent(change.Percent) == 100) ?? true;

    /// <summary>
    /// Returns the gain for one recorded audio frame and advances the smooth transition state.
    /// Frames must be presented in order and may be skipped only if the caller still applies each
    /// returned gain or checks ConstantUntil before using its constant-multiplier fast path.
    /// </summary>
    public double GainAt(long frame)
    {
        while (_next < _changes.Length && _changes[_next].Frame <= frame)
        {
            _target = CaptureVolume.ToGain(_changes[_next].Percent);
            // The ramp always takes _rampFrames frames whatever the distance, so at 48000 Hz
            // moving from 1.0 to 0.5 steps about 0.00104 per frame over 480 frames.
            _step = (_target - _gain) / _rampFrames;
            _next++;
        }

        if (_gain != _target)
        {
            _gain += _step;
            // Overshoot is clamped to the target, and a zero step ends the ramp at once.
            if (_step > 0 && _gain >= _target || _step < 0 && _gain <= _target || _step == 0)
            {
                _gain = _target;
            }
        }

        return _gain;
    }

    /// <summary>
    /// A gain remains constant from a frame until the current ramp ends or the next settings
    /// change stamp begins. MaxValue means no later change is scheduled.
    /// </summary>
    public long ConstantUntil(long frame)
    {
        if (_gain != _target)
        {
            // While a ramp is running each frame gets a different gain, so no range longer than
            // one frame is constant.
            return frame + 1;
        }

        return _next >= _changes.Length ? long.MaxValue : Math.Max(frame + 1, _changes[_next].Frame);
    }
}
