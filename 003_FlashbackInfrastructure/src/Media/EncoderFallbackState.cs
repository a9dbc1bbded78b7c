namespace Flashback.Infrastructure.Media;

/// <summary>
/// The processes' video encoder: the graphics card, or — when it is busy or missing — Flashback's own CPU encoder.
/// Owns none of the file work: it lives with each exporter so the decisions stay testable without a video pipeline.
/// Exports and recordings each keep their own copy.
/// </summary>
internal sealed class EncoderFallbackState
{
    /// <summary>How long an occasional busy failure is remembered — several spread over hours are not one busy spell.</summary>
    internal static readonly TimeSpan BusyFailureWindow = TimeSpan.FromMinutes(3);

    /// <summary>Busy failures inside <see cref="BusyFailureWindow"/> that take the switch; fewer are retried on the GPU.</summary>
    internal const int BusyRetriesBeforeSoftware = 4;

    /// <summary>
    /// How long the CPU encoder keeps going before it checks the graphics card again.
    /// </summary>
    internal static readonly TimeSpan HardwareRecheckInterval = TimeSpan.FromMinutes(3);

    /// <summary>
    /// How soon a check follows one that could not read the availability at all.
    /// </summary>
    internal static readonly TimeSpan InconclusiveRecheckDelay = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The first check after the switch to the CPU encoder.
    /// </summary>
    internal static readonly TimeSpan FirstHardwareCheckDelay = TimeSpan.FromSeconds(45);

    /// <summary>Inconclusive checks in a row that are followed up quickly; after that the usual delay applies.</summary>
    internal const int MaximumQuickRechecks = 3;

    /// <summary>The status shown while recording on the CPU encoder because the graphics card is busy.</summary>
    internal const string SoftwareStatusMessage = "Recording on the CPU because the GPU encoder is busy (another app may be using it). Flashback will switch back automatically.";

    /// <summary>
    /// The CPU encoder's limits: sixty frames a second at twenty megabits.
    /// </summary>
    internal const int SoftwareMaximumFramesPerSecond = 60;

    internal const int SoftwareMaximumBitrateMbps = 20;

    private readonly List<DateTimeOffset> _busyFailures = [];
    private DateTimeOffset _lastHardwareCheck;
    private TimeSpan _nextHardwareCheckDelay = HardwareRecheckInterval;
    private int _inconclusiveChecks;
    private bool _softwareBeforeGivingUp;

    /// <summary>How soon a check follows an inconclusive one — <see cref="InconclusiveRecheckDelay"/> unless a test says otherwise.</summary>
    internal TimeSpan QuickRecheckDelay { get; set; } = InconclusiveRecheckDelay;

    /// <summary>How soon later checks come. Three minutes unless a test says otherwise.</summary>
    internal TimeSpan BusyRecheckDelay { get; set; } = HardwareRecheckInterval;

    /// <summary>
    /// True from the first switch to the CPU encoder until a run starts on the graphics card again;
    /// while a switch back is pending it stays true, so the status does not flip before the encoder
    /// actually changes.
    /// </summary>
    public bool UsingSoftware { get; private set; }

    /// <summary>How many busy failures count toward the switch right now.</summary>
    public int BusyFailures => _busyFailures.Count;

    /// <summary>Whether the next run is waiting to move back to the graphics card.</summary>
    public bool SwitchBackPending { get; private set; }

    /// <summary>
    /// Whether the current software fallback was taken because another app is saturating the graphics card, rather
    /// than after busy failures.
    /// </summary>
    public bool SaturatedByAnotherApp { get; private set; }

    /// <summary>
    /// Whether Flashback is on its own CPU encoder because the graphics card could not be used. Not while it is
    /// waiting to move back, and not when the CPU encoder was tried after start-up failures.
    /// </summary>
    public bool HardwareEncoderBusy => UsingSoftware && !SwitchBackPending && !_softwareBeforeGivingUp;

    /// <summary>
    /// Whether Flashback is on its CPU encoder and will report that as software encoding, not as busy hardware.
    /// </summary>
    public bool UsingSoftwareAfterStartFailures => UsingSoftware && _softwareBeforeGivingUp;

    /// <summary>How long after a check the next one is due; the saturation watch sets it when it takes the fallback.</summary>
    public TimeSpan NextHardwareCheckDelay => _nextHardwareCheckDelay;

    /// <summary>Tries the graphics card again from a clean slate: when the thing it uses has changed entirely.</summary>
    public void Reset()
    {
        UsingSoftware = false;
        SwitchBackPending = false;
        SaturatedByAnotherApp = false;
        _softwareBeforeGivingUp = false;
        _busyFailures.Clear();
        _lastHardwareCheck = default;
        _nextHardwareCheckDelay = HardwareRecheckInterval;
        _inconclusiveChecks = 0;
    }

    /// <summary>
    /// Called before each run starts: forgets busy failures that have aged out, and if a check has since found the
    /// graphics card usable, or the CPU encoder was only tried after start-up failures, tries the card on the next run.
    /// </summary>
    public void OnRunStarting(DateTimeOffset now)
    {
        Prune(now);

        // A switch back found by a check, or a CPU run that was only a try after start-up
        // failures, both mean the next run starts on the card with no failures carried over.
        if (SwitchBackPending || _softwareBeforeGivingUp)
        {
            UsingSoftware = false;
            SwitchBackPending = false;
            SaturatedByAnotherApp = false;
            _softwareBeforeGivingUp = false;
            _busyFailures.Clear();
        }
    }

    /// <summary>
    /// Records a busy failure — the exception must already be classified as busy by the caller — and returns whether
    /// the encoder switch should happen now.
    /// </summary>
    public bool OnBusyFailure(DateTimeOffset now)
    {
        // On the CPU encoder a busy failure cannot be the card's, so it neither counts nor
        // switches again.
        if (UsingSoftware)
        {
            return false;
        }

        // Aged-out failures go first, so four failures spread over more than three minutes never
        // add up to a switch.
        Prune(now);
        _busyFailures.Add(now);

        // With four retries, the first three busy failures in the window return false and the
        // caller retries on the GPU; the fourth takes the switch.
        if (_busyFailures.Count < BusyRetriesBeforeSoftware)
        {
            return false;
        }

        StartSoftware(now);
        return true;
    }

    /// <summary>
    /// Records that the graphics card did not initialize and tries the CPU encoder before giving up. Returns false when
    /// the CPU encoder is already in use.
    /// </summary>
    public bool TrySoftwareBeforeGivingUp(DateTimeOffset now)
    {
        if (UsingSoftware)
        {
            return false;
        }

        StartSoftware(now);
        // Set after StartSoftware, which clears the flag, so this reason survives and
        // HardwareEncoderBusy stays false for it.
        _softwareBeforeGivingUp = true;
        return true;
    }

    /// <summary>
    /// Situation S9: the graphics card is there, but another app has taken most of it. The watch decides that; the
    /// machinery is the same fallback used for busy failures, with its own check delay and its own reason.
    /// </summary>
    public void OnEncoderSaturated(DateTimeOffset now, TimeSpan hardwareCheckDelay)
    {
        // Unlike the busy path this switches even when already on the CPU encoder, restarting the
        // check timing.
        StartSoftware(now);
        // Overrides the 45-second first check that StartSoftware set, so a saturated card is left
        // alone for the watch's back-off, five to forty minutes.
        _nextHardwareCheckDelay = hardwareCheckDelay;
        SaturatedByAnotherApp = true;
    }

    /// <summary>
    /// Whether busy failures are inside the window and so counting toward the switch.
    /// </summary>
    public bool HasRecentBusyFailure(DateTimeOffset now)
    {
        Prune(now);
        return _busyFailures.Count > 0;
    }

    /// <summary>
    /// A recording run began on the hardware encoder: the memory of busy failures is spent, so the next genuinely busy
    /// moment gets a fresh set of retries instead of an instant change of encoder.
    /// </summary>
    public void OnSessionRecording()
    {
        // On the CPU encoder the failures are kept; they are cleared when a run moves back to the
        // card.
        if (!UsingSoftware)
        {
            _busyFailures.Clear();
        }
    }

    /// <summary>
    /// Whether the graphics card should be checked again now: only on the CPU encoder, with no switch back pending and
    /// no game in front, once <see cref="NextHardwareCheckDelay"/> has passed since the last check. <i>now</i> before
    /// the last check counts as due: the clock has been corrected backwards.
    /// </summary>
    public bool ShouldCheckHardware(DateTimeOffset now, bool gameInFront) =>
        UsingSoftware
        && !SwitchBackPending
        && !gameInFront
        && (now - _lastHardwareCheck >= _nextHardwareCheckDelay || now < _lastHardwareCheck);

    /// <summary>
    /// Shortens a recording's wait for work so it wakes when the CPU fallback is due to re-examine the graphics card,
    /// never below zero.
    /// </summary>
    public TimeSpan LimitWaitForHardwareCheck(TimeSpan wait, DateTimeOffset now, bool gameInFront)
    {
        if (!UsingSoftware || SwitchBackPending || gameInFront)
        {
            return wait;
        }

        // Last check at 12:00:00 with a 45-second delay, now 12:00:30: 15 seconds remain, so a
        // 60-second wait shrinks to 15. An overdue check gives zero, never a negative wait.
        var remaining = _lastHardwareCheck + _nextHardwareCheckDelay - now;
        return remaining < wait ? (remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero) : wait;
    }

    /// <summary>What the latest read of the availability list found; <i>null</i> when it could not be read at all.</summary>
    public void OnHardwareCheck(DateTimeOffset now, bool? hardwareAvailable)
    {
        _lastHardwareCheck = now;
        // Any check that does not say available, including an inconclusive one, withdraws a
        // pending switch back.
        SwitchBackPending = UsingSoftware && hardwareAvailable == true;
        // Up to three unreadable checks in a row are followed up after 30 seconds; the fourth
        // falls back to the usual delay. Only a readable result resets the count.
        if (hardwareAvailable == null && _inconclusiveChecks < MaximumQuickRechecks)
        {
            _inconclusiveChecks++;
            _nextHardwareCheckDelay = QuickRecheckDelay;
        }
        else
        {
            if (hardwareAvailable != null)
            {
                _inconclusiveChecks = 0;
            }

            _nextHardwareCheckDelay = BusyRecheckDelay;
        }
    }

    /// <summary>
    /// Whether the checks said a run may start on the graphics card: returns true once, forgetting the failures that
    /// led here so the switch is reported once. Never while a game is in front.
    /// </summary>
    public bool TryTakeSwitchBack(bool gameInFront)
    {
        // A pending switch back stays pending while a game is in front, so the encoder never
        // changes under a game.
        if (!SwitchBackPending || gameInFront)
        {
            return false;
        }

        UsingSoftware = false;
        SwitchBackPending = false;
        SaturatedByAnotherApp = false;
        _softwareBeforeGivingUp = false;
        _busyFailures.Clear();
        return true;
    }

    /// <summary>
    /// Keeps the output size when it is already small enough and brings larger ones down; caps the frame rate and the
    /// bitrate at the CPU encoder's limits.
    /// </summary>
    public static Flashback.Core.Models.RecordingSettings ApplySoftwareLimits(Flashback.Core.Models.RecordingSettings settings) => settings with
    {
        OutputResolution = Flashback.Core.Models.OutputResolution.Hd720,
        FramesPerSecond = Math.Min(settings.FramesPerSecond, SoftwareMaximumFramesPerSecond),
        BitrateMbps = Math.Min(settings.BitrateMbps, SoftwareMaximumBitrateMbps),
    };

    /// <summary>How long to wait before trying again after the given number of consecutive busy failures.</summary>
    public static TimeSpan GetBusyRetryDelay(int busyFailures) => busyFailures switch
    {
        <= 1 => TimeSpan.FromSeconds(2),
        2 => TimeSpan.FromSeconds(3),
        _ => TimeSpan.FromSeconds(5),
    };

    /// <summary>
    /// Every way onto the CPU encoder clears the reasons of the last one; callers set their own
    /// reason afterwards.
    /// </summary>
    private void StartSoftware(DateTimeOffset now)
    {
        UsingSoftware = true;
        SwitchBackPending = false;
        SaturatedByAnotherApp = false;
        _softwareBeforeGivingUp = false;
        _lastHardwareCheck = now;
        // The first check comes sooner than later ones, since a brief busy spell may already be
        // over.
        _nextHardwareCheckDelay = FirstHardwareCheckDelay;
        _inconclusiveChecks = 0;
    }

    /// <summary>
    /// Failures stamped after now come from a clock set backwards and are dropped, like failures
    /// older than three minutes.
    /// </summary>
    private void Prune(DateTimeOffset now) =>
        _busyFailures.RemoveAll(failure => now - failure > BusyFailureWindow || failure > now);
}
