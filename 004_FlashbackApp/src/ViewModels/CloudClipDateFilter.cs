namespace Flashback.App.ViewModels;

/// <summary>
/// The time range a cloud grid narrows to.
/// </summary>
public enum CloudClipDateFilter
{
    /// <summary>
    /// Shows clips from any date.
    /// </summary>
    AnyTime,
    Last7Days,
    Last30Days,
    ThisYear
}
