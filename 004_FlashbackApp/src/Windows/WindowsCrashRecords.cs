using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;

namespace Flashback.App.Windows;

/// <summary>
/// The crash reports Windows has already made of Flashback.
///
/// The in-app overlay only catches an exception still in flight when the process dies. A hard crash
/// — the ConPTY reader faulting a finaliser, a native access violation — produces nothing inside the
/// process. Windows does record it, as a faulting-application entry in the Application log.
/// </summary>
internal static class WindowsCrashRecords
{
    internal const string ProcessName = "Flashback.exe";
    internal const int MaximumRecords = 10;

    /// <summary>How far back crash records are looked for.</summary>
    internal static readonly TimeSpan Lookback = TimeSpan.FromDays(14);

    private const int AppVersionField = 1;
    private const int ModuleNameField = 3;
    private const int ModuleVersionField = 4;
    private const int ExceptionCodeField = 6;
    private const int FaultingOffsetField = 7;
    private const int RequiredFields = 8;

    /// <returns>One preformatted line per crash, newest first, capped at <see cref="MaximumRecords"/>.</returns>
    internal static IReadOnlyList<string> Read(string processName = ProcessName)
    {
        var lines = new List<string>();

        try
        {
            using var reader = new EventLogReader(new EventLogQuery(
                    "Application",
                    PathType.LogName,
                    CreateQuery(processName))
                {
                    ReverseDirection = true,
                }
            );

            // Reading stops at the cap, and with ReverseDirection the first events read are the
            // newest.
            while (lines.Count < MaximumRecords && reader.ReadEvent() is { } record)
                using (record)
                    // The query already fixes the event ID, so it is not re-checked here.
                    if (Describe(record.TimeCreated, [.. record.Properties.Select(property => property.Value)]) is { } line)
                        lines.Add(line);

            return lines;
        }
        // EventLogException: log unavailable. UnauthorizedAccessException: no read rights.
        catch (Exception exception) when (exception is EventLogException or UnauthorizedAccessException)
        {
            // Lines already read before the failure are kept, followed by a note that reading
            // stopped.
            return [.. lines, "Windows' crash records could not be read."];
        }
    }

    internal static string CreateQuery(string processName)
    {
        // Invariant culture keeps the millisecond count free of group separators, which the XPath
        // filter would reject.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"*[System[Provider[@Name='Application Error'] and EventID=1000 and "
            + $"TimeCreated[timediff(@SystemTime) <= {(long)Lookback.TotalMilliseconds}]]]"
            + $" and *[EventData[Data[@Name='AppName']='{processName}']]"
        );
    }

    internal static string? Describe(DateTime? createdAt, IReadOnlyList<object> fields)
    {
        // Records with fewer than eight data fields are skipped, since field 7 is the last one
        // read.
        if (fields.Count < RequiredFields)
            return null;

        var when = createdAt is { } value
            ? value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC"
            : "unknown time";

        return string.Create(
            CultureInfo.InvariantCulture,
            $"{when}: version {fields[AppVersionField]} failed in {fields[ModuleNameField]} {fields[ModuleVersionField]},"
            + $" code 0x{fields[ExceptionCodeField]}, offset 0x{fields[FaultingOffsetField]}"
        );
    }
}
