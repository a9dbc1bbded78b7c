/*
 * Pairs a folder path and its label with a flag for searching its subfolders.
 */
namespace Flashback.App.Windows
{
    internal sealed record ShortcutFolder(string Label, string Path, bool Recursive);
}
