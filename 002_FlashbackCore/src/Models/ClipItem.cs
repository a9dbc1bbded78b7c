/*
 * Holds one captured video or screenshot entry and derives display text and flags from it.
 * Properties marked JsonIgnore are computed on each read and left out of JSON.
 */
using System.Text.Json.Serialization;

namespace Flashback.Core.Models;

public sealed record ClipItem(
    string Id,
    string FilePath,
    DateTimeOffset CreatedAt,
    TimeSpan Duration,
    long SizeBytes,
    string DisplayName,
    string? GameName = null,
    CaptureMediaKind MediaKind = CaptureMediaKind.Video,
    InputOverlayTrack? InputOverlay = null,
    CaptureHealthCache? CaptureHealth = null,
    ClipAudioContinuity? AudioContinuity = null,
    IReadOnlyList<string>? Tags = null,
    CloudCopyInfo? CloudCopy = null,
    bool RenamedByUser = false)
{
    public bool IsVideo => MediaKind == CaptureMediaKind.Video;
    public bool IsScreenshot => MediaKind == CaptureMediaKind.Screenshot;
    public bool HasEditableInputOverlay => IsVideo && (InputOverlay?.IsUsable ?? false);

    /// <summary>
    /// The text depends on the current time and culture, so it can differ between reads.
    /// </summary>
    [JsonIgnore]
    public string CreatedAtText =>
        CaptureDates.FormatForLibrary(CreatedAt, DateTimeOffset.Now, System.Globalization.CultureInfo.CurrentCulture);

    [JsonIgnore]
    public string DurationText => FormatDuration(Duration);
    [JsonIgnore]
    public bool HasKnownDuration => IsVideo && Duration > TimeSpan.Zero;
    [JsonIgnore]
    public bool HasTags => Tags is { Count: > 0 };
    [JsonIgnore]
    public bool HasCloudCopy => CloudCopy is not null;
    [JsonIgnore]
    public bool IsKeptByUser => HasTags || RenamedByUser;
    public string SizeText
    {
        get
        {
            // Negative sizes show as 0 B. The loop header does the dividing and stops at GB, so
            // 1536 bytes gives 1.5 KB and 2 TB gives 2048 GB.
            var value = (double)Math.Max(0, SizeBytes);
            string[] units = ["B", "KB", "MB", "GB"];
            var index = 0;
            for (; value >= 1024 && index < units.Length - 1; value /= 1024, index++) { }
            return $"{value:0.#} {units[index]}";
        }
    }

    public static string FormatDuration(TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero)
            return string.Empty;

        // Halves round up, so 59.5 s shows 1:00. Below an hour the minutes are unpadded (65 s
        // gives 1:05), and from an hour on the format is h:mm:ss, so 3725 s gives 1:02:05.
        var rounded = TimeSpan.FromSeconds(Math.Round(duration.TotalSeconds, MidpointRounding.AwayFromZero));
        return rounded.TotalHours >= 1
            ? $"{(int)rounded.TotalHours}:{rounded.Minutes:00}:{rounded.Seconds:00}"
            : $"{rounded.Minutes}:{rounded.Seconds:00}";
    }
}
