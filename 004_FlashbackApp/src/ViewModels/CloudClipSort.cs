namespace Flashback.App.ViewModels;

/// <summary>
/// The orders a cloud grid can be sorted in.
/// </summary>
public enum CloudClipSort
{
    /// <summary>
    /// Newest clips come first.
    /// </summary>
    Newest,
    Oldest,
    Name,
    Largest,
    MostViewed
}
