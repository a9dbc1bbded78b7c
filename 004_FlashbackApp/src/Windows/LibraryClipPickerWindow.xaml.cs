using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Flashback.App.ViewModels;
using Flashback.Core.Models;

namespace Flashback.App.Windows;

/// <summary>
/// Picks videos from the Library for the editor (one) or the montage (several, in the order
/// picked). A pick is only handed back once every picked file is still there; the person can
/// also ask for the file picker instead.
/// </summary>
public partial class LibraryClipPickerWindow : Window
{
    private readonly LibraryClipPickerViewModel _picker;
    private LibraryClipPickerOutcome _outcome = LibraryClipPickerOutcome.Canceled;
    private IReadOnlyList<ClipItem> _selected = [];

    private LibraryClipPickerWindow(Window owner, LibraryClipPickerViewModel picker, string title, string message)
    {
        InitializeComponent();
        Owner = owner;
        _picker = picker;
        DataContext = picker;
        Title = title;
        HeadingText.Text = title;
        MessageText.Text = message;
        Loaded += (_, _) => SearchBox.Focus();
    }

    /// <summary>
    /// Shows the picker as a dialog of <paramref name="owner"/>. <paramref name="selected"/> holds
    /// the picked clips, in the order picked, when the outcome is <see cref="LibraryClipPickerOutcome.Picked"/>.
    /// </summary>
    public static LibraryClipPickerOutcome Show(
        Window owner,
        LibraryClipPickerViewModel picker,
        string title,
        string message,
        out IReadOnlyList<ClipItem> selected)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(picker);
        var window = new LibraryClipPickerWindow(owner, picker, title, message);
        window.ShowDialog();
        selected = window._selected;
        return window._outcome;
    }

    private void Confirm()
    {
        if (!_picker.TryConfirm(File.Exists, out var clips))
        {
            // A picked file went missing: the list says so and stays open.
            return;
        }

        _selected = clips;
        _outcome = LibraryClipPickerOutcome.Picked;
        DialogResult = true;
    }

    private void OnConfirmClick(object sender, RoutedEventArgs e) => Confirm();

    private void OnOpenFileClick(object sender, RoutedEventArgs e)
    {
        _outcome = LibraryClipPickerOutcome.OpenFile;
        DialogResult = false;
    }

    private void OnClearFiltersClick(object sender, RoutedEventArgs e) => _picker.ClearFilters();

    /// <summary>With one clip to pick, a double-click opens it right away.</summary>
    private void OnItemDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (!_picker.AllowMultiple && sender is ListBoxItem { DataContext: LibraryClipPickerItem item })
        {
            _picker.Select(item);
            Confirm();
            e.Handled = true;
        }
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+F goes back to the search box from anywhere in the list.
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
    }
}
