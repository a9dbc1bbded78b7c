using Flashback.Core.Models;
using Flashback.Core.Services;
using Flashback.Infrastructure.Media;

namespace Flashback.App.Services;

/// <summary>
/// How the recording runs, read every status interval: the frame rate the worker's heartbeats show
/// against the target (a warning while it falls behind), a graphics card another app saturates (the
/// recording moves to the CPU encoder, and back once a check finds the card free), the game a clip
/// is attributed to through brief switches to the desktop, and the capture engine's own log copied
/// into the app's log.
/// </summary>
public sealed partial class CaptureWorkerReplayRecorder
{
    private readonly EncoderFallbackState _fallback = new();
    private readonly EncoderSaturationWatch _saturation = new();
    private readonly HardwareEncoderCheckRunner _hardwareCheck = new();

    /// <summary>Called once the worker records: the session's game, profile, frame-rate and log watchers.</summary>
    private void BeginHealth(Session session, RecordingSettings encoded, CaptureVideoCodec codec)
    {
        session.Encoded = encoded;
        var game = ReadGame(session);
        session.Profile = GameProfileResolver.Resolve(session.Settings, session.Settings.GameProfiles, game);
        session.Profiles = new GameProfileTransitionTracker(game, session.Profile);
        session.Game = game;
        session.Performance = new CapturePerformanceTracker(encoded.FramesPerSecond, codec == CaptureVideoCodec.H264, session.Format.Height);
        _saturation.OnSessionStarted();
        if (session.Format.IsHardware)
            _fallback.OnSessionRecording();
        HardwareEncoderPressure.Shared.Track(_fallback);
        NativeCaptureLogRelay.DeleteStaleFiles(_paths.LogDirectory, DateTime.UtcNow);
        session.EngineLog = new NativeCaptureLogRelay(
            NativeCaptureLogRelay.GetPath(_paths.LogDirectory, session.Client.ProcessId),
            (level, message) => _log?.WriteAsync(level, message) ?? Task.CompletedTask);
    }

    /// <summary>
    /// The game in front, held through brief switches to the desktop, and the profile it resolves to.
    /// </summary>
    private GameProfileResolution ObserveGame(Session session)
    {
        var observed = ReadGame(session);
        session.Profile = session.Profiles.Observe(
            observed, GameProfileResolver.Resolve(session.Settings, session.Settings.GameProfiles, observed), DateTimeOffset.Now);
        session.Game = session.Profiles.StableGame;
        return session.Profile;
    }

    /// <summary>
    /// True when the microphone stopped delivering: the next segment, started now, opens it again.
    /// The last resort the watch then asks for, the recorder's own mixed track, this recorder does
    /// not record, so the microphone is simply opened again with each segment.
    /// </summary>
    private static bool MicrophoneStalled(Session session) =>
        session.Client.LastHeartbeat is { } heartbeat
        && session.MicrophoneStall.Observe(heartbeat.MicrophoneContinuity?.PlacedFrames, DateTimeOffset.Now) == MicrophoneStallAction.ReopenMicrophone;

    /// <summary>
    /// One status interval's health checks. Returns true when the recording was started over on
    /// the other encoder, which ends this session's loop. Runs under the gate.
    /// </summary>
    private async Task<bool> ObserveHealthAsync(Session session)
    {
        await session.EngineLog!.RelayAsync().ConfigureAwait(false);
        var now = DateTimeOffset.Now;
        var target = session.Encoded.FramesPerSecond;
        var gameInFront = ScreenRecorderReplayService.IsDetectedGame(session.Game);
        if (session.Client.LastHeartbeat is { } heartbeat && session.FrameRate.TrySample(heartbeat, out var frames, out var elapsed))
        {
            if (CapturePerformancePolicy.ShouldEvaluate(target, gameInFront))
            {
                session.PerformanceNow = session.Performance.AddSample(frames, elapsed);
            }
            else
            {
                session.Performance.Reset();
                session.PerformanceNow = null;
            }

            if (session.Format.IsHardware
                && CapturePerformancePolicy.ShouldCheckEncoderCapacity(target, session.Format.Height)
                && _saturation.ObserveFrameRate(frames / elapsed.TotalSeconds, target))
            {
                var workerId = session.Client.ProcessId;
                var load = await Task.Run(() => GpuVideoEncodeLoad.Measure(workerId)).ConfigureAwait(false);
                var saturated = _saturation.ConfirmSaturation(now, load);
                if (_saturation.ShouldLogMeasurement(now, load, saturated) && _log is not null)
                    await _log.WriteAsync(saturated ? "WARN" : "INFO", load is { } measured
                        ? $"Video encoder load {measured.TotalPercent:0}%, {measured.OtherAppsPercent:0}% of it other apps'{(saturated ? "; recording moves to the CPU encoder" : string.Empty)}."
                        : "Video encoder load could not be read.").ConfigureAwait(false);
                if (_saturation.TryTakeRestart(out var hardwareCheckDelay))
                {
                    _fallback.OnEncoderSaturated(now, hardwareCheckDelay);
                    return await RestartSessionAsync(session).ConfigureAwait(false);
                }
            }
        }

        // On the CPU encoder the graphics card is checked again when due (a short hardware H.264
        // recording in a child process), and the recording moves back once it is free.
        if (_hardwareCheck.TryTakeResult(now, out var hardwareAvailable, out _))
            _fallback.OnHardwareCheck(now, hardwareAvailable);
        else if (!_hardwareCheck.IsRunning && _fallback.ShouldCheckHardware(now, gameInFront))
            _hardwareCheck.Start(
                token => Av1RecordingProbeService.CheckHardwareH264Async(HardwareH264Target.Small, token), now, static () => { }, CancellationToken.None);
        if (!_fallback.TryTakeSwitchBack(gameInFront))
            return false;
        _saturation.OnReturnedToHardware(now);
        return await RestartSessionAsync(session).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts the recording over on the encoder the fallback now asks for; the buffer starts anew
    /// with it, since segments of two encoders are not joined. Runs under the gate.
    /// </summary>
    private async Task<bool> RestartSessionAsync(Session session)
    {
        var settings = session.Settings;
        await StopSessionAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            _session = await StartSessionAsync(settings, CancellationToken.None).ConfigureAwait(false);
            PublishRecording(_session);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Publish(new RecorderStatusSnapshot(RecordingState.Faulted, Message: "The replay buffer could not start again: " + exception.Message));
        }

        return true;
    }

    /// <summary>The engine's last log lines are copied and its log file deleted; a running hardware check is dropped.</summary>
    private async Task EndHealthAsync(Session session)
    {
        _hardwareCheck.Discard();
        if (session.EngineLog is { } engineLog)
        {
            await engineLog.RelayAsync().ConfigureAwait(false);
            engineLog.Dispose();
        }
    }

    /// <summary>The status with the frame-rate warning, the profile in use and what the encoder does now.</summary>
    private RecorderStatusSnapshot WithHealth(Session session, RecorderStatusSnapshot status)
    {
        var profile = session.Profile is { ProfileApplied: true } applied ? applied.Profile : null;
        return status with
        {
            Performance = session.PerformanceNow,
            ActiveProfile = profile?.GameName,
            ActiveProfileId = profile?.Id,
            ProfileNotice = session.Profile?.Status is GameProfileResolutionStatus.InvalidProfile or GameProfileResolutionStatus.AmbiguousMatch
                ? session.Profile.Message
                : null,
            Encoding = new RecordingEncodingNow(
                session.Format.Codec,
                session.Encoded.OutputResolution,
                session.Encoded.FramesPerSecond,
                session.Encoded.BitrateMbps,
                OnCpu: !session.Format.IsHardware,
                Note: _fallback.HardwareEncoderBusy ? EncoderFallbackState.SoftwareStatusMessage : null),
        };
    }

    private sealed partial class Session
    {
        /// <summary>The settings the worker records with: the user's, within the CPU encoder's limits while on it.</summary>
        public RecordingSettings Encoded { get; set; } = null!;
        public GameProfileTransitionTracker Profiles { get; set; } = null!;
        public GameProfileResolution? Profile { get; set; }
        public CaptureWorkerFrameRateSampler FrameRate { get; } = new();
        public CapturePerformanceTracker Performance { get; set; } = null!;
        public CapturePerformanceSnapshot? PerformanceNow { get; set; }
        public NativeCaptureLogRelay? EngineLog { get; set; }
        public MicrophoneStallWatch MicrophoneStall { get; } = new();
    }
}
