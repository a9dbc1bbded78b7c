namespace Flashback.App.Windows;


/// <summary>Reads, writes, and deletes the Windows uninstall entry.</summary>
internal interface IUninstallEntryStore
{
    /// <summary>
    /// Reads the uninstall entry for the given package id.
    /// </summary>
    UninstallEntry Read(string packageId);

    void Delete(string packageId);

    void Write(string packageId, UninstallEntry entry);
}
