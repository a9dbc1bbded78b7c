using System.ComponentModel;
using System.Windows;
using Flashback.App.ViewModels;

namespace Flashback.App.Windows;

/// <summary>
/// Walks through deleting the Cloud account: what goes, typing the confirmation word, then the
/// outcome. The steps and every rule live in <see cref="DeleteAccountFlow"/>.
/// </summary>
public partial class DeleteAccountDialog : Window
{
    private readonly DeleteAccountFlow _flow;
    private readonly Func<Task> _exportAsync;

    private DeleteAccountDialog(Window? owner, DeleteAccountFlow flow, Func<Task> exportAsync)
    {
        InitializeComponent();
        Owner = owner;
        _flow = flow;
        _exportAsync = exportAsync;
        DataContext = flow;
        Loaded += async (_, _) => await _flow.LoadAsync();
    }

    /// <summary>Opens the walk-through over <paramref name="owner"/> and returns when it is closed.</summary>
    public static void Show(Window? owner, DeleteAccountFlow flow, Func<Task> exportAsync)
    {
        ArgumentNullException.ThrowIfNull(flow);
        ArgumentNullException.ThrowIfNull(exportAsync);
        new DeleteAccountDialog(owner, flow, exportAsync).ShowDialog();
    }

    // A running deletion can't be walked away from halfway; the window stays until it ends.
    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = _flow.IsRunning;
        base.OnClosing(e);
    }

    private async void OnRetryClick(object sender, RoutedEventArgs e) => await _flow.LoadAsync();

    private async void OnExportClick(object sender, RoutedEventArgs e) => await _exportAsync();

    private void OnContinueClick(object sender, RoutedEventArgs e) => _flow.Continue();

    private void OnBackClick(object sender, RoutedEventArgs e) => _flow.Back();

    private async void OnDeleteClick(object sender, RoutedEventArgs e) => await _flow.DeleteAsync();
}
