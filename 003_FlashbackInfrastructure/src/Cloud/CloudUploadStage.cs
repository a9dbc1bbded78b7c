namespace Flashback.Infrastructure.Cloud;

/// <summary>Observable, human-meaningful phases of a Cloud share.</summary>
public enum CloudUploadStage
{
    /// <summary>
    /// Values may be stored or compared by number, so add new stages at the end.
    /// </summary>
    Preparing,
    Reserving,
    UploadingPoster,
    UploadingVideo,
    Verifying,
    Complete,
    UploadingImage
}
