namespace Flashback.Infrastructure.Media;

/// <summary>
/// Situation S9 as one decision: the graphics card is there and works, but another application holds most of it.
/// A sustained shortfall of the encoded frame rate against the requested rate is the first sign; a load measurement
/// in which other applications take a large share confirms it, and the fallback then moves encoding to the CPU until
/// a later check finds the card free again.
/// </summary>
internal sealed class EncoderSaturationWatch
{
    /// <summary>
    /// How long the CPU encoder keeps going after a confirmed saturation before the hardware is checked again; every
    /// return to the hardware that saturated again quickly doubles it, up to <see cref="MaximumCheckDelay"/>.
    /// </summary>
    internal static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(5);

    internal static readonly TimeSpan MaximumCheckDelay = TimeSpan.FromMinutes(40);

    /// <summary>
    /// A return to the hardware that saturated again inside this window counts as "returning still saturated" and
    /// doubles the back-off; a longer spell on the hardware resets it, so the occasional unlucky window costs five
    /// minutes and nothing more.
    /// </summary>
    private static readonly TimeSpan FailedReturnWindow = TimeSpan.FromMinutes(2);

    /// <summary>How long an unchanged load reading is kept out of the log.</summary>
    private static readonly TimeSpan RepeatedMeasurementLogInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The measurement is only worth a log change when it says something the last line did not. Saturation is logged
    /// immediately: it is rare and it is what caused stutter.
    /// </summary>
    private const double LoggedLoadChangePercent = 15;

    /// <summary>
    /// The shortfall counts only when the smoothed rate is below 85% of the requested one, and only
    /// after five such samples in a row.
    /// </summary>
    internal const double SlowRatio = 0.85;
    internal const int RequiredSlowSamples = 5;

    /// <summary>
    /// A total load at or above <see cref="SaturatedLoadPercent"/>, with at least
    /// <see cref="MinimumOtherAppsLoadPercent"/> of it from other applications, is the saturated shape.
    /// </summary>
    internal const double SaturatedLoadPercent = 85;
    internal const double MinimumOtherAppsLoadPercent = 10;

    /// <summary>
    /// The load below which the card has room.
    /// </summary>
    internal const double RoomLoadPercent = 70;

    private readonly object _gate = new();
    private TimeSpan _checkDelay = FirstCheckDelay;
    private double? _smoothedRatio;
    private int _slowSamples;
    private bool _restartPending;
    /// <summary>
    /// default means no return to the hardware yet, so the first saturation always starts at the
    /// five-minute delay.
    /// </summary>
    private DateTimeOffset _returnedAt;
    private (DateTimeOffset At, EncoderLoad? Load)? _lastLoggedMeasurement;

    /// <summary>
    /// Forgets everything the watch has learned, including a pending restart and the back-off.
    /// </summary>
    public void Reset()
    {
        lock (_gate)
        {
            _restartPending = false;
            _returnedAt = default;
            _checkDelay = FirstCheckDelay;
            _lastLoggedMeasurement = null;
            ClearSamples();
        }
    }

    public void OnSessionStarted()
    {
        lock (_gate)
        {
            _lastLoggedMeasurement = null;
            ClearSamples();
        }
    }

    /// <summary>
    /// One encoded frame's contribution. Averaged rather than latest-only, because single frames do arrive late on a
    /// working hardware encoder too (a keyframe, an I/O wait) and must not count against a run that is keeping up.
    /// Returns true once the shortfall has been sustained.
    /// </summary>
    public bool ObserveFrameRate(double encodedFramesPerSecond, int targetFramesPerSecond)
    {
        lock (_gate)
        {
            // A zero or negative target would divide by zero or flip the ratio; a confirmed
            // restart not yet taken needs no more samples.
            if (_restartPending || targetFramesPerSecond <= 0)
            {
                return false;
            }

            var ratio = encodedFramesPerSecond / targetFramesPerSecond;
            // Each sample moves the average 45% of the way: from 1.0, one frame at ratio 0.5 gives
            // 0.775, but a single late frame after steady 1.0 frames decays back quickly.
            _smoothedRatio = _smoothedRatio is { } smoothed ? smoothed * 0.55 + ratio * 0.45 : ratio;
            // Any sample at or above the threshold resets the run, so the five must be
            // consecutive.
            _slowSamples = _smoothedRatio is < SlowRatio ? _slowSamples + 1 : 0;
            return _slowSamples >= RequiredSlowSamples;
        }
    }

    /// <summary>
    /// Whether the measured occupancy is the saturated-by-another-app shape rather than our own encoder: total high,
    /// and enough of it not ours. A missing measurement never confirms saturation.
    /// </summary>
    public bool ConfirmSaturation(DateTimeOffset now, EncoderLoad? encoderLoad)
    {
        lock (_gate)
        {
            // Samples are cleared whatever the outcome, so an unconfirmed shortfall needs five
            // fresh slow samples before it is measured again.
            ClearSamples();
            if (encoderLoad is not { } load || load.TotalPercent < SaturatedLoadPercent || load.OtherAppsPercent < MinimumOtherAppsLoadPercent)
            {
                return false;
            }

            // A return that was saturated again quickly proves the occupant is still there. The back-off grows only on
            // a quick repeat, so the rare unlucky window costs five minutes and a spell on the hardware resets it.
            if (_returnedAt != default && now - _returnedAt <= FailedReturnWindow)
            {
                // A quick repeat doubles the delay: 5, 10, 20, then capped at 40 minutes.
                var doubled = _checkDelay + _checkDelay;
                _checkDelay = doubled < MaximumCheckDelay ? doubled : MaximumCheckDelay;
            }
            else
            {
                _checkDelay = FirstCheckDelay;
            }

            _restartPending = true;
            return true;
        }
    }

    /// <summary>
    /// Whether this completed measurement should be written out. Steady readings are capped at one line per five
    /// minutes; a meaningfully different reading and all saturation readings are still immediate.
    /// </summary>
    public bool ShouldLogMeasurement(DateTimeOffset now, EncoderLoad? encoderLoad, bool saturated)
    {
        lock (_gate)
        {
            // Suppression needs a previous line under five minutes old, not from the future after
            // a clock change, and within 15 points in both shares; a saturated reading is always
            // logged.
            if (!saturated && _lastLoggedMeasurement is { } last && now - last.At < RepeatedMeasurementLogInterval && now >= last.At && SaysTheSame(last.Load, encoderLoad))
            {
                return false;
            }

            _lastLoggedMeasurement = (now, encoderLoad);
            return true;
        }
    }

    /// <summary>Whether two measurements differ by less than <see cref="LoggedLoadChangePercent"/> in both shares; two missing measurements are the same.</summary>
    private static bool SaysTheSame(EncoderLoad? first, EncoderLoad? second)
        => (first is null && second is null)
           || (first is { } one
               && second is { } two
               && Math.Abs(one.TotalPercent - two.TotalPercent) < LoggedLoadChangePercent
               && Math.Abs(one.OtherAppsPercent - two.OtherAppsPercent) < LoggedLoadChangePercent);

    /// <summary>Takes a confirmed saturation once, with the delay before the hardware should be checked again.</summary>
    public bool TryTakeRestart(out TimeSpan hardwareCheckDelay)
    {
        lock (_gate)
        {
            // The delay is handed out even when nothing is pending; only the return value says
            // whether to act on it.
            hardwareCheckDelay = _checkDelay;
            var pending = _restartPending;
            _restartPending = false;
            return pending;
        }
    }

    /// <summary>Encoding has returned to the hardware: a saturation confirmed soon after doubles the back-off.</summary>
    public void OnReturnedToHardware(DateTimeOffset now)
    {
        lock (_gate)
        {
            _returnedAt = now;
            ClearSamples();
        }
    }

    private void ClearSamples()
    {
        _smoothedRatio = null;
        _slowSamples = 0;
    }
}
