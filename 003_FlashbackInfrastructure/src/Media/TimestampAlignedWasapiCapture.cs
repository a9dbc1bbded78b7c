/*
 * Captures WASAPI shared-mode audio on a background thread and raises it as PCM chunks placed on a
 * timeline anchored to the high-resolution performance counter (QPC). The constructor opens the
 * AudioClient in event-callback mode, optionally in a multichannel 16-bit client format that a
 * MicrophoneChannelMixer folds down to the mono WaveFormat. StartRecording samples a wall-clock
 * and QPC origin, builds an AudioCaptureTimeline, then starts the client and CaptureLoop. Each
 * wake runs DrainPackets: the timeline decides how every packet is trimmed, repeated or preceded
 * by silence, bytes collect in a shared buffer, and DataAvailable fires in chunks of about half a
 * second. When the loop ends it stops, drains and resets the client, clears the thread, and raises
 * RecordingStopped with the first failure.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Flashback.Core.Models;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Derived classes supply the configured AudioClient and formats through the protected constructor,
/// which takes ownership of the client even when it throws.
/// </summary>
internal abstract class TimestampAlignedWasapiCapture : ITimestampAlignedWaveCapture, IAudioContinuitySource, IDeliveredAudioClock
{
    private readonly AudioClient _audioClient;
    private readonly AudioCaptureClient _captureClient;
    /// <summary>
    /// Its raw handle is registered with WASAPI as the packet-ready event, and it sits at index 0
    /// of the capture loop's wait array.
    /// </summary>
    private readonly AutoResetEvent _audioReady = new(false);
    /// <summary>
    /// Manual-reset, so it stays signaled after StopRecording or Dispose until the next
    /// StartRecording resets it.
    /// </summary>
    private readonly ManualResetEvent _stopRequested = new(false);
    /// <summary>
    /// Guards _captureThread and _disposed transitions between callers and the capture thread.
    /// </summary>
    private readonly object _stateLock = new();
    private readonly string _threadName;
    /// <summary>
    /// Non-null only when the device is opened in a wider client format whose frames are mixed down
    /// to the mono WaveFormat.
    /// </summary>
    private readonly WaveFormat _selectedChannelClientFormat;
    private readonly MicrophoneChannelMixer? _channelMixer;
    private readonly bool _loopback;
    private Thread? _captureThread;
    private AudioCaptureTimeline? _timeline;
    private long _timelineOriginQpcHundredNanoseconds;
    /// <summary>
    /// Every DataAvailable raise except silence passes this same array, which later packets
    /// overwrite, so handlers must copy bytes they keep.
    /// </summary>
    private byte[] _buffer = [];
    /// <summary>
    /// Zero means nothing has been delivered on the current timeline yet.
    /// </summary>
    private long _deliveredThroughQpcHundredNanoseconds;
    private DateTimeOffset _timelineStartedAtUtc;
    private byte[] _silenceBuffer = [];
    private AudioContinuityCounters _continuity = AudioContinuityCounters.Empty;
    private bool _disposed;
    /// <summary>
    /// Used with Interlocked.Exchange as a once-only flag, since Dispose and the capture loop's
    /// finally can both reach DisposeResources.
    /// </summary>
    private int _resourcesDisposed;
    private int _audioClientDisposed;
    /// <summary>
    /// Scratch buffers for the mixing path; they only grow and are reused across packets.
    /// </summary>
    private byte[] _clientPacket = [];
    private byte[] _selectedChannel = [];

    protected TimestampAlignedWasapiCapture(
        AudioClient audioClient,
        WaveFormat waveFormat,
        AudioClientStreamFlags streamFlags,
        long bufferDurationHundredNanoseconds,
        string threadName,
        WaveFormat? clientFormat = null,
        string? channelSelectionKey = null)
    {
        ArgumentNullException.ThrowIfNull(audioClient);
        ArgumentNullException.ThrowIfNull(waveFormat);
        ArgumentException.ThrowIfNullOrWhiteSpace(threadName);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bufferDurationHundredNanoseconds);
        // On a rejected client format the instance still disposes the passed client and both
        // events, so the caller must not dispose them again.
        if (clientFormat is not null && !CanSelectFirstChannel(clientFormat, waveFormat))
        {
            NAudioCoreAudioCleanup.DisposeAudioClient(audioClient);
            _audioReady.Dispose();
            _stopRequested.Dispose();
            throw new ArgumentException(
                "A client format must be 16-bit PCM at the output rate with more channels than a mono output.",
                nameof(clientFormat));
        }

        _audioClient = audioClient;
        WaveFormat = waveFormat;
        _threadName = threadName;
        _selectedChannelClientFormat = clientFormat;
        _channelMixer = clientFormat is null
            ? null
            : new(
                clientFormat.Channels,
                clientFormat.SampleRate,
                channelSelectionKey,
                SampleEncoding(clientFormat),
                clientFormat.BitsPerSample);
        _loopback = (streamFlags & AudioClientStreamFlags.Loopback) != 0;

        try
        {
            // Shared mode with EventCallback always added; WASAPI opens in the client format when
            // one is given, otherwise in WaveFormat.
            _audioClient.Initialize(
                AudioClientShareMode.Shared,
                streamFlags | AudioClientStreamFlags.EventCallback,
                bufferDurationHundredNanoseconds,
                0,
                clientFormat ?? WaveFormat,
                Guid.Empty);
            // The event must outlive the client, which is why cleanup lists the client before the
            // two events.
            _audioClient.SetEventHandle(_audioReady.SafeWaitHandle.DangerousGetHandle());
            _captureClient = _audioClient.AudioCaptureClient;
        }
        catch
        {
            // Disposes the client and both events, then rethrows the original Initialize or
            // capture-client failure.
            AudioResourceCleanup.Run(
                null,
                () => NAudioCoreAudioCleanup.DisposeAudioClient(_audioClient),
                _audioReady.Dispose,
                _stopRequested.Dispose);
            throw;
        }
    }

    public WaveFormat WaveFormat { get; set; }

    public int ClientChannels => _selectedChannelClientFormat?.Channels ?? WaveFormat.Channels;
    public string DescribeChannels() => _channelMixer?.Describe() ?? "mono from Windows";
    /// <summary>
    /// True when no mixer exists, because Windows already delivers mono.
    /// </summary>
    public bool MixesChannelsPlainly => _channelMixer?.IsPlainAverage ?? true;

    /// <summary>
    /// Extensible formats are treated as PCM for the support check and the mixer.
    /// </summary>
    internal static WaveFormatEncoding SampleEncoding(WaveFormat format) =>
        format.Encoding == WaveFormatEncoding.Extensible ? WaveFormatEncoding.Pcm : format.Encoding;

    /// <summary>
    /// For example, a 48 kHz stereo 16-bit client (BlockAlign 4 = 2 × 16 / 8) qualifies for a 48
    /// kHz mono 16-bit PCM output.
    /// </summary>
    internal static bool CanSelectFirstChannel(WaveFormat clientFormat, WaveFormat output) =>
        output.Encoding == WaveFormatEncoding.Pcm && output.BitsPerSample == 16 &&
        output.Channels == 1 && clientFormat.Channels > 1 &&
        clientFormat.SampleRate == output.SampleRate &&
        MicrophoneChannelMixer.IsSupportedSample(SampleEncoding(clientFormat), clientFormat.BitsPerSample) &&
        clientFormat.BlockAlign == clientFormat.Channels * clientFormat.BitsPerSample / 8;

    /// <summary>
    /// Throws before the first start and after a failed start, whose rollback restores default.
    /// </summary>
    public DateTimeOffset TimelineStartedAtUtc =>
        _timelineStartedAtUtc != default
            ? _timelineStartedAtUtc
            : throw new InvalidOperationException("Audio capture has not started its timeline.");

    public AudioContinuityCounters Continuity => Volatile.Read(ref _continuity);

    public bool HasDeliveredAudioThrough(long qpcHundredNanoseconds)
    {
        var delivered = Volatile.Read(ref _deliveredThroughQpcHundredNanoseconds);
        // Example: delivered 0 returns false even when asked about QPC 0.
        return delivered != 0 && delivered >= qpcHundredNanoseconds;
    }

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        lock (_stateLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_captureThread is not null)
            {
                throw new InvalidOperationException("Audio capture is already running.");
            }

            _stopRequested.Reset();
            _audioReady.Reset();
            // Bracket the clock sample instead of crediting all OS scheduling delay to the
            // recording. Packet PTS still supplies each arrival's QPC timestamp.
            var wallBefore = DateTimeOffset.UtcNow;
            var origin = Stopwatch.GetTimestamp();
            var wallAfter = DateTimeOffset.UtcNow;
            // Midpoint of the bracket: wallBefore T and wallAfter T + 2 ms give T + 1 ms.
            _timelineStartedAtUtc = wallBefore + TimeSpan.FromTicks((wallAfter - wallBefore).Ticks / 2);
            _timelineOriginQpcHundredNanoseconds = ConvertQpcToHundredNanoseconds(origin);
            // Reset so HasDeliveredAudioThrough reports false until the new timeline emits audio.
            Volatile.Write(ref _deliveredThroughQpcHundredNanoseconds, 0);
            _timeline = new(WaveFormat, _timelineOriginQpcHundredNanoseconds, _loopback);
            var captureThread = new Thread(CaptureLoop) { IsBackground = true, Name = _threadName };
            _captureThread = captureThread;
            // If starting the client or thread throws, every rollback step runs: the thread and
            // timeline fields are cleared, the start time is reset, and the client is stopped and
            // reset before the exception is rethrown.
            ExecuteStartTransaction(
                () =>
                {
                    _audioClient.Start();
                    captureThread.Start();
                },
                () => _captureThread = null,
                () => _timeline = null,
                () => _timelineStartedAtUtc = default,
                _audioClient.Stop,
                _audioClient.Reset);
        }
    }

    /// <summary>
    /// Only signals the loop and does not wait; the loop drains, cleans up and raises
    /// RecordingStopped on its own thread. Until it clears _captureThread, StartRecording still
    /// throws "already running".
    /// </summary>
    public void StopRecording()
    {
        Thread? thread;
        lock (_stateLock)
        {
            thread = _captureThread;
        }

        if (thread is null)
        {
            return;
        }

        _stopRequested.Set();
    }

    /// <summary>
    /// The capture thread is joined for up to 3 seconds; if it has not exited, the audio client is
    /// disposed to break any blocked call and it gets 250 ms more. If it still runs, resources are
    /// left for the loop's finally, which sees _disposed. A call from the capture thread itself,
    /// such as from a handler, skips the join.
    /// </summary>
    public void Dispose()
    {
        Thread? thread;
        lock (_stateLock)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            thread = _captureThread;
        }

        _stopRequested.Set();
        if (thread is not null && thread != Thread.CurrentThread &&
            !EnsureCaptureThreadExited(thread, TimeSpan.FromSeconds(3), TimeSpan.FromMilliseconds(250), DisposeAudioClient))
        {
            return;
        }

        DisposeResources();
    }

    private void DisposeResources()
    {
        if (Interlocked.Exchange(ref _resourcesDisposed, 1) != 0)
        {
            return;
        }

        // The once-only audio client delegate is passed so a forced disposal in Dispose is not
        // repeated.
        DisposeCaptureResources(DisposeAudioClient, _audioReady, _stopRequested);
    }

    private void DisposeAudioClient()
    {
        if (Interlocked.Exchange(ref _audioClientDisposed, 1) == 0)
        {
            NAudioCoreAudioCleanup.DisposeAudioClient(_audioClient);
        }
    }

    internal static void DisposeCaptureResources(
        Action disposeAudioClient,
        IDisposable audioReady,
        IDisposable stopRequested)
    {
        ArgumentNullException.ThrowIfNull(disposeAudioClient);
        ArgumentNullException.ThrowIfNull(audioReady);
        ArgumentNullException.ThrowIfNull(stopRequested);
        AudioResourceCleanup.RunAndThrow(disposeAudioClient, audioReady.Dispose, stopRequested.Dispose);
    }

    internal static void TryDisposeCaptureResources(
        Action disposeAudioClient,
        IDisposable audioReady,
        IDisposable stopRequested) =>
        AudioResourceCleanup.Run(null, disposeAudioClient, audioReady.Dispose, stopRequested.Dispose);

    /// <summary>
    /// Runs start; if it throws, all rollback actions run through AudioResourceCleanup.Run and the
    /// original exception is rethrown.
    /// </summary>
    internal static void ExecuteStartTransaction(
        Action start,
        params Action[] rollbackActions)
    {
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(rollbackActions);
        try
        {
            start();
        }
        catch
        {
            AudioResourceCleanup.Run(null, rollbackActions);
            throw;
        }
    }

    internal static bool WaitForCaptureThreadExit(
        Thread thread,
        TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(thread);
        try
        {
            // Join throws ThreadStateException for a thread never started, which counts here as
            // exited.
            return thread.Join(timeout);
        }
        catch (ThreadStateException)
        {
            return true;
        }
    }

    /// <summary>
    /// Returns false only when the thread survives both the graceful wait and the forced wait after
    /// disposing the client.
    /// </summary>
    internal static bool EnsureCaptureThreadExited(
        Thread thread,
        TimeSpan gracefulTimeout,
        TimeSpan forcedTimeout,
        Action disposeAudioClient)
    {
        ArgumentNullException.ThrowIfNull(thread);
        ArgumentNullException.ThrowIfNull(disposeAudioClient);
        if (WaitForCaptureThreadExit(thread, gracefulTimeout))
        {
            return true;
        }

        disposeAudioClient();
        return WaitForCaptureThreadExit(thread, forcedTimeout);
    }

    private void CaptureLoop()
    {
        Exception? captureFailure = null;
        try
        {
            WaitHandle[] wake = [_audioReady, _stopRequested];
            // WaitAny returns the lowest signaled index, so pending packets are drained before a
            // stop request ends the loop; the extra drain after it collects packets that arrived
            // with the stop.
            while (WaitHandle.WaitAny(wake) == 0)
            {
                DrainPackets();
            }
            DrainPackets();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // OutOfMemoryException is not caught here and leaves the thread after the finally
            // runs.
            captureFailure = exception;
        }
        finally
        {
            // Preserve the first failure, but still run every independent
            // cleanup step before surfacing it.
            captureFailure = FinalizeCaptureSession(
                captureFailure,
                _audioClient.Stop,
                DrainPackets,
                _audioClient.Reset);
            lock (_stateLock)
            {
                // Cleared so a later StartRecording can run.
                _captureThread = null;
            }
            // If Dispose gave up waiting for this thread, its resources are disposed here instead.
            if (_disposed)
            {
                captureFailure = RunFinalizerStep(captureFailure, DisposeResources);
            }
            // Handlers run on the capture thread; any failure they return is discarded.
            NotifyRecordingStoppedHandlers(this, RecordingStopped, captureFailure);
        }
    }

    /// <summary>
    /// Each handler is invoked separately, so one throwing does not skip later ones. The args carry
    /// the capture failure, and the result is that failure or else the first handler exception.
    /// </summary>
    internal static Exception? NotifyRecordingStoppedHandlers(
        object sender,
        EventHandler<StoppedEventArgs>? handlers,
        Exception? firstFailure)
    {
        ArgumentNullException.ThrowIfNull(sender);
        if (handlers is null)
        {
            return firstFailure;
        }

        var args = new StoppedEventArgs(firstFailure);
        Exception? preferredFailure = firstFailure;
        foreach (var handler in handlers.GetInvocationList().Cast<EventHandler<StoppedEventArgs>>())
        {
            try
            {
                handler(sender, args);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                preferredFailure ??= exception;
            }
        }

        return preferredFailure;
    }

    internal static Exception? FinalizeCaptureSession(
        Exception? captureFailure,
        Action stop,
        Action drain,
        Action reset)
    {
        ArgumentNullException.ThrowIfNull(stop);
        ArgumentNullException.ThrowIfNull(drain);
        ArgumentNullException.ThrowIfNull(reset);

        captureFailure = RunFinalizerStep(captureFailure, stop);
        captureFailure = RunFinalizerStep(captureFailure, drain);
        return RunFinalizerStep(captureFailure, reset);
    }

    /// <summary>
    /// Keeps only the first exception; later ones are swallowed.
    /// </summary>
    private static Exception? RunFinalizerStep(Exception? captureFailure, Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
            when (exception is not OutOfMemoryException)
        {
            captureFailure ??= exception;
        }

        return captureFailure;
    }

    private void DrainPackets()
    {
        var timeline = _timeline ?? throw new InvalidOperationException("Audio capture has not started.");
        var offset = 0;
        // Flush threshold of half a second in whole frames, at least one frame. Example: at 32000
        // bytes/s mono 16-bit, 32000 / 2 / 2 × 2 = 16000 bytes.
        var emitBytes = Math.Max(
            WaveFormat.BlockAlign,
            WaveFormat.AverageBytesPerSecond / 2 / WaveFormat.BlockAlign * WaveFormat.BlockAlign);
        while (_captureClient.GetNextPacketSize() > 0)
        {
            IntPtr data;
            int countedFrames;
            AudioClientBufferFlags flags;
            long devicePosition;
            long qpc;

            data = _captureClient.GetBuffer(out countedFrames, out flags, out devicePosition, out qpc);
            // Sized in the output format, so on the mixing path it is the mono size after mixing.
            var packetFrameBytes = checked(countedFrames * WaveFormat.BlockAlign);
            AudioPacketPlacement placement;
            int placementBytes;
            try
            {
                // The timeline turns the packet's QPC, error flags and device position into a
                // placement: bytes to trim, repeat, append, and silence to insert before them.
                placement = timeline.AppendPacket(
                    qpc,
                    packetFrameBytes,
                    flags.HasFlag(AudioClientBufferFlags.TimestampError),
                    flags.HasFlag(AudioClientBufferFlags.DataDiscontinuity),
                    ConvertQpcToHundredNanoseconds(Stopwatch.GetTimestamp()),
                    devicePosition: devicePosition);
                placementBytes = checked(placement.RepeatedFrameBytes + placement.AppendBytes);
                var requiredBytes = checked(offset + placementBytes);
                EnsureBufferCapacity(requiredBytes);

                var outputSilent = flags.HasFlag(AudioClientBufferFlags.Silent);
                var clientFormat = _selectedChannelClientFormat;
                // Silent packets skip mixing and fall through to the raw overload, which zeroes
                // the placed bytes.
                if (clientFormat is not null && placementBytes > 0 && !outputSilent)
                {
                    // Example: 480 stereo 16-bit frames read 1920 client bytes and mix to 960 mono
                    // bytes.
                    var clientBytes = checked(countedFrames * clientFormat.BlockAlign);
                    if (_clientPacket.Length < clientBytes)
                    {
                        _clientPacket = new byte[clientBytes];
                    }

                    if (_selectedChannel.Length < packetFrameBytes)
                    {
                        _selectedChannel = new byte[packetFrameBytes];
                    }

                    Marshal.Copy(data, _clientPacket, 0, clientBytes);
                    _channelMixer!.Mix(_clientPacket, countedFrames, _selectedChannel);
                    CopyPacket(_selectedChannel, placement, _buffer, offset);
                }
                else
                {
                    CopyPacket(data, outputSilent, placement, _buffer, offset);
                }
            }
            finally
            {
                // Released in finally so WASAPI gets its buffer back even when placement or
                // copying throws.
                _captureClient.ReleaseBuffer(countedFrames);
            }

            // For a gap, earlier bytes are emitted first to keep order, then the silence, then
            // this packet's placed bytes move to the buffer start.
            if (placement.SilenceBytes > 0)
            {
                EmitData(offset);
                EmitSilence(placement.SilenceBytes);
                if (offset > 0 && placementBytes > 0)
                {
                    Buffer.BlockCopy(_buffer, offset, _buffer, 0, placementBytes);
                }
                offset = placementBytes;
            }
            else
            {
                offset = checked(offset + placementBytes);
            }

            if (offset >= emitBytes)
            {
                EmitData(offset);
                offset = 0;
            }
        }

        Volatile.Write(ref _continuity, timeline.Counters);
        if (timeline.BytesEmitted > 0)
        {
            // Delivered-through is the origin plus emitted bytes as 100 ns ticks. Example: 32000
            // bytes at 32000 bytes/s gives origin + 10,000,000. Int128 keeps the product from
            // overflowing.
            Volatile.Write(
                ref _deliveredThroughQpcHundredNanoseconds,
                _timelineOriginQpcHundredNanoseconds +
                (long)((Int128)timeline.BytesEmitted * TimeSpan.TicksPerSecond / WaveFormat.AverageBytesPerSecond));
        }
        // Flushes the remainder, so each drain ends with nothing pending in _buffer.
        EmitData(offset);
    }

    /// <summary>
    /// Both regions are read from the packet starting after LeadingTrimBytes and written back to
    /// back at destinationOffset; a silent packet only zeroes the placed range.
    /// </summary>
    internal static void CopyPacket(
        IntPtr data,
        bool silent,
        AudioPacketPlacement placement,
        byte[] destination,
        int destinationOffset)
    {
        ArgumentNullException.ThrowIfNull(destination);
        var placementBytes = placement.RepeatedFrameBytes + placement.AppendBytes;
        if (placementBytes <= 0)
        {
            return;
        }

        if (silent)
        {
            Array.Clear(destination, destinationOffset, placementBytes);
            return;
        }

        if (placement.RepeatedFrameBytes > 0)
        {
            Marshal.Copy(
                IntPtr.Add(data, placement.LeadingTrimBytes),
                destination,
                destinationOffset,
                placement.RepeatedFrameBytes);
        }
        if (placement.AppendBytes > 0)
        {
            Marshal.Copy(
                IntPtr.Add(data, placement.LeadingTrimBytes),
                destination,
                destinationOffset + placement.RepeatedFrameBytes,
                placement.AppendBytes);
        }
    }

    /// <summary>
    /// Same layout as the pointer overload but reads from the mixed mono buffer; silent packets
    /// never reach it.
    /// </summary>
    internal static void CopyPacket(
        byte[] source,
        AudioPacketPlacement placement,
        byte[] destination,
        int destinationOffset)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        if (placement.RepeatedFrameBytes > 0)
        {
            Buffer.BlockCopy(
                source,
                placement.LeadingTrimBytes,
                destination,
                destinationOffset,
                placement.RepeatedFrameBytes);
        }
        if (placement.AppendBytes > 0)
        {
            Buffer.BlockCopy(
                source,
                placement.LeadingTrimBytes,
                destination,
                destinationOffset + placement.RepeatedFrameBytes,
                placement.AppendBytes);
        }
    }

    private void EmitData(int byteCount)
    {
        if (byteCount > 0)
        {
            DataAvailable?.Invoke(this, new WaveInEventArgs(_buffer, byteCount));
        }
    }

    /// <summary>
    /// Silence is sent in chunks of at most 64 KiB or half a second, in whole frames. Example: at
    /// 192000 bytes/s with BlockAlign 4, min(65536, 96000) gives 65536 bytes.
    /// </summary>
    private void EmitSilence(long byteCount)
    {
        var handler = DataAvailable;
        if (byteCount <= 0 || handler is null)
        {
            return;
        }

        var maximum = Math.Max(
            WaveFormat.BlockAlign,
            Math.Min(64 * 1024, WaveFormat.AverageBytesPerSecond / 2) / WaveFormat.BlockAlign * WaveFormat.BlockAlign);
        if (_silenceBuffer.Length < maximum)
        {
            _silenceBuffer = new byte[maximum];
        }

        EmitBoundedSilence(byteCount, _silenceBuffer, WaveFormat.BlockAlign, (buffer, currentBytes) =>
            handler(this, new WaveInEventArgs(buffer, currentBytes)));
    }

    /// <summary>
    /// Rejects partial frames, then emits full buffers and a final remainder. Example: 150000 bytes
    /// with a 65536-byte buffer emit 65536, 65536 and 18928.
    /// </summary>
    internal static void EmitBoundedSilence(
        long byteCount,
        byte[] zeroBuffer,
        int blockAlign,
        Action<byte[], int> emit)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(byteCount);
        ArgumentNullException.ThrowIfNull(zeroBuffer);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(blockAlign);
        ArgumentNullException.ThrowIfNull(emit);
        if (zeroBuffer.Length == 0 || zeroBuffer.Length % blockAlign != 0 || byteCount % blockAlign != 0)
        {
            throw new ArgumentException("Silence buffers must contain whole audio frames.");
        }

        while (byteCount > 0)
        {
            var currentBytes = (int)Math.Min(zeroBuffer.Length, byteCount);
            emit(zeroBuffer, currentBytes);
            byteCount -= currentBytes;
        }
    }

    private void EnsureBufferCapacity(int requiredBytes)
    {
        if (_buffer.Length >= requiredBytes)
        {
            return;
        }
        // WASAPI packets are expected to be small; accept enough backlog to absorb one legitimate
        // consumer stall while still refusing a malformed packet size from the driver.
        var maximumBytes = checked(WaveFormat.AverageBytesPerSecond * 2);
        // The cap is two seconds of audio; a larger backlog aborts the drain and ends the capture
        // loop.
        if (requiredBytes > maximumBytes)
        {
            throw new InvalidOperationException("Windows returned an invalid audio packet backlog.");
        }
        // Grows to at least half a second or double the current size, whichever is larger, with
        // doubling clamped at int.MaxValue.
        var grown = Math.Max(requiredBytes, WaveFormat.AverageBytesPerSecond / 2);
        var next = _buffer.Length <= int.MaxValue / 2 ? _buffer.Length * 2 : int.MaxValue;
        Array.Resize(ref _buffer, Math.Max(grown, next));
    }

    /// <summary>
    /// Converts Stopwatch ticks to 100 ns units; with a 10,000,000 Hz frequency the value is
    /// unchanged, and Int128 prevents overflow in the multiplication.
    /// </summary>
    private static long ConvertQpcToHundredNanoseconds(long timestamp) =>
        (long)((Int128)timestamp * TimeSpan.TicksPerSecond / Stopwatch.Frequency);
}
