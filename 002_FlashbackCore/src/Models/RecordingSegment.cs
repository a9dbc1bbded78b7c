namespace Flashback.Core.Models;

/// <summary>One recorded video file, optionally accompanied by separate
/// editable audio tracks.  Immutable.</summary>
/// <param name="ContinuityGeneration">Id of the recorder run that produced
/// this segment.</param>
/// <param name="RealStartedAt">Wall-clock begin; when absent,
/// <c>StartedAt</c> is used.</param>
public sealed record RecordingSegment(
    string Path,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    long SizeBytes,
    SeparateAudioSegmentTracks? SeparateAudio = null,
    long ContinuityGeneration = 0,
    DateTimeOffset? RealStartedAt = null)
{
    /// <summary>
    /// Measured on the StartedAt/EndedAt timeline; a negative span results when EndedAt precedes
    /// StartedAt, and nothing here rejects that.
    /// </summary>
    public TimeSpan Duration => EndedAt - StartedAt;

    /// <summary>
    /// Set independently of SeparateAudio, so it can be true while SeparateAudio is null.
    /// </summary>
    public bool RecordedEditableTracks { get; init; }

    /// <summary>Wall-clock start of this segment: <c>RealStartedAt</c> when
    /// set, otherwise <c>StartedAt</c>.</summary>
    public DateTimeOffset ClockStartedAt => RealStartedAt ?? StartedAt;
    /// <summary>
    /// Shifts the StartedAt-based duration onto the wall clock: a 30 s segment whose RealStartedAt
    /// is 10:00:05 ends at 10:00:35 regardless of EndedAt.
    /// </summary>
    public DateTimeOffset ClockEndedAt => ClockStartedAt + Duration;

    /// <summary>See <see cref="SegmentAgeAnchor"/>.</summary>
    public SegmentAgeAnchor? AgeAnchor { get; init; }

    /// <summary>Mandatory geometry and fps evidence of the segment.</summary>
    public required SegmentVideoFormat VideoFormat { get; init; }
}

/// <summary>Age of a segment pinned to a monotonic clock reading.</summary>
public readonly record struct SegmentAgeAnchor(
    long MonotonicMilliseconds,
    TimeSpan AgeAtAnchor);
