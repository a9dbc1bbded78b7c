namespace Flashback.Infrastructure.Persistence;

/// <summary>
/// Whether the disappearance of a capture that was planned for deletion can be trusted.
/// </summary>
public enum CaptureDeleteConfirmationState
{
    /// <summary>
    /// The capture is still there, or its folder cannot be read right now (an unplugged drive
    /// looks like a missing file), so its metadata must stay.
    /// </summary>
    Unconfirmed,
    /// <summary>The folder is readable and the capture is gone or replaced by another file.</summary>
    Confirmed
}
