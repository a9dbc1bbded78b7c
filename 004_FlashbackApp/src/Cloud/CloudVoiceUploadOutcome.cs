namespace Flashback.App.Cloud;

/// <summary>How a voice-requested upload was taken.</summary>
internal enum CloudVoiceUploadOutcome
{
    /// <summary>
    /// The voice request was accepted and added to the queue.
    /// </summary>
    Queued,
    NotSignedIn,
    Unavailable
}
