/*
 * Turns a sequence of captured audio packets into instructions for writing one continuous PCM
 * stream. Each packet carries a 100-ns QPC timestamp, and may also carry an arrival time and a
 * device position. AppendPacket is the single entry point: it checks the timestamp against arrival
 * time, feeds the device position into a calibration that measures dropouts, and then picks a
 * start byte from the timestamp, the sequential position, a device gap or the arrival time. That
 * start is compared with BytesEmitted to give silence to write or leading bytes to skip, returned
 * as an AudioPacketPlacement. Calls must come in arrival order on one instance per stream, because
 * the sequential position, drift filter, jitter envelope and device calibration carry over between
 * packets.
 */
using NAudio.Wave;

using Flashback.Core.Models;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// What the caller must do for one packet: write SilenceBytes of silence ahead of it, skip
/// LeadingTrimBytes from its front, keep AppendBytes, and add RepeatedFrameBytes (zero or one extra
/// frame) to lengthen the stream for drift; BytesEmitted grows by silence plus repeated plus
/// appended bytes.
/// </summary>
internal readonly record struct AudioPacketPlacement(
    long SilenceBytes,
    int LeadingTrimBytes,
    int AppendBytes,
    int RepeatedFrameBytes = 0);

/// <summary>
/// Maps Windows audio packet timestamps onto one monotonic PCM byte timeline.
/// Packets keep their arrival order. Gaps become silence, overlaps are trimmed,
/// small clock drift is corrected one frame at a time, calibrated device
/// dropouts are filled, and a stream is anchored at arrival time when its
/// timestamps cannot be placed.
/// </summary>
internal sealed class AudioCaptureTimeline
{
    private readonly WaveFormat _waveFormat;
    /// <summary>
    /// Timeline zero, in the same 100-ns units as packet timestamps; a timestamp equal to it maps
    /// to byte 0.
    /// </summary>
    private readonly long _captureStartedQpcHundredNanoseconds;
    /// <summary>
    /// Fixed jitter tolerance of 20 ms in frames and at least one, e.g. 960 frames at 48 kHz.
    /// </summary>
    private readonly long _jitterToleranceFrames;
    /// <summary>
    /// Used only to rule out the exact zero-length gap case for timestamp-error packets.
    /// </summary>
    private readonly bool _loopback;
    /// <summary>
    /// 2 ms in frames, e.g. 96 at 48 kHz; filtered drift beyond it triggers a one-frame correction.
    /// </summary>
    private readonly double _driftThresholdFrames;
    /// <summary>
    /// End byte of the last placed packet, where a contiguous next packet would start; it includes
    /// any repeated frame and can fall behind BytesEmitted when a packet was fully trimmed.
    /// </summary>
    private System.Int128 _nextSequentialBytes;
    private bool _hasSequentialPosition;
    /// <summary>
    /// Smoothed offset, in frames, of timestamp-derived starts from the sequential position.
    /// </summary>
    private double _filteredOffsetFrames;
    /// <summary>
    /// Offset averaged over the first DriftFilterPackets packets after a reset; drift is measured
    /// against it.
    /// </summary>
    private double _baselineOffsetFrames;
    private int _offsetSamples;
    /// <summary>
    /// Peak recent in-tolerance residual, decaying each packet; sets the gap tolerance while the
    /// device position is untrusted.
    /// </summary>
    private double _jitterEnvelopeFrames;
    private bool _hasPreviousDevicePosition;
    /// <summary>
    /// The next position is expected to exceed this one by the previous packet's frame count times
    /// the calibrated scale.
    /// </summary>
    private long _previousDevicePosition;
    private long _previousFrameCount;
    /// <summary>
    /// Consecutive consistent steps; reaching DevicePositionCalibrationPackets sets
    /// _devicePositionTrusted.
    /// </summary>
    private int _devicePositionMatches;
    private bool _devicePositionTrusted;
    /// <summary>
    /// Totals of position units and frames from accepted steps; their ratio is the units-per-frame
    /// scale.
    /// </summary>
    private long _devicePositionSteps;
    private long _devicePositionStepFrames;
    private long _packets;
    private long _deviceDropouts;
    private long _deviceMissingFrames;
    private long _timestampErrors;
    private long _reanchors;
    private long _insertedSilenceFrames;
    private long _droppedFrames;
    private long _driftCorrectionFrames;
    private long _placedFrames;
    private long _arrivalPlacedFrames;
    /// <summary>
    /// Consecutive packets dropped for lack of any placement; every placed packet resets it.
    /// </summary>
    private int _unplaceablePackets;
    /// <summary>
    /// True while the sequential position came from arrival time; the next usable timestamp
    /// re-anchors and clears it.
    /// </summary>
    private bool _anchoredByArrival;

    internal const int MaximumFutureTimestampLeadSeconds = 1;
    internal const int MaximumPastTimestampLagSeconds = 2;
    internal const int UnplaceablePacketsBeforeArrivalAnchor = 5;
    internal const int ArrivalGapToleranceMilliseconds = 750;
    internal const int JitterToleranceMilliseconds = 20;
    internal const int MinimumUnconfirmedToleranceFrames = 2;
    internal const double InitialJitterEnvelopeMilliseconds = 1.5;
    /// <summary>
    /// Applied once per in-tolerance packet; 0.98923 to the 64th power is about 0.5, so the
    /// envelope halves in roughly 64 packets.
    /// </summary>
    internal const double JitterEnvelopeDecay = 0.98923;
    internal const int DriftCorrectionThresholdMilliseconds = 2;
    internal const int DriftFilterPackets = 64;
    internal const int DevicePositionCalibrationPackets = 8;
    internal const int MaximumDeviceGapSeconds = 5;

    public AudioCaptureTimeline(
        WaveFormat waveFormat,
        long captureStartedQpcHundredNanoseconds,
        bool loopback = false)
    {
        _loopback = loopback;
        ArgumentNullException.ThrowIfNull(waveFormat);
        if (waveFormat.BlockAlign <= 0 || waveFormat.SampleRate <= 0)
        {
            throw new ArgumentException(
                "The audio format needs a sample rate and frame size.",
                nameof(waveFormat));
        }

        _waveFormat = waveFormat;
        _captureStartedQpcHundredNanoseconds = captureStartedQpcHundredNanoseconds;
        _jitterToleranceFrames = Math.Max(
            1L,
            waveFormat.SampleRate * (long)JitterToleranceMilliseconds / 1000L);
        // 1.5 ms, e.g. 72 frames at 48 kHz, which gives an initial untrusted gap tolerance of 288
        // frames.
        _jitterEnvelopeFrames =
            waveFormat.SampleRate *
            InitialJitterEnvelopeMilliseconds /
            1000d;
        _driftThresholdFrames = Math.Max(
            1d,
            waveFormat.SampleRate * DriftCorrectionThresholdMilliseconds / 1000d);
    }

    /// <summary>
    /// Total bytes the caller has written (silence, repeated frames and appended data), never
    /// counting trimmed or dropped bytes.
    /// </summary>
    public long BytesEmitted { get; private set; }

    public bool PlacesByArrival => _anchoredByArrival;

    /// <summary>
    /// Builds a fresh snapshot on each read.
    /// </summary>
    public AudioContinuityCounters Counters =>
        new(
            _packets,
            _deviceDropouts,
            _deviceMissingFrames,
            _timestampErrors,
            _reanchors,
            _insertedSilenceFrames,
            _droppedFrames,
            _driftCorrectionFrames,
            _waveFormat.SampleRate,
            _placedFrames,
            _arrivalPlacedFrames);

    /// <summary>
    /// Places one packet and updates all state. qpcPosition and the arrival time are 100-ns ticks;
    /// devicePosition is in the device's own units. A zero-byte packet is accepted and still
    /// updates calibration and counters.
    /// </summary>
    public AudioPacketPlacement AppendPacket(
        long qpcPosition,
        int byteCount,
        bool timestampError,
        bool dataDiscontinuity = false,
        long? observedAtQpcHundredNanoseconds = null,
        long? devicePosition = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(byteCount);
        // Whole frames keep every byte position a multiple of BlockAlign, so silence and trims
        // divide evenly into frames.
        if (byteCount % _waveFormat.BlockAlign != 0)
        {
            throw new ArgumentException(
                "Audio packet bytes must contain whole frames.",
                nameof(byteCount));
        }

        int blockAlign = _waveFormat.BlockAlign;
        int frameCount = byteCount / blockAlign;
        // Read before the increment; a discontinuity flag on the very first packet is ignored
        // below.
        bool first = _packets == 0;
        _packets++;

        bool arrivalFallback = false;
        if (!timestampError && observedAtQpcHundredNanoseconds is long observedAt)
        {
            long timestamp = qpcPosition;
            // && binds tighter than ||: more than 1 s ahead of arrival is always an error, while
            // more than 2 s behind is one only with the end test. E.g. at 48 kHz with 4-byte
            // frames, a timestamp 1 s after start gives start 192000; arriving 3.5 s after start
            // with 1920 bytes, it ends at 193920 and is rejected if the sequential position is
            // 700000 but kept at 100000.
            if (timestamp - (System.Int128)observedAt >
                MaximumFutureTimestampLeadSeconds * (System.Int128)TimeSpan.TicksPerSecond ||
                observedAt - (System.Int128)timestamp >
                    MaximumPastTimestampLagSeconds * (System.Int128)TimeSpan.TicksPerSecond &&
                CalculatePacketStartBytes(qpcPosition) + byteCount <=
                    (_hasSequentialPosition ? _nextSequentialBytes : 0))
            {
                // A timestamp far behind its arrival is only rejected when the
                // whole packet would end inside the audio already emitted.
                timestampError = true;
                // Marks the rejection as coming from the arrival check, which allows arrival
                // placement at once instead of after several unplaceable packets.
                arrivalFallback = true;
            }
        }
        if (timestampError)
        {
            _timestampErrors++;
        }

        bool alreadyGapped = dataDiscontinuity && !first;
        // Runs for every packet, including rejected ones, so calibration keeps tracking; missing
        // frames are nonzero only once the position is trusted.
        long deviceMissingFrames = ObserveDevicePosition(
            devicePosition,
            frameCount,
            out bool brokeDeviceCalibration);
        bool deviceGapDetected =
            alreadyGapped || deviceMissingFrames > 0 || brokeDeviceCalibration;
        if (deviceGapDetected)
        {
            _deviceDropouts++;
            _deviceMissingFrames = SaturatingAdd(
                _deviceMissingFrames,
                deviceMissingFrames);
        }

        System.Int128 packetStart;
        int repeatedFrameBytes = 0;
        if (timestampError)
        {
            // E.g. a sequential position of 192000 with 480 missing 4-byte frames gives 193920.
            if (_hasSequentialPosition && !alreadyGapped)
            {
                packetStart = _nextSequentialBytes +
                    deviceMissingFrames * (System.Int128)blockAlign;

                // Continue from the sequential position. The exception is a
                // calibrated device position that agrees exactly with the
                // emitted byte timeline, indicating a zero-length discontinuity.
                bool exactZeroLengthGap =
                    !_loopback &&
                    _devicePositionTrusted &&
                    deviceMissingFrames == 0 &&
                    !brokeDeviceCalibration;
                // Only arrival-mode streams or packets rejected by the arrival check may jump, and
                // only forward, since lag must be positive.
                if ((arrivalFallback || _anchoredByArrival) &&
                    !exactZeroLengthGap &&
                    observedAtQpcHundredNanoseconds is long fallbackObservedAt)
                {
                    // Arrival time is treated as the packet's end, so its start is byteCount
                    // earlier.
                    System.Int128 orderedArrival = CalculatePacketStartBytes(
                        fallbackObservedAt) - byteCount;
                    // Re-anchor at arrival time once the sequential position
                    // falls behind it by more than the arrival tolerance.
                    System.Int128 lag = orderedArrival - packetStart;
                    // 750 ms at 48 kHz is 36000 frames, or 144000 bytes with 4-byte frames.
                    if (lag > (System.Int128)_waveFormat.SampleRate *
                        ArrivalGapToleranceMilliseconds /
                        1000 * (System.Int128)blockAlign)
                    {
                        packetStart = orderedArrival;
                        _reanchors++;
                    }
                }
            }
            else if (TryPlaceAtArrival(
                observedAtQpcHundredNanoseconds,
                byteCount,
                arrivalFallback,
                out packetStart))
            {
            }
            else
            {
                // Clearing the position makes the next valid timestamp anchor fresh without
                // counting a re-anchor.
                _hasSequentialPosition = false;
                return Drop(byteCount, unplaceable: true);
            }
        }
        else
        {
            System.Int128 calculatedStart = CalculatePacketStartBytes(qpcPosition);
            // The first placement, or leaving arrival mode, takes the timestamp as is; only the
            // latter counts as a re-anchor.
            if (!_hasSequentialPosition || _anchoredByArrival)
            {
                if (_hasSequentialPosition)
                {
                    _reanchors++;
                }

                packetStart = calculatedStart;
                ResetDriftFilter();
            }
            else if (deviceGapDetected)
            {
                // After a reported device gap, continue from the sequential
                // position plus the missing frames when the timestamp agrees
                // within jitter tolerance; otherwise re-anchor at the timestamp.
                System.Int128 deviceBase =
                    _nextSequentialBytes +
                    deviceMissingFrames * (System.Int128)blockAlign;
                // A discontinuity with no measured missing frames always re-anchors. E.g.
                // deviceBase 193920 and a timestamp at 194000 are 20 frames apart, within 960 at
                // 48 kHz, so the device count wins.
                if (deviceMissingFrames > 0 &&
                    FramesBetween(calculatedStart, deviceBase) <=
                        _jitterToleranceFrames)
                {
                    packetStart = deviceBase;
                }
                else
                {
                    packetStart = calculatedStart;
                    _reanchors++;
                }

                ResetDriftFilter();
            }
            else
            {
                // Int128 division truncates toward zero before the conversion, so the offset is
                // whole frames.
                double calculatedOffset =
                    (double)((calculatedStart - _nextSequentialBytes) / blockAlign);
                // Measured against the smoothed offset, so a steady offset between timestamps and
                // bytes is not mistaken for a gap.
                double rawResidual = calculatedOffset - _filteredOffsetFrames;
                double residualFrames = Math.Abs(rawResidual);
                // Positive residuals use the adaptive gap tolerance; negative
                // residuals use the fixed jitter tolerance.
                double gapToleranceFrames = rawResidual > 0
                    ? CurrentGapToleranceFrames()
                    : _jitterToleranceFrames;
                // Out of tolerance, the timestamp wins: a later start becomes silence and an
                // earlier one is trimmed as overlap below.
                if (residualFrames > gapToleranceFrames)
                {
                    packetStart = calculatedStart;
                    _reanchors++;
                    ResetDriftFilter();
                }
                else
                {
                    // E.g. a residual of 10 against an envelope of 72 leaves 72 × 0.98923 ≈ 71.2;
                    // a larger residual replaces it.
                    _jitterEnvelopeFrames = Math.Max(
                        residualFrames,
                        _jitterEnvelopeFrames * JitterEnvelopeDecay);
                    // Within tolerance, continue at the sequential position and
                    // correct accumulated drift by at most one frame.
                    packetStart = _nextSequentialBytes;
                    // Returns zero until the baseline is set, so no correction happens in the
                    // first DriftFilterPackets packets after a reset.
                    double filteredDeviation = ObserveTimestampOffset(calculatedOffset);
                    if (filteredDeviation > _driftThresholdFrames && frameCount > 0)
                    {
                        // Timestamps are pulling ahead of the byte position: one extra frame
                        // lengthens the stream, and the filter gives back the frame gained.
                        repeatedFrameBytes = blockAlign;
                        _filteredOffsetFrames -= 1;
                        _driftCorrectionFrames++;
                    }
                    else if (filteredDeviation < -_driftThresholdFrames && frameCount > 1)
                    {
                        // Timestamps lag: starting one frame early usually overlaps the emitted
                        // end by a frame, which the trim below removes; frameCount > 1 keeps at
                        // least one frame.
                        packetStart -= blockAlign;
                        _filteredOffsetFrames += 1;
                        _driftCorrectionFrames++;
                    }
                }
            }

            // A packet ending at or before timeline zero cannot be placed; it is dropped without
            // counting as unplaceable.
            if (packetStart + byteCount <= 0)
            {
                _hasSequentialPosition = false;
                return Drop(byteCount);
            }

            _anchoredByArrival = false;
        }

        System.Int128 packetEnd = packetStart + repeatedFrameBytes + byteCount;
        _nextSequentialBytes = packetEnd;
        _hasSequentialPosition = true;
        // PCM bytes, frame counters and WAV data are signed 64-bit.
        // Treat a timestamp outside that representable range as corrupt rather
        // than wrapping it into negative audio time.
        long silence = 0;
        int leadingTrim;
        // The start lies beyond the emitted end, so the gap is written as silence.
        if (packetStart > BytesEmitted)
        {
            // BytesEmitted plus silence equals packetStart, so this bound keeps the checked sum
            // below within long.
            if (packetStart > long.MaxValue - byteCount - repeatedFrameBytes)
            {
                throw new InvalidOperationException(
                    "Windows reported an audio timestamp outside the supported timeline.");
            }

            silence = checked((long)(packetStart - BytesEmitted));
            leadingTrim = 0;
        }
        else
        {
            // The start lies inside emitted audio: skip the overlap, capped at the whole packet;
            // both values are frame multiples, so the trim is whole frames.
            System.Int128 overlap = BytesEmitted - packetStart;
            leadingTrim = overlap >= byteCount
                ? byteCount
                : checked((int)overlap);
        }
        int appended = byteCount - leadingTrim;
        if (appended == 0 || leadingTrim > 0)
        {
            // A trimmed or empty packet repeats no frame.
            repeatedFrameBytes = 0;
        }
        _insertedSilenceFrames = SaturatingAdd(
            _insertedSilenceFrames,
            silence / blockAlign);
        _droppedFrames = SaturatingAdd(_droppedFrames, leadingTrim / blockAlign);
        _placedFrames = SaturatingAdd(_placedFrames, appended / blockAlign);
        if (_anchoredByArrival || arrivalFallback)
        {
            _arrivalPlacedFrames = SaturatingAdd(
                _arrivalPlacedFrames,
                appended / blockAlign);
        }

        // Any placement ends a run of unplaceable packets.
        _unplaceablePackets = 0;
        BytesEmitted = checked(
            BytesEmitted +
            silence +
            repeatedFrameBytes +
            appended);

        return new AudioPacketPlacement(
            silence,
            leadingTrim,
            appended,
            repeatedFrameBytes);
    }

    /// <summary>
    /// Trusted device positions get the full jitter tolerance. Otherwise the tolerance is four
    /// times the envelope, clamped to between 2 and the jitter frames, e.g. 288 frames at 48 kHz at
    /// first, falling toward 2 as the envelope decays.
    /// </summary>
    private double CurrentGapToleranceFrames()
    {
        if (_devicePositionTrusted)
        {
            return _jitterToleranceFrames;
        }

        return Math.Clamp(
            4 * _jitterEnvelopeFrames,
            MinimumUnconfirmedToleranceFrames,
            _jitterToleranceFrames);
    }

    /// <summary>
    /// Called on every re-anchor, so the next DriftFilterPackets packets rebuild the baseline from
    /// the new position.
    /// </summary>
    private void ResetDriftFilter()
    {
        _filteredOffsetFrames = 0;
        _baselineOffsetFrames = 0;
        _offsetSamples = 0;
    }

    /// <summary>
    /// A running mean for the first DriftFilterPackets calls, which also sets the baseline, then an
    /// exponential average weighted 1/64. E.g. after a baseline of 3 frames, an offset of 5 moves
    /// the filter to 3.03125 and returns a deviation of 0.03125.
    /// </summary>
    private double ObserveTimestampOffset(double offsetFrames)
    {
        if (_offsetSamples < DriftFilterPackets)
        {
            _offsetSamples++;
            _filteredOffsetFrames +=
                (offsetFrames - _filteredOffsetFrames) / _offsetSamples;
            _baselineOffsetFrames = _filteredOffsetFrames;
            return 0;
        }

        _filteredOffsetFrames +=
            (offsetFrames - _filteredOffsetFrames) / DriftFilterPackets;
        return _filteredOffsetFrames - _baselineOffsetFrames;
    }

    /// <summary>
    /// Reports the whole packet as trimmed and counts it as dropped; BytesEmitted is unchanged.
    /// Only unplaceable drops feed the arrival-anchor count, which stops at int.MaxValue.
    /// </summary>
    private AudioPacketPlacement Drop(int byteCount, bool unplaceable = false)
    {
        _droppedFrames = SaturatingAdd(
            _droppedFrames,
            byteCount / _waveFormat.BlockAlign);
        if (unplaceable && _unplaceablePackets < int.MaxValue)
        {
            _unplaceablePackets++;
        }

        return new AudioPacketPlacement(0, byteCount, 0);
    }

    /// <summary>
    /// Fails without an arrival time, and otherwise waits for UnplaceablePacketsBeforeArrivalAnchor
    /// consecutive unplaceable packets unless immediately is set. Arrival marks the packet end; a
    /// start before zero is clamped to 0, and a packet ending at or before zero fails.
    /// </summary>
    private bool TryPlaceAtArrival(
        long? observedAtQpcHundredNanoseconds,
        int byteCount,
        bool immediately,
        out System.Int128 packetStartBytes)
    {
        packetStartBytes = 0;
        if (observedAtQpcHundredNanoseconds is not long observedAt ||
            !immediately && _unplaceablePackets < UnplaceablePacketsBeforeArrivalAnchor)
        {
            return false;
        }

        System.Int128 arrivalEnd = CalculatePacketStartBytes(observedAt);
        System.Int128 arrivalStart = arrivalEnd - byteCount;
        if (arrivalStart + byteCount <= 0)
        {
            return false;
        }

        packetStartBytes = arrivalStart < 0 ? 0 : arrivalStart;
        _reanchors++;
        _anchoredByArrival = true;
        ResetDriftFilter();
        return true;
    }

    /// <summary>
    /// Until eight consistent steps, missing frames stay zero. Once trusted, a positive excess of
    /// up to 5 s becomes missing frames; e.g. at exact scale 1, a previous packet of 480 frames and
    /// a step of 960 give 480 missing. A larger excess, or a negative one beyond the allowance,
    /// sets broke and restarts calibration.
    /// </summary>
    private long ObserveDevicePosition(
        long? devicePosition,
        long frameCount,
        out bool broke)
    {
        broke = false;
        if (devicePosition is not long position)
        {
            return 0;
        }

        long missingFrames = 0;
        if (_hasPreviousDevicePosition)
        {
            System.Int128 step = (System.Int128)position - _previousDevicePosition;
            long stepFrames = _previousFrameCount;
            if (_devicePositionTrusted)
            {
                // The calibrated scale converts device position units into
                // frames.
                double devicePositionScale = DevicePositionScale;
                double residual =
                    (double)step - stepFrames * devicePositionScale;
                if (Math.Abs(residual) <= DevicePositionAllowance(devicePositionScale))
                {
                    AddDevicePositionStep(step, stepFrames);
                }
                else if (residual > 0 &&
                    residual <= _waveFormat.SampleRate *
                        (double)MaximumDeviceGapSeconds *
                        devicePositionScale)
                {
                    // At an exact scale, units are frames; otherwise the excess is converted by
                    // the scale and rounded, with at least one frame.
                    missingFrames = IsExactDevicePosition
                        ? (long)(step - stepFrames)
                        : Math.Max(
                            1,
                            (long)Math.Round(residual / devicePositionScale));
                }
                else
                {
                    // A clock reset or scale change makes the missing interval
                    // unmeasurable. Do not fabricate hours of PCM silence.
                    broke = true;
                    ResetDevicePositionCalibration();
                }
            }
            else if (stepFrames > 0 || step != 0)
            {
                // Trust the device position only after a run of steps with a
                // consistent ratio of position units to frames.
                if (IsConsistentCalibrationStep(step, stepFrames))
                {
                    AddDevicePositionStep(step, stepFrames);
                    // The match count rises even when AddDevicePositionStep rejects the step and
                    // leaves the totals unchanged.
                    if (++_devicePositionMatches >= DevicePositionCalibrationPackets)
                    {
                        _devicePositionTrusted = true;
                    }
                }
                else
                {
                    ResetDevicePositionCalibration();
                }
            }
        }

        _hasPreviousDevicePosition = true;
        _previousDevicePosition = position;
        _previousFrameCount = frameCount;
        return missingFrames;
    }

    /// <summary>
    /// True when every accepted step had one unit per frame, and also before any step, when both
    /// totals are zero.
    /// </summary>
    private bool IsExactDevicePosition => _devicePositionSteps == _devicePositionStepFrames;

    /// <summary>
    /// Units per frame, or 1 before any step is accepted.
    /// </summary>
    private double DevicePositionScale => _devicePositionStepFrames <= 0
        ? 1
        : (double)_devicePositionSteps / _devicePositionStepFrames;

    /// <summary>
    /// E.g. a scale of 10 allows a difference of 21 units.
    /// </summary>
    private double DevicePositionAllowance(double scale)
    {
        // An exact one-unit-per-frame ratio must be followed exactly. Any
        // other ratio is allowed twice its scale plus one unit.
        return IsExactDevicePosition ? 0 : 2 * scale + 1;
    }

    /// <summary>
    /// Non-positive steps or frames never match; the first step is accepted as is and sets the
    /// scale.
    /// </summary>
    private bool IsConsistentCalibrationStep(System.Int128 step, long frames)
    {
        if (step <= 0 || frames <= 0)
        {
            return false;
        }

        if (_devicePositionMatches == 0)
        {
            return true;
        }

        double scale = DevicePositionScale;
        return Math.Abs((double)step - frames * scale) <=
            DevicePositionAllowance(scale);
    }

    private void AddDevicePositionStep(System.Int128 step, long frames)
    {
        // Reject implausible units rather than permitting the ratio to
        // overflow during corrupt or adversarial device polling.
        const long MaximumAccumulatedUnits = Int64.MaxValue / 2;
        const long MaximumPacketUnits = Int64.MaxValue / 4;
        if (step <= 0 ||
            frames <= 0 ||
            _devicePositionSteps > MaximumAccumulatedUnits ||
            _devicePositionStepFrames > MaximumAccumulatedUnits ||
            step > MaximumPacketUnits)
        {
            return;
        }

        _devicePositionSteps += (long)step;
        _devicePositionStepFrames += frames;
    }

    private void ResetDevicePositionCalibration()
    {
        _devicePositionTrusted = false;
        _devicePositionMatches = 0;
        _devicePositionSteps = 0;
        _devicePositionStepFrames = 0;
    }

    /// <summary>
    /// Absolute distance in whole frames, saturated to long.MaxValue.
    /// </summary>
    private long FramesBetween(System.Int128 left, System.Int128 right)
    {
        System.Int128 bytes = left >= right ? left - right : right - left;
        System.Int128 frames = bytes / _waveFormat.BlockAlign;
        return frames > long.MaxValue ? long.MaxValue : (long)frames;
    }

    /// <summary>
    /// E.g. at 48 kHz with 4-byte frames, 2083 ticks after start gives 9.9984 frames, floored to 9,
    /// or 36 bytes; one tick before start floors to -1 frame, or -4 bytes.
    /// </summary>
    private System.Int128 CalculatePacketStartBytes(long qpcPosition)
    {
        // The relative timestamp is signed: WASAPI can carry a value slightly
        // before the timeline has anchored. Floor division preserves that
        // fact rather than silently rounding it into positive time.
        System.Int128 elapsedNumerator = (System.Int128)qpcPosition -
            _captureStartedQpcHundredNanoseconds;
        System.Int128 timestampResolution =
            TimeSpan.TicksPerSecond;
        System.Int128 frames = DivideFloor(
            elapsedNumerator * _waveFormat.SampleRate,
            timestampResolution);
        return frames * _waveFormat.BlockAlign;
    }

    /// <summary>
    /// Turns truncating division into rounding toward negative infinity for the positive
    /// denominator it receives.
    /// </summary>
    private static System.Int128 DivideFloor(
        System.Int128 numerator,
        System.Int128 denominator)
    {
        System.Int128 quotient = numerator / denominator;
        return numerator % denominator < 0 ? quotient - 1 : quotient;
    }

    /// <summary>
    /// Non-positive additions pass straight through; a positive one that would overflow clamps to
    /// long.MaxValue.
    /// </summary>
    private static long SaturatingAdd(long left, long right)
    {
        return right <= 0 || left <= long.MaxValue - right
            ? left + right
            : long.MaxValue;
    }
}
