namespace Flashback.App.Cloud;

/// <summary>What one step of the upload queue ended in.</summary>
internal enum CloudUploadQueueStepKind
{
    /// <summary>
    /// The queue had nothing to do.
    /// </summary>
    Idle,
    Continue,
    Waiting,
    /// <summary>
    /// Holds an upload until play ends.
    /// </summary>
    WaitingForPlayToEnd,
    Paused,
    Retrying,
    Uploaded,
    Dropped
}
