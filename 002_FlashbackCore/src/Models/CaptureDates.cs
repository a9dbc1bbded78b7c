/*
 * Picks a plausible capture time from file times and formats times for display. Month names and
 * AM/PM markers are fixed to US English, and only the 12- or 24-hour choice follows the caller's
 * culture.
 */
using System.Globalization;

namespace Flashback.Core.Models;

public static class CaptureDates
{
    /// <summary>
    /// File times before this cutoff count as unset placeholders.
    /// </summary>
    private static readonly DateTime EarliestFileTimeUtc = new(1980, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly CultureInfo DisplayCulture = CultureInfo.GetCultureInfo("en-US");

    public static DateTimeOffset FromFileTimes(DateTime creationTimeUtc, DateTime lastWriteTimeUtc)
    {
        var creation = AsUtc(creationTimeUtc);
        var write = AsUtc(lastWriteTimeUtc);
        var createdLooksReal = creation >= EarliestFileTimeUtc;
        var modifiedLooksReal = write >= EarliestFileTimeUtc;
        // The earlier time wins when both are plausible. If only one is plausible, that one is
        // used; if neither is, the later of the two.
        var useful = createdLooksReal && modifiedLooksReal ? (creation <= write ? creation : write)
            : createdLooksReal ? creation
            : modifiedLooksReal ? write
            : creation >= write ? creation : write;
        return new DateTimeOffset(useful, TimeSpan.Zero);
    }

    public static DateTimeOffset ForDerivedCopy(DateTimeOffset? sourceRecordedAt, DateTimeOffset? sourceFileTime, DateTimeOffset exportedAt)
        => (sourceRecordedAt ?? sourceFileTime ?? exportedAt).ToLocalTime();

    public static string FormatForLibrary(DateTimeOffset value, DateTimeOffset now, CultureInfo clockCulture)
    {
        ArgumentNullException.ThrowIfNull(clockCulture);
        var date = value.Year == now.Year ? "MMM d" : "MMM d, yyyy";
        var time = UsesTwentyFourHourClock(clockCulture) ? "HH:mm" : "h:mm tt";
        return $"{value.ToString(date, DisplayCulture)} · {value.ToString(time, DisplayCulture)}";
    }

    public static string FormatShort(DateTimeOffset value, DateTimeOffset now, CultureInfo clockCulture)
    {
        ArgumentNullException.ThrowIfNull(clockCulture);
        // Dates are compared in each value's own offset; a value from today shows only the time.
        if (value.Date == now.Date)
            return value.ToString(UsesTwentyFourHourClock(clockCulture) ? "HH:mm" : "h:mm tt", DisplayCulture);
        var date = value.Year == now.Year ? "MMM d" : "MMM d, yyyy";
        return value.ToString(date, DisplayCulture);
    }

    internal static bool UsesTwentyFourHourClock(CultureInfo culture)
        => culture.DateTimeFormat.ShortTimePattern.Contains('H', StringComparison.Ordinal);

    /// <summary>
    /// Unspecified kinds are taken as already UTC.
    /// </summary>
    private static DateTime AsUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };
}
