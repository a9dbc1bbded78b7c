using Flashback.Core.Models;
using Flashback.Core.Services;
using Flashback.Infrastructure.Media;

namespace Flashback.App.Services;

/// <summary>
/// The replay buffer's sound: which devices a recording may use, whether they changed while it
/// runs, how steadily the microphone delivers, and joining the segments' tracks for a save, with
/// the microphone's noise reduced when that is on.
/// </summary>
public sealed partial class CaptureWorkerReplayRecorder
{
    /// <summary>A chosen device that is not connected is left out, and the notice says so.</summary>
    private static AudioCaptureRoute ResolveAudioRoute(RecordingSettings settings) =>
        AudioCaptureRoute.Resolve(settings, WasapiAudioEndpointProbe.Instance);

    private static AudioEndpointObservation ObserveEndpoints(Session session, AudioCaptureRoute route, AudioEndpointObservation? previous) =>
        AudioEndpointObservation.Observe(session.Settings, route, WasapiAudioEndpointProbe.Instance, previous);

    /// <summary>
    /// True when the Windows default device the recording follows, or a recorded device's format,
    /// changed since the last look: the next segment then opens the devices again.
    /// </summary>
    private static bool AudioEndpointsChanged(Session session)
    {
        if (session.Endpoints is not { } previous)
            return false;
        var current = ObserveEndpoints(session, previous.Route, previous);
        session.Endpoints = current;
        return AudioEndpointObservation.DefaultEndpointChanged(previous, current)
               || AudioEndpointObservation.RecordedFormatChanged(previous, current);
    }

    /// <summary>The worker's continuity totals of its last heartbeat, kept for the microphone warning and the clips.</summary>
    private static void ObserveAudioContinuity(Session session)
    {
        if (session.Client.LastHeartbeat is { } heartbeat)
            session.MicrophoneHealth = session.Continuity.Observe(
                DateTimeOffset.Now, heartbeat.MicrophoneContinuity, heartbeat.SystemAudioContinuity);
    }

    /// <summary>Continuity is kept as long as the longest replay that can be asked for, and at least the warning's minute.</summary>
    private static TimeSpan ContinuityRetention(RecordingSettings settings)
    {
        var replay = TimeSpan.FromSeconds(SmartClipLengthResolver.GetRequiredHistorySeconds(
            settings.ClipDurationSeconds, settings.SmartClipLengths, settings.GameProfiles) + settings.SegmentDurationSeconds);
        return replay > AudioContinuityHistory.WarningWindow ? replay : AudioContinuityHistory.WarningWindow;
    }

    /// <summary>
    /// One track of the clip: each segment's part of its audio file, from where the segment's video
    /// starts and as long as the video, joined into one WAV file with the joins aligned.
    /// </summary>
    private static void JoinAudioTrack(
        IReadOnlyList<RecordingSegment> segments,
        TimeSpan[] lengths,
        Func<SeparateAudioSegmentTracks, (string Path, DateTimeOffset StartedAt)> file,
        string output,
        Func<Stream, DenoisingPcmStream?>? clean,
        CancellationToken cancellationToken)
    {
        var plan = segments.Select((segment, index) =>
        {
            var (path, startedAt) = file(segment.SeparateAudio!);
            return new SeparateAudioPlanEntry(path, index, isSilence: false)
            {
                Inpoint = segment.StartedAt > startedAt ? segment.StartedAt - startedAt : TimeSpan.Zero,
                Duration = lengths[index],
            };
        }).ToArray();
        var format = SeparateAudioTrackJoiner.GetFormat(plan)
                     ?? throw new InvalidDataException("The segments' audio files are not in one format.");
        SeparateAudioTrackJoiner.Write(plan, format, output, cancellationToken,
            clean: DenoisingPcmStream.CanClean(format) ? clean : null);
    }

    /// <summary>
    /// With microphone noise reduction on (it needs the microphone's own track), the saved
    /// microphone track is cleaned by RNNoise, the strength being the share of the cleaned signal.
    /// When RNNoise cannot start, the track stays as recorded and the status says why.
    /// </summary>
    private static Func<Stream, DenoisingPcmStream?>? MicrophoneCleaner(Session session, RecordingSettings settings)
    {
        if (!settings.ReduceMicrophoneNoise || !settings.SeparateAudioTracks || !settings.CaptureMicrophone)
            return null;
        return output =>
        {
            if (RnnoiseDenoiser.TryCreate(out var failure) is { } denoiser)
            {
                return new DenoisingPcmStream(output, denoiser, settings.MicrophoneNoiseReductionStrength switch
                {
                    MicrophoneNoiseReductionStrength.Light => 0.25f,
                    MicrophoneNoiseReductionStrength.Medium => 0.75f,
                    _ => 1f,
                });
            }

            session.Notice = "Microphone noise reduction could not start, so the microphone is saved as recorded: " + failure;
            return null;
        };
    }
}
