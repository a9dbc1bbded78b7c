/*
 * Handles keyboard, mouse and button input for the main window's Library, Editor, Cloud, capture
 * and settings controls, and passes the work to the view model and helper types. OnPreviewKeyDown
 * is the single keyboard entry point. It tries, in order, insight cancellation, editor Space
 * playback, Cloud section shortcuts, search focus and Library multi-select keys, and calls base
 * handling only when none of them claims the key. In Library multi-select, _librarySelection holds
 * the selection. After a refresh the code prunes it, builds a plan that brings the ListBox's
 * SelectedItems into line, and updates counts, buttons and a live-region announcement;
 * _syncingLibrarySelection is raised around those programmatic changes. Focus is restored through
 * deferred dispatcher callbacks, and capture-changing actions check _captureMutation and pair
 * TryBeginCaptureMutation with EndCaptureMutation.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;
using Flashback.App.ViewModels;
using Flashback.App.Windows;
using Flashback.App.Services;
using ColorDialog = System.Windows.Forms.ColorDialog;
using Button = System.Windows.Controls.Button;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ContextMenuService = System.Windows.Controls.ContextMenuService;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using RadioButton = System.Windows.Controls.RadioButton;
using SelectionMode = System.Windows.Controls.SelectionMode;
using TextBox = System.Windows.Controls.TextBox;
using TextBoxBase = System.Windows.Controls.Primitives.TextBoxBase;
using UserControl = System.Windows.Controls.UserControl;

namespace Flashback.App;

public partial class MainWindow : Window
{
    private void OnLibraryCaptureMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The per-capture context menu is skipped while multi-select is active, while a capture
        // change blocks mutations, or when the click did not land on a menu button that carries a
        // ContextMenu.
        if (_librarySelection.IsActive
            || _captureMutation.IsUnavailable
            || CaptureCardMenu.FindMenuButton(
                LibraryClipList,
                e.OriginalSource as DependencyObject) is not { ContextMenu: { } contextMenu } contextSource)
        {
            return;
        }

        // Marking the event handled before opening keeps the routed right-click from reaching
        // other handlers.
        e.Handled = true;
        MenuToggle.OpenAtPointer(contextMenu, contextSource);
    }

    private void OnLibrarySearchKeyDown(object sender, KeyEventArgs e)
    {
        // CaptureCardMenu decides from the key, modifiers and current text whether this press
        // clears the search; in any other case the key is left for the TextBox.
        if (!CaptureCardMenu.ShouldClearSearch(e.Key, Keyboard.Modifiers, LibrarySearchBox.Text))
        {
            return;
        }

        e.Handled = true;
        // The search is cleared through the view model rather than the TextBox, so the filter and
        // the box stay in step.
        _viewModel.ClipSearchText = string.Empty;
    }

    private bool TryFocusLibrarySearch(KeyEventArgs e)
    {
        // The shortcut focuses search only on the Library page (tab index 1), while no insight is
        // running, and while the box can actually take focus; otherwise the key continues down the
        // chain.
        if (!CaptureCardMenu.IsSearchShortcut(e.Key, Keyboard.Modifiers)
            || _activeInsightCancellation is not null
            || PageTabs?.SelectedIndex != 1
            || !LibrarySearchBox.IsVisible
            || !LibrarySearchBox.IsEnabled)
        {
            return false;
        }

        e.Handled = true;
        LibrarySearchBox.Focus();
        // Selecting all the text lets the next keystroke replace the old query.
        LibrarySearchBox.SelectAll();
        return true;
    }

    /// <summary>
    /// Escape first cancels an in-flight insight; other keys go to the editor,
    /// Cloud, search and Library selection handlers in turn.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            var activeInsight = _activeInsightCancellation;
            // Escape cancels only an insight whose cancellation has not already been requested; a
            // second Escape falls through to the other handlers, for example to leave Library
            // selection mode.
            if (activeInsight is { IsCancellationRequested: false })
            {
                e.Handled = true;
                CancelActiveInsight();
                return;
            }
        }

        // Each Try handler returns true once it has claimed the key. An early return skips
        // base.OnPreviewKeyDown, so a claimed key gets no default window handling.
        if (TryHandleEditorPlaybackKey(e))
        {
            return;
        }

        // Cloud section navigation is handled before base.OnPreviewKeyDown.
        if (TryHandleCloudSectionKey(e) || TryFocusLibrarySearch(e))
        {
            return;
        }

        if (!TryHandleLibrarySelectionKey(e))
        {
            base.OnPreviewKeyDown(e);
        }
    }

    /// <summary>Space transport for the selected editor preview.</summary>
    private bool TryHandleEditorPlaybackKey(KeyEventArgs e)
    {
        // Space, with no modifiers, acts only on the Editor page (index 3). Focus must sit on a
        // surface where SpaceTogglesEditorPreview allows it, or on the montage list, and there
        // must be something to play. SpaceTogglesEditorPreview checks RadioButton and ComboBoxItem
        // before ButtonBase and ListBoxItem because they derive from those types.
        if (e.Key != Key.Space
            || Keyboard.Modifiers != ModifierKeys.None
            || PageTabs?.SelectedIndex != 3
            || (!SpaceTogglesEditorPreview(e.OriginalSource)
                && e.OriginalSource != MontageClipList)
            || (Editor.IsMontageMode ? Editor.Montage.SelectedClip is null : !Editor.CanPreview))
        {
            return false;
        }

        e.Handled = true;
        // Auto-repeat is swallowed without toggling, so holding Space does not flip playback on
        // and off.
        if (e.IsRepeat)
        {
            return true;
        }

        if (Editor.IsMontageMode)
        {
            OnMontagePlayPauseClick(this, new RoutedEventArgs());
        }
        else
        {
            OnEditorPlayPauseClick(this, new RoutedEventArgs());
        }

        return true;
    }

    /// <summary>
    /// Space toggles preview for a checked radio button, a selected item of a
    /// single-select list box and non-interactive surfaces. Other buttons, text,
    /// choice and menu controls keep their native keyboard contract.
    /// </summary>
    internal static bool SpaceTogglesEditorPreview(object? focused) =>
        focused switch
        {
            RadioButton radio => radio.IsChecked == true,
            ComboBoxItem => false,
            ListBoxItem item => item.IsSelected
                && ItemsControl.ItemsControlFromItemContainer(item) is ListBox { SelectionMode: SelectionMode.Single },
            ButtonBase or TextBoxBase or PasswordBox or Selector or MenuItem => false,
            _ => true
        };

    /// <summary>
    /// Cloud section key bindings:
    ///   Ctrl+1 → Feed, Ctrl+2 → My Clips, Ctrl+3 → Friends, Ctrl+4 → Account.
    /// Both the number row and the number pad work. Fires only on the Cloud page
    /// while signed in; Feed and Friends need social features.
    /// </summary>
    private bool TryHandleCloudSectionKey(KeyEventArgs e)
    {
        // Modifiers must equal Control exactly, so Ctrl+Shift+1 is ignored; the handler also needs
        // the Cloud nav checked and a signed-in session.
        if (CloudNav.IsChecked != true
            || !Cloud.IsSignedIn
            || Keyboard.Modifiers != ModifierKeys.Control)
        {
            return false;
        }

        // When social features are unavailable, Ctrl+1 and Ctrl+3 map to null. The key then stays
        // unhandled instead of jumping to a hidden section.
        CloudSocialSection? target = e.Key switch
        {
            Key.D1 or Key.NumPad1 when Cloud.Social.IsSocialAvailable => CloudSocialSection.Feed,
            Key.D2 or Key.NumPad2 => CloudSocialSection.MyClips,
            Key.D3 or Key.NumPad3 when Cloud.Social.IsSocialAvailable => CloudSocialSection.Friends,
            Key.D4 or Key.NumPad4 => CloudSocialSection.Account,
            _ => null
        };

        if (target is not { } section)
        {
            return false;
        }

        Cloud.Social.Section = section;
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// The index is built lazily from the current clip list and reused until
    /// OnLibraryClipsChangedForCloud drops it; the game name for each clip comes from the view
    /// model's resolver.
    /// </summary>
    private CloudLocalCopy? FindLocalCloudCopy(CloudClip cloudClip)
    {
        _cloudCopies ??= new CloudLocalCopyIndex(
            _viewModel.Clips,
            clip => _viewModel.ResolveCloudClipGame(clip)?.Name);

        return _cloudCopies.Find(cloudClip);
    }

    private void OnLibraryClipsChangedForCloud(
        object? sender,
        NotifyCollectionChangedEventArgs e)
    {
        // Every collection change invalidates the cached index, so the next lookup rebuilds it
        // from the current clips.
        _cloudCopies = null;
        // _cloudCopiesRefreshQueued merges a burst of collection changes into one queued callback.
        if (_cloudCopiesRefreshQueued || _disposed)
        {
            return;
        }

        _cloudCopiesRefreshQueued = true;
        // At Background priority the callback runs after the pending changes are processed, then
        // reassigns LocalClipResolver; the _disposed check skips the reassignment when the window
        // has gone.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            _cloudCopiesRefreshQueued = false;
            if (!_disposed)
            {
                Cloud.LocalClipResolver = FindLocalCloudCopy;
            }
        });
    }

    /// <summary>
    /// Keyboard helpers for Library multi-select: Escape exits the mode,
    /// Ctrl+A selects all shown captures and Delete removes the selection.
    /// </summary>
    private bool TryHandleLibrarySelectionKey(KeyEventArgs e)
    {
        // While a capture change is in progress, selection keys are not intercepted and reach the
        // base handling.
        if (_captureMutation.IsUnavailable)
        {
            return false;
        }

        if (!_librarySelection.IsActive || PageTabs?.SelectedIndex != 1)
        {
            return false;
        }

        switch (e.Key)
        {
            case Key.Escape:
                // One press exits only the transient mode; focus then falls back
                // to the Library.
                e.Handled = true;
                ExitLibrarySelectionMode(restoreFocus: true);
                return true;

            // HasFlag means Ctrl+Shift+A also selects all shown captures.
            case Key.A when Keyboard.Modifiers.HasFlag(ModifierKeys.Control):
                e.Handled = true;
                OnSelectAllShownCapturesClick(this, new RoutedEventArgs());
                return true;

            // With an empty selection, Delete is not handled here and falls through to base
            // handling.
            case Key.Delete when _librarySelection.Count > 0:
                _ = e.Handled = true;
                // The delete runs without being awaited so the key handler returns at once.
                _ = DeleteSelectedCapturesAsync();
                return true;
        }

        return false;
    }

    private void ReconcileLibrarySelectionAfterRefresh(int selectionCountAtRefreshStart)
    {
        if (_disposed || !_librarySelection.IsActive)
        {
            return;
        }

        // Taking the larger count covers a selection that shrank or grew while the refresh ran.
        // For example, with 3 selected at start and 0 after pruning, previousSelectionCount is 3,
        // which triggers the exit.
        var previousSelectionCount = Math.Max(
            selectionCountAtRefreshStart,
            _librarySelection.Count);

        // Missing files drop out of the selection silently; the mode exits when
        // nothing is shown or the last selected capture disappeared.
        _librarySelection.Prune(_viewModel.Clips);
        // The selection is pruned against all clips, but the exit test uses the filtered count, so
        // an empty filtered view also ends the mode.
        if (ShouldExitLibrarySelectionAfterRefresh(
            _viewModel.FilteredClips.Count,
            previousSelectionCount,
            _librarySelection.Count))
        {
            ExitLibrarySelectionMode(restoreFocus: true);
            return;
        }

        SynchronizeLibraryListSelection();
        UpdateLibrarySelectionPresentation();
    }

    /// <summary>
    /// Examples: (0, 2, 2) exits because nothing is shown; (5, 2, 0) exits because the last
    /// selected capture vanished; (5, 0, 0) stays, because the mode was entered with nothing
    /// selected yet.
    /// </summary>
    internal static bool ShouldExitLibrarySelectionAfterRefresh(
        int filteredClipCount,
        int previousSelectionCount,
        int currentSelectionCount) =>
        filteredClipCount == 0
        || (previousSelectionCount > 0 && currentSelectionCount == 0);

    private void SynchronizeLibraryListSelection()
    {
        // The list can be null before the XAML content is in place, and then there is nothing to
        // sync.
        if (LibraryClipList is null)
        {
            return;
        }

        // The desired set is resolved against the filtered clips only, so captures that are
        // selected but hidden are never pushed into the ListBox.
        var desiredSelection = _librarySelection.Resolve(_viewModel.FilteredClips);
        var currentSelection = LibraryClipList.SelectedItems.OfType<ClipItem>();
        var plan = BuildLibrarySelectionSynchronizationPlan(
            _viewModel.FilteredClips,
            desiredSelection,
            currentSelection);

        // The flag marks the SelectedItems changes below as programmatic. The finally resets it
        // even on the early SelectAll and UnselectAll returns.
        _syncingLibrarySelection = true;
        try
        {
            // WPF SelectAll/UnselectAll are the multiple-selection equivalents
            // of Ctrl+A/Escape.
            if (plan.SelectAll)
            {
                LibraryClipList.SelectAll();
                return;
            }

            if (plan.ClearAll)
            {
                LibraryClipList.UnselectAll();
                return;
            }

            // Removals run before additions, so a stale instance with the same path leaves before
            // its replacement is added.
            foreach (var clip in plan.Remove)
            {
                LibraryClipList.SelectedItems.Remove(clip);
            }

            foreach (var clip in plan.Add)
            {
                LibraryClipList.SelectedItems.Add(clip);
            }
        }
        finally
        {
            _syncingLibrarySelection = false;
        }
    }

    /// <summary>
    /// Returns the smallest change that makes the ListBox match the desired selection. It uses one
    /// bulk SelectAll or ClearAll when possible, and otherwise per-item Remove and Add lists.
    /// </summary>
    internal static LibrarySelectionSynchronizationPlan BuildLibrarySelectionSynchronizationPlan(
        IEnumerable<ClipItem> shownClips,
        IEnumerable<ClipItem> desiredSelection,
        IEnumerable<ClipItem> currentSelection)
    {
        ArgumentNullException.ThrowIfNull(shownClips);
        ArgumentNullException.ThrowIfNull(desiredSelection);
        ArgumentNullException.ThrowIfNull(currentSelection);

        // Paths are compared after canonicalisation, ignoring case. Clips that are null or have
        // unusable paths are skipped, and TryAdd keeps the first clip seen for each path.
        var shownByPath = new Dictionary<string, ClipItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var clip in shownClips)
        {
            if (clip is not null && TryGetCanonicalFilePath(clip.FilePath, out var path))
            {
                shownByPath.TryAdd(path, clip);
            }
        }

        var desiredByPath = new Dictionary<string, ClipItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var clip in desiredSelection)
        {
            if (clip is not null && TryGetCanonicalFilePath(clip.FilePath, out var path))
            {
                desiredByPath.TryAdd(path, clip);
            }
        }

        // Canonical path equality is authoritative. When every shown capture is
        // selected with the same ClipItem instance, select all in one step.
        if (shownByPath.Count > 0
            && desiredByPath.Count == shownByPath.Count
            && shownByPath.All(pair =>
                desiredByPath.TryGetValue(pair.Key, out var desired)
                && ReferenceEquals(pair.Value, desired)))
        {
            return new LibrarySelectionSynchronizationPlan(
                SelectAll: true,
                ClearAll: false,
                Remove: [],
                Add: []);
        }

        // An empty desired set clears everything, whatever the current selection holds.
        if (desiredByPath.Count == 0)
        {
            return new LibrarySelectionSynchronizationPlan(
                SelectAll: false,
                ClearAll: true,
                Remove: [],
                Add: []);
        }

        // Current items are tracked by reference, so Add below only skips instances that are
        // already selected.
        var currentReferences = new HashSet<ClipItem>(ReferenceEqualityComparer.Instance);
        var remove = new List<ClipItem>();
        foreach (var clip in currentSelection)
        {
            if (clip is null)
            {
                continue;
            }

            _ = currentReferences.Add(clip);
            // A current item is removed if its path is unusable, not desired, or desired under a
            // different instance. Example: shown A, B, C; desired A, C; current A, B gives Remove
            // [B] and Add [C].
            if (!TryGetCanonicalFilePath(clip.FilePath, out var cleanPath)
                || !desiredByPath.TryGetValue(cleanPath, out var desired)
                || !ReferenceEquals(clip, desired))
            {
                remove.Add(clip);
            }
        }

        var add = desiredByPath.Values
            .Where(clip => currentReferences.Contains(clip) is false)
            .ToArray();
        return new LibrarySelectionSynchronizationPlan(
            SelectAll: false,
            ClearAll: false,
            Remove: remove,
            Add: add);
    }

    private void UpdateLibrarySelectionPresentation()
    {
        // Counts and total size come from all clips, not just the filtered ones, so selected
        // captures hidden by a filter still count.
        var selectedClips = _librarySelection.Resolve(_viewModel.Clips);
        _viewModel.SetLibrarySelectionState(
            _librarySelection.IsActive,
            selectedClips.Count,
            SaturatingCaptureSizeSum(selectedClips));

        if (LibraryDeleteSelectedButton is not null)
        {
            // Delete and Clear need at least one selected capture and no capture change in
            // progress.
            LibraryDeleteSelectedButton.IsEnabled = selectedClips.Count > 0 && !_captureMutation.IsUnavailable;
        }

        if (LibraryClearSelectionButton is not null)
        {
            LibraryClearSelectionButton.IsEnabled = selectedClips.Count > 0 && !_captureMutation.IsUnavailable;
        }

        if (LibraryMakeMontageButton is not null)
        {
            // Enablement follows the same hand-off rules as a direct open.
            LibraryMakeMontageButton.IsEnabled = MontageViewModel
                .PlanLibraryHandOff(selectedClips).HasEnoughVideos
                && !_captureMutation.IsUnavailable;
        }

        // Announce the already-visible status area without moving focus.
        if (!IsLoaded
            || LibrarySelectionAnnouncement is null
            || !LibrarySelectionAnnouncement.IsVisible)
        {
            return;
        }

        // The announcement is raised later at Background priority, after the bindings updated
        // above have rendered. The callback checks disposal and visibility again because either
        // can change before it runs.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (_disposed
                || LibrarySelectionAnnouncement is null
                || !LibrarySelectionAnnouncement.IsVisible)
            {
                return;
            }

            // If the element has no automation peer yet, a new FrameworkElementAutomationPeer is
            // created so the live-region event can still be raised.
            var peer = UIElementAutomationPeer.FromElement(LibrarySelectionAnnouncement)
                ?? new FrameworkElementAutomationPeer(LibrarySelectionAnnouncement);
            peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        });
    }

    private void ExitLibrarySelectionMode(bool restoreFocus)
    {
        if (!_librarySelection.IsActive)
        {
            return;
        }

        // The selection model is cancelled first. The list is then cleared and put back into
        // Single mode under the sync flag, so these changes are not treated as user picks.
        _librarySelection.Cancel();
        _syncingLibrarySelection = true;
        try
        {
            if (LibraryClipList is not null)
            {
                LibraryClipList.UnselectAll();
                LibraryClipList.SelectionMode = SelectionMode.Single;
            }
        }
        finally
        {
            _syncingLibrarySelection = false;
        }

        // The view model is reset to inactive with zero count and zero size, without resolving any
        // clips.
        _viewModel.SetLibrarySelectionState(false, 0, 0);
        if (restoreFocus)
        {
            RequestLibraryFocusFallback();
        }
    }

    private void RequestLibraryFocusFallback(bool preferSearchOrFirstCapture = false)
    {
        if (_disposed)
        {
            return;
        }

        _pendingLibraryFocusFallback = true;
        // The preference is OR-combined, so a content-focus request is not lost to a plain request
        // made before the fallback runs.
        _preferLibraryContentFocusFallback |= preferSearchOrFirstCapture;
        TryScheduleLibraryFocusFallback();
    }

    private void TryScheduleLibraryFocusFallback()
    {
        // While a capture change, a pending close or a disabled surface blocks focus, the request
        // stays pending; a later call to this method can then carry it out.
        if (!_pendingLibraryFocusFallback
            || _disposed
            || _captureMutation.IsUnavailable
            || _pendingCloseAfterCaptureMutation
            || !MainInteractiveSurface.IsEnabled)
        {
            return;
        }

        // Both flags are consumed before dispatching, so the request runs once.
        _pendingLibraryFocusFallback = false;
        var preferLibraryContent = _preferLibraryContentFocusFallback;
        _preferLibraryContentFocusFallback = false;
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            // At Input priority the callback runs after layout, and it does nothing if the user
            // has left the Library page in the meantime.
            if (_disposed || PageTabs?.SelectedIndex != 1)
            {
                return;
            }

            // Candidates are tried in priority order. Selection mode puts its own action buttons
            // first, and content preference goes straight to search, then the list, then the
            // heading.
            var candidates = preferLibraryContent
                ? new FrameworkElement[] { LibrarySearchBox, LibraryClipList, LibraryHeading }
                : _librarySelection.IsActive
                    ? new FrameworkElement[]
                    {
                        LibraryDeleteSelectedButton,
                        LibraryClearSelectionButton,
                        LibraryCancelSelectionButton,
                        LibraryClipList,
                        LibraryClearFiltersButton,
                        LibrarySelectButton,
                        LibraryOpenFolderButton,
                        LibraryEmptyOpenFolderButton,
                        LibraryErrorOpenFolderButton,
                        LibrarySearchBox,
                        LibraryHeading
                    }
                    : new FrameworkElement[]
                    {
                        LibraryClearFiltersButton,
                        LibrarySelectButton,
                        LibraryOpenFolderButton,
                        LibraryEmptyOpenFolderButton,
                        LibraryErrorOpenFolderButton,
                        LibrarySearchBox,
                        LibraryHeading
                    };

            foreach (var candidate in candidates)
            {
                if (candidate is { IsVisible: true, IsEnabled: true, Focusable: true })
                {
                    candidate.Focus();
                    // Focus() covers logical focus and Keyboard.Focus moves keyboard focus; the
                    // first element that is visible, enabled and focusable wins.
                    _ = Keyboard.Focus(candidate);
                    return;
                }
            }
        });
    }

    private void OnNavigateButtonClick(object sender, RoutedEventArgs e)
    {
        // Navigation buttons store the page index as a string Tag. Tags that are not numbers are
        // ignored.
        if (sender is Button { Tag: string tag }
            && int.TryParse(tag, out var index))
        {
            ShowPage(index);
        }
    }

    /// <summary>
    /// Selecting a page is done by checking its nav radio button; indices outside 0–5 do nothing.
    /// </summary>
    internal void ShowPage(int index)
    {
        switch (index)
        {
            case 0: CaptureNav.IsChecked = true; break;
            case 1: LibraryNav.IsChecked = true; break;
            case 2: CloudNav.IsChecked = true; break;
            case 3: EditorNav.IsChecked = true; break;
            case 4: OverlaysNav.IsChecked = true; break;
            case 5: PreferencesNav.IsChecked = true; break;
        }
    }

    private void OnThemeSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The theme changes only when the selected value is an AppTheme.
        if (sender is ListBox { SelectedValue: AppTheme theme })
        {
            ThemeManager.Apply(theme);
        }
    }

    private void OnChooseWindowOutlineColorClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The stored outline color string seeds the dialog, and its alpha is dropped because
            // the dialog only takes RGB.
            var initial = (Color)ColorConverter.ConvertFromString(_viewModel.WindowOutlineColor);
            using var dialog = new ColorDialog
            {
                AllowFullOpen = true,
                AnyColor = true,
                FullOpen = true,
                SolidColorOnly = true,
                Color = System.Drawing.Color.FromArgb(initial.R, initial.G, initial.B),
                CustomColors =
                [
                    0x00FFFFFF, 0x00FFE854, 0x00FF8B66, 0x00FF5CA4,
                    0x009A5CFF, 0x004C8AFF, 0x0078FF7D, 0x005C5CFF
                ]
            };
            // FilePickers.Show opens the Windows Forms dialog, and only an OK result changes the
            // setting.
            if (FilePickers.Show(dialog) == System.Windows.Forms.DialogResult.OK)
            {
                // The color is saved as opaque #FFRRGGBB. For example, R=255, G=128, B=0 becomes
                // "#FFFF8000".
                _viewModel.WindowOutlineColorChoice =
                    $"#FF{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // Only InvalidOperationException and ArgumentException are reported here; any other
            // exception propagates.
            ShowActionError("The color picker could not be opened.", ex);
        }
    }

    private async void OnSaveReplayClick(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanSaveReplay)
        {
            return;
        }

        var saveResult = await KeepKeyboardFocusAsync<ReplaySaveResult>(
            sender,
            PressedFromKeyboard(),
            _viewModel.SaveReplayAsync);
        // On success, App.DescribeSavedReplay builds the tray text, and the saved file path goes
        // with the notification.
        if (saveResult?.Success == true && saveResult.Clip is { } savedClip)
        {
            var (title, message) = App.DescribeSavedReplay(saveResult, savedClip);
            ShowTrayInformation(title, message, savedClip.FilePath);
        }
        else if (!saveResult.Success)
        {
            // A failed save shows the result's message with no file path.
            ShowTrayInformation("Replay could not be saved", saveResult.Message, null);
        }
    }

    private async void OnSaveScreenshotClick(object sender, RoutedEventArgs e)
    {
        await KeepKeyboardFocusAsync(
            sender,
            PressedFromKeyboard(),
            SaveScreenshotFromShortcutAsync);
    }

    private async void OnToggleRecorderClick(object sender, RoutedEventArgs e)
    {
        await KeepKeyboardFocusAsync(
            sender,
            PressedFromKeyboard(),
            _viewModel.ToggleRecorderAsync);
    }

    /// <summary>
    /// A click counts as keyboard-driven when the last input device was the keyboard, for example
    /// Space or Enter on a focused button.
    /// </summary>
    internal static bool PressedFromKeyboard() =>
        InputManager.Current.MostRecentInputDevice is KeyboardDevice;

    internal static async Task KeepKeyboardFocusAsync(
        object sender,
        bool fromKeyboard,
        Func<Task> action)
    {
        // Wraps the void action as one that returns true, so both overloads share the
        // focus-restoring logic below.
        await KeepKeyboardFocusAsync(
            sender,
            fromKeyboard,
            async () =>
            {
                await action();
                return true;
            });
    }

    internal static async Task<T?> KeepKeyboardFocusAsync<T>(
        object sender,
        bool fromKeyboard,
        Func<Task<T?>> action)
    {
        var control = sender as UIElement;
        // Focus is recorded before the action runs, and only for keyboard presses; a mouse click
        // never pulls focus back.
        var hadFocus = fromKeyboard && control?.IsKeyboardFocusWithin == true;

        try
        {
            return await action();
        }
        finally
        {
            // The finally restores focus even when the action throws.
            if (hadFocus
                && ShouldReturnKeyboardFocus(control, Keyboard.FocusedElement))
            {
                control!.Focus();
            }
        }
    }

    internal static bool ShouldReturnKeyboardFocus(UIElement? control, IInputElement? focused)
    {
        // Focus is returned only to a control that can take it, does not already hold it, and sits
        // in the active window.
        if (control is not { IsEnabled: true, IsVisible: true, Focusable: true }
            || control.IsKeyboardFocusWithin
            || Window.GetWindow(control) is not { IsActive: true })
        {
            return false;
        }

        // Focus is reclaimed only when it went nowhere or moved to an ancestor of the control,
        // such as the window. Focus taken by an unrelated element, for example a dialog field, is
        // left alone.
        return focused is null
            || (focused is Visual focusedVisual
                && ((Visual)control).IsDescendantOf(focusedVisual));
    }

    private void OnApplyCustomReplayLengthClick(object sender, RoutedEventArgs e)
    {
        _viewModel.ApplyCustomReplayLength();
    }

    private void OnAudioDeviceDropDownOpened(object? sender, EventArgs e)
    {
        // The device list is refreshed each time the drop-down opens, so devices added since the
        // last look appear.
        _viewModel.RefreshAudioDevices();
    }

    private void OnDisplayDropDownOpened(object? sender, EventArgs e)
    {
        // Displays are likewise refreshed whenever their drop-down opens.
        _viewModel.RefreshDisplays();
    }

    private void OnAudioExclusionToggleClick(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Primitives.ToggleButton { Tag: string tag } toggle)
        {
            return;
        }

        var checkedState = toggle.IsChecked == true;
        // The toggle's Tag picks which app's audio to leave out; unknown tags change nothing.
        switch (tag)
        {
            case "Discord":
                _viewModel.LeaveOutDiscordAudio = checkedState;
                break;

            case "Spotify":
                _viewModel.LeaveOutSpotifyAudio = checkedState;
                break;

            case "Browser":
                _viewModel.LeaveOutBrowserAudio = checkedState;
                break;
        }
    }

    private async Task SaveScreenshotFromShortcutAsync()
    {
        var result = await _viewModel.SaveScreenshotAsync();
        if (result.Success)
        {
            // The tray text names the game, or "Desktop" when there is none, plus just the file
            // name; the full path goes with the notification.
            ShowTrayInformation(
                "Screenshot saved",
                $"{result.GameName ?? "Desktop"} · {Path.GetFileName(result.FilePath)}",
                result.FilePath);
        }
        else
        {
            ShowTrayInformation("Screenshot could not be saved", result.Message, null);
        }
    }

    private async void OnApplySettingsClick(object sender, RoutedEventArgs e)
    {
        // Settings are applied through the shared helper, which reads the values from the
        // interface.
        await ApplySettingsFromInterfaceAsync();
    }

    private async void OnApplyOverlayClick(object sender, RoutedEventArgs e)
    {
        // Two separate guards give different messages: one for a capture change already running,
        // one for a failed attempt to start a new mutation.
        if (_captureMutation.IsUnavailable)
        {
            ShowActionError("Wait for the current capture change to finish before applying the overlay.", null);
            return;
        }

        if (!TryBeginCaptureMutation())
        {
            ShowActionError("Wait for the current Flashback action to finish before applying the overlay.", null);
            return;
        }

        try
        {
            var result = await _viewModel.ApplyOverlaySettingsAsync();
            // The error dialog is suppressed when an exit is pending after the capture change. Its
            // title and next step depend on whether the settings were saved before the failure.
            if (!result.Succeeded && !IsCaptureMutationExitPending)
            {
                FlashbackDialog.Show(
                    this,
                    result.SettingsSaved ? "Overlay saved — replay needs attention" : "Overlay was not saved",
                    result.Message ?? "Flashback could not finish applying the overlay.",
                    result.SettingsSaved
                        ? "Start the replay buffer again from the Replay page."
                        : "Your previous overlay remains active.",
                    "Close",
                    tone: FlashbackDialogTone.Error);
            }
        }
        finally
        {
            // Every successful TryBeginCaptureMutation is paired with this call, even when
            // applying the overlay throws.
            EndCaptureMutation();
        }
    }
}
