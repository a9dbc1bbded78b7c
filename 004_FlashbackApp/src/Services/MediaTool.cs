using System.Diagnostics;

namespace Flashback.App.Services;

/// <summary>
/// Runs ffprobe, which reads a clip's streams and frame times for its capture health. ffmpeg itself
/// runs through <see cref="Flashback.Infrastructure.Media.FfmpegProcess"/>, whose ffmpeg-only
/// options ffprobe refuses.
/// </summary>
internal static class MediaTool
{
    /// <summary>
    /// Runs the program and returns what it wrote; a non-zero exit throws IOException with what it
    /// wrote as errors, and cancelling ends the program.
    /// </summary>
    public static async Task<string> RunAsync(string program, IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(program)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException(program + " did not start.");
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var errors = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }

        if (process.ExitCode != 0)
            throw new IOException(Path.GetFileNameWithoutExtension(program) + " failed: " + (await errors.ConfigureAwait(false)).Trim());
        return await output.ConfigureAwait(false);
    }
}
