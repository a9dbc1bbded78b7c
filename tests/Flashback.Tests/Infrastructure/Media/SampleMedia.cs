using System.Diagnostics;

namespace Flashback.Tests.Infrastructure.Media;

/// <summary>Makes sample media for the media tests with ffmpeg (Debian's, on the PATH), in a <see cref="TempFolder"/>.</summary>
internal sealed class SampleMedia : IDisposable
{
    private readonly TempFolder _temp = new();

    public string Folder => _temp.Captures;

    public string Path(string name) => System.IO.Path.Combine(Folder, name);

    /// <summary>A test picture of the given length, in the given container.</summary>
    public string Video(string name, double seconds, string format = "mp4", int keyframeInterval = 15)
    {
        var path = Path(name);
        var arguments = new List<string> { "-hide_banner", "-loglevel", "error", "-y", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=30" };
        arguments.AddRange(["-t", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "-c:v", "libx264", "-bf", "0", "-g", keyframeInterval.ToString(), "-pix_fmt", "yuv420p", "-fflags", "+bitexact", "-f", format, path]);
        Run(arguments);
        return path;
    }

    /// <summary>A tone of the given length, in the container the name's extension gives.</summary>
    public string Sound(string name, double seconds)
    {
        var path = Path(name);
        Run(["-hide_banner", "-loglevel", "error", "-y", "-f", "lavfi", "-i",
            "sine=frequency=440:duration=" + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture), path]);
        return path;
    }

    /// <summary>The raw grey picture of one frame at <paramref name="seconds"/>.</summary>
    public byte[] Frame(string video, double seconds)
    {
        var path = Path(Guid.NewGuid().ToString("N") + ".gray");
        Run(["-hide_banner", "-loglevel", "error", "-y", "-ss", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "-i", video, "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "gray", path]);
        return File.ReadAllBytes(path);
    }

    private static void Run(IEnumerable<string> arguments)
    {
        var startInfo = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
    }

    public void Dispose() => _temp.Dispose();
}
