namespace Flashback.App.Windows;


/// <summary>How the library opener closed, separating an explicit pick from handing the choice to the old picker.</summary>
public enum LibraryClipPickerOutcome
{
    Picked,
    /// <summary>
    /// Hands the choice to the file picker instead of a library pick.
    /// </summary>
    OpenFile,
    Canceled
}
