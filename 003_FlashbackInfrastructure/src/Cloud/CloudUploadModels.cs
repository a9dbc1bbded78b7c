using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Flashback.Core.Models;

namespace Flashback.Infrastructure.Cloud;

/// <summary>Thrown with a user-displayable message when a local clip cannot be first compressed for upload.</summary>
public sealed class CloudCompressionException : InvalidOperationException
{
    /// <summary>
    /// The message reaches the user as is, so it should read as plain language rather than a
    /// technical detail; the inner exception keeps the cause.
    /// </summary>
    public CloudCompressionException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>Wording for an upload note or activity line, derived from what actually happened to the file.</summary>
public static class CloudCompressionNotes
{
    /// <summary>
    /// Note shown on a finished upload, or null when there is nothing worth saying.
    /// </summary>
    public static string? Describe(CloudCompressionOutcome outcome, long originalBytes, long uploadedBytes)
    {
        // Arm order matters: the sized Compressed arm must come before the bare one, or byte
        // counts never show. Zero on either side falls back to the plain wording, so "from 0 B" is
        // never shown.
        return outcome switch
        {
            CloudCompressionOutcome.Compressed when originalBytes > 0 && uploadedBytes > 0
                => $"Compressed from {CloudClip.FormatBytes(originalBytes)} to {CloudClip.FormatBytes(uploadedBytes)}.",
            CloudCompressionOutcome.Compressed
                => "Compressed before upload.",
            CloudCompressionOutcome.AlreadySmall
                => "The clip was already small, so it uploaded in full quality.",
            CloudCompressionOutcome.NotSmaller
                => "The compressed copy wasn't smaller, so the full-quality clip was uploaded.",
            CloudCompressionOutcome.FailedUsedFullQuality
                => "Compressing didn't work on this PC, so the full-quality clip was uploaded.",
            _ => null,
        };
    }

    /// <summary>
    /// Copy of the result with these numbers in it (they describe the same upload, so they are recorded
    /// together rather than passed around as three separate values).
    /// </summary>
    public static CloudUploadResult With(CloudUploadResult result, CloudCompressionOutcome outcome, long originalBytes, long uploadedBytes)
        => result with { Compression = outcome, OriginalBytes = originalBytes, UploadedBytes = uploadedBytes };
}

/// <summary>
/// An optional, process-local cap on an upload's throughput.
/// </summary>
public sealed record CloudUploadThrottle(
    /// <summary>True while the upload should be limited.</summary>
    Func<bool> LimitNow,
    /// <summary>The ceiling while limiting, in bytes per second.</summary>
    long BytesPerSecond);

/// <summary>
/// Settings for one upload; as a record, a caller can copy it with a change through "with".
/// </summary>
public sealed record CloudUploadOptions
{
    /// <summary>What the origin string means — display and filtering only, never trust. Three values, kept in
    /// one place so every caller files the same strings.</summary>
    public const string ManualOrigin = "Manual";
    /// <summary>
    /// These strings are the only origins filed, so filters can match them exactly; changing one
    /// splits clips already stored under the old wording.
    /// </summary>
    public const string AutomaticOrigin = "Automatic";
    public const string VoiceOrigin = "Voice";

    /// <summary>
    /// Null leaves the clip with no game attached.
    /// </summary>
    public CloudClipGame? Game { get; init; }
    /// <summary>Who can open the link; null uploads as the cloud's default rather than restating it here.</summary>
    public CloudClipAudience? Audience { get; init; }
    /// <summary>
    /// Has no initializer, so an options object built without Tags holds null here rather than an
    /// empty list.
    /// </summary>
    public IReadOnlyList<string> Tags { get; init; }
    /// <summary>Where the clip came from — display and filtering only, never trustworthy beyond that.</summary>
    public string Origin { get; init; }
    /// <summary>Optional process-local byte throughput cap. Null lets the upload use every available byte.</summary>
    public CloudUploadThrottle? Throttle { get; init; }
    /// <summary>Compress the clip to a smaller MP4 before uploading.</summary>
    public bool CompressFirst { get; init; }
    /// <summary>When compression cannot be prepared, still send the original clip at full quality.</summary>
    public bool FullQualityIfCompressionFails { get; init; }
}
