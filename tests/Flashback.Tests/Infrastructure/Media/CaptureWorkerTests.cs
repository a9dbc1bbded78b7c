/*
 * Tests how the program's arguments are recognised as worker or probe mode, and the whole
 * conversation over a named pipe with a capture worker host that runs in the test's own process.
 * The test plays the parent: it checks the worker's hello proof and accepts it. It then sends
 * start, rotate, volume, stop and shutdown requests while collecting heartbeats.
 */
using System.Diagnostics;
using System.IO.Pipes;
using Flashback.Core.Models;
using Flashback.Infrastructure.Media;

namespace Flashback.Tests.Infrastructure.Media;

public class CaptureWorkerTests
{
    [Fact]
    public void TheStartTellsTheWorkerAndTheProbeFromTheProgram()
    {
        string[] worker = ["--capture-worker", "--pipe", "p", "--session-id", "s"];
        string[] probe = [Av1ProbeEntrypoint.ProbeArgument, "DISPLAY1"];
        string[] startup = ["--start-minimized", "--startup"];

        Assert.True(CaptureWorkerEntrypoint.IsWorkerMode(worker));
        Assert.False(Av1ProbeEntrypoint.IsProbeMode(worker));
        Assert.True(Av1ProbeEntrypoint.IsProbeMode(probe));
        Assert.False(CaptureWorkerEntrypoint.IsWorkerMode(probe));
        Assert.False(CaptureWorkerEntrypoint.IsWorkerMode(startup) || Av1ProbeEntrypoint.IsProbeMode(startup));
    }

    [Fact]
    public async Task WorkerProvesItselfAndRecordsSegmentsOverThePipe()
    {
        using var self = Process.GetCurrentProcess();
        // The parent's start time in UTC ticks, passed to the worker and included in the proof.
        long startTicks = self.StartTime.ToUniversalTime().Ticks;
        string pipeName = CaptureWorkerProtocol.CreatePipeName();
        string sessionId = Guid.NewGuid().ToString("N");
        string secret = CaptureWorkerProtocol.CreateSecret();
        var options = CaptureWorkerLaunchOptions.Parse(
        [
            "--capture-worker", "--pipe", pipeName, "--session-id", sessionId,
            "--parent-pid", self.Id.ToString(), "--parent-start-ticks", startTicks.ToString(), "--protocol", "1",
        ]);
        // The server pipe takes one client and is limited to the current user.
        await using var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The connect is left running while the test plays the parent's side of the handshake, and
        // it is awaited only once hello-accepted has been sent.
        var connecting = CaptureWorkerHost.ConnectAsync(options, secret, timeout.Token);
        await server.WaitForConnectionAsync(timeout.Token);
        // The host runs in this process, so the pipe's client process is the test process itself.
        Assert.Equal(self.Id, CaptureWorkerPipeIdentity.GetClientProcessId(server));
        var parent = new CaptureWorkerConnection(server, sessionId);

        var hello = await parent.ReceiveAsync(timeout.Token);
        var payload = CaptureWorkerProtocol.ReadPayload<CaptureWorkerHello>(hello);
        // Recomputes the proof from the key, the session, the pipe, the parent and worker process
        // ids and start ticks, the version and the nonce.
        string Proof(string key, string nonce) => CaptureWorkerProtocol.CreateAuthenticationProof(
            key, sessionId, pipeName, self.Id, startTicks, payload.WorkerProcessId, payload.WorkerStartTimeUtcTicks,
            payload.AssemblyVersion, nonce);
        Assert.Equal("hello", hello.Type);
        Assert.True(CaptureWorkerProtocol.FixedTimeEquals(payload.AuthenticationProof, Proof(secret, payload.Nonce)));
        // A changed nonce or a different secret must give a proof that does not match.
        Assert.False(CaptureWorkerProtocol.FixedTimeEquals(payload.AuthenticationProof, Proof(secret, payload.Nonce + "0")));
        Assert.False(CaptureWorkerProtocol.FixedTimeEquals(payload.AuthenticationProof, Proof(CaptureWorkerProtocol.CreateSecret(), payload.Nonce)));

        await parent.SendAsync("hello-accepted", 0, new CaptureWorkerHelloAccepted(sessionId, self.Id, payload.AssemblyVersion), timeout.Token);
        await using var host = await connecting;
        var running = host.RunAsync();

        var heartbeats = new List<CaptureWorkerHeartbeat>();
        long requestId = 0;
        // Numbers each request, collects heartbeats that arrive before the matching response, and
        // skips any other envelope.
        async Task<CaptureWorkerResponse> Request<T>(string command, T body)
        {
            var id = ++requestId;
            await parent.SendAsync(command, id, body, timeout.Token);
            while (true)
            {
                var envelope = await parent.ReceiveAsync(timeout.Token);
                if (envelope.Type == "heartbeat")
                    heartbeats.Add(CaptureWorkerProtocol.ReadPayload<CaptureWorkerHeartbeat>(envelope));
                else if (envelope.Type == "response" && envelope.RequestId == id)
                    return CaptureWorkerProtocol.ReadPayload<CaptureWorkerResponse>(envelope);
            }
        }

        // The recording runs on the screen recorder stand-in, with separate audio asked for.
        using var media = new SampleMedia();
        var settings = new CaptureWorkerSettings(OutputResolution.Hd720, 30, 8, CaptureApi.DesktopDuplication, null,
            true, false, null, true, EditableAudioExclusion.None, null);
        var started = await Request("start", new CaptureWorkerStartRequest(settings, CaptureVideoCodec.H264,
            media.Path("buffer-1.mp4"), media.Folder, media.Folder, SeparateAudioRequested: true, TrackEncodedFrames: true));
        var start = started.ReadPayload<CaptureWorkerStartResult>();
        Assert.Equal(media.Path("buffer-1.mp4"), start.ActivePath);
        Assert.Equal((1280, 720), (start.VideoFormat!.Width, start.VideoFormat.Height));
        // Where the audio devices cannot be opened the video still records, and the user is told.
        Assert.False(start.SeparateAudioActive);
        Assert.NotNull(start.Warning);

        // Lets the recording run long enough for frames to be written before rotating.
        await Task.Delay(1500);
        // A path outside the folders given at start is refused with "path-denied".
        Assert.Equal("path-denied", (await Request("rotate", new CaptureWorkerPathRequest("/elsewhere/next.mp4"))).ErrorCode);
        // Rotating reports the completion of the file it closed, buffer-1, which has frames and a
        // readable MP4 index.
        var rotation = (await Request("rotate", new CaptureWorkerPathRequest(media.Path("buffer-2.mp4")))).ReadPayload<CaptureWorkerRotationResult>();
        Assert.Equal(media.Path("buffer-1.mp4"), rotation.Completion.Path);
        Assert.True(rotation.Completion.FrameCount > 0);
        Assert.True(Mp4VideoIndex.TryRead(rotation.Completion.Path)!.Frames.Count > 0);
        Assert.True((await Request("volume", new CaptureWorkerVolumeRequest(40, 60))).Success);
        await Task.Delay(1000);
        var stop = (await Request("stop", new EmptyBody())).ReadPayload<CaptureWorkerStopResult>();
        Assert.True(File.Exists(stop.Path));
        Assert.Contains(heartbeats, heartbeat => heartbeat.Status == ScreenRecorderReplayService.RecorderSessionStatus.Recording && heartbeat.CurrentFrameNumber > 0);
        // After the stop, a rotate is answered with "not-recording".
        Assert.Equal("not-recording", (await Request("rotate", new CaptureWorkerPathRequest(media.Path("buffer-3.mp4")))).ErrorCode);
        Assert.True((await Request("shutdown", new EmptyBody())).Success);
        await running.WaitAsync(timeout.Token);
        // A shutdown answered over the pipe leaves the worker without a forced termination.
        Assert.False(host.WorkerTerminationRequired);
    }
}
