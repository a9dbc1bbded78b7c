/*
 * Abstracts shortcut files behind one interface: enumerate them, test a path, and create, retarget
 * or delete one; creating and retargeting both carry an app user model id.
 */
namespace Flashback.App.Windows;

using System.Collections.Generic;

/// <summary>Reads, creates, and rewrites shortcuts.</summary>
internal interface IShortcutStore
{
    string StartMenuProgramsFolder { get; }

    IReadOnlyList<ShortcutEntry> FindAll();

    bool Exists(string path);

    void Retarget(
        ShortcutEntry shortcut,
        string target,
        string workingDirectory,
        string iconPath,
        string appUserModelId);

    void Delete(ShortcutEntry shortcut, string removeEmptyParentsBelow);

    void Create(string path, string target, string workingDirectory, string appUserModelId);
}
