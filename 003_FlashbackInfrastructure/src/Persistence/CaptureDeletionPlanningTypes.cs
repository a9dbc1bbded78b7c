namespace Flashback.Infrastructure.Persistence;

/// <summary>
/// Immutable read-time Windows file-object identity: size, creation and last-write times, volume
/// serial number and file index.
/// </summary>
internal readonly record struct CaptureFileFingerprint(
    long Length,
    long CreationTimeUtcTicks,
    long LastWriteTimeUtcTicks,
    uint VolumeSerialNumber,
    ulong FileIndex);

/// <summary>
/// A sidecar file selected for deletion beneath a root, together with its fingerprint.
/// </summary>
internal sealed record CaptureDeletionSidecarPlan(
    string RootPath,
    string FilePath,
    CaptureFileFingerprint Fingerprint);

/// <summary>
/// A planning-time failure carries an outcome kind and a message, letting it be reported with the
/// same CaptureDeletionOutcomeKind values as execution outcomes.
/// </summary>
internal sealed record CaptureDeletionPlanningFailure(
    CaptureDeletionOutcomeKind Kind,
    string Message);
