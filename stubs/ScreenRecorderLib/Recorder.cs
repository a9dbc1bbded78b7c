// Stand-in for ScreenRecorderLib's Recorder (the native screen recorder and encoder library, which
// no registry serves). Only the members Flashback calls. The recording itself is handed to ffmpeg
// (FLASHBACK_FFMPEG, else "ffmpeg" on PATH): on Windows it grabs the desktop with gdigrab; elsewhere
// the stand-in's one display is ffmpeg's moving test picture. It encodes on the CPU, so it reports
// no hardware encoders and a software encode adapter.
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace ScreenRecorderLib;

public sealed class Recorder : IDisposable
{
    /// <summary>The display the stand-in offers where it cannot grab a desktop.</summary>
    private const string StandInDisplayName = @"\\.\DISPLAY1";

    private readonly RecorderOptions _options;
    private readonly object _gate = new();
    private Process? _process;
    private string? _path;
    private long _frames;
    private bool _stopRequested;
    private string? _lastError;

    private Recorder(RecorderOptions options) => _options = options;

    public event EventHandler<RecordingCompleteEventArgs>? OnRecordingComplete;
    public event EventHandler<RecordingFailedEventArgs>? OnRecordingFailed;

    /// <summary>Frames encoded so far in the current recording.</summary>
    public long CurrentFrameNumber => Interlocked.Read(ref _frames);

    public static Recorder CreateRecorder(RecorderOptions options) =>
        new(options ?? throw new ArgumentNullException(nameof(options)));

    private static string FfmpegPath =>
        Environment.GetEnvironmentVariable("FLASHBACK_FFMPEG") is { Length: > 0 } path ? path : "ffmpeg";

    /// <summary>Starts recording into <paramref name="path"/> (an MP4 file).</summary>
    public void Record(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        lock (_gate)
        {
            if (_process is not null)
            {
                throw new InvalidOperationException("The recorder is already recording.");
            }

            var display = FindDisplay(_options.DisplayDeviceName)
                ?? throw new InvalidOperationException("The display to record was not found.");
            var startInfo = new ProcessStartInfo(FfmpegPath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var argument in BuildArguments(display, path))
            {
                startInfo.ArgumentList.Add(argument);
            }

            _path = path;
            _frames = 0;
            _stopRequested = false;
            _lastError = null;
            var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            process.OutputDataReceived += (_, e) => ReadProgress(e.Data);
            process.ErrorDataReceived += (_, e) =>
            {
                if (string.IsNullOrWhiteSpace(e.Data)) return;
                _lastError = e.Data.Trim();
                WriteLog("[ERROR] >> " + _lastError);
            };
            process.Exited += (_, _) => OnExited(process);
            if (!process.Start())
            {
                throw new InvalidOperationException("The encoder could not be started.");
            }

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            _process = process;
        }
    }

    /// <summary>Asks the encoder to finish the file; OnRecordingComplete or OnRecordingFailed follows.</summary>
    public void Stop()
    {
        Process? process;
        lock (_gate)
        {
            process = _process;
            if (process is null || _stopRequested) return;
            _stopRequested = true;
        }

        try
        {
            process.StandardInput.Write('q');
            process.StandardInput.Flush();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ObjectDisposedException)
        {
            // The encoder is already gone; Exited reports it.
        }
    }

    public void Dispose()
    {
        Process? process;
        lock (_gate)
        {
            process = _process;
            _stopRequested = true;
        }

        if (process is null) return;
        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            process.WaitForExit(5000);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }

    public static IReadOnlyList<RecordableDisplay> GetDisplays()
    {
        if (OperatingSystem.IsWindows())
        {
            // gdigrab's "desktop" is the whole virtual screen, across every monitor.
            int width = GetSystemMetrics(78), height = GetSystemMetrics(79);
            if (width > 0 && height > 0)
            {
                return [new RecordableDisplay(StandInDisplayName, width, height, true)];
            }
        }

        return [new RecordableDisplay(StandInDisplayName, 1920, 1080, true)];
    }

    /// <summary>The stand-in encodes on the CPU: a software adapter.</summary>
    public static EncodeAdapterInfo? GetEncodeAdapter() =>
        new() { IsSoftware = true, Description = "ffmpeg software encoder" };

    /// <summary>The stand-in has no hardware encoders.</summary>
    public static int CountHardwareEncoders(VideoEncoderFormat format) => 0;

    /// <summary>The stand-in has no system player to register AV1 decoding with.</summary>
    public static bool EnableAv1Playback() => false;

    private static RecordableDisplay? FindDisplay(string? deviceName)
    {
        var displays = GetDisplays();
        return string.IsNullOrWhiteSpace(deviceName)
            ? displays.FirstOrDefault(display => display.IsPrimary) ?? displays.FirstOrDefault()
            : displays.FirstOrDefault(display => string.Equals(display.DeviceName, deviceName.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private List<string> BuildArguments(RecordableDisplay display, string path)
    {
        var fps = _options.Framerate > 0 ? _options.Framerate : 60;
        var rate = fps.ToString(CultureInfo.InvariantCulture);
        var arguments = new List<string> { "-hide_banner", "-nostats", "-loglevel", "error", "-y" };
        if (OperatingSystem.IsWindows())
        {
            arguments.AddRange(["-f", "gdigrab", "-framerate", rate, "-draw_mouse", _options.IsMousePointerEnabled ? "1" : "0", "-i", "desktop"]);
        }
        else
        {
            arguments.AddRange(["-re", "-f", "lavfi", "-i", $"testsrc2=size={display.Width}x{display.Height}:rate={rate}"]);
        }

        int width = _options.OutputWidth > 0 ? _options.OutputWidth : display.Width;
        int height = _options.OutputHeight > 0 ? _options.OutputHeight : display.Height;
        arguments.AddRange(["-vf", $"scale={width & ~1}:{height & ~1}", "-r", rate]);
        arguments.AddRange(_options.Encoder.FfmpegArguments(_options));
        var keyframes = _options.KeyframeInterval > 0 ? _options.KeyframeInterval : fps;
        // QuickTime layout, without the user-data box ffmpeg's MP4 writer adds: the native
        // recorder's files carry none, and Flashback's MP4 reader refuses files that do.
        arguments.AddRange(["-g", keyframes.ToString(CultureInfo.InvariantCulture), "-an", "-fflags", "+bitexact",
            "-map_metadata", "-1", "-progress", "pipe:1", "-f", "mov", path]);
        return arguments;
    }

    private void ReadProgress(string? line)
    {
        if (line is not null && line.StartsWith("frame=", StringComparison.Ordinal)
            && long.TryParse(line.AsSpan(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out var frames))
        {
            Interlocked.Exchange(ref _frames, frames);
        }
    }

    private void OnExited(Process process)
    {
        string? path;
        bool requested;
        lock (_gate)
        {
            if (!ReferenceEquals(_process, process)) return;
            _process = null;
            path = _path;
            requested = _stopRequested;
        }

        // Lets the asynchronous readers drain the last progress and error lines.
        process.WaitForExit();
        var exitCode = process.ExitCode;
        process.Dispose();
        if (requested && exitCode == 0 && path is not null && File.Exists(path))
        {
            OnRecordingComplete?.Invoke(this, new RecordingCompleteEventArgs(CurrentFrameNumber));
        }
        else
        {
            OnRecordingFailed?.Invoke(this, new RecordingFailedEventArgs(_lastError ?? $"The encoder stopped with code {exitCode}."));
        }
    }

    /// <summary>Appends a line to the diagnostic log the options name, shared so a reader may empty it.</summary>
    private void WriteLog(string line)
    {
        if (string.IsNullOrWhiteSpace(_options.LogFilePath)) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_options.LogFilePath))!);
            using var log = new FileStream(_options.LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            log.Write(System.Text.Encoding.UTF8.GetBytes($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}\n"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
