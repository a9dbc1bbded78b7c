namespace Flashback.App.Windows;

/// <summary>Tells Windows Explorer an object changed.</summary>
internal interface IShellChangeNotifier
{
    /// <summary>
    /// Tells Explorer the item at path changed.
    /// </summary>
    void ItemChanged(string path);

    void IconsChanged();
}
