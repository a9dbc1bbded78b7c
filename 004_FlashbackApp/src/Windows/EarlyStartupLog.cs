using Flashback.Infrastructure;

namespace Flashback.App.Windows;

/// <summary>
/// Lines written before the app log exists. They go to <c>startup.log</c> beside the app log;
/// a log that cannot be written never stops the start.
/// </summary>
internal static class EarlyStartupLog
{
    internal static void Write(string message, Exception? exception = null)
    {
        try
        {
            var directory = new ApplicationPaths().LogDirectory;
            Directory.CreateDirectory(directory);
            var detail = exception is null ? string.Empty : $" ({exception.GetType().Name}: {exception.Message})";
            File.AppendAllText(
                Path.Combine(directory, "startup.log"),
                $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {message}{detail}{Environment.NewLine}");
        }
        catch (Exception writeFailure) when (writeFailure is IOException or UnauthorizedAccessException)
        {
        }
    }
}
