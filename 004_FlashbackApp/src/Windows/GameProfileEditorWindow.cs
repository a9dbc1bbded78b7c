using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Flashback.App.ViewModels;

using Flashback.Core.Models;
using Flashback.Infrastructure.Windows;

using Microsoft.Win32;

namespace Flashback.App.Windows;

public partial class GameProfileEditorWindow : Window
{
    private readonly GameProfileEditorViewModel _editor;

    private GameProfileEditorWindow(Window owner, GameProfileEditorViewModel editor)
    {
        InitializeComponent();

        // Set before the window is shown, so WindowStartupLocation="CenterOwner" has an owner to
        // center on.
        Owner = owner;

        //  Kept inside the work area, but never shorter than 420     
        MaxHeight = Math.Max(
            420d,
            Math.Min(
                MaxHeight,
                SystemParameters.WorkArea.Height - 24d));

        _editor = editor;

        DataContext = editor;

        Loaded += OnLoaded;
    }

    /// <summary>
    /// The profile to persist when the window returned true
    /// </summary>
    public GameRecordingProfile? Result { get; private set; }

    /// <summary>
    /// Shows the editor and returns the built profile on save, or null on cancellation
    /// </summary>
    public static GameRecordingProfile? Show(
        Window owner,
        GameProfileEditorViewModel editor)
    {
        ArgumentNullException.ThrowIfNull(editor);

        var window = new GameProfileEditorWindow(owner, editor);

        // Anything other than a true DialogResult, such as closing the window, counts as
        // cancellation and returns null even if Result was set.
        return window.ShowDialog() != true ? null : window.Result;
    }

    /// <summary>
    /// async void because it is an event handler; the exceptions the enumeration is expected to
    /// throw are caught below.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        //  Focus follows the state rather than being forced: an application already on file means the dialog opens on the profile's name, where renaming it is the common intention, whereas
        //  an empty one has nothing to name yet and should not have what the user types land in a textbox that was never asked for   

        if (_editor.HasExecutables)
        {
             NameBox.Focus();
             // Selected as a whole so that typing replaces the name rather than appending to it.
             NameBox.SelectAll();
        }
        else
        {
            ApplicationPicker.Focus();
        }
        
        
        //  Enumeration goes off the dispatcher because window titles are read one process at a time, and the list fills in place once the snapshot arrives       

        _editor.BeginLoadingApplications();

        IReadOnlyList<RunningApplication> running;

        try
        {
            // Only the UI thread touches the editor: the enumeration runs on a worker thread, and
            // the await comes back on the dispatcher.
            running = await Task.Run(
                RunningApplicationCatalog.GetWindowedApplications);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // A failed enumeration leaves an empty list, so the picker still leaves loading mode
            // and Browse still works.
            running = [];
        }

        //  The user may have closed the dialog while enumeration was running, and then the result has nowhere to go

        if (IsLoaded)
        {
            _editor.SetRunningApplications(running);
        }
    }

    private void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose the game's program file",
            Filter = "Programs (*.exe)|*.exe",
            CheckFileExists = true,
            Multiselect = false,
            
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        };

        if (FilePickers.Show(dialog, this) != true)
        {
            return;
        }

        RunningApplication described;

        try
        {
            // A path DescribeExecutable rejects with ArgumentException is dropped without a
            // message.
            described = RunningApplicationCatalog.DescribeExecutable(dialog.FileName);
        }
        catch (ArgumentException)
        {
            return;
        }

        _editor.AddApplication(described);
    }

    private void OnAddTypedClick(object sender, RoutedEventArgs e)
    {
        if (_editor.AddTypedExecutable())
        {
            // Focus goes back to the box only after a successful add, so another path can be typed
            // straight away.
            ExecutableBox.Focus();
        }
    }

    private void OnExecutableBoxKeyDown(object sender, KeyEventArgs e)
    {
        //  Enter in the textbox adds the typed path rather than leaving the box     

        if (e.Key != Key.Enter)
        {
            return;
        }

        // Handled so that Enter goes no further, which keeps OnWindowKeyDown and any default
        // button from seeing it.
        e.Handled = true;

        _editor.AddTypedExecutable();
    }

    private void OnRemoveExecutableClick(object sender, RoutedEventArgs e)
    {
        // Tag holds the executable string bound by the row's DataTemplate; any other sender is
        // ignored.
        if (sender is FrameworkElement { Tag: string executable })
        {
            _editor.RemoveExecutable(executable);
        }
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        GameRecordingProfile? profile = _editor.Build();
        
        //  Build returns null while the profile is not valid, so the window stays open        

        if (profile is null)
        {
            return;
        }

        Result = profile;

        // Setting DialogResult closes the dialog, and ShowDialog then returns true to Show.
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) =>  DialogResult = false;

    /// <summary>
    /// Escape cancels the dialog from anywhere in it.
    /// </summary>
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        e.Handled = true;

        DialogResult = false;
    }

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            // DragMove is only valid while the left button is down, and the window has no system
            // title bar to drag.
            DragMove();
        }
    }
}
