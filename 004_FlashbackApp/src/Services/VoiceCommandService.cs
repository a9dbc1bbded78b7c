using System.Speech.AudioFormat;
using System.Speech.Recognition;
using Flashback.Core.Models;
using Flashback.Core.Services;
using Flashback.Infrastructure;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Flashback.App.Services;

/// <summary>
/// Listens on the chosen microphone with Windows speech recognition (System.Speech) for the spoken
/// commands and raises CommandRecognized for each one heard with enough confidence. The microphone
/// is captured through WASAPI and handed to the recognizer as 16 kHz mono PCM. A microphone that
/// stops is opened again a few times before the service reports a fault.
/// </summary>
public sealed class VoiceCommandService : IVoiceCommandService
{
    /// <summary>
    /// What can be said, by command. Each phrase may start with "Flashback".
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, VoiceCommand> Phrases = new Dictionary<string, VoiceCommand>
    {
        ["clip that"] = VoiceCommand.SaveReplay,
        ["save replay"] = VoiceCommand.SaveReplay,
        ["save that"] = VoiceCommand.SaveReplay,
        ["take a screenshot"] = VoiceCommand.TakeScreenshot,
        ["screenshot"] = VoiceCommand.TakeScreenshot,
        ["upload that"] = VoiceCommand.UploadReplay,
        ["clip and upload"] = VoiceCommand.UploadReplay,
    };

    private const int MaximumRecoveries = 3;
    private static readonly TimeSpan RecoveryDelay = TimeSpan.FromSeconds(2);
    private static readonly WaveFormat RecognizerFormat = new(16000, 16, 1);

    private readonly ICaptureDeviceCatalog _microphones;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Listener? _listener;
    private RecordingSettings? _applied;
    private int _recoveries;
    private bool _disposed;

    /// <param name="paths">Flashback's folders; recognition keeps no files in them.</param>
    public VoiceCommandService(ICaptureDeviceCatalog microphones, ApplicationPaths paths)
    {
        _microphones = microphones;
    }

    public event Action<VoiceCommand>? CommandRecognized;

    public event Action<VoiceCommandStatusSnapshot>? StatusChanged;

    public VoiceCommandStatusSnapshot Status { get; private set; } = VoiceCommandStatusSnapshot.Off;

    /// <summary>
    /// Starts, restarts or stops listening for the settings: voice commands on or off, the
    /// microphone and the sensitivity.
    /// </summary>
    public async Task ApplySettingsAsync(RecordingSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_disposed)
                return;
            if (!settings.VoiceCommandsEnabled)
            {
                _applied = settings;
                StopListener();
                Publish(VoiceCommandStatusSnapshot.Off);
                return;
            }

            if (_listener is not null && _applied is { } applied
                && string.Equals(applied.VoiceMicrophoneDeviceId, settings.VoiceMicrophoneDeviceId, StringComparison.OrdinalIgnoreCase)
                && applied.VoiceCommandSensitivity == settings.VoiceCommandSensitivity)
            {
                _applied = settings;
                return;
            }

            _applied = settings;
            _recoveries = 0;
            StartListener(settings, VoiceCommandState.Starting);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _disposed = true;
            StopListener();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The lowest recognizer confidence accepted: sensitivity 0 asks for 0.9, sensitivity 100 for 0.3.
    /// </summary>
    internal static float ConfidenceThreshold(int sensitivity) =>
        0.9f - 0.6f * Math.Clamp(sensitivity, 0, 100) / 100f;

    /// <summary>
    /// The command a recognized phrase stands for, with or without "Flashback" in front.
    /// </summary>
    internal static VoiceCommand? Match(string? text)
    {
        var phrase = text?.Trim().ToLowerInvariant() ?? string.Empty;
        if (phrase.StartsWith("flashback", StringComparison.Ordinal))
            phrase = phrase["flashback".Length..].TrimStart(' ', ',');
        return Phrases.TryGetValue(phrase, out var command) ? command : null;
    }

    private void StartListener(RecordingSettings settings, VoiceCommandState starting)
    {
        StopListener();
        var microphone = FindMicrophone(settings.VoiceMicrophoneDeviceId);
        if (microphone is null)
        {
            Publish(new VoiceCommandStatusSnapshot(VoiceCommandState.Faulted, "No microphone is connected for voice controls."));
            return;
        }

        Publish(new VoiceCommandStatusSnapshot(starting, "Starting voice controls on", microphone.Name));
        try
        {
            _listener = new Listener(
                microphone.Id,
                ConfidenceThreshold(settings.VoiceCommandSensitivity),
                command => CommandRecognized?.Invoke(command),
                OnListenerStopped);
            Publish(new VoiceCommandStatusSnapshot(VoiceCommandState.Listening, "Listening on", microphone.Name));
        }
        catch (Exception exception) when (exception is PlatformNotSupportedException or InvalidOperationException
                                              or System.Runtime.InteropServices.COMException or ArgumentException)
        {
            _listener = null;
            Publish(new VoiceCommandStatusSnapshot(
                VoiceCommandState.Faulted,
                "Windows speech recognition could not start on", microphone.Name));
        }
    }

    /// <summary>
    /// The microphone stopped (unplugged, taken away or failed): it is opened again after a short
    /// wait, up to MaximumRecoveries times in a row.
    /// </summary>
    private async void OnListenerStopped(Listener stopped)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed || !ReferenceEquals(stopped, _listener) || _applied is not { } settings)
                return;
            StopListener();
            if (++_recoveries > MaximumRecoveries)
            {
                Publish(new VoiceCommandStatusSnapshot(VoiceCommandState.Faulted, "The microphone for voice controls stopped working."));
                return;
            }

            Publish(new VoiceCommandStatusSnapshot(VoiceCommandState.Recovering, "Reconnecting the microphone for voice controls."));
        }
        finally
        {
            _gate.Release();
        }

        await Task.Delay(RecoveryDelay).ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_disposed && _listener is null && _applied is { VoiceCommandsEnabled: true } settings)
                StartListener(settings, VoiceCommandState.Recovering);
        }
        finally
        {
            _gate.Release();
        }
    }

    private CaptureDeviceInfo? FindMicrophone(string? deviceId)
    {
        var microphones = _microphones.GetMicrophones();
        return microphones.FirstOrDefault(device =>
                   !string.IsNullOrWhiteSpace(deviceId)
                   && string.Equals(device.Id, deviceId, StringComparison.OrdinalIgnoreCase))
               ?? microphones.FirstOrDefault(device => device.IsDefault)
               ?? microphones.FirstOrDefault();
    }

    private void StopListener()
    {
        _listener?.Dispose();
        _listener = null;
    }

    private void Publish(VoiceCommandStatusSnapshot status)
    {
        Status = status;
        StatusChanged?.Invoke(status);
    }

    /// <summary>
    /// One microphone capture feeding one recognizer.
    /// </summary>
    private sealed class Listener : IDisposable
    {
        private readonly MMDevice _device;
        private readonly WasapiCapture _capture;
        private readonly BufferedWaveProvider _captured;
        private readonly IWaveProvider _converted;
        private readonly PcmPipe _pipe = new();
        private readonly SpeechRecognitionEngine _recognizer;
        private readonly float _threshold;
        private readonly Action<VoiceCommand> _recognized;
        private readonly Action<Listener> _stopped;
        private readonly byte[] _buffer = new byte[RecognizerFormat.AverageBytesPerSecond / 10];
        private int _disposed;

        public Listener(string deviceId, float threshold, Action<VoiceCommand> recognized, Action<Listener> stopped)
        {
            _threshold = threshold;
            _recognized = recognized;
            _stopped = stopped;
            // The recognizer comes first: where Windows speech recognition is missing it throws
            // before any microphone is opened.
            _recognizer = new SpeechRecognitionEngine();
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                _device = enumerator.GetDevice(deviceId);
                _capture = new WasapiCapture(_device);
            }
            catch
            {
                _device?.Dispose();
                _recognizer.Dispose();
                throw;
            }

            _captured = new BufferedWaveProvider(_capture.WaveFormat) { DiscardOnBufferOverflow = true, ReadFully = false };
            ISampleProvider samples = _captured.ToSampleProvider();
            if (samples.WaveFormat.Channels > 1)
                samples = new DownmixToMono(samples);
            _converted = new SampleToWaveProvider16(new WdlResamplingSampleProvider(samples, RecognizerFormat.SampleRate));

            try
            {
                var phrases = new Choices(Phrases.Keys.ToArray());
                var grammar = new GrammarBuilder();
                grammar.Append(new GrammarBuilder("flashback"), 0, 1);
                grammar.Append(phrases);
                _recognizer.LoadGrammar(new Grammar(grammar));
                _recognizer.SpeechRecognized += OnSpeechRecognized;
                _recognizer.SetInputToAudioStream(
                    _pipe,
                    new SpeechAudioFormatInfo(RecognizerFormat.SampleRate, AudioBitsPerSample.Sixteen, AudioChannel.Mono));

                _capture.DataAvailable += OnDataAvailable;
                _capture.RecordingStopped += (_, _) => Stop();
                _capture.StartRecording();
                _recognizer.RecognizeAsync(RecognizeMode.Multiple);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            _capture.DataAvailable -= OnDataAvailable;
            _pipe.Complete();
            try
            {
                _recognizer.RecognizeAsyncCancel();
                _capture.StopRecording();
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.Runtime.InteropServices.COMException)
            {
            }
            _recognizer.Dispose();
            _capture.Dispose();
            _device.Dispose();
        }

        private void OnDataAvailable(object? sender, WaveInEventArgs e)
        {
            _captured.AddSamples(e.Buffer, 0, e.BytesRecorded);
            int read;
            while ((read = _converted.Read(_buffer, 0, _buffer.Length)) > 0)
                _pipe.Append(_buffer.AsSpan(0, read));
        }

        private void OnSpeechRecognized(object? sender, SpeechRecognizedEventArgs e)
        {
            if (e.Result.Confidence >= _threshold && Match(e.Result.Text) is { } command)
                _recognized(command);
        }

        private void Stop()
        {
            if (Volatile.Read(ref _disposed) == 0)
                _stopped(this);
        }
    }

    /// <summary>
    /// Averages every channel into one.
    /// </summary>
    private sealed class DownmixToMono(ISampleProvider source) : ISampleProvider
    {
        private float[] _frames = [];

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);

        public int Read(float[] buffer, int offset, int count)
        {
            var channels = source.WaveFormat.Channels;
            if (_frames.Length < count * channels)
                _frames = new float[count * channels];
            var read = source.Read(_frames, 0, count * channels) / channels;
            for (var frame = 0; frame < read; frame++)
            {
                var sum = 0f;
                for (var channel = 0; channel < channels; channel++)
                    sum += _frames[frame * channels + channel];
                buffer[offset + frame] = sum / channels;
            }

            return read;
        }
    }

    /// <summary>
    /// The recognizer reads its audio from a stream and takes a short read as the end of speech, so
    /// reads wait here until captured audio arrives or the listener stops.
    /// </summary>
    private sealed class PcmPipe : Stream
    {
        private readonly Queue<byte> _bytes = new();
        private bool _completed;

        public void Append(ReadOnlySpan<byte> data)
        {
            lock (_bytes)
            {
                foreach (var value in data)
                    _bytes.Enqueue(value);
                Monitor.PulseAll(_bytes);
            }
        }

        public void Complete()
        {
            lock (_bytes)
            {
                _completed = true;
                Monitor.PulseAll(_bytes);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (_bytes)
            {
                while (_bytes.Count == 0 && !_completed)
                    Monitor.Wait(_bytes);
                var read = Math.Min(count, _bytes.Count);
                for (var index = 0; index < read; index++)
                    buffer[offset + index] = _bytes.Dequeue();
                return read;
            }
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => 0; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
