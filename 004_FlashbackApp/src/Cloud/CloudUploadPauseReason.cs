namespace Flashback.App.Cloud;

/// <summary>Why the upload queue is holding its work.</summary>
internal enum CloudUploadPauseReason
{
    /// <summary>
    /// Nothing can be uploaded until someone signs in.
    /// </summary>
    SignIn,
    AudienceControlsOff,
    UploadsClosed,
    NoPlan,
    StorageFull,
    ClipLimit,
    DailyLimit,
    RateLimited,
    AudienceUnavailable,
    /// <summary>
    /// Waits because a pending upload belongs to a different account.
    /// </summary>
    OtherAccountUpload,
    ManualUploadWaiting
}
