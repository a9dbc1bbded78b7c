/*
 * Tests the recorder's health helpers, each built directly and fed fixed values: heartbeat
 * frame-rate sampling and the struggling warning, the encoder saturation watch with its CPU
 * fallback and growing wait, holding a game profile through a short desktop switch, the microphone
 * stall watch, and copying the capture engine's log. Time-based rules are driven by offsets from
 * one fixed instant rather than the clock, so thresholds are checked without waiting. One helper's
 * output is passed to the next by the test, as the sampler's frames and elapsed time go into the
 * tracker.
 */
using System.Diagnostics;
using Flashback.Core.Models;
using Flashback.Core.Services;
using Flashback.Infrastructure.Media;
using Status = Flashback.Infrastructure.Media.ScreenRecorderReplayService.RecorderSessionStatus;

namespace Flashback.Tests.Infrastructure.Media;

/// <summary>The health checks the replay recorder runs every status interval on the worker's heartbeats.</summary>
public class RecorderHealthTests
{
    /// <summary>
    /// Fixed base instant, so every time rule below is checked by adding exact offsets.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void HeartbeatsShowingTooFewFramesWarnAfterThreeSlowIntervals()
    {
        var sampler = new CaptureWorkerFrameRateSampler();
        // A 60 FPS target, H.264 and a 2160-line output are the settings the warning text checked
        // below is built from.
        var tracker = new CapturePerformanceTracker(60, encodesH264: true, outputHeight: 2160);
        long start = Stopwatch.GetTimestamp();
        // Beat n is stamped exactly n seconds after start in Stopwatch ticks, so each interval is
        // one second long.
        CaptureWorkerHeartbeat Beat(long sequence, int frames, Status status = Status.Recording) =>
            new(sequence, status, frames, start + sequence * Stopwatch.Frequency);

        // The first heartbeat only sets the baseline and yields no sample.
        Assert.False(sampler.TrySample(Beat(1, 0), out _, out _));
        CapturePerformanceSnapshot? snapshot = null;
        for (int second = 2; second <= 4; second++)
        {
            // Each beat is compared with the previous one: beat 3 with 60 frames after beat 2 with
            // 30 gives 30 frames in one second.
            Assert.True(sampler.TrySample(Beat(second, (second - 1) * 30), out var frames, out var elapsed));
            Assert.Equal(30, frames);
            snapshot = tracker.AddSample(frames, elapsed);
            // Every sample is half the target, but only the third slow interval, at second 4,
            // marks the capture as struggling.
            Assert.Equal(second == 4, snapshot.IsStruggling);
        }

        Assert.Contains("about 30 of 60 FPS", snapshot!.Warning);
        Assert.Contains("HEVC or AV1", snapshot.Warning);
        // A replayed heartbeat is refused, and one that is not recording starts a new baseline.
        Assert.False(sampler.TrySample(Beat(4, 90), out _, out _));
        // A heartbeat that is not Recording is refused and clears the baseline, so beat 6 after it
        // only starts a new one.
        Assert.False(sampler.TrySample(Beat(5, 120, Status.Stopping), out _, out _));
        Assert.False(sampler.TrySample(Beat(6, 150), out _, out _));
        // At 60 FPS the tracker is expected to be consulted only while a game is active.
        Assert.True(CapturePerformancePolicy.ShouldEvaluate(60, isGameActive: true));
        Assert.False(CapturePerformancePolicy.ShouldEvaluate(60, isGameActive: false));
        // At 60 FPS and 1440 lines no encoder capacity check is expected.
        Assert.False(CapturePerformancePolicy.ShouldCheckEncoderCapacity(60, 1440));
    }

    [Fact]
    public async Task AGraphicsCardAnotherAppSaturatesSendsTheRecordingToTheCpuUntilACheckFindsItFree()
    {
        var watch = new EncoderSaturationWatch();
        var fallback = new EncoderFallbackState();
        // 40 of 120 FPS counts as slow, and only the sample that reaches RequiredSlowSamples
        // reports true.
        for (int sample = 1; sample <= EncoderSaturationWatch.RequiredSlowSamples; sample++)
            Assert.Equal(sample == EncoderSaturationWatch.RequiredSlowSamples, watch.ObserveFrameRate(40, 120));
        // Our own encoder filling the card is no saturation, and the shortfall must be seen again.
        Assert.False(watch.ConfirmSaturation(Now, new EncoderLoad(95, 5)));
        Assert.False(watch.ObserveFrameRate(40, 120));
        for (int sample = 2; sample <= EncoderSaturationWatch.RequiredSlowSamples; sample++)
            watch.ObserveFrameRate(40, 120);
        // Only the second EncoderLoad value differs from the refused case, 60 against 5, and that
        // turns confirmation true.
        Assert.True(watch.ConfirmSaturation(Now, new EncoderLoad(95, 60)));
        // The first restart after a confirmed saturation waits five minutes.
        Assert.True(watch.TryTakeRestart(out var delay));
        Assert.Equal(TimeSpan.FromMinutes(5), delay);
        fallback.OnEncoderSaturated(Now, delay);
        Assert.True(fallback.HardwareEncoderBusy);

        // While the recorder is off the busy card, exports try that card's encoders last.
        var pressure = new HardwareEncoderPressure { MeasureLoad = () => 90, ReadEncodeVendor = () => 0x10DE };
        // With the fallback tracked and the measured load at 90, the nvenc encoders move to the
        // end while both groups keep their input order.
        pressure.Track(fallback);
        Assert.Equal(["av1_qsv", "hevc_amf", "av1_nvenc", "hevc_nvenc"],
            await pressure.OrderAsync(["av1_nvenc", "av1_qsv", "hevc_nvenc", "hevc_amf"], CancellationToken.None));

        // No check before the five-minute delay is up, and at five minutes only when no game is in
        // front.
        Assert.False(fallback.ShouldCheckHardware(Now.AddMinutes(4), gameInFront: false));
        Assert.False(fallback.ShouldCheckHardware(Now.AddMinutes(5), gameInFront: true));
        Assert.True(fallback.ShouldCheckHardware(Now.AddMinutes(5), gameInFront: false));
        var check = new HardwareEncoderCheckRunner();
        // The probe runs in the background; awaiting Running guarantees its result is ready before
        // TryTakeResult reads it.
        check.Start(_ => Task.FromResult<bool?>(true), Now.AddMinutes(5), static () => { }, CancellationToken.None);
        await check.Running!;
        Assert.True(check.TryTakeResult(Now.AddMinutes(5), out var available, out _));
        fallback.OnHardwareCheck(Now.AddMinutes(5), available);
        // A free card is found, but the switch back waits until no game is in front.
        Assert.False(fallback.TryTakeSwitchBack(gameInFront: true));
        Assert.True(fallback.TryTakeSwitchBack(gameInFront: false));
        // The return time is kept so that a saturation one minute later, at six minutes, doubles
        // the next wait to ten minutes.
        watch.OnReturnedToHardware(Now.AddMinutes(5));

        // Saturated again right after the return: the next check waits twice as long.
        for (int sample = 1; sample <= EncoderSaturationWatch.RequiredSlowSamples; sample++)
            watch.ObserveFrameRate(40, 120);
        Assert.True(watch.ConfirmSaturation(Now.AddMinutes(6), new EncoderLoad(95, 60)));
        Assert.True(watch.TryTakeRestart(out delay));
        Assert.Equal(TimeSpan.FromMinutes(10), delay);
    }

    [Fact]
    public void ABriefSwitchToTheDesktopKeepsTheGameAndItsProfile()
    {
        // The resolver is given a profile created for this game, so resolving it applies a profile
        // while the desktop does not.
        var game = new GameContext("Valorant", "Valorant", "VALORANT-Win64-Shipping", Now);
        var settings = new RecordingSettings { GameProfiles = new GameProfileSet { Profiles = [GameRecordingProfile.Create(game)] } };
        GameProfileResolution Resolve(GameContext context) => GameProfileResolver.Resolve(settings, settings.GameProfiles, context);
        bool running = true;
        // The process check reads the local running flag, so the test decides when the game's
        // process has ended.
        var tracker = new GameProfileTransitionTracker(game, Resolve(game), isProcessRunning: _ => running);
        var desktop = GameContext.Desktop(Now);

        // One second on the desktop is within the grace window, so the game's profile stays
        // applied.
        Assert.True(tracker.Observe(desktop, Resolve(desktop), Now.AddSeconds(1)).ProfileApplied);
        // Past the grace window the profiled game is still held while its process runs.
        Assert.True(tracker.Observe(desktop, Resolve(desktop), Now.AddSeconds(10)).ProfileApplied);
        Assert.Equal("Valorant", tracker.StableGame.Name);
        running = false;
        // Once the process reports not running, the tracker gives up the game and the desktop
        // becomes the stable context.
        Assert.False(tracker.Observe(desktop, Resolve(desktop), Now.AddSeconds(19)).ProfileApplied);
        Assert.Equal("desktop", tracker.StableGame.ProcessName);
    }

    [Fact]
    public void AStoppedMicrophoneIsReopenedTwiceThenLeft()
    {
        var watch = new MicrophoneStallWatch();
        // The first reading only records the count; an unchanged count is a stall.
        Assert.Equal(MicrophoneStallAction.None, watch.Observe(4_800, Now));
        Assert.Equal(MicrophoneStallAction.None, watch.Observe(4_800, Now.AddSeconds(3)));
        // The count is unchanged for three seconds with no action, and at four seconds the first
        // reopen is asked for.
        Assert.Equal(MicrophoneStallAction.ReopenMicrophone, watch.Observe(4_800, Now.AddSeconds(4)));
        // Right after a reopen an unchanged count is not acted on again.
        Assert.Equal(MicrophoneStallAction.None, watch.Observe(4_800, Now.AddSeconds(20)));
        // The reopened device counts from zero again but brings too little to count as working.
        Assert.Equal(MicrophoneStallAction.None, watch.Observe(100, Now.AddSeconds(35)));
        // The second reopen comes at 40 s, and at 70 s the watch gives up on the microphone for
        // mixed audio.
        Assert.Equal(MicrophoneStallAction.ReopenMicrophone, watch.Observe(100, Now.AddSeconds(40)));
        Assert.Equal(MicrophoneStallAction.UseMixedAudio, watch.Observe(100, Now.AddSeconds(70)));
        // After mixed audio is chosen no further action is returned.
        Assert.Equal(MicrophoneStallAction.None, watch.Observe(100, Now.AddSeconds(200)));
    }

    [Fact]
    public async Task TheCaptureEnginesLogIsCopiedOnceWithRepeatsFoldedAndDeletedAtTheEnd()
    {
        // A separate temporary folder for the log file, deleted in the finally block.
        var folder = Directory.CreateTempSubdirectory("flashback-native-log-");
        try
        {
            // The log path is derived from the folder and the id 42.
            var path = NativeCaptureLogRelay.GetPath(folder.FullName, 42);
            var written = new List<(string Level, string Message)>();
            // The callback stores each level and message and completes at once, so RelayAsync
            // finishes before the asserts.
            using var relay = new NativeCaptureLogRelay(path, (level, message) =>
            {
                written.Add((level, message));
                return Task.CompletedTask;
            });
            // Two slow frame lines in a row fold into one entry with a count, reported as ERROR
            // though the first was WARN; the trailing partial text has no newline and is held
            // back.
            File.WriteAllText(path, "12:00 [WARN] >> slow frame\n12:01 [ERROR] >> slow frame\n12:02 [ERROR] >> encoder lost\npartial");
            await relay.RelayAsync();
            Assert.Equal([("ERROR", "Capture engine: slow frame (2 times)"), ("ERROR", "Capture engine: encoder lost")], written);

            // Ending the held line makes it complete; having no bracketed level, it is relayed as
            // WARN.
            File.AppendAllText(path, " line\n");
            await relay.RelayAsync();
            Assert.Equal(("WARN", "Capture engine: partial line"), written[^1]);
            // Lines relayed before are not sent again, so only one entry is added.
            Assert.Equal(3, written.Count);
            relay.Dispose();
            // Disposing the relay deletes the log file.
            Assert.False(File.Exists(path));
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }
}
