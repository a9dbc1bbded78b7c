using System.Windows;

namespace Flashback.App.Windows;

/// <summary>
/// Puts text on the clipboard. Another program holding the clipboard surfaces as an
/// ExternalException, which the callers retry.
/// </summary>
internal static class ClipboardText
{
    internal static void Set(string text) => Clipboard.SetDataObject(text, copy: true);
}
