using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Automation.Peers;
using Flashback.Infrastructure.Logging;
using Microsoft.Win32;

namespace Flashback.App.Windows;

/// <summary>
/// Shows the collected support diagnostics, with a summary of what was replaced in them,
/// and lets the user copy the report, save it as a text file or open the data folder.
///
/// Takes its report rather than collecting one.
/// </summary>
public partial class SupportDiagnosticsWindow
{
    // Saved as UTF-8 without a byte-order mark.
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    private readonly Func<bool> _openDataFolder;

    // The shadow band drawn round the window, and the least height FitHeight shrinks it to.
    internal const double ShadowMargin = 18, MinimumFittedHeight = 360;

    private SupportDiagnosticsWindow(
        Window owner, SupportDiagnosticsReport report, Func<bool> openDataFolder)
    {
        InitializeComponent();

        // Set before FitHeight so the dialog centres on its owner once it is shown.
        Owner = owner;
        // The designed height shrinks to fit a small work area.
        Height = FitHeight(Height, SystemParameters.WorkArea.Height);

        _openDataFolder = openDataFolder;
        // An empty summary still gets a sentence, so the status area is never blank.
        SummaryText.Text = report.Summary.IsEmpty
            ? "No personal details were found in the logs."
            : "Replaced " + report.Summary.Describe() + ".";
        DiagnosticsTextBox.Text = report.Text;

        // Focused once the window has shown, so Ctrl+C copies and Escape closes without
        // the user having clicked anything first.
        Loaded += (_, _) => DiagnosticsTextBox.Focus();
    }

    /// <summary>
    /// Shows the report as a dialog owned by <paramref name="owner"/>.
    /// </summary>
    public static void Show(Window owner, SupportDiagnosticsReport report, Func<bool> openDataFolder)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(openDataFolder);

        new SupportDiagnosticsWindow(owner, report, openDataFolder).ShowDialog();
    }

    // The text as shown, which is what copying and saving both use.
    internal string SharedText => DiagnosticsTextBox.Text;

    // Pure: what this window's height should be, without a work area needing to be there.
    internal static double FitHeight(double requested, double workAreaHeight) =>
        Math.Min(requested, Math.Max(MinimumFittedHeight, workAreaHeight + 2 * ShadowMargin - 24));

    private void OnCopyClick(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            // The clipboard can be held by another process, which shows up as an
            // ExternalException.
            ClipboardText.Set(SharedText);
            SetStatus("Copied. Paste it into your support message.");
        }
        catch (ExternalException)
        {
            SetStatus("Windows did not allow copying right now. Try again, or save it as a file.");
        }
    }

    private void OnSaveClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save diagnostics for support",
            FileName = $"flashback-diagnostics-{DateTime.Now:yyyyMMdd-HHmm}.txt",
            DefaultExt = ".txt",
            Filter = "Text file (*.txt)|*.txt",
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        // Anything but true, including a cancel, leaves the status unchanged.
        if (FilePickers.Show(dialog, this) != true)
        {
            return;
        }

        try
        {
            File.WriteAllText(dialog.FileName, SharedText, Utf8);
            SetStatus("Saved " + Path.GetFileName(dialog.FileName) + ".");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            SetStatus("The file could not be saved there. Choose another folder.");
        }
    }

    private void OnOpenDataFolderClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // The callback reports failure by returning false rather than throwing.
        if (!_openDataFolder())
        {
            SetStatus("The Flashback data folder could not be opened.");
        }
    }

    private void OnCloseClick(object sender, System.Windows.RoutedEventArgs e) => Close();

    // Escape closes the window, as the Close button does.
    private void OnWindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            // Marked handled so the key does not reach the owner window after this one closes.
            e.Handled = true;
            Close();
        }
    }

    // The border this window draws itself with has no system title bar, so dragging is DragMove.
    private void OnTitleBarMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
        {
            // DragMove throws unless the left button is down, hence the check.
            DragMove();
        }
    }

    // Announced to screen readers as a live-region change of the status text.
    private void SetStatus(string message)
    {
        StatusText.Text = message;
        (UIElementAutomationPeer.FromElement(StatusText) ?? new FrameworkElementAutomationPeer(StatusText))
            .RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
