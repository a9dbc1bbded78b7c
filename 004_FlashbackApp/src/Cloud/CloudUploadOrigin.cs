namespace Flashback.App.Cloud;

/// <summary>What started an upload.</summary>
public enum CloudUploadOrigin
{
    /// <summary>
    /// Started by an explicit user action.
    /// </summary>
    Manual,
    Automatic,
    /// <summary>
    /// Started by a voice request.
    /// </summary>
    Voice
}
