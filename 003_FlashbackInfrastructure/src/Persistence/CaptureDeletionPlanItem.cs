using Flashback.Core.Models;

namespace Flashback.Infrastructure.Persistence;

/// <summary>
/// The capture file a deletion plan names, with the fingerprint it had when it was read.
/// </summary>
internal sealed record CaptureDeletionCaptureState(string Path, CaptureFileFingerprint Fingerprint);

/// <summary>
/// One capture of a <see cref="CaptureDeletionPlan"/>: the reviewed clip, its canonical path, the
/// fingerprint the file had when it was planned (null when it was already missing) and the
/// sidecar files that go with it. A later deletion acts only while the file still has that
/// fingerprint.
/// </summary>
public sealed class CaptureDeletionPlanItem
{
    internal CaptureDeletionPlanItem(
        ClipItem clip,
        string filePath,
        CaptureFileFingerprint? fingerprint,
        CaptureDeletionSidecarPlan[] sidecars,
        CaptureDeletionCaptureState? deleteCaptureState = null)
    {
        ArgumentNullException.ThrowIfNull(clip);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        Clip = clip;
        FilePath = filePath;
        Fingerprint = fingerprint;
        Sidecars = Array.AsReadOnly(sidecars ?? []);
        DeleteCaptureState = deleteCaptureState;
    }

    public ClipItem Clip { get; }

    /// <summary>The canonical path of the capture.</summary>
    public string FilePath { get; }

    internal CaptureFileFingerprint? Fingerprint { get; }

    internal IReadOnlyList<CaptureDeletionSidecarPlan> Sidecars { get; }

    /// <summary>
    /// A state confirmed earlier (for example by the user's review). When present, the file is
    /// deleted only while it still matches this state rather than the fingerprint read now.
    /// </summary>
    internal CaptureDeletionCaptureState? DeleteCaptureState { get; }

    /// <summary>The capture as it was read when planning, or null when it was already missing.</summary>
    internal CaptureDeletionCaptureState? Capture
        => Fingerprint is { } fingerprint ? new CaptureDeletionCaptureState(FilePath, fingerprint) : null;

    /// <summary>Why the capture could not be planned, if it could not; such a target is never deleted.</summary>
    internal CaptureDeletionPlanningFailure? PlanningFailure { get; init; }

    public CaptureDeletionOutcomeKind? PlanningFailureKind => PlanningFailure?.Kind;

    /// <summary>The planned size: the fingerprint's length, or the clip's size when the file was missing.</summary>
    public long SizeBytes => Fingerprint?.Length ?? Math.Max(0, Clip.SizeBytes);
}
