using System.Text;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Re-emits a capture engine's detached diagnostic log through the application
/// log, and deletes it when the session ends.
/// </summary>
/// <remarks>
/// <para>
/// Each relay takes only the bytes appended since the previous one. Once the
/// file reaches its size limit it is emptied and the cursor starts over.
/// </para>
/// <para>
/// A line containing <c>[ERROR]</c> is relayed as ERROR; every other line is
/// relayed as WARN.
/// </para>
/// </remarks>
internal sealed class NativeCaptureLogRelay : IDisposable
{
    /// <summary>Upper bound on the distinct messages copied per relay.</summary>
    internal const int MaximumLinesPerRelay = 40;

    /// <summary>
    /// Bounds one read so a relay never allocates or logs more than this at once.
    /// </summary>
    internal const int MaximumBytesPerRelay = 64 * 1024;
    internal const long MaximumFileBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Unread bytes may accumulate up to this size before they are discarded with the emptied file.
    /// </summary>
    internal const long CatchUpLimitBytes = 8 * 1024 * 1024;

    internal const string FilePrefix = "capture-native-";
    private static readonly TimeSpan StaleFileAge = TimeSpan.FromDays(1);

    /// <summary>
    /// Serialises relays and disposal so the cursor and file truncation never race.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Func<string, string, Task> _write;

    private long _offset;
    private bool _disposed;

    internal NativeCaptureLogRelay(string path, Func<string, string, Task> write)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(write);
        Path = path;
        _write = write;
    }

    public string Path { get; }

    public static string GetPath(string logDirectory, int processId)
        => System.IO.Path.Combine(logDirectory, $"{FilePrefix}{processId}.log");

    /// <summary>
    /// Deletes relay log files older than a day that earlier sessions left behind.
    /// </summary>
    public static void DeleteStaleFiles(string logDirectory, DateTime utcNow)
    {
        try
        {
            if (!Directory.Exists(logDirectory))
                return;
            foreach (FileInfo file in new DirectoryInfo(logDirectory).EnumerateFiles(FilePrefix + "*.log"))
                if (utcNow - file.LastWriteTimeUtc > StaleFileAge)
                    TryDelete(file.FullName);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Relays appended lines once, collapses repeats, and empties the file once it is full.</summary>
    public async Task RelayAsync()
    {
        // Never interleave two cursor reads: a relay that finds another one
        // running is skipped.
        if (!await _gate.WaitAsync(0).ConfigureAwait(false))
            return;
        try
        {
            if (_disposed)
                return;
            int skippedLines;
            foreach ((string level, string message) in
                     Collapse(ReadNewLines(), out skippedLines))
                await _write(level, "Capture engine: " + message).ConfigureAwait(false);
            if (skippedLines > 0)
                await _write("WARN", $"Capture engine: {skippedLines} more " + $"line{(skippedLines == 1 ? string.Empty : "s")} were not copied; see {System.IO.Path.GetFileName(Path)}.").ConfigureAwait(false);
            // Emptying runs after reading, so the bytes just relayed are already consumed and do
            // not count as unread.
            if (TryEmptyFullFile(out long unreadBytes))
                await _write("WARN", $"Capture engine: {System.IO.Path.GetFileName(Path)} reached its size limit and was emptied" + (unreadBytes > 0 ? $" with {unreadBytes} bytes unread" : string.Empty) + ".").ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Empties the file once it reaches its size limit, unless unread lines
    /// remain and the file is still below the catch-up limit.
    /// </summary>
    private bool TryEmptyFullFile(out long unreadBytes)
    {
        unreadBytes = 0;
        var info = new FileInfo(Path);
        if (!info.Exists || info.Length < MaximumFileBytes)
            return false;
        // Bytes past the cursor have not been relayed; the cursor may exceed length if another
        // writer shrank the file.
        long retained = Math.Max(0, info.Length - _offset);
        // Unread lines are kept until the file reaches the catch-up limit.
        if (retained > 0 && info.Length < CatchUpLimitBytes)
            return false;
        // Shared write and delete access lets the capture engine keep writing while the file is
        // truncated.
        using var stream = new FileStream(Path, FileMode.Open, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
        stream.SetLength(0);
        _offset = 0;
        unreadBytes = retained;
        return true;
    }

    /// <summary>
    /// Collapses repeated messages to one line each with a repeat count,
    /// keeping ERROR when any repeat carried it. At most
    /// <see cref="MaximumLinesPerRelay"/> lines are returned; the lines of the
    /// remaining messages are counted in <paramref name="skippedLines"/>.
    /// </summary>
    internal static List<(string Level, string Message)> Collapse(IEnumerable<string> lines, out int skippedLines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        // Group by message alone; ERROR dominates its message group.
        var entries = new List<(string Level, string Message, int Count)>();
        var byMessage = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (string line in lines)
        {
            (string level, string message) = Parse(line);
            if (byMessage.TryGetValue(message, out int entry))
            {
                var held = entries[entry];
                // ERROR is sticky: once any repeat carried it, later WARN lines do not downgrade
                // the entry.
                entries[entry] = (held.Level == "ERROR" ? held.Level : level, held.Message, held.Count + 1);
            }
            else
            {
                // Messages keep first-seen order; the dictionary maps each to its list index.
                byMessage[message] = entries.Count;
                entries.Add((level, message, 1));
            }
        }

        skippedLines = 0;
        var emitted = new List<(string Level, string Message)>(Math.Min(entries.Count, MaximumLinesPerRelay));
        foreach ((string level, string message, int count) in entries)
        {
            if (emitted.Count < MaximumLinesPerRelay)
                emitted.Add((level, count == 1 ? message : $"{message} ({count} times)"));
            else
                skippedLines += count;
        }
        return emitted;
    }

    internal List<string> ReadNewLines()
    {
        var lines = new List<string>();
        if (!File.Exists(Path))
            return lines;
        using var stream = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        // A file shorter than the cursor was truncated elsewhere, so reading restarts from the
        // beginning.
        if (stream.Length < _offset)
            _offset = 0;
        long available = stream.Length - _offset;
        if (available <= 0)
            return lines;

        var buffer = new byte[(int)Math.Min(available, MaximumBytesPerRelay)];
        stream.Seek(_offset, SeekOrigin.Begin);
        int read = stream.Read(buffer, 0, buffer.Length);
        // Only whole lines are consumed; the tail after the last newline stays for the next relay.
        int newline = Array.LastIndexOf(buffer, (byte)'\n', Math.Max(0, read - 1));
        if (newline < 0)
        {
            // Hold a partial line until it completes. The rare larger one cannot
            // block every later relay: cap the window and let the line end where
            // the window ends.
            if (read < MaximumBytesPerRelay)
                return lines;
            newline = read - 1;
        }
        // The cursor advances by bytes, not characters, so it stays aligned with the stream.
        _offset += newline + 1;
        // A window cut at its end may split a UTF-8 sequence, yielding replacement characters for
        // that line.
        foreach (string line in Encoding.UTF8.GetString(buffer, 0, newline + 1).Split('\n'))
        {
            string trimmed = line.TrimEnd('\r');
            if (!string.IsNullOrWhiteSpace(trimmed))
                lines.Add(trimmed);
        }
        return lines;
    }

    /// <summary>Splits a ring-buffer line into (level, message).</summary>
    /// <remarks>
    /// A line containing <c>[ERROR]</c> is ERROR, any other line WARN. The
    /// message is the text after the first <c>&gt;&gt; </c>, or the whole line
    /// when there is none.
    /// </remarks>
    internal static (string Level, string Message) Parse(string line)
    {
        string level = line.Contains("[ERROR]", StringComparison.Ordinal) ? "ERROR" : "WARN";
        int boundary = line.IndexOf(">> ", StringComparison.Ordinal);
        string body = boundary >= 0 ? line[(boundary + 3)..] : line;
        return (level, body.Trim());
    }

    public void Dispose()
    {
        // Waits even if a relay is running, so the file is not deleted mid-read; later relays see
        // the flag and return.
        _gate.Wait();
        try
        {
            if (_disposed)
                return;
            _disposed = true;
            // The session is over; the file is removed.
            TryDelete(Path);
        }
        finally
        {
            _gate.Release();
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
