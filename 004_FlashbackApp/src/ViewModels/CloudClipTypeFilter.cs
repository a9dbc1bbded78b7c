namespace Flashback.App.ViewModels;

/// <summary>
/// Which kind of upload the grid shows.
/// </summary>
public enum CloudClipTypeFilter
{
    /// <summary>
    /// Shows every upload type.
    /// </summary>
    All,
    Clips,
    Screenshots
}
