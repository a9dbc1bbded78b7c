namespace Flashback.App.Cloud;

/// <summary>
/// Why an upload won't start, when the plan or the caller settled that before the request.
/// </summary>
internal enum CloudUploadRefusalKind
{
    /// <summary>
    /// The plan limits couldn't be read, so nothing was checked against them.
    /// </summary>
    LimitsUnavailable,
    NoPlan,
    ClipLimit,
    NotEnoughSpace
}
