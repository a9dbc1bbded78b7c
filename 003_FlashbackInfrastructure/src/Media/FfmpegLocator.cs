namespace Flashback.Infrastructure.Media;

/// <summary>
/// Finds the FFmpeg program that Flashback's video tools run: the copy shipped beside the app
/// first, then one on the PATH.
/// </summary>
public static class FfmpegLocator
{
    private static readonly string ExecutableName = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";

    /// <summary>
    /// The full path of FFmpeg, or null when no copy is found. Looked up on every call, so a copy
    /// installed or removed while the app runs is noticed on the next use.
    /// </summary>
    public static string? Find()
    {
        var shipped = new[]
        {
            Path.Combine(AppContext.BaseDirectory, ExecutableName),
            Path.Combine(AppContext.BaseDirectory, "tools", ExecutableName),
        };
        foreach (var candidate in shipped)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        var searchPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var directory in searchPath.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(directory.Trim('"'), ExecutableName);
                if (Path.IsPathFullyQualified(candidate) && File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch (ArgumentException)
            {
                // A malformed PATH entry is skipped.
            }
        }

        return null;
    }
}
