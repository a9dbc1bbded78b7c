/*
 * Keeps a rolling replay buffer by driving a separate capture worker process. StartAsync launches
 * the worker and a background loop, RunSessionAsync, which wakes every two seconds to rotate
 * segments when due, watch the game and health, and publish status. Every public operation and
 * every loop tick take one semaphore gate, which guards _session and _segments; helpers marked as
 * running under the gate assume it is already held. A save first rotates so the newest seconds are
 * on disk, picks the latest joinable segments, and has ffmpeg concatenate and trim them into an
 * MP4 that is moved into the clip folder and written to the library. Stopping ends the worker and
 * deletes every buffered segment and the session folder, while screenshots need no session at all.
 */
using System.Diagnostics;
using System.Globalization;
using Flashback.Core.Models;
using Flashback.Core.Services;
using Flashback.Infrastructure;
using Flashback.Infrastructure.Logging;
using Flashback.Infrastructure.Media;
using Flashback.Infrastructure.Persistence;
using Drawing = System.Drawing;
using FormsScreen = System.Windows.Forms.Screen;

namespace Flashback.App.Services;

/// <summary>
/// The replay buffer. Recording runs in the capture worker (this program started again, driven over
/// CaptureWorkerClient): the worker writes the buffer as short segments, one after another, into the
/// buffer folder. A save closes the segment being written, joins the newest segments with ffmpeg
/// into one clip of the replay length (their separate system and microphone tracks mixed into the
/// clip's sound), names and files it by the naming rules and folder layout, and records it in the
/// library. Segments older than the longest replay that can be asked for are deleted.
/// </summary>
public sealed partial class CaptureWorkerReplayRecorder : IReplayRecorder
{
    /// <summary>
    /// Bounds only the worker's "start" request in StartSessionAsync.
    /// </summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Shared by the "rotate" and "volume" requests: the stop-run timeout plus five seconds.
    /// </summary>
    private static readonly TimeSpan RotateTimeout = ScreenRecorderReplayService.StopRunTimeout + TimeSpan.FromSeconds(5);
    /// <summary>
    /// The loop's tick, so rotation happens at the first tick after the segment length has passed,
    /// not at the exact moment.
    /// </summary>
    private static readonly TimeSpan StatusInterval = TimeSpan.FromSeconds(2);

    private readonly ApplicationPaths _paths;
    private readonly LocalClipLibrary _library;
    private readonly IActiveGameDetector _gameDetector;
    private readonly string _ffmpegPath;
    private readonly AppLog? _log;
    /// <summary>
    /// Not reentrant: a method that already holds it must not wait on it again, which is why the
    /// private helpers never take it themselves.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Completed segments in the order rotations finished them; AddSegment appends, RotateAsync
    /// expires old ones, and StopSessionAsync empties the list.
    /// </summary>
    private readonly List<RecordingSegment> _segments = [];
    /// <summary>
    /// Null while the buffer is off; the loop compares against it by reference to learn that its
    /// session was stopped or replaced.
    /// </summary>
    private Session? _session;
    private bool _disposed;

    /// <param name="ffmpegPath">The ffmpeg program that joins segments; by default the one beside the app, else on the PATH.</param>
    /// <param name="log">Where the capture engine's own log lines and encoder load readings are written.</param>
    public CaptureWorkerReplayRecorder(
        ApplicationPaths paths,
        LocalClipLibrary library,
        IActiveGameDetector gameDetector,
        string? ffmpegPath = null,
        AppLog? log = null)
    {
        _paths = paths;
        _library = library;
        _gameDetector = gameDetector;
        _log = log;
        // A blank argument falls back to the locator, and when that finds nothing, to the bare
        // name "ffmpeg", which the system resolves through the PATH when the process starts.
        _ffmpegPath = string.IsNullOrWhiteSpace(ffmpegPath) ? FfmpegLocator.Find() ?? "ffmpeg" : ffmpegPath;
    }

    /// <summary>
    /// The last snapshot passed to Publish, which is its only setter.
    /// </summary>
    public RecorderStatusSnapshot Status { get; private set; } = RecorderStatusSnapshot.Stopped;

    /// <summary>
    /// These events are raised on whichever thread publishes, often the background loop, and mostly
    /// while the gate is held, so a handler must not block waiting on this recorder's own methods.
    /// </summary>
    public event EventHandler<RecorderStatusSnapshot>? StatusChanged;
    public event EventHandler<ClipItem>? ClipSaved;
    public event EventHandler<ClipItem>? ScreenshotSaved;

    public async Task StartAsync(RecordingSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The gate is taken before the disposed check, so DisposeAsync and a start can never
        // interleave.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Restarting while running stops the old session first, which deletes its buffered
            // segments.
            if (_session is not null)
                await StopSessionAsync(cancellationToken).ConfigureAwait(false);
            Publish(new RecorderStatusSnapshot(RecordingState.Starting, Message: "Starting the capture worker."));
            try
            {
                _session = await StartSessionAsync(settings, cancellationToken).ConfigureAwait(false);
                ApplyInputRecording(settings);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
            {
                Publish(new RecorderStatusSnapshot(RecordingState.Faulted, Message: "The replay buffer could not start: " + exception.Message));
                throw;
            }

            PublishRecording(_session);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Stopping when already off still publishes Stopped, so listeners always hear an
            // answer.
            if (_session is null)
            {
                Publish(RecorderStatusSnapshot.Stopped);
                return;
            }

            // The with-expression keeps the previous snapshot's fields and changes only the state.
            Publish(Status with { State = RecordingState.Stopping });
            await StopSessionAsync(cancellationToken).ConfigureAwait(false);
            Publish(RecorderStatusSnapshot.Stopped);
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task<ReplaySaveResult> SaveReplayAsync(CancellationToken cancellationToken = default) =>
        SaveReplayAsync(new ClipLengthRequest(ClipLengthGesture.Tap), cancellationToken);

    /// <summary>
    /// Saves the replay the request asks for: a tap saves the replay length (a game profile's when
    /// the game in front has one), a double tap the smart double-tap length.
    /// </summary>
    public async Task<ReplaySaveResult> SaveReplayAsync(ClipLengthRequest request, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // With no session the status is left untouched and a failed result is returned.
            if (_session is not { } session)
                return ReplaySaveResult.Failed("The replay buffer is off. Start it to save replays.");

            Publish(Status with { State = RecordingState.Saving, Message = "Saving your replay." });
            try
            {
                // Rotating first closes the segment being written and adds it to _segments;
                // without it the seconds just before the save would be missing.
                await RotateAsync(session, cancellationToken).ConfigureAwait(false);
                ObserveAudioContinuity(session);
                // The effective settings can differ from session.Settings when a game profile
                // applies, and ObserveGame is expected to have filled session.Game.
                var settings = ObserveGame(session).EffectiveSettings;
                var game = session.Game!;
                // Only segments of the latest continuity generation can be joined; history spans
                // from the first one's start to the last one's end, e.g. segments 0–30 s and 30–60
                // s give 60 s.
                var joinable = SegmentWindow.SelectLatestContinuityGeneration(_segments);
                var history = joinable.Count == 0 ? TimeSpan.Zero : joinable[^1].EndedAt - joinable[0].StartedAt;
                // The resolver turns the gesture, the configured lengths and the available history
                // into a save length, and reports whether anything can be saved.
                var decision = SmartClipLengthResolver.Resolve(request, settings.ClipDurationSeconds, settings.SmartClipLengths, history);
                if (!decision.CanSave)
                    return ReplaySaveResult.Failed("Nothing has been recorded yet.");

                var segments = SegmentWindow.SelectForReplay(joinable, decision.SaveDuration);
                var clip = await WriteClipAsync(session, settings, game, segments, decision.SaveDuration, cancellationToken).ConfigureAwait(false);
                ClipSaved?.Invoke(this, clip);
                // A save cut short by available history still counts as a success, e.g. a 47.6 s
                // clip reads "Saved the 48 seconds recorded so far."
                return decision.WasLimitedByAvailableHistory
                    ? ReplaySaveResult.Recovered(clip, $"Saved the {Math.Round(clip.Duration.TotalSeconds)} seconds recorded so far.")
                    : ReplaySaveResult.Saved(clip);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
            {
                return ReplaySaveResult.Failed("The replay could not be saved: " + exception.Message);
            }
            finally
            {
                // Returns the status from Saving to Recording whether or not the save worked.
                if (_session is not null)
                    PublishRecording(_session);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A picture of the display the settings record, saved as PNG by the naming rules and folder
    /// layout, whether or not the buffer runs.
    /// </summary>
    public async Task<ScreenshotSaveResult> SaveScreenshotAsync(RecordingSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Off Windows the screen-capture calls are not used at all.
        if (!OperatingSystem.IsWindows())
            return ScreenshotSaveResult.Failed("Screenshots are taken on Windows.");
        try
        {
            // Invalid naming rules are replaced by no rules, and the desktop context is used when
            // no game is detected.
            var game = RecordingContextSampler.ReadGame(
                _gameDetector, settings, SafeNamingRules(settings)) ?? GameContext.Desktop(DateTimeOffset.Now);
            var createdAt = DateTimeOffset.Now;
            // The display is matched by device name, trimmed and case-insensitive; else the
            // primary display is used, and with none the thrown exception is turned into a failed
            // result below.
            var screen = FormsScreen.AllScreens.FirstOrDefault(candidate => string.Equals(
                             candidate.DeviceName, settings.DisplayDeviceName?.Trim(), StringComparison.OrdinalIgnoreCase))
                         ?? FormsScreen.PrimaryScreen
                         ?? throw new InvalidOperationException("No display is connected.");
            var root = ClipRoot(settings);
            var destination = Path.Combine(
                ClipOrganization.GetCaptureDirectory(root, settings, game, createdAt),
                ClipNaming.FormatFileName(settings.ScreenshotFileNameTemplate, game, createdAt, TimeSpan.Zero) + ".png");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // The picture is written under a working name and only moved to its final name once
            // complete.
            var working = ExportDestination.CreateWorkingFilePath(destination, "screenshot");
            // The screen copy and PNG encoding run on the thread pool; the token only stops the
            // work from starting.
            await Task.Run(() =>
            {
                using var bitmap = new Drawing.Bitmap(screen.Bounds.Width, screen.Bounds.Height);
                using (var graphics = Drawing.Graphics.FromImage(bitmap))
                    graphics.CopyFromScreen(screen.Bounds.Location, Drawing.Point.Empty, screen.Bounds.Size);
                bitmap.Save(working, Drawing.Imaging.ImageFormat.Png);
            }, cancellationToken).ConfigureAwait(false);
            // A name already taken gets " (2)", " (3)"...
            var path = ExportDestination.MoveIntoPlace(working, destination, replaceExisting: false);

            // Screenshots are stored as zero-length clip items of the Screenshot kind.
            var shot = new ClipItem(
                Path.GetFileNameWithoutExtension(path), path, createdAt, TimeSpan.Zero, new FileInfo(path).Length,
                Path.GetFileNameWithoutExtension(path), game.Name, CaptureMediaKind.Screenshot);
            await _library.MarkScreenshotCapturedByFlashbackAsync(shot, root, cancellationToken).ConfigureAwait(false);
            ScreenshotSaved?.Invoke(this, shot);
            return ScreenshotSaveResult.Saved(path, game.Name);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException
                                              or ArgumentException or System.ComponentModel.Win32Exception)
        {
            return ScreenshotSaveResult.Failed("The screenshot could not be saved: " + exception.Message);
        }
    }

    /// <summary>
    /// Capture levels, game recognition and naming take effect without a restart.
    /// </summary>
    public async Task<bool> TryApplyLiveSettingsAsync(RecordingSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Returns false with no session, so the caller knows nothing was applied live.
            if (_session is not { } session)
                return false;
            // The worker's volumes are changed first; if that request throws, the session keeps
            // its old settings.
            await session.Client.RequestAsync<CaptureWorkerVolumeRequest, EmptyBody>(
                "volume",
                new CaptureWorkerVolumeRequest(settings.SystemAudioVolumePercent, settings.MicrophoneVolumePercent),
                RotateTimeout,
                cancellationToken).ConfigureAwait(false);
            session.Settings = RecorderLiveSettings.Copy(session.Settings, settings);
            session.Sampler.UpdateLiveSettings(settings);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Waits without a token so disposal always completes, and a second call returns at once.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
                return;
            // Set before stopping, so a StartAsync that takes the gate afterwards throws
            // ObjectDisposedException.
            _disposed = true;
            if (_session is not null)
                await StopSessionAsync(CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<Session> StartSessionAsync(RecordingSettings settings, CancellationToken cancellationToken)
    {
        // Separate system and microphone tracks are requested exactly when system audio capture is
        // on.
        var separateAudio = settings.CaptureSystemAudio;
        RecorderCodecCapabilities capabilities;
        try
        {
            capabilities = RecorderCodecCapabilities.ProbeRecording();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A failed probe is not fatal: conservative capabilities carrying the error message
            // are used instead.
            capabilities = RecorderCodecCapabilities.Conservative(exception.Message);
        }

        // While another app saturates the graphics card the recording runs on the CPU encoder:
        // H.264, within that encoder's limits.
        _fallback.OnRunStarting(DateTimeOffset.Now);
        // Under the software fallback both the settings and the capabilities are narrowed, so the
        // codec is chosen as if no hardware encoder existed.
        var encoded = _fallback.UsingSoftware ? EncoderFallbackState.ApplySoftwareLimits(settings) : settings;
        var codec = RecorderCodecSelector.Select(
            settings.VideoCodecPreference, _fallback.UsingSoftware ? RecorderCodecCapabilities.Conservative() : capabilities).ActiveCodec;
        // The folder name is a UTC timestamp plus eight hexadecimal characters of a new GUID, so
        // two starts in the same second still get separate folders.
        var folder = Path.Combine(_paths.BufferDirectory, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        var clipRoot = ClipRoot(settings);
        Directory.CreateDirectory(clipRoot);
        // An audio route is resolved only when separate tracks are wanted; otherwise the default
        // route is used.
        var route = separateAudio ? ResolveAudioRoute(settings) : AudioCaptureRoute.Default;
        // From here on any failure must dispose the client, which ends the worker process.
        var client = await CaptureWorkerClient.StartAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The session exists before the request so NextSegmentPath can name the first file,
            // segment-000001.mp4.
            var session = new Session(client, settings, folder, new RecordingContextSampler(_gameDetector, settings, null));
            // The software encoder is asked for when the probe found no hardware H.264 encoding or
            // the fallback is active.
            var started = await client.RequestAsync<CaptureWorkerStartRequest, CaptureWorkerStartResult>(
                "start",
                new CaptureWorkerStartRequest(
                    CaptureWorkerSettings.FromRecordingSettings(route.ApplyTo(encoded), separateAudioRequested: separateAudio),
                    codec,
                    session.NextSegmentPath(),
                    _paths.BufferDirectory,
                    clipRoot,
                    separateAudio,
                    TrackEncodedFrames: CapturePerformancePolicy.RequiresFrameMonitoring(encoded.FramesPerSecond),
                    RequireHardwareEncoder: false,
                    SoftwareEncoder: !capabilities.HardwareH264Encoding || _fallback.UsingSoftware),
                StartTimeout,
                cancellationToken).ConfigureAwait(false);
            session.StartedAt = DateTimeOffset.Now;
            // When the worker reports no format, one is described from the chosen codec with zero
            // dimensions.
            session.Format = started.VideoFormat ?? new SegmentVideoFormat(RecorderCodecSelector.DescribeCodec(codec), codec.ToString(), false, 0, 0);
            // Trim removes the space left by a missing warning: a null warning and route notice
            // "X" give "X".
            session.Notice = route.DescribeNotice() is { } routeNotice ? (started.Warning + " " + routeNotice).Trim() : started.Warning;
            session.Endpoints = separateAudio ? ObserveEndpoints(session, route, null) : null;
            BeginHealth(session, encoded, codec);
            // The loop runs on the thread pool and is not awaited here; StopSessionAsync ends it
            // by cancelling Lifetime.
            session.Rotation = Task.Run(() => RunSessionAsync(session));
            return session;
        }
        catch
        {
            await client.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// While the session lasts: a new segment every segment length, the game in front and the
    /// buffer length reported every few seconds, and a fault when the worker's recording ends by
    /// itself.
    /// </summary>
    private async Task RunSessionAsync(Session session)
    {
        // The configured length is clamped, e.g. 2 s becomes 5 s and anything above the maximum
        // becomes the maximum.
        var segmentLength = TimeSpan.FromSeconds(Math.Clamp(session.Settings.SegmentDurationSeconds, 5, RecordingSettings.MaximumSegmentSeconds));
        using var timer = new PeriodicTimer(StatusInterval);
        // Stopwatch timestamps are monotonic, so wall-clock changes neither delay nor hurry a
        // rotation.
        var lastRotation = Stopwatch.GetTimestamp();
        try
        {
            while (await timer.WaitForNextTickAsync(session.Lifetime.Token).ConfigureAwait(false))
            {
                // The gate is taken per tick, so saves and settings changes slot in between ticks.
                await _gate.WaitAsync(session.Lifetime.Token).ConfigureAwait(false);
                try
                {
                    // StopSessionAsync or a restart may have replaced the session while this tick
                    // waited for the gate.
                    if (!ReferenceEquals(_session, session))
                        return;
                    // The worker ended its recording on its own: the session is torn down and the
                    // worker's own error, if any, becomes the fault message.
                    if (session.Client.SessionCompletion.IsCompleted)
                    {
                        var reason = session.Client.SessionCompletion.Exception?.GetBaseException().Message ?? "The capture worker stopped recording.";
                        await StopSessionAsync(CancellationToken.None).ConfigureAwait(false);
                        Publish(new RecorderStatusSnapshot(RecordingState.Faulted, Message: reason));
                        return;
                    }

                    ObserveAudioContinuity(session);
                    // A rotation is also forced when the audio endpoints change or the microphone
                    // stalls, so no segment spans such a change.
                    if (Stopwatch.GetElapsedTime(lastRotation) >= segmentLength || AudioEndpointsChanged(session) || MicrophoneStalled(session))
                    {
                        await RotateAsync(session, session.Lifetime.Token).ConfigureAwait(false);
                        // Reset only after a successful rotation; a failed one throws to the
                        // handler below.
                        lastRotation = Stopwatch.GetTimestamp();
                    }

                    ObserveGame(session);
                    if (await ObserveHealthAsync(session).ConfigureAwait(false))
                        return;
                    PublishRecording(session);
                }
                finally
                {
                    _gate.Release();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (ReferenceEquals(_session, session))
                {
                    await StopSessionAsync(CancellationToken.None).ConfigureAwait(false);
                    Publish(new RecorderStatusSnapshot(RecordingState.Faulted, Message: "The replay buffer stopped: " + exception.Message));
                }
            }
            finally
            {
                _gate.Release();
            }
        }
    }

    /// <summary>
    /// Closes the segment being written, starts the next, and deletes segments no replay can reach.
    /// Runs under the gate.
    /// </summary>
    private async Task RotateAsync(Session session, CancellationToken cancellationToken)
    {
        // The worker closes the current file and starts writing at the new path; NextSegmentPath
        // advances even if the request fails, so numbers can skip.
        var rotation = await session.Client.RequestAsync<CaptureWorkerPathRequest, CaptureWorkerRotationResult>(
            "rotate", new CaptureWorkerPathRequest(session.NextSegmentPath()), RotateTimeout, cancellationToken).ConfigureAwait(false);
        AddSegment(session, rotation.Completion.Path, rotation.Completion.StartedAt, rotation.Completion.CompletedAt, rotation.SeparateAudio);
        // Kept history is the longest replay any setting or profile can ask for plus one segment,
        // e.g. 120 s and 30 s segments keep 150 s, since the oldest needed segment can start
        // before the window.
        var retention = TimeSpan.FromSeconds(SmartClipLengthResolver.GetRequiredHistorySeconds(
            session.Settings.ClipDurationSeconds, session.Settings.SmartClipLengths, session.Settings.GameProfiles)
            + session.Settings.SegmentDurationSeconds);
        foreach (var expired in SegmentWindow.SelectExpired(_segments, retention, DateTimeOffset.Now))
        {
            _segments.Remove(expired);
            DeleteSegmentFiles(expired);
        }
    }

    private void AddSegment(Session session, string path, DateTimeOffset startedAt, DateTimeOffset endedAt, SeparateAudioSegmentTracks? audio)
    {
        // A segment whose file is missing is dropped silently; the size is read once, here.
        if (!File.Exists(path))
            return;
        _segments.Add(new RecordingSegment(path, startedAt, endedAt, new FileInfo(path).Length, audio, session.Generation)
        {
            VideoFormat = session.Format,
            RecordedEditableTracks = audio is not null
        });
    }

    /// <summary>
    /// Ends the session: the worker finishes the last segment and exits. The buffer's segments go
    /// with it. Runs under the gate.
    /// </summary>
    private async Task StopSessionAsync(CancellationToken cancellationToken)
    {
        if (_session is not { } session)
            return;
        // Cleared first, so the loop's reference check fails and the buffer reads as off even if
        // the worker refuses to stop.
        _session = null;
        _inputs.Stop();
        // Cancelling Lifetime ends the loop's tick wait and any wait it has on the gate.
        session.Lifetime.Cancel();
        try
        {
            // The worker gets a stop and then a shutdown; any failure is ignored because disposing
            // the client below ends the worker anyway.
            await session.Client.RequestAsync<EmptyBody, CaptureWorkerStopResult>(
                "stop", new EmptyBody(), ScreenRecorderReplayService.CaptureShutdownTimeout, cancellationToken).ConfigureAwait(false);
            await session.Client.ShutdownAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A worker that failed is ended when the client is disposed.
        }
        finally
        {
            await session.Client.DisposeAsync().ConfigureAwait(false);
        }

        await EndHealthAsync(session).ConfigureAwait(false);
        // Every buffered segment goes with the session, so a restart always begins with an empty
        // buffer.
        foreach (var segment in _segments)
            DeleteSegmentFiles(segment);
        _segments.Clear();
        try
        {
            // Folder deletion is best effort; a locked file leaves it in place.
            Directory.Delete(session.Folder, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Joins the segments into the clip: their video copied, cut to the replay length at the start,
    /// the system and microphone tracks mixed into the clip's sound, and with separate tracks asked
    /// for, kept beside it as their own tracks.
    /// </summary>
    private async Task<ClipItem> WriteClipAsync(
        Session session,
        RecordingSettings settings,
        GameContext game,
        IReadOnlyList<RecordingSegment> segments,
        TimeSpan length,
        CancellationToken cancellationToken)
    {
        if (segments.Count == 0)
            throw new InvalidOperationException("Nothing has been recorded yet.");
        var createdAt = DateTimeOffset.Now;
        // Lengths as the files hold them: a segment's file can be a little shorter than the time
        // it was open, and the cut at the start is measured in the files.
        var exporter = new FfmpegClipExporter(_ffmpegPath);
        // Each file is probed for its real length; when probing gives nothing, the time the
        // segment was open is used.
        var lengths = new TimeSpan[segments.Count];
        for (var index = 0; index < segments.Count; index++)
            lengths[index] = await exporter.ProbeVideoLengthAsync(segments[index].Path, cancellationToken).ConfigureAwait(false)
                             ?? segments[index].Duration;
        var total = lengths.Aggregate(TimeSpan.Zero, (sum, part) => sum + part);
        // Example: files of 30, 29.8 and 12.4 s total 72.2 s; a 60 s request gives a 60 s clip and
        // skips the first 12.2 s.
        var duration = total < length ? total : length;
        var root = ClipRoot(settings);
        var destination = Path.Combine(
            ClipOrganization.GetCaptureDirectory(root, settings, game, createdAt),
            ClipNaming.FormatFileName(settings.ClipFileNameTemplate, game, createdAt, duration) + ".mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        string path;
        Directory.CreateDirectory(_paths.TemporaryWorkDirectory);
        // A working folder of 32 hexadecimal characters, which the start sweeps when a save left it.
        var work = Path.Combine(_paths.TemporaryWorkDirectory, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            // Seconds are written with the invariant culture and at most three decimals, so ffmpeg
            // always receives a dot, e.g. "12.2".
            var skip = (total - duration).TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);
            var arguments = new List<string> { "-loglevel", "error", "-y" };
            // Each concat list becomes an input seeked by the same skip; "-safe 0" lets the list
            // hold absolute paths.
            void AddInput(string name, IEnumerable<string> lines)
            {
                var list = Path.Combine(work, name);
                File.WriteAllLines(list, lines);
                arguments.AddRange(["-ss", skip, "-f", "concat", "-safe", "0", "-i", list]);
            }

            // A track's per-segment files are joined into one WAV on the thread pool, given the
            // probed video lengths, then added with the same skip so the sound stays aligned with
            // the video.
            async Task AddTrackAsync(string name, Func<SeparateAudioSegmentTracks, (string Path, DateTimeOffset StartedAt)> file,
                Func<Stream, DenoisingPcmStream?>? clean = null)
            {
                var track = Path.Combine(work, name);
                await Task.Run(() => JoinAudioTrack(segments, lengths, file, track, clean, cancellationToken), cancellationToken).ConfigureAwait(false);
                arguments.AddRange(["-ss", skip, "-i", track]);
            }

            // Input 0 is always the video; each path is quoted for the concat list.
            AddInput("video.txt", segments.Select(segment => "file " + Quote(segment.Path)));
            var tracks = new List<string>();
            // Audio tracks are used only when every segment has usable separate files; otherwise
            // the clip gets video only.
            if (segments.All(segment => segment.SeparateAudio?.FilesAreUsable == true))
            {
                await AddTrackAsync("system.wav", audio => (audio.MixSystemAudioPath, audio.SystemAudioStartedAt)).ConfigureAwait(false);
                tracks.Add("System audio");
                // The microphone joins only when every segment has its own microphone file, and
                // passes through the cleaner on the way.
                if (segments.All(segment => segment.SeparateAudio!.MicrophonePath is not null))
                {
                    await AddTrackAsync("microphone.wav", audio => (audio.MicrophonePath!, audio.MicrophoneStartedAt!.Value),
                        MicrophoneCleaner(session, settings)).ConfigureAwait(false);
                    tracks.Add("Microphone");
                }
            }

            // Video is copied, not re-encoded, so the save costs little CPU.
            arguments.AddRange(["-map", "0:v", "-c:v", "copy"]);
            if (tracks.Count > 0)
            {
                // Track inputs are numbered from 1 because input 0 is the video, e.g. one track
                // gives "[1:a]".
                var inputs = string.Concat(tracks.Select((_, index) => $"[{index + 1}:a]"));
                // System audio and microphone are folded to stereo, summed and kept from clipping.
                var mix = tracks.Count == 2
                    ? AudioMixFilter.Build("[1:a]", "[2:a]", "replay")
                    : $"{inputs}amix=inputs={tracks.Count}:duration=first:normalize=0";
                arguments.AddRange(["-filter_complex", mix + "[mix]", "-map", "[mix]"]);
                // With separate tracks asked for, the raw tracks follow the mix as audio streams 1
                // and 2, labelled by name.
                if (settings.SeparateAudioTracks)
                {
                    for (var index = 0; index < tracks.Count; index++)
                        arguments.AddRange(["-map", $"{index + 1}:a", $"-metadata:s:a:{index + 1}", "handler_name=" + tracks[index]]);
                }

                // The mix is stream 0, encoded as 192 kbit/s AAC and marked as the default audio.
                arguments.AddRange(["-c:a", "aac", "-b:a", "192k", "-metadata:s:a:0", "handler_name=Mix", "-disposition:a:0", "default"]);
            }

            var joined = Path.Combine(work, "replay.mp4");
            // "-t" cuts the output to the clip length, "-map_metadata -1" drops the inputs'
            // metadata, and faststart moves the index to the front of the file.
            arguments.AddRange(["-t", duration.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture),
                "-map_metadata", "-1", "-movflags", "+faststart", joined]);
            // There is no timeout; only the token can stop a long join.
            var outcome = await FfmpegProcess.RunAsync(_ffmpegPath, arguments, Timeout.InfiniteTimeSpan, cancellationToken).ConfigureAwait(false);
            if (outcome.ExitCode != 0)
                throw new IOException("ffmpeg failed: " + outcome.LastError);
            // A name already taken gets " (2)", " (3)"...
            path = ExportDestination.MoveIntoPlace(joined, destination, replaceExisting: false);
        }
        finally
        {
            // The working folder is removed whether or not the join succeeded.
            Directory.Delete(work, recursive: true);
        }

        var clip = new ClipItem(
            Path.GetFileNameWithoutExtension(path), path, createdAt, duration, new FileInfo(path).Length,
            Path.GetFileNameWithoutExtension(path), game.Name, CaptureMediaKind.Video,
            InputOverlay: _inputs.CreateTrack(settings, segments[^1].EndedAt - duration, duration),
            AudioContinuity: session.Continuity.Summarize(segments[^1].EndedAt - duration, segments[^1].EndedAt));
        // The library records the clip's metadata under the clip root.
        await _library.WriteMetadataAsync(clip, root, cancellationToken).ConfigureAwait(false);
        return clip;
    }

    /// <summary>
    /// Wraps the path in single quotes and writes each inner quote as '\'' , e.g. it's becomes
    /// 'it'\''s'.
    /// </summary>
    private static string Quote(string path) => "'" + path.Replace("'", @"'\''", StringComparison.Ordinal) + "'";

    private GameContext ReadGame(Session session) =>
        session.Sampler.ReadGame() ?? GameContext.Desktop(DateTimeOffset.Now);

    /// <summary>
    /// Any validation error discards all the rules, not just the bad ones.
    /// </summary>
    private static IReadOnlyDictionary<string, GameNamingRule> SafeNamingRules(RecordingSettings settings) =>
        ClipNaming.ValidateGameNamingRules(settings.GameNamingRules).Count == 0
            ? ClipNaming.ParseGameNamingRules(settings.GameNamingRules)
            : new Dictionary<string, GameNamingRule>();

    /// <summary>
    /// A blank clip directory means the default one; either way the result is a full path.
    /// </summary>
    private string ClipRoot(RecordingSettings settings) =>
        Path.GetFullPath(string.IsNullOrWhiteSpace(settings.ClipDirectory) ? _paths.DefaultClipDirectory : settings.ClipDirectory);

    private static void DeleteSegmentFiles(RecordingSegment segment)
    {
        // The video file comes first, then any separate audio files; files that cannot be deleted
        // are left behind.
        foreach (var file in (segment.SeparateAudio?.Paths ?? []).Prepend(segment.Path))
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private void PublishRecording(Session session)
    {
        // With no segments yet the buffer counts from the session start; otherwise from the oldest
        // kept segment, e.g. one that began 90 s ago gives 90 s.
        var buffered = _segments.Count == 0
            ? DateTimeOffset.Now - session.StartedAt
            : DateTimeOffset.Now - _segments.Min(segment => segment.StartedAt);
        Publish(WithHealth(session, new RecorderStatusSnapshot(
            RecordingState.Recording,
            session.StartedAt,
            buffered,
            session.Notice,
            ActiveDisplay: session.Settings.DisplayDeviceName,
            ActiveGame: ScreenRecorderReplayService.IsDetectedGame(session.Game) ? session.Game!.Name : null,
            ActiveProcess: session.Game?.ProcessName,
            MicrophoneHealth: session.MicrophoneHealth,
            AudioNotice: session.Notice)));
    }

    private void Publish(RecorderStatusSnapshot status)
    {
        // Status is set before the event, so handlers reading Status see the new snapshot.
        Status = status;
        StatusChanged?.Invoke(this, status);
    }

    private sealed partial class Session(CaptureWorkerClient client, RecordingSettings settings, string folder, RecordingContextSampler sampler)
    {
        /// <summary>
        /// Shared by every session and incremented atomically, so each session's generation is
        /// unique in the process and starts at 1.
        /// </summary>
        private static long _generations;
        private int _segmentNumber;

        public CaptureWorkerClient Client { get; } = client;
        /// <summary>
        /// Replaced by TryApplyLiveSettingsAsync when live settings change.
        /// </summary>
        public RecordingSettings Settings { get; set; } = settings;
        public string Folder { get; } = folder;
        public RecordingContextSampler Sampler { get; } = sampler;
        public long Generation { get; } = Interlocked.Increment(ref _generations);
        /// <summary>
        /// Cancelled by StopSessionAsync to end the loop.
        /// </summary>
        public CancellationTokenSource Lifetime { get; } = new();
        public DateTimeOffset StartedAt { get; set; }
        /// <summary>
        /// Set by StartSessionAsync once the worker has answered; segments added later copy it.
        /// </summary>
        public SegmentVideoFormat Format { get; set; } = null!;
        public GameContext? Game { get; set; }
        public string? Notice { get; set; }
        public Task? Rotation { get; set; }
        /// <summary>
        /// Continuity history is sized from the settings the session started with.
        /// </summary>
        public AudioContinuityHistory Continuity { get; } = new(ContinuityRetention(settings));
        public MicrophoneHealthSnapshot? MicrophoneHealth { get; set; }
        public AudioEndpointObservation? Endpoints { get; set; }

        /// <summary>
        /// The prefix increment makes the first name segment-000001.mp4; it is not thread-safe and
        /// is only called before the loop starts or under the gate.
        /// </summary>
        public string NextSegmentPath() =>
            Path.Combine(Folder, $"segment-{++_segmentNumber:D6}.mp4");
    }
}
