namespace Flashback.Infrastructure.Persistence;

/// <summary>Why a disk-deletion request did or did not complete.</summary>
public enum CaptureDeletionOutcomeKind
{
    /// <summary>The owned, verified file was recoverable.</summary>
    Deleted,
    /// <summary>The verified file was already absent; only the confirmed record belongs to the caller.</summary>
    AlreadyMissing,
    /// <summary>A fresh fingerprint no longer matched, so the recoverable file was left untouched.</summary>
    ChangedSinceConfirmation,
    /// <summary>
    /// Another process held the file, so it was left in place.
    /// </summary>
    Locked,
    /// <summary>Windows denied participation in the file operation.</summary>
    AccessDenied,
    /// <summary>The operation failed for another reason, so the file was left in place.</summary>
    Failed
}
