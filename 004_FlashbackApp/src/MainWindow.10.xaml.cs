/*
 * Declares enums and Win32-shaped structs nested in MainWindow, plus a helper that applies the
 * recording storage cap to the clip library. The helper returns a failure as an exception value
 * rather than throwing it, so the caller decides how to report it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Flashback.Core.Models;
using Flashback.Core.Services;
using Flashback.Infrastructure.Persistence;
using Flashback.App.Windows;
using FormsApp = System.Windows.Forms.Application;
using FormsMessageBox = System.Windows.Forms.MessageBox;
using FormsScreen = System.Windows.Forms.Screen;
using FormsSelectionMode = System.Windows.Forms.SelectionMode;
using FormsSmoothingMode = System.Drawing.Drawing2D.SmoothingMode;
using FormsToolStripManager = System.Windows.Forms.ToolStripManager;

namespace Flashback.App;

public partial class MainWindow : Window
{
    public enum LibraryBatchDeletionKind
    {
        Selected,
        AllClips,
        AllScreenshots
    }

    public enum RemovedEditorSourceAction
    {
        Ignore,
        Defer,
        Clear
    }

    /// <summary>
    /// Sequential layout and field order follow the Win32 MONITORINFO structure, and NativeRect
    /// follows RECT, so both can be marshaled to native code as they are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MonitorInfo
    {
        public int Size;
        public NativeRect MonitorArea;
        public NativeRect WorkArea;
        public uint Flags;
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    internal enum MontageListKeyAction
    {
        None,
        MoveUp,
        MoveDown,
        Remove
    }

}

internal static class StorageLimitCoordinator
{
    /// <summary>
    /// Returns null when storage is unlimited or the limit was applied, and otherwise the exception
    /// that stopped it; null arguments still throw, because those checks run before the try.
    /// </summary>
    internal static async Task<System.Exception?> TryEnforceAsync(IClipLibrary library, RecordingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.UnlimitedStorage)
        {
            return null;
        }

        try
        {
            // Converts gigabytes to bytes in binary units, so 50 becomes 53,687,091,200; checked
            // turns an overflow into an OverflowException, which the catch below returns.
            var limitBytes = checked(settings.StorageLimitGb * 1024L * 1024L * 1024L);
            await library.EnforceStorageLimitAsync(limitBytes, CancellationToken.None).ConfigureAwait(false);
            return null;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return exception;
        }
    }
}
