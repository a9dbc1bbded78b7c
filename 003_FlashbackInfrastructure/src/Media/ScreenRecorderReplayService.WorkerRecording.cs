/*
 * Drives one capture worker's recording as a chain of segments that share one recorder
 * configuration. `Start` checks the settings, works out the display and output size (capping width
 * for H.264), builds the recorder options once and opens the first segment. `RotateAsync` closes
 * the current segment before opening the next, and `StopAsync` closes the last one. The current
 * segment is shared between callers and recorder callbacks. Its `Stopping` flag decides whether a
 * recorder failure fails the pending close or raises `Failed`. Frame counts of closed segments
 * accumulate so totals span the whole recording.
 */
using Flashback.Core.Models;
using ScreenRecorderLib;

namespace Flashback.Infrastructure.Media;

public sealed partial class ScreenRecorderReplayService
{
    /// <summary>
    /// The recording a capture worker runs: one recorder writing the replay buffer's current
    /// segment, with its separate audio tracks beside it. A rotation closes the segment and opens
    /// the next; a failure the recorder reports on its own is raised through <see cref="Failed"/>.
    /// </summary>
    internal sealed class WorkerRecording : IAsyncDisposable
    {
        private readonly CaptureWorkerStartRequest _request;
        private readonly RecorderOptions _options;
        private readonly LiveCaptureVolume _volume;
        /// <summary>
        /// Guards the handoff of `_segment` between a segment being opened and the close that
        /// clears it.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// Gets the first segment's audio through `StartSession`, each later segment's through
        /// `Track`, and each closed segment's through `Retire`.
        /// </summary>
        private readonly AudioContinuityLedger _continuity = new();
        private Segment? _segment;
        /// <summary>
        /// Holds the frames of closed segments only; the open segment's count is added live when
        /// read.
        /// </summary>
        private long _completedFrames;
        /// <summary>
        /// Volatile because recorder failure callbacks write it on their own thread while callers
        /// read `Status`.
        /// </summary>
        private volatile RecorderSessionStatus _status = RecorderSessionStatus.Starting;

        private WorkerRecording(CaptureWorkerStartRequest request, RecorderOptions options, LiveCaptureVolume volume)
        {
            _request = request;
            _options = options;
            _volume = volume;
        }

        /// <summary>Raised once with the recorder's reason when the recording fails by itself.</summary>
        public event Action<string>? Failed;

        public RecorderSessionStatus Status => _status;

        public string? ActivePath => _segment?.Path;

        /// <summary>Frames recorded since the start, across every segment.</summary>
        public int CurrentFrameNumber =>
            (int)Math.Min(int.MaxValue, Interlocked.Read(ref _completedFrames) + (_segment?.Recorder.CurrentFrameNumber ?? 0));

        /// <summary>The audio continuity totals of the whole recording, every segment's audio summed.</summary>
        public (AudioContinuityCounters? Microphone, AudioContinuityCounters? SystemAudio) ContinuityTotals =>
            _continuity.ReadTotals();

        /// <summary>The format the segments are written in.</summary>
        public SegmentVideoFormat VideoFormat { get; private set; } = null!;

        /// <summary>Starts recording the first segment at the request's output path.</summary>
        public static WorkerRecording Start(CaptureWorkerStartRequest request, LiveCaptureVolume volume, out CaptureWorkerStartResult result)
        {
            ArgumentNullException.ThrowIfNull(request);
            var settings = request.Settings;
            settings.Validate(request.SeparateAudioRequested);
            var display = ScreenRecorderDisplayResolver.ResolveDeviceName(settings.DisplayDeviceName)
                ?? throw new CaptureWorkerException("The display to record is not connected.", "display-target-unavailable");
            var (width, height) = ResolveCaptureOutputSize(display, settings.OutputResolution);
            // With a 4096 limit, a 5120×1440 display becomes 4096 wide and round(1440 × 4096 /
            // 5120) = 1152 high; `& ~1` keeps the height even.
            if (request.Codec == CaptureVideoCodec.H264 && width > RecorderCodecSelector.H264MaximumWidth)
            {
                // Hardware H.264 stops at 4096 pixels wide, so a wider capture is scaled to fit.
                height = (int)Math.Round(height * (double)RecorderCodecSelector.H264MaximumWidth / width) & ~1;
                width = RecorderCodecSelector.H264MaximumWidth;
            }

            // Bitrate is given in megabits and passed in bits per second, so 50 becomes
            // 50,000,000; any codec other than HEVC or AV1 gets H.264.
            var options = new RecorderOptions
            {
                DisplayDeviceName = display,
                OutputWidth = width,
                OutputHeight = height,
                Framerate = settings.FramesPerSecond,
                Bitrate = settings.BitrateMbps * 1_000_000,
                Encoder = request.Codec switch
                {
                    CaptureVideoCodec.Hevc => new H265VideoEncoder(),
                    CaptureVideoCodec.Av1 => Av1RateControl.CreateEncoder(settings.BitrateMbps),
                    _ => new H264VideoEncoder(),
                },
                IsHardwareEncodingEnabled = !request.SoftwareEncoder,
                IsMousePointerEnabled = settings.CaptureCursor,
                // The parent copies this log into the app's log (NativeCaptureLogRelay); its log
                // folder sits beside the buffer folder it allowed.
                LogFilePath = NativeCaptureLogRelay.GetPath(
                    new ApplicationPaths(Path.GetDirectoryName(Path.GetFullPath(request.AllowedBufferRoot))).LogDirectory, Environment.ProcessId),
            };
            var recording = new WorkerRecording(request, options, volume);
            var adapter = Recorder.GetEncodeAdapter();
            // Hardware is reported only when hardware encoding is on and an adapter was found that
            // is not a software one; a null adapter counts as software.
            recording.VideoFormat = new SegmentVideoFormat(
                RecorderCodecSelector.DescribeCodec(request.Codec),
                options.Encoder.GetType().Name,
                options.IsHardwareEncodingEnabled && adapter is { IsSoftware: false },
                width,
                height);
            // Status becomes `Recording` only after the first segment has started; if starting
            // throws, no recording is returned.
            var (segment, warning, detail) = recording.StartSegment(request.OutputPath);
            recording._continuity.StartSession(segment.Audio);
            recording._status = RecorderSessionStatus.Recording;
            result = new CaptureWorkerStartResult(
                segment.Path,
                segment.Audio is not null,
                warning,
                detail,
                segment.StartedAt,
                recording.VideoFormat);
            return recording;
        }

        /// <summary>Closes the current segment and starts recording the next at <paramref name="nextPath"/>.</summary>
        public async Task<CaptureWorkerRotationResult> RotateAsync(string nextPath, CancellationToken cancellationToken)
        {
            // The old segment is fully closed before the next opens, so a failed close leaves no
            // segment running.
            var (completion, audio) = await CloseSegmentAsync(cancellationToken).ConfigureAwait(false);
            var (next, warning, _) = StartSegment(nextPath);
            _continuity.Track(next.Audio);
            // Failure details of the closed segment's audio come first. Otherwise a fallback code
            // is reported when audio was requested but the new segment has none.
            return new CaptureWorkerRotationResult(
                completion,
                audio.Tracks,
                null,
                SeparateAudioFailureCode: audio.FailureCode ?? (next.Audio is null && _request.SeparateAudioRequested ? SeparateAudioSegmentCapture.SeparateAudioFallbackCode : null),
                SeparateAudioFailureMessage: audio.UserMessage ?? warning,
                OutputStartedAtUtc: next.StartedAt,
                CaptureStoppedAt: completion.CompletedAt,
                SeparateAudioNotice: audio.Notice,
                NextVideoFormat: VideoFormat);
        }

        /// <summary>Closes the current segment and ends the recording.</summary>
        public async Task<CaptureWorkerStopResult> StopAsync(CancellationToken cancellationToken)
        {
            // A close that timed out or failed has already cleared `_segment`, so a later stop
            // returns an empty result instead of throwing.
            if (_segment is null)
            {
                return new CaptureWorkerStopResult(null, null);
            }

            _status = RecorderSessionStatus.Stopping;
            var (completion, audio) = await CloseSegmentAsync(cancellationToken).ConfigureAwait(false);
            _status = RecorderSessionStatus.Stopped;
            // The user message is passed on only when no tracks were produced.
            return new CaptureWorkerStopResult(completion.Path, audio.Tracks, completion.CompletedAt,
                audio.Tracks is null ? audio.UserMessage : null, audio.Notice);
        }

        public async ValueTask DisposeAsync()
        {
            // The exchange lets only one caller tear down a segment; its audio is discarded, not
            // stopped, so no tracks are kept.
            var segment = Interlocked.Exchange(ref _segment, null);
            if (segment is null) return;
            segment.Recorder.Dispose();
            if (segment.Audio is not null) await segment.Audio.DiscardAsync().ConfigureAwait(false);
        }

        private (Segment Segment, string? Warning, string? Detail) StartSegment(string path)
        {
            // The parent folder of the full path is created, so a rotation into a new folder
            // works.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var recorder = Recorder.CreateRecorder(_options);
            var segment = new Segment(path, recorder);
            // Both handlers are attached before `Record` so an early completion or failure is not
            // missed; each closes over its own segment, so events from an old recorder touch only
            // that segment.
            recorder.OnRecordingComplete += (_, e) => segment.Completion.TrySetResult(e.FrameCount);
            recorder.OnRecordingFailed += (_, e) => OnRecorderFailed(segment, e.Error);
            // The segment is published before recording starts so a failure callback already finds
            // it current.
            lock (_gate) _segment = segment;
            recorder.Record(path);
            // The start time is taken again once `Record` has returned, replacing the construction
            // time.
            segment.StartedAt = DateTimeOffset.UtcNow;
            string? warning = null, detail = null;
            if (_request.SeparateAudioRequested)
            {
                var settings = _request.Settings;
                // Audio starts after the video. A failed start leaves `Capture` null and a warning
                // for the caller instead of throwing.
                var audio = SeparateAudioSegmentCapture.TryStart(path, new SeparateAudioCaptureRequest(
                    settings.CaptureMicrophone,
                    settings.MicrophoneDeviceId,
                    settings.AudioExclusion,
                    settings.AudioOutputDeviceId,
                    settings.CaptureSoakAudioOutputDeviceId,
                    _volume));
                segment.Audio = audio.Capture;
                warning = audio.UserMessage;
                detail = audio.TechnicalDetail;
            }

            return (segment, warning, detail);
        }

        /// <summary>Stops the recorder and the segment's audio; a recorder that does not finish in time needs the worker ended.</summary>
        private async Task<(RecorderSegmentCompletion Completion, (SeparateAudioSegmentTracks? Tracks, string? UserMessage, string? FailureCode, string? Notice) Audio)>
            CloseSegmentAsync(CancellationToken cancellationToken)
        {
            var segment = _segment ?? throw new InvalidOperationException("Nothing is being recorded.");
            // Set before `Stop` so a failure reported while stopping fails this close instead of
            // raising `Failed`.
            segment.Stopping = true;
            segment.Recorder.Stop();
            long frames;
            try
            {
                // Waits at most `StopRunTimeout` (15 seconds); a cancellation propagates
                // unchanged.
                frames = await segment.Completion.Task.WaitAsync(StopRunTimeout, cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException exception)
            {
                // The timeout becomes a worker error whose code tells the parent to end the worker
                // process.
                throw new CaptureWorkerException("The recorder did not finish the segment in time.", "worker-termination-required", exception);
            }
            finally
            {
                lock (_gate)
                {
                    // Cleared only if no other segment has been published since, and on every
                    // outcome, success or failure.
                    if (ReferenceEquals(_segment, segment)) _segment = null;
                }

                segment.Recorder.Dispose();
            }

            var completedAt = DateTimeOffset.UtcNow;
            // Frames are counted only when the recorder finished, so a failed close adds none.
            Interlocked.Add(ref _completedFrames, frames);
            (SeparateAudioSegmentTracks?, string?, string?, string?) audio = (null, null, null, null);
            if (segment.Audio is not null)
            {
                // `CancellationToken.None` lets the audio finish stopping even if the caller's
                // token was cancelled during the video wait.
                var stopped = await segment.Audio.StopAsync(CancellationToken.None).ConfigureAwait(false);
                // The audio is retired from the ledger before disposal so its counts stay in the
                // totals.
                _continuity.Retire(segment.Audio);
                audio = (stopped.Tracks, stopped.UserMessage, stopped.FailureCode, segment.Audio.StopNotice);
                await segment.Audio.DisposeAsync().ConfigureAwait(false);
            }

            return (new RecorderSegmentCompletion(segment.Path, segment.StartedAt, completedAt, frames), audio);
        }

        private void OnRecorderFailed(Segment segment, string error)
        {
            // Failures during a requested stop go to the waiting close; any other failure marks
            // the recording failed and notifies listeners.
            if (segment.Stopping)
            {
                segment.Completion.TrySetException(new CaptureWorkerException(error, "recorder-failed"));
                return;
            }

            _status = RecorderSessionStatus.Failed;
            Failed?.Invoke(error);
        }

        private sealed class Segment(string path, Recorder recorder)
        {
            public string Path { get; } = path;
            public Recorder Recorder { get; } = recorder;
            /// <summary>
            /// Continuations run asynchronously so the closing code does not resume on the
            /// recorder's event thread.
            /// </summary>
            public TaskCompletionSource<long> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
            public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;
            public SeparateAudioSegmentCapture? Audio { get; set; }
            /// <summary>
            /// Volatile because the closing thread sets it while the recorder's failure callback
            /// reads it.
            /// </summary>
            public volatile bool Stopping;
        }
    }
}
