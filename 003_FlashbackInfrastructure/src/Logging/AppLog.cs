/*
 * Appends sanitized, size-bounded lines to a per-day log file and, when the next line would push
 * that file past its size limit, renames the file to a timestamped archive and keeps only a fixed
 * number of the newest log files. Each write builds its text before taking the semaphore, then
 * does all file work under it in order: choose today's path, rotate if full, append with retries
 * on sharing violations, and, when the path changed, trim and prune older files. A lifetime lock
 * and an active-write counter let Dispose refuse new writes and wait for in-flight ones before
 * disposing the semaphore. Any failure inside a write is swallowed.
 */
using System.Globalization;
using System.Text;

namespace Flashback.Infrastructure.Logging;

/// <summary>
/// Writes bounded, metadata-only diagnostic lines. Callers must not pass secrets
/// or unsanitized frame, audio, prompt, or recognized-text content.
/// </summary>
public sealed class AppLog : IDisposable
{
    internal const long DefaultMaximumLogFileBytes = 2L * 1024 * 1024;
    internal const int DefaultRetainedLogFileCount = 5;
    private static readonly TimeSpan AppendRetryDelay = TimeSpan.FromMilliseconds(25);
    private static readonly UTF8Encoding Utf8 = new(false);
    private const int MaximumEntryBytes = 64 * 1024;
    private const int MaximumLevelCharacters = 32;
    private const int MaximumMessageCharacters = 32_768;
    private const int MaximumExceptionMessageCharacters = 4_096;
    private const int MaximumStackTraceCharacters = 8_192;
    /// <summary>
    /// With 25 ms between tries, a sharing violation is retried after each of attempts 1 to 19,
    /// about 475 ms of waiting in total, and on attempt 20 the exception propagates to the write's
    /// catch-all.
    /// </summary>
    private const int MaximumAppendAttempts = 20;
    // FileShare.Read permits readers but rejects another FileStream writer.
    private const int SharingViolationHResult = unchecked((int)0x80070020);
    private const int LockViolationHResult = unchecked((int)0x80070021);
    private readonly ApplicationPaths _paths;
    private readonly long _maximumLogFileBytes;
    private readonly int _retainedLogFileCount;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _lifetimeLock = new();
    /// <summary>
    /// Starts set because no writes are active; the first writer resets it and the last one to
    /// finish sets it again, which is what Dispose waits on.
    /// </summary>
    private readonly ManualResetEventSlim _writesDrained = new(true);
    /// <summary>
    /// Null until the first successful write, so the first write always counts as a path change and
    /// runs retention.
    /// </summary>
    private string? _activeLogPath;
    private int _activeWrites;
    private bool _disposed;

    public AppLog(ApplicationPaths paths)
        : this(paths, DefaultMaximumLogFileBytes, DefaultRetainedLogFileCount)
    {
    }

    internal AppLog(ApplicationPaths paths, long maximumLogFileBytes, int retainedLogFileCount)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // The file limit also caps each entry in LimitEncodedLine, so with the 512-byte minimum a
        // single line is cut to 512 bytes including the truncation marker.
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumLogFileBytes, 512);
        ArgumentOutOfRangeException.ThrowIfLessThan(retainedLogFileCount, 1);

        _paths = paths;
        _maximumLogFileBytes = maximumLogFileBytes;
        _retainedLogFileCount = retainedLogFileCount;
    }

    /// <summary>
    /// Append one local log line after sanitizing the caller-provided content.
    /// </summary>
    public Task WriteAsync(string level, string message, Exception? exception = null) =>
        WriteEntryAsync(level, message, exception, false);

    /// <summary>
    /// Append a crash diagnostic line with exception chain and stack trace.
    /// </summary>
    public Task WriteCrashAsync(string message, Exception exception) =>
        WriteEntryAsync("ERROR", message, exception, true);

    private async Task WriteEntryAsync(
        string level,
        string message,
        Exception? exception,
        bool includeStackTrace)
    {
        // Once Dispose has begun, callers get a completed task and nothing is written.
        if (!TryBeginWrite())
        {
            return;
        }

        try
        {
            // This one local timestamp both prefixes the line and picks the day file, so a line
            // stamped just before midnight goes to that day's file even if the gate is entered
            // after midnight.
            var timestamp = DateTimeOffset.Now;
            string sanitizedMessage = exception is null
                ? Sanitize(message, MaximumMessageCharacters)
                : $"{Sanitize(message, MaximumMessageCharacters)} | "
                    + $"{FormatException(exception, includeStackTrace)}";
            string line = LimitEncodedLine(
                string.Create(CultureInfo.InvariantCulture,
                    $"{timestamp:O} [{Sanitize(level, MaximumLevelCharacters)}] {sanitizedMessage}{Environment.NewLine}"));

            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Forces the rest of this block onto a thread-pool continuation, so the
                // synchronous directory and file calls below never run on the caller's thread even
                // when the semaphore was acquired without waiting.
                await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
                Directory.CreateDirectory(_paths.LogDirectory);
                var logPath = Path.Combine(_paths.LogDirectory, $"flashback-{timestamp:yyyyMMdd}.log");
                int lineBytes = Utf8.GetByteCount(line);
                bool pathChanged = !string.Equals(_activeLogPath, logPath, StringComparison.OrdinalIgnoreCase);
                // A rotation counts as a path change so retention runs and counts the new archive.
                if (TryRotateIfFull(logPath, lineBytes))
                {
                    pathChanged = true;
                }
                await AppendAsync(logPath, Utf8.GetBytes(line)).ConfigureAwait(false);
                if (pathChanged)
                {
                    // Retention runs before the active path is recorded; if it throws, the path
                    // stays unchanged and the next write tries retention again.
                    EnforceRetention();
                    _activeLogPath = logPath;
                }
            }
            finally
            {
                _gate.Release();
            }
        }
        catch
        {
            // Logging is best-effort and must never crash the recorder workflow.
        }
        finally
        {
            EndWrite();
        }
    }

    private bool TryBeginWrite()
    {
        lock (_lifetimeLock)
        {
            if (_disposed)
            {
                return false;
            }

            // Post-increment means only the writer that moves the count from 0 to 1 resets the
            // drained event.
            if (_activeWrites++ == 0)
            {
                _writesDrained.Reset();
            }

            return true;
        }
    }

    private void EndWrite()
    {
        lock (_lifetimeLock)
        {
            if (--_activeWrites == 0)
            {
                _writesDrained.Set();
            }
        }
    }

    private string LimitEncodedLine(string value)
    {
        // With the default 2 MiB file cap the entry limit is 64 KiB; with a 512-byte cap it is 512
        // bytes.
        int limit = (int)Math.Min(_maximumLogFileBytes, MaximumEntryBytes);
        byte[] bytes = Utf8.GetBytes(value);
        if (bytes.Length <= limit)
        {
            return value;
        }

        string marker = " ... [entry truncated]" + Environment.NewLine;
        int markerBytes = Utf8.GetByteCount(marker);
        int payloadLimit = Math.Max(0, limit - markerBytes);
        // Backs up over UTF-8 continuation bytes (10xxxxxx) so the cut lands on a character's lead
        // byte; if bytes[payloadLimit] is the second byte of a two-byte character, the whole
        // character is dropped. The line's own newline is cut off and the marker supplies one.
        while (payloadLimit > 0 && (bytes[payloadLimit] & 0b1100_0000) == 0b1000_0000)
        {
            payloadLimit--;
        }

        return Utf8.GetString(bytes, 0, payloadLimit) + marker;
    }

    private bool TryRotateIfFull(string logPath, long lineBytes)
    {
        try
        {
            var existing = new FileInfo(logPath);
            // With the 2,097,152-byte default, a 2,097,000-byte file and a 200-byte line give
            // 2,097,200, so the file is rotated; a missing file never is.
            if (!existing.Exists || existing.Length + lineBytes <= _maximumLogFileBytes)
            {
                return false;
            }

            Rotate(logPath);
            return true;
        }
        catch (IOException)
        {
            // If rotation fails, the line is still appended to the existing file.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static async Task AppendAsync(string logPath, byte[] bytes)
    {
        FileStream stream;
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                stream = new FileStream(
                    logPath,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.Read);
                break;
            }
            catch (IOException exception) when (attempt < MaximumAppendAttempts && IsSharingViolation(exception))
            {
                await Task.Delay(AppendRetryDelay).ConfigureAwait(false);
            }
        }

        await using (stream.ConfigureAwait(false))
        {
            await stream.WriteAsync(bytes).ConfigureAwait(false);
        }
    }

    private static bool IsSharingViolation(IOException exception) =>
        exception.HResult is SharingViolationHResult or LockViolationHResult;

    private void Rotate(string logPath)
    {
        TrimToMaximumSize(logPath);
        string stem = Path.GetFileNameWithoutExtension(logPath);
        // Archive names reuse the day stem plus UTC time of day to the millisecond, with a counter
        // suffix like -1 on collision; they still match flashback-*.log, so retention counts them
        // with the daily files.
        string archive = Path.Combine(_paths.LogDirectory, $"{stem}-{DateTime.UtcNow:HHmmssfff}.log");
        for (int counter = 1; File.Exists(archive); counter++)
        {
            archive = Path.Combine(
                _paths.LogDirectory,
                $"{stem}-{DateTime.UtcNow:HHmmssfff}-{counter}.log");
        }

        // Trimming first means the archive holds at most the size cap.
        File.Move(logPath, archive);
    }

    private void EnforceRetention()
    {
        // Newest first by last write time, ties broken by name descending, so the active daily
        // file and recent archives sort ahead of older ones.
        FileInfo[] files = new DirectoryInfo(_paths.LogDirectory)
            .EnumerateFiles("flashback-*.log", SearchOption.TopDirectoryOnly)
            .OrderByDescending(static file => file.LastWriteTimeUtc)
            .ThenByDescending(static file => file.Name, StringComparer.Ordinal)
            .ToArray();
        // The first retained-count files, including today's file, are trimmed to the cap; the rest
        // are deleted.
        foreach (FileInfo retained in files.Take(_retainedLogFileCount))
        {
            TrimToMaximumSize(retained.FullName);
        }

        foreach (FileInfo stale in files.Skip(_retainedLogFileCount))
        {
            stale.Delete();
        }
    }

    private void TrimToMaximumSize(string logPath)
    {
        var info = new FileInfo(logPath);
        if (!info.Exists || info.Length <= _maximumLogFileBytes)
        {
            return;
        }

        // The write time is restored after trimming so the trim does not change the file's place
        // in retention order.
        DateTime originalWriteTime = info.LastWriteTimeUtc;
        string tempPath = logPath + ".trim";
        try
        {
            var retainedBytes = new byte[_maximumLogFileBytes];
            using (var source = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                source.Seek(-_maximumLogFileBytes, SeekOrigin.End);
                // Reads exactly the last cap bytes; the earlier size check guarantees the file is
                // longer than that.
                source.ReadExactly(retainedBytes);
            }

            int newline = Array.IndexOf(retainedBytes, (byte)'\n');
            // Skips through the first newline so the kept tail starts on a whole line; with no
            // newline the whole tail is kept.
            int offset = newline >= 0 ? newline + 1 : 0;
            using (var destination = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                destination.Write(retainedBytes, offset, retainedBytes.Length - offset);
            }

            File.Move(tempPath, logPath, true);
            File.SetLastWriteTimeUtc(logPath, originalWriteTime);
        }
        finally
        {
            // Removes the temporary copy when a step above failed before the move.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    private static string Sanitize(string value, int maximumCharacters)
    {
        string bounded = value.Length <= maximumCharacters
            ? value
            : string.Concat(value.AsSpan(0, maximumCharacters), " ... [truncated]");
        // Carriage returns and line feeds become spaces so each entry stays on one line; the
        // length check counts UTF-16 characters, not bytes.
        return bounded.Replace('\r', ' ').Replace('\n', ' ');
    }

    private static string FormatException(Exception exception, bool includeStackTrace)
    {
        var parts = new List<string>(capacity: 4);
        // At most six exceptions of the inner chain are formatted; the list capacity of four is
        // only an initial size.
        for (Exception? current = exception; current is not null && parts.Count < 6; current = current.InnerException)
        {
            string part = $"{current.GetType().Name}: " +
                Sanitize(current.Message, MaximumExceptionMessageCharacters);
            if (includeStackTrace && !string.IsNullOrWhiteSpace(current.StackTrace))
            {
                part += " [" + Sanitize(current.StackTrace, MaximumStackTraceCharacters) + "]";
            }

            parts.Add(part);
        }

        return string.Join(" -> ", parts);
    }

    /// <summary>
    /// Prevents new writes, waits for active writes, and releases the gate.
    /// </summary>
    public void Dispose()
    {
        lock (_lifetimeLock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        // New writes are already refused under the lifetime lock, so this waits only for writes
        // that passed TryBeginWrite before the semaphore and event are disposed.
        _writesDrained.Wait();
        _gate.Dispose();
        _writesDrained.Dispose();
    }
}
