/*
 * Holds the result and settings records for replay clips, screenshots, recorded segment formats
 * and smart clip length. The save results pair a success flag and a user-facing message with
 * optional payloads, built through static factories. SegmentVideoFormat decides whether two
 * segments can be joined through record equality. SmartClipLengthSettings brings stored or default
 * values into range through Migrate and CreateDefaults, while Validate reports out-of-range values
 * without changing them.
 */
namespace Flashback.Core.Models;

using System;
using System.Collections.Generic;

public sealed record ReplaySaveResult(
    bool Success,
    ClipItem? Clip,
    string Message,
    bool RecoveredAfterInterruption = false)
{
    /// <summary>
    /// A failure never carries a clip, and RecoveredAfterInterruption stays false. Only Recovered
    /// sets that flag to true.
    /// </summary>
    public static ReplaySaveResult Failed(string message) => new(false, null, message);

    public static ReplaySaveResult Saved(ClipItem clip) => new(true, clip, "Clip saved.");

    public static ReplaySaveResult Recovered(ClipItem clip, string message) => new(true, clip, message, true);
}

public sealed record ScreenshotSaveResult(
    bool Success,
    string Message,
    string? FilePath = null,
    string? GameName = null
)
{
    /// <summary>
    /// The game name appears in the message text and is also stored in GameName, so callers can use
    /// either one.
    /// </summary>
    public static ScreenshotSaveResult Saved(string filePath, string gameName) => new(
        true,
        $"Screenshot saved to {gameName}.",
        filePath,
        gameName);

    public static ScreenshotSaveResult Failed(string message) => new(false, message);
}

/// <summary>
/// The properties are filled in by an explicit constructor and matching Deconstruct, so the record
/// still works with positional deconstruction. Record equality compares all ten property values.
/// </summary>
public sealed record SegmentVideoFormat
{
    public SegmentVideoFormat(
        string Codec,
        string EncoderName,
        bool IsHardware,
        int Width,
        int Height,
        int Profile = 0,
        int Level = 0,
        int CodedWidth = 0,
        int CodedHeight = 0,
        int RateControl = 0)
    {
        this.Codec = Codec;
        this.EncoderName = EncoderName;
        this.IsHardware = IsHardware;
        this.Width = Width;
        this.Height = Height;
        this.Profile = Profile;
        this.Level = Level;
        this.CodedWidth = CodedWidth;
        this.CodedHeight = CodedHeight;
        this.RateControl = RateControl;
    }

    public string Codec { get; init; }
    public string EncoderName { get; init; }
    public bool IsHardware { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int Profile { get; init; }
    public int Level { get; init; }
    public int CodedWidth { get; init; }
    public int CodedHeight { get; init; }
    public int RateControl { get; init; }

    /// <summary>
    /// EncoderName falls back to Codec when it is null. A zero Profile or Level is left out of the
    /// text. For example, software, 1280x720, Profile 77, Level 0 gives "name (software), 1280x720,
    /// profile 77". CodedWidth, CodedHeight and RateControl never appear in the text.
    /// </summary>
    public string Describe() {
        return $"{EncoderName ?? Codec} ({(IsHardware ? "hardware" : "software")}), {Width}x{Height}" +
               (Profile > 0 ? $", profile {Profile}" : string.Empty) +
               (Level > 0 ? $", level {Level}" : string.Empty);
    }

    public static bool CanJoin(SegmentVideoFormat? left, SegmentVideoFormat? right)
    {
        // Two nulls count as joinable, but a null and a non-null format do not. Strings compare
        // case-sensitively, so codecs that differ only in case will not join.
        return left == right; // Exact match on all fields
    }

    public void Deconstruct(
        out string Codec,
        out string EncoderName,
        out bool IsHardware,
        out int Width,
        out int Height,
        out int Profile,
        out int Level,
        out int CodedWidth,
        out int CodedHeight,
        out int RateControl)
    {
        Codec = this.Codec;
        EncoderName = this.EncoderName;
        IsHardware = this.IsHardware;
        Width = this.Width;
        Height = this.Height;
        Profile = this.Profile;
        Level = this.Level;
        CodedWidth = this.CodedWidth;
        CodedHeight = this.CodedHeight;
        RateControl = this.RateControl;
    }
}

/// <summary>
/// Persisted configuration for the smart clip length system.
/// Controls single vs double-tap clip durations and their detection windows.
/// </summary>
public sealed record SmartClipLengthSettings
{
    public const int CurrentSchemaVersion = 1;
    public const int MinimumDoubleTapWindowMilliseconds = 220;
    public const int MaximumDoubleTapWindowMilliseconds = 650;
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>Master toggle enabling the smart clip length system.</summary>
    public bool Enabled { get; init; }

    /// <summary>Double-tap capture duration: 15 seconds to 24 hours (86,400 seconds).</summary>
    public int DoubleTapDurationSeconds { get; init; } = 60;

    /// <summary>
    /// Consecutive click cadence window (220-650 milliseconds).
    /// A second tap arriving within this window is a double-tap, not a single-tap.
    /// </summary>
    public int DoubleTapWindowMilliseconds { get; init; } = 320;

    /// <summary>
    /// Migrates from prior configuration formats, ensuring a schema version is set
    /// and values are clamped to valid bounds.
    /// </summary>
    public static SmartClipLengthSettings Migrate(
        SmartClipLengthSettings? stored,
        int defaultDurationSeconds)
    {
        if (stored is null)
            return CreateDefaults(defaultDurationSeconds);

        // Enabled and any other unlisted values carry over unchanged. A schema version above the
        // current one is kept as it is, so Validate will still flag it. For example, a stored 100
        // ms window becomes 220, and a 0 second duration becomes 15.
        return stored with
        {
            SchemaVersion = stored.SchemaVersion <= 0 ? CurrentSchemaVersion : stored.SchemaVersion,
            DoubleTapDurationSeconds = Math.Clamp(stored.DoubleTapDurationSeconds, 15, 86400),
            DoubleTapWindowMilliseconds = Math.Clamp(
                stored.DoubleTapWindowMilliseconds,
                MinimumDoubleTapWindowMilliseconds,
                MaximumDoubleTapWindowMilliseconds),
        };
    }

    public static SmartClipLengthSettings CreateDefaults(int defaultDurationSeconds)
    {
        int safeDefault = Math.Clamp(defaultDurationSeconds, 15, 86400);
        // The double-tap length is twice the single length, but at least 60 seconds and at most
        // 86400. For example, 10 becomes 15, then max(60, 30) gives 60. An input of 50000 gives
        // 100000, which is clamped to 86400. Enabled stays false and the window stays at 320.
        int doubleTap = Math.Clamp(Math.Max(60, safeDefault * 2), safeDefault, 86400);

        return new SmartClipLengthSettings
        {
            DoubleTapDurationSeconds = doubleTap,
        };
    }

    /// <summary>
    /// Returns an empty list when every value is in range. The checks never throw or change values,
    /// and the messages always come out in the same fixed order.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var problems = new List<string>();

        if (SchemaVersion is < 1 or > CurrentSchemaVersion)
            problems.Add("The smart clip length settings version is not supported.");

        if (DoubleTapDurationSeconds is < 15 or > 86400)
            problems.Add("The double-tap clip length must be between 15 and 86400 seconds.");

        if (DoubleTapWindowMilliseconds < MinimumDoubleTapWindowMilliseconds
            || DoubleTapWindowMilliseconds > MaximumDoubleTapWindowMilliseconds)
        {
            problems.Add(
                "The double-tap window must be between " +
                $"{MinimumDoubleTapWindowMilliseconds} and {MaximumDoubleTapWindowMilliseconds} milliseconds.");
        }

        return problems;
    }
}

/// <summary>
/// Describes what kind of clip was requested by a click event.
/// </summary>
public readonly record struct ClipLengthRequest(
    ClipLengthGesture Gesture,
    int? ExplicitDurationSeconds = null)
{
    /// <summary>
    /// The duration is not range-checked here, so any int, including zero or a negative value, is
    /// accepted.
    /// </summary>
    public static ClipLengthRequest Explicit(int durationSeconds) =>
        new(ClipLengthGesture.ExplicitDuration, durationSeconds);
}
