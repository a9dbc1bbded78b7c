using System.Runtime.InteropServices;

namespace Flashback.App.Windows;

// No public WPF property sets a window's AppUserModelID, so an unpackaged WPF app otherwise
// takes the identity Windows infers from its executable. This sets one explicit identity
// for the whole process, so the taskbar names and groups its windows as one app.
internal static class TaskbarIdentity
{
    internal const string AppUserModelId = "velopack.Flashback.Desktop";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    internal static void Apply()
    {
        // Has to run before any window is shown for the taskbar to group them under this identity.
        var hr = SetCurrentProcessExplicitAppUserModelID(AppUserModelId);

        // Throw rather than return: callers can only succeed or defer, never decide whether
        // taskbar correctness outranks the exception.
        if (hr < 0)
        {
            // A negative HRESULT means failure; it is turned into the matching exception type.
            Marshal.ThrowExceptionForHR(hr);
        }
    }
}
