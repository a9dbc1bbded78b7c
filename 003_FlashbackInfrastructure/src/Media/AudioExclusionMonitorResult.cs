namespace Flashback.Infrastructure.Media;

using Flashback.Core.Models;

/// <summary>
/// The outcome of one audio-exclusion monitor tick.
/// </summary>
/// <param name="ChangedSelections">The selections whose tree grew across a boundary.</param>
/// <param name="Failure">The re-resolution itself failed.</param>
/// <param name="UnsafeSpans">The spans during which the exclusion could not be guaranteed.</param>
/// <param name="Reasons">The reasons reported for those spans.</param>
internal sealed record AudioExclusionMonitorResult(
    EditableAudioExclusion[] ChangedSelections,
    Exception? Failure,
    IReadOnlyList<AudioExclusionUnsafeSpan>? UnsafeSpans = null,
    IReadOnlyList<string>? Reasons = null,
    IReadOnlyDictionary<AudioProcessTarget, IReadOnlyList<AudioExclusionUnsafeSpan>>? SkippedSpans = null)
{
    /// <summary>A tick after which nothing is unsupported and no re-rendering is needed.</summary>
    internal static AudioExclusionMonitorResult Clean { get; } = new([], null);

    /// <summary>
    /// Only changed selections or a failure count as a violation; unsafe spans, reasons and skipped
    /// spans alone leave this false, so a tick can report spans yet not be a violation.
    /// </summary>
    internal bool HasViolation => this.ChangedSelections.Length > 0 || this.Failure is not null;

    /// <summary>
    /// A null list reads as empty, so callers never null-check.
    /// </summary>
    internal IReadOnlyList<AudioExclusionUnsafeSpan> Spans => this.UnsafeSpans ?? [];

    internal IReadOnlyList<string> ReasonList => this.Reasons ?? [];

    /// <summary>
    /// A root with no entry, or a null dictionary, yields an empty list rather than null.
    /// </summary>
    internal IReadOnlyList<AudioExclusionUnsafeSpan> SkippedSpansFor(AudioProcessTarget root) =>
        this.SkippedSpans is not null && this.SkippedSpans.TryGetValue(root, out var spans) ? spans : [];
}
