using System.Windows;
using Forms = System.Windows.Forms;

namespace Flashback.App.Windows;

/// <summary>Shows the open, save, folder and colour pickers.</summary>
internal static class FilePickers
{
    internal static bool? Show(Microsoft.Win32.CommonDialog dialog, Window? owner = null) =>
        owner is { IsLoaded: true } ? dialog.ShowDialog(owner) : dialog.ShowDialog();

    internal static Forms.DialogResult Show(Forms.CommonDialog dialog) => dialog.ShowDialog();
}
