using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Flashback.Infrastructure.Logging;

/// <summary>A diagnostics report ready to share, and what was replaced in it.</summary>
public sealed record SupportDiagnosticsReport(string Text, DiagnosticRedactionSummary Summary);

/// <summary>
/// Puts together the text a person sends to support: the app and system versions, the recorder's
/// state, recent crash records and the newest log lines, every line passed through one
/// <see cref="DiagnosticRedactor"/> so no path, name or address of theirs is in it.
/// </summary>
public static class SupportDiagnosticsCollector
{
    /// <summary>The most log text read, newest files first, so a report stays small enough to paste.</summary>
    internal const int MaximumLogCharacters = 200_000;

    /// <summary>
    /// Reads the logs in <paramref name="logDirectory"/> and builds the report. Throws
    /// <see cref="DiagnosticRedactionException"/> when a line can't be checked, so nothing
    /// unredacted is ever handed out.
    /// </summary>
    public static SupportDiagnosticsReport Capture(
        ApplicationPaths paths,
        string appVersion,
        string runtime,
        IReadOnlyList<string> crashRecords,
        IReadOnlyList<string> recorder,
        bool tunedGarbageCollector,
        DiagnosticRedactionContext context,
        string logDirectory)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(context);
        var environment = new SupportDiagnosticsEnvironment(
            appVersion,
            RuntimeInformation.OSDescription,
            $"{runtime}, {RuntimeInformation.ProcessArchitecture}",
            DateTimeOffset.UtcNow,
            recorder,
            crashRecords);
        var text = new StringBuilder();
        text.AppendLine("Flashback diagnostics for support")
            .AppendLine(string.Create(CultureInfo.InvariantCulture, $"Created: {environment.CreatedAt:yyyy-MM-dd HH:mm} UTC"))
            .AppendLine("App version: " + environment.AppVersion)
            .AppendLine("System: " + environment.OperatingSystem)
            .AppendLine("Runtime: " + environment.Runtime)
            .AppendLine("Memory mode: " + (tunedGarbageCollector ? "server or sustained low latency" : "default"))
            .AppendLine("Data folder: " + paths.LocalDataRoot)
            .AppendLine("Settings: " + DescribeSettings(paths));
        AppendSection(text, "Recorder", environment.Recorder);
        AppendSection(text, "Crash records", environment.Crashes);
        text.AppendLine().AppendLine("Recent log lines (oldest first)");
        text.Append(ReadRecentLogs(logDirectory));

        var redactor = new DiagnosticRedactor(context);
        var redacted = redactor.Redact(text.ToString());
        return new SupportDiagnosticsReport(redacted, redactor.Summary);
    }

    private static string DescribeSettings(ApplicationPaths paths)
    {
        var settings = new FileInfo(paths.SettingsFile);
        var described = settings.Exists
            ? string.Create(CultureInfo.InvariantCulture, $"saved ({settings.Length} bytes, changed {settings.LastWriteTimeUtc:yyyy-MM-dd HH:mm} UTC)")
            : "not saved yet";
        return File.Exists(paths.CorruptSettingsFile) ? described + "; an unreadable copy was set aside" : described;
    }

    private static void AppendSection(StringBuilder text, string title, IReadOnlyList<string>? lines)
    {
        text.AppendLine().AppendLine(title);
        if (lines is not { Count: > 0 })
        {
            text.AppendLine("  (none)");
            return;
        }

        foreach (var line in lines)
        {
            text.Append("  ").AppendLine(line);
        }
    }

    /// <summary>The tail of the newest logs, read while the app may still be writing to them.</summary>
    private static string ReadRecentLogs(string logDirectory)
    {
        FileInfo[] logs;
        try
        {
            logs = new DirectoryInfo(logDirectory).Exists
                ? new DirectoryInfo(logDirectory).GetFiles("flashback-*.log").OrderByDescending(file => file.LastWriteTimeUtc).ToArray()
                : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return "  The log folder could not be read: " + exception.GetType().Name + Environment.NewLine;
        }

        var newestFirst = new List<string>();
        var remaining = MaximumLogCharacters;
        foreach (var log in logs)
        {
            if (remaining <= 0)
            {
                break;
            }

            try
            {
                using var stream = new FileStream(log.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                var content = reader.ReadToEnd();
                if (content.Length > remaining)
                {
                    // Only whole lines are kept from a file that is cut.
                    content = content[^remaining..];
                    content = content[(content.IndexOf('\n') + 1)..];
                }

                remaining -= content.Length;
                newestFirst.Add(content);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                newestFirst.Add("  A log file could not be read: " + exception.GetType().Name + Environment.NewLine);
            }
        }

        newestFirst.Reverse();
        return newestFirst.Count == 0 ? "  (none)" + Environment.NewLine : string.Concat(newestFirst);
    }
}
