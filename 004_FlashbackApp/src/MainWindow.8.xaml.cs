/*
 * Handles the main window's chrome, responsive page layout, settings-section navigation and close
 * handling, all driven by WPF events on the UI thread. Size changes go through
 * ApplyResponsiveLayouts into per-page updaters. Each updater caches its last decision in a field
 * and regrids only when a width or height threshold flips it. Work-area maximize is tracked by
 * _workAreaMaximized and _restoreBoundsBeforeMaximize, with the native fit deferred through the
 * dispatcher and guarded against reentry by _fittingMaximizedWindow. Settings navigation and the
 * scroll-spy share _settingsSectionScrolling so a programmatic jump is not overridden, and
 * OnClosing chooses between deferring, hiding to the tray, quitting or disposing.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Threading;
using Flashback.App.Services;
using Flashback.App.ViewModels;
using Flashback.Core;
using Forms = System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;

namespace Flashback.App;

public partial class MainWindow : Window
{
    private void OnWindowOutlinePropertyChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty PropertyName means every property may have changed, so the frame is
        // reapplied then as well as for the two outline settings.
        if (e.PropertyName is null or "" or nameof(SettingsViewModel.WindowOutlineEnabled)
            or nameof(SettingsViewModel.WindowOutlineDisplayColor))
        {
            ApplyWindowFrame();
        }
    }

    /// <summary>
    /// The mask is fully opaque from the left edge to 92% of the width, then fades to transparent
    /// at the right edge. Freezing makes the brush immutable so one instance can be shared by every
    /// poster row.
    /// </summary>
    private static LinearGradientBrush CreatePosterOverflowMask()
    {
        LinearGradientBrush mask = new()
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0)
        };
        mask.GradientStops.Add(new GradientStop(Colors.Black, 0));
        mask.GradientStops.Add(new GradientStop(Colors.Black, 0.92));
        mask.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
        mask.Freeze();
        return mask;
    }

    internal static bool ShouldFadePosterRow(double horizontalOffset, double scrollableWidth)
    {
        // The row fades while more than one unit of content remains to the right; the tolerance
        // absorbs fractional offsets. For example, width 400 and offset 399.5 leave 0.5, so there
        // is no fade; a row that does not overflow has width 0 and offset 0 and never fades.
        return scrollableWidth - horizontalOffset > 1;
    }

    private void OnLibraryPosterScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // ScrollChanged bubbles, so comparing OriginalSource with the sender ignores events raised
        // by nested scroll viewers.
        if (sender is ScrollViewer viewer && ReferenceEquals(e.OriginalSource, viewer))
        {
            viewer.OpacityMask = ShouldFadePosterRow(viewer.HorizontalOffset, viewer.ScrollableWidth)
                ? PosterOverflowMask
                : null;
        }
    }

    private void OnGamePosterClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: GamePoster poster })
        {
            // The clicked poster's Name becomes the library game filter; senders without a
            // GamePoster tag are ignored.
            _viewModel.SelectedGameFilter = poster.Name;
        }
    }

    private TextBlock? FindSettingsSectionHeading(string name)
    {
        if (SettingsContentGrid is null)
        {
            return null;
        }

        // The match ignores case, and when several headings share a text the first one in
        // depth-first order wins.
        return FindHeadings(SettingsContentGrid)
            .FirstOrDefault(heading => string.Equals(
                heading.Text,
                name,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Walks the visual tree lazily and depth first, yielding TextBlocks whose Style is the same
    /// instance as the "Eyebrow" resource. It recurses into every child, including matched
    /// headings, and only finds elements that already exist in the visual tree.
    /// </summary>
    private IEnumerable<TextBlock> FindHeadings(DependencyObject root)
    {
        int childCount = VisualTreeHelper.GetChildrenCount(root);
        for (int index = 0; index < childCount; index++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, index);
            if (child is TextBlock { Style: { } style } heading
                && ReferenceEquals(
                    style,
                    FindResource("Eyebrow")))
            {
                yield return heading;
            }

            foreach (TextBlock nested in FindHeadings(child))
            {
                yield return nested;
            }
        }
    }

    private void OnSettingsSectionClick(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton { Tag: string name } navigationButton
            || SettingsScrollViewer is null
            || FindSettingsSectionHeading(name) is not { } heading)
        {
            return;
        }

        // The heading's Y relative to the viewer's top, added to the current offset, gives its
        // content position; 24 is kept above it and the result is clamped at 0. For example,
        // offset 300 and heading Y 150 scroll to 426.
        double headerOffset = heading.TransformToAncestor(SettingsScrollViewer)
            .Transform(new Point(0, 0)).Y;
        // This flag makes OnSettingsScrollChanged ignore the scroll events caused by this jump, so
        // the clicked button stays checked even if another heading lands in the top band. The flag
        // is cleared at ContextIdle, after those layout passes have run.
        _settingsSectionScrolling = true;
        SettingsScrollViewer.ScrollToVerticalOffset(
            Math.Max(0, SettingsScrollViewer.VerticalOffset + headerOffset - 24));
        navigationButton.IsChecked = true;
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle,
            new Func<bool>(() => _settingsSectionScrolling = false));
    }

    private void OnSettingsScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Events where neither the offset nor the viewport height changed are skipped, for example
        // changes only to the extent.
        if (_settingsSectionScrolling || SettingsScrollViewer is null || SettingsSectionList is null
            || (e.VerticalChange == 0 && e.ViewportHeightChange == 0))
        {
            return;
        }

        // Scroll-spy: of the headings at or above 80 units below the viewport top, the lowest one
        // wins. Headings already scrolled past have negative offsets and still qualify. For
        // example, offsets -300, 40 and 200 select the heading at 40. Each button triggers a full
        // tree walk, so the cost grows with buttons times tree size.
        RadioButton? current = null;
        double currentOffset = double.NegativeInfinity;
        foreach (RadioButton button in SettingsSectionList.Children.OfType<RadioButton>())
        {
            if (button.Tag is not string name || FindSettingsSectionHeading(name) is not { } heading)
            {
                continue;
            }

            double offset = heading.TransformToAncestor(SettingsScrollViewer)
                .Transform(new Point(0, 0)).Y;
            if (offset <= 80 && offset > currentOffset)
            {
                currentOffset = offset;
                current = button;
            }
        }

        // When no heading has reached the band, such as at the very top, the first navigation
        // button is checked.
        current ??= SettingsSectionList.Children.OfType<RadioButton>().FirstOrDefault();
        if (current is not null)
        {
            current.IsChecked = true;
        }
    }

    private void OnLibraryViewModeChanging(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only view-mode changes reset the scroll; the first ScrollViewer found inside the clip
        // list is moved back to the top.
        if (e.PropertyName != nameof(SettingsViewModel.LibraryViewMode)
            || LibraryClipList is null)
        {
            return;
        }

        FindDescendant<ScrollViewer>(LibraryClipList)?.ScrollToVerticalOffset(0);
    }

    /// <summary>
    /// Preorder depth-first search that skips the root itself, returns the first match and returns
    /// null when nothing matches.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, index);
            if (child is T match)
            {
                return match;
            }

            T? nested = FindDescendant<T>(child);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }

    private void UpdateReplayBackdropPlayback()
    {
        if (ReplayBackdrop is null)
        {
            return;
        }

        // Playback is allowed only while not disposed, visible, not minimized and on the first
        // tab. Playback is active only when it is allowed and the window is also the active
        // window.
        bool allowed = !_disposed && IsVisible && WindowState != WindowState.Minimized
            && PageTabs.SelectedIndex == 0;
        ReplayBackdrop.IsPlaybackAllowed = allowed;
        ReplayBackdrop.IsPlaybackActive = allowed && IsActive;
    }

    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        UpdateReplayBackdropPlayback();
        // The frame is not reapplied while minimized.
        if (WindowState != WindowState.Minimized)
        {
            ApplyWindowFrame();
        }

        if (WindowState == WindowState.Minimized)
        {
            // Minimizing suspends both previews. On restore, a visible window resumes the editor
            // preview and reattaches the montage preview without playing, at Loaded priority so
            // layout runs first.
            SuspendEditorPreview();
            SuspendMontagePreview();
        }
        else if (IsVisible)
        {
            ResumeEditorPreview();
            if (IsMontageWorkspaceVisible)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
                    new Action(() => AttachMontagePreview(play: false)));
            }
        }

        // Without the caption controls, the maximize bookkeeping below is skipped as well as the
        // button update.
        if (MaximizeGlyph is null || MaximizeButton is null)
        {
            return;
        }

        if (WindowState == WindowState.Maximized)
        {
            // ??= keeps bounds already recorded by ToggleMaximizedState; a maximize from any other
            // source falls back to WPF's RestoreBounds.
            _restoreBoundsBeforeMaximize ??= RestoreBounds;
            _workAreaMaximized = true;
            ScheduleMaximizedWindowFit();
        }
        else if (WindowState == WindowState.Normal && _workAreaMaximized)
        {
            // Only a return to Normal clears work-area mode; minimizing keeps it so a restore goes
            // back to the fitted maximize.
            _workAreaMaximized = false;
            _restoreBoundsBeforeMaximize = null;
        }

        UpdateMaximizeButtonState();
    }

    /// <summary>
    /// Windows can apply magnetic-window behavior after WPF handles WM_GETMINMAXINFO. Reassert
    /// the monitor work area after such a move to avoid the native top-of-screen drag state.
    /// </summary>
    private void OnWindowLocationChanged(object? sender, EventArgs e)
    {
        if (_workAreaMaximized && WindowState == WindowState.Maximized
            && !_fittingMaximizedWindow)
        {
            ScheduleMaximizedWindowFit();
        }

        // Normal bounds are remembered on every move, whatever the maximize handling above did.
        RememberNormalBounds();
    }

    private void OnWindowSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Layout is recomputed before the bounds are remembered.
        ApplyResponsiveLayouts(e.NewSize);
        RememberNormalBounds();
    }

    private void ApplyResponsiveLayouts(Size size)
    {
        UpdateOverlaysLayout(size.Width);
        UpdateSettingsLayout(size.Width);
        UpdateEditorLayout(size.Width);
        UpdateLibraryToolbarLayout(size.Width);
        UpdateLibraryPosterRow(size.Height);
    }

    /// <summary>
    /// Below 1120 wide, the overlays side panel moves under the main content.
    /// </summary>
    internal static bool ShouldStackOverlaysPage(double windowWidth) => windowWidth < 1120;

    private void UpdateOverlaysLayout(double windowWidth)
    {
        if (OverlaysSidePanel is null || OverlaysGapColumn is null
            || OverlaysSideColumn is null || OverlayStyleList is null)
        {
            return;
        }

        bool stacked = ShouldStackOverlaysPage(windowWidth);
        // When stacked, the gap and side columns collapse to zero and the panel moves to row 2,
        // column 0 with a top margin. The style list's Tag switches between 4 and 2, like
        // RecordingPresetList.Tag further down.
        OverlaysGapColumn.Width = new GridLength(stacked ? 0 : 24);
        OverlaysSideColumn.Width = new GridLength(stacked ? 0 : 380);
        Grid.SetRow(OverlaysSidePanel, stacked ? 2 : 1);
        Grid.SetColumn(OverlaysSidePanel, stacked ? 0 : 2);
        OverlaysSidePanel.Margin = new Thickness(0, stacked ? 16 : 0, 0, 0);
        OverlayStyleList.Tag = stacked ? 4 : 2;
    }

    private void OnTurnOnInputRecordingClick(object sender, RoutedEventArgs e)
    {
        _viewModel.InputOverlayEnabled = true;
        // The null-conditional call covers a switch that is not present; focus moves there after
        // enabling recording.
        OverlayRecordInputsSwitch?.Focus();
    }

    internal static bool ShouldShowLibraryGamePosters(double windowHeight) => windowHeight >= 660;

    private void UpdateLibraryPosterRow(double windowHeight)
    {
        if (LibraryGamePosterRow is null)
        {
            return;
        }

        // MaxHeight 0 hides the row while keeping it in the tree, and removing the margin leaves
        // no gap behind.
        LibraryGamePosterRow.MaxHeight = ShouldShowLibraryGamePosters(windowHeight)
            ? double.PositiveInfinity
            : 0;
        LibraryGamePosterRow.Margin = ShouldShowLibraryGamePosters(windowHeight)
            ? new Thickness(0, 0, 0, 12)
            : new Thickness(0);
        // The height is stored so that UpdateLibraryGameFilter can also run from poster property
        // changes, which carry no size.
        _libraryWindowHeight = windowHeight;
        UpdateLibraryGameFilter();
    }

    /// <summary>
    /// The filter box is the fallback when posters are absent or hidden by height. For example,
    /// with posters present, height 700 gives false and height 600 gives true.
    /// </summary>
    internal static bool ShouldShowLibraryGameFilter(bool hasGamePosters, double windowHeight) =>
        !hasGamePosters || !ShouldShowLibraryGamePosters(windowHeight);

    private void UpdateLibraryGameFilter()
    {
        if (LibraryGameFilterBox is null || LibraryGameFilterColumn is null || LibraryGameFilterGap is null)
        {
            return;
        }

        bool show = ShouldShowLibraryGameFilter(_viewModel.HasGamePosters, _libraryWindowHeight);
        // Controls are changed only when the decision flips.
        if (_libraryGameFilterShown == show)
        {
            return;
        }

        _libraryGameFilterShown = show;
        LibraryGameFilterBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        LibraryGameFilterColumn.Width = show ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        LibraryGameFilterGap.Width = new GridLength(show ? 12 : 0);
    }

    private void OnLibraryGamePostersChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SettingsViewModel.HasGamePosters))
        {
            UpdateLibraryGameFilter();
        }
    }

    private void UpdateLibraryToolbarLayout(double windowWidth)
    {
        if (LibraryHeaderLayout is null || LibraryHeaderCopy is null || LibraryHeaderActions is null
            || LibraryToolbarLayout is null || LibraryToolbarControls is null
            || LibrarySelectionActions is null)
        {
            return;
        }

        // Compact header and compact toolbar both start below 1100, and the one-row toolbar needs
        // 1240 or more. For example, 1150 gives the wide header, the wide toolbar and two rows.
        bool compactHeader = ShouldUseCompactLibraryHeaderLayout(windowWidth);
        bool compactToolbar = ShouldUseCompactLibraryToolbarLayout(windowWidth);
        bool oneRowToolbar = ShouldUseOneRowLibraryToolbar(windowWidth);
        if (_libraryCompactHeaderLayout == compactHeader
            && _libraryCompactToolbarLayout == compactToolbar
            && _libraryOneRowToolbar == oneRowToolbar)
        {
            return;
        }

        // If either label is missing, the one-row flag is not cached, so it differs again and is
        // retried on the next size change.
        if (_libraryOneRowToolbar != oneRowToolbar
            && LibraryViewLabel is not null && LibrarySortLabel is not null)
        {
            _libraryOneRowToolbar = oneRowToolbar;
            // In one-row mode the toolbar joins the header's row 0 at column 5 and its labels are
            // hidden. Otherwise it spans all six columns in row 1.
            Grid.SetRow(LibraryToolbarLayout, oneRowToolbar ? 0 : 1);
            Grid.SetColumn(LibraryToolbarLayout, oneRowToolbar ? 5 : 0);
            Grid.SetColumnSpan(LibraryToolbarLayout, oneRowToolbar ? 1 : 6);
            LibraryToolbarLayout.Margin = oneRowToolbar
                ? new Thickness(14, 3, -18, 0)
                : new Thickness(0, 12, 0, 0);
            LibraryToolbarLayout.VerticalAlignment = oneRowToolbar
                ? VerticalAlignment.Top
                : VerticalAlignment.Stretch;
            LibraryViewLabel.Visibility = oneRowToolbar ? Visibility.Collapsed : Visibility.Visible;
            LibrarySortLabel.Visibility = oneRowToolbar ? Visibility.Collapsed : Visibility.Visible;
        }

        if (_libraryCompactHeaderLayout != compactHeader)
        {
            _libraryCompactHeaderLayout = compactHeader;
            // The compact header lets the copy span both columns and drops the actions to row 1,
            // left aligned.
            if (compactHeader)
            {
                Grid.SetColumnSpan(LibraryHeaderCopy, 2);
                Grid.SetRow(LibraryHeaderActions, 1);
                Grid.SetColumn(LibraryHeaderActions, 0);
                Grid.SetColumnSpan(LibraryHeaderActions, 2);
                LibraryHeaderActions.HorizontalAlignment = HorizontalAlignment.Left;
                LibraryHeaderActions.Margin = new Thickness(0, 14, 0, 0);
            }
            else
            {
                Grid.SetColumnSpan(LibraryHeaderCopy, 1);
                Grid.SetRow(LibraryHeaderActions, 0);
                Grid.SetColumn(LibraryHeaderActions, 1);
                Grid.SetColumnSpan(LibraryHeaderActions, 1);
                LibraryHeaderActions.HorizontalAlignment = HorizontalAlignment.Right;
                LibraryHeaderActions.Margin = new Thickness(0);
            }
        }

        if (_libraryCompactToolbarLayout != compactToolbar)
        {
            _libraryCompactToolbarLayout = compactToolbar;
            // The compact toolbar lets the controls span three columns and moves the selection
            // actions to row 1 below them.
            if (compactToolbar)
            {
                Grid.SetColumnSpan(LibraryToolbarControls, 3);
                Grid.SetRow(LibrarySelectionActions, 1);
                Grid.SetColumn(LibrarySelectionActions, 0);
                Grid.SetColumnSpan(LibrarySelectionActions, 2);
                LibrarySelectionActions.Margin = new Thickness(0, 10, 0, 0);
            }
            else
            {
                Grid.SetColumnSpan(LibraryToolbarControls, 1);
                Grid.SetRow(LibrarySelectionActions, 0);
                Grid.SetColumn(LibrarySelectionActions, 1);
                Grid.SetColumnSpan(LibrarySelectionActions, 1);
                LibrarySelectionActions.Margin = new Thickness(18, 0, 0, 0);
            }
        }
    }

    private void UpdateSettingsLayout(double windowWidth)
    {
        if (SettingsColumns is null || SettingsFooterLayout is null)
        {
            return;
        }

        bool compact = ShouldUseCompactSettingsLayout(windowWidth);
        if (_settingsCompactLayout == compact)
        {
            return;
        }
        // The preset column count is updated only when the compact decision flips, together with
        // the rest of the layout.
        if (RecordingPresetList is not null)
        {
            RecordingPresetList.Tag = RecordingPresetColumns(compact);
        }

        _settingsCompactLayout = compact;
        if (compact)
        {
            SettingsContentGrid.Margin = new Thickness(24, 24, 24, 28);
            SettingsFooterLayout.Margin = new Thickness(24, 0, 24, 0);
            // Compact collapses footer columns 1 and 2 and moves the actions to row 1, under
            // column 0.
            SettingsFooterLayout.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            SettingsFooterLayout.ColumnDefinitions[1].Width = new GridLength(0);
            SettingsFooterLayout.ColumnDefinitions[2].Width = new GridLength(0);
            Grid.SetRow(SettingsFooterActions, 1);
            Grid.SetColumn(SettingsFooterActions, 0);
            SettingsFooterActions.Margin = new Thickness(0, 10, 0, 0);
        }
        else
        {
            SettingsContentGrid.Margin = new Thickness(36, 30, 36, 34);
            SettingsFooterLayout.Margin = new Thickness(36, 0, 36, 0);
            SettingsFooterLayout.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            SettingsFooterLayout.ColumnDefinitions[1].Width = new GridLength(24);
            SettingsFooterLayout.ColumnDefinitions[2].Width = GridLength.Auto;
            Grid.SetRow(SettingsFooterActions, 0);
            Grid.SetColumn(SettingsFooterActions, 2);
            SettingsFooterActions.Margin = new Thickness(0);
        }
    }

    private void UpdateEditorLayout(double windowWidth)
    {
        if (EditorColumns is null || EditorRightColumn is null || EditorPageLayout is null)
        {
            return;
        }

        bool compact = ShouldUseCompactEditorLayout(windowWidth);
        if (_editorCompactLayout == compact)
        {
            return;
        }

        _editorCompactLayout = compact;
        if (compact)
        {
            EditorPageLayout.Margin = new Thickness(24, 24, 24, 30);
            EditorPrimaryColumnDefinition.MinWidth = 0;
            EditorColumns.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            EditorColumns.ColumnDefinitions[1].Width = new GridLength(0);
            EditorColumns.ColumnDefinitions[2].Width = new GridLength(0);
            Grid.SetRow(EditorRightColumn, 1);
            Grid.SetColumn(EditorRightColumn, 0);
            EditorRightColumn.Margin = new Thickness(0, 18, 0, 0);
        }
        else
        {
            EditorPageLayout.Margin = new Thickness(30, 20, 30, 30);
            EditorPrimaryColumnDefinition.MinWidth = 420;
            EditorColumns.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            EditorColumns.ColumnDefinitions[1].Width = new GridLength(20);
            EditorColumns.ColumnDefinitions[2].Width = new GridLength(320);
            Grid.SetRow(EditorRightColumn, 0);
            Grid.SetColumn(EditorRightColumn, 2);
            EditorRightColumn.Margin = new Thickness(0);
        }

        // The montage page follows the editor's compact decision, and only when that decision
        // flips.
        UpdateMontageLayout(compact);
    }

    private void UpdateMontageLayout(bool compact)
    {
        if (MontageColumns is null || MontageRightColumn is null
            || MontagePrimaryColumnDefinition is null)
        {
            return;
        }

        // Mirrors the editor arrangement: the side column drops below the primary one when
        // compact.
        MontagePrimaryColumnDefinition.MinWidth = compact ? 0 : 420;
        MontageColumns.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        MontageColumns.ColumnDefinitions[1].Width = new GridLength(compact ? 0 : 20);
        MontageColumns.ColumnDefinitions[2].Width = new GridLength(compact ? 0 : 320);
        Grid.SetRow(MontageRightColumn, compact ? 1 : 0);
        Grid.SetColumn(MontageRightColumn, compact ? 0 : 2);
        MontageRightColumn.Margin = compact ? new Thickness(0, 18, 0, 0) : new Thickness(0);
    }

    /// <summary>
    /// For example, width 1200 gives 896, which is not compact, and width 1180 gives 876, which is
    /// compact; the switch happens at 1184.
    /// </summary>
    internal static bool ShouldUseCompactSettingsLayout(double windowWidth) =>
        Math.Max(0, windowWidth - 232 - 72) < 880;

    internal static int RecordingPresetColumns(bool compactSettings) => compactSettings ? 2 : 4;

    /// <summary>
    /// For example, width 1050 gives 772, which is compact; the switch happens at 1058.
    /// </summary>
    internal static bool ShouldUseCompactEditorLayout(double windowWidth) =>
        Math.Max(0, windowWidth - 218 - 60) < 780;

    internal static bool ShouldUseCompactLibraryHeaderLayout(double windowWidth) => windowWidth < 1100;

    internal static bool ShouldUseOneRowLibraryToolbar(double windowWidth) => windowWidth >= 1240;

    internal static bool ShouldUseCompactLibraryToolbarLayout(double windowWidth) => windowWidth < 1100;

    private void ScheduleMaximizedWindowFit()
    {
        // The scheduled flag merges repeated requests into one dispatcher callback. It is cleared
        // before fitting so requests raised during the fit can schedule again.
        if (_maximizeFitScheduled || _disposed)
        {
            return;
        }

        _maximizeFitScheduled = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            _maximizeFitScheduled = false;
            if (!_disposed)
            {
                FitMaximizedWindowToWorkArea();
            }
        }));
    }

    private void FitMaximizedWindowToWorkArea()
    {
        // The state is checked again because it may have changed between scheduling and running.
        if (WindowState != WindowState.Maximized || _fittingMaximizedWindow)
        {
            return;
        }

        IntPtr handle = new WindowInteropHelper(this).Handle;
        // MONITOR_DEFAULTTONEAREST
        IntPtr monitor = MonitorFromWindow(handle, 2u);
        // The native Size field must be set to the struct size before GetMonitorInfo; if the
        // lookup fails, the window is left as it is.
        MonitorInfo info = new()
        {
            Size = Marshal.SizeOf<MonitorInfo>()
        };
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info))
        {
            return;
        }

        // The work area is the monitor area without the taskbar, in device pixels, and its width
        // and height come from the edge differences.
        NativeRect workArea = info.WorkArea;
        // SetWindowPos raises LocationChanged synchronously, and this flag stops that handler from
        // scheduling another fit.
        _fittingMaximizedWindow = true;
        try
        {
            // SWP_FRAMECHANGED | SWP_NOACTIVATE | SWP_NOZORDER
            SetWindowPos(handle, IntPtr.Zero,
                workArea.Left, workArea.Top,
                workArea.Right - workArea.Left,
                workArea.Bottom - workArea.Top,
                52u);
        }
        finally
        {
            _fittingMaximizedWindow = false;
        }
    }

    private void ToggleMaximizedState()
    {
        if (_workAreaMaximized)
        {
            RestoreFromWorkAreaMaximize();
            return;
        }

        // The current bounds are recorded before maximizing; OnWindowStateChanged then keeps them
        // because of its ??=.
        _restoreBoundsBeforeMaximize = new Rect(Left, Top, ActualWidth, ActualHeight);
        _workAreaMaximized = true;
        WindowState = WindowState.Maximized;
        UpdateMaximizeButtonState();
    }

    private void RestoreFromWorkAreaMaximize()
    {
        Rect? restoreBounds = _restoreBoundsBeforeMaximize;
        // The fields are cleared before WindowState changes so that OnWindowStateChanged sees no
        // work-area mode. The saved bounds are applied after the state change, and empty bounds
        // are skipped.
        _workAreaMaximized = false;
        _restoreBoundsBeforeMaximize = null;
        WindowState = WindowState.Normal;
        if (restoreBounds is { IsEmpty: false } bounds)
        {
            Left = bounds.Left;
            Top = bounds.Top;
            Width = bounds.Width;
            Height = bounds.Height;
        }

        UpdateMaximizeButtonState();
    }

    private void UpdateMaximizeButtonState()
    {
        if (MaximizeGlyph is null || MaximizeButton is null)
        {
            return;
        }

        // Either the work-area flag or the native Maximized state shows the restore glyph and
        // tooltip.
        bool maximized = _workAreaMaximized || WindowState == WindowState.Maximized;
        MaximizeGlyph.Text = maximized ? "\uE923" : "\uE922";
        MaximizeButton.ToolTip = maximized ? "Restore" : "Maximize";
    }

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A double click toggles maximize. Otherwise a drag starts only while the left button is
        // pressed, which DragMove requires.
        if (e.ClickCount == 2)
        {
            ToggleMaximizedState();
        }
        else if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // While a capture change is active, the close is always cancelled. A single tray notice is
        // shown per pending close, unless the app is quitting or a stop was already requested.
        if (ShouldDeferWindowClose(_captureMutation.IsActive))
        {
            e.Cancel = true;
            if (!_quitting && !_captureMutation.IsStopRequested)
            {
                bool firstRequest = !_pendingCloseAfterCaptureMutation;
                _pendingCloseAfterCaptureMutation = true;
                if (firstRequest)
                {
                    ShowTrayInformation(
                        "Finishing Library changes",
                        "Flashback will stay open until the current capture change finishes safely.");
                }
            }
            return;
        }

        // When quitting, the close goes ahead without the dispose and release steps at the end of
        // this method.
        if (_quitting)
        {
            return;
        }
        if (_captureMutation.IsStopRequested)
        {
            e.Cancel = true;
            return;
        }
        // This is the second pass after a background transfer: the flags are reset, then the
        // window is disposed and released.
        if (_closingAfterBackgroundTransfer)
        {
            _closingAfterBackgroundTransfer = false;
            _releaseAfterBackgroundTransfer = false;
            SuspendEditorPreview();
            Dispose();
            _releaseWindow(this, true);
            return;
        }
        // During session end, the unsaved-settings prompt is skipped.
        if (_viewModel.HasUnsavedChanges && !_sessionEnding && !ConfirmCloseWithUnappliedSettings())
        {
            e.Cancel = true;
            return;
        }
        if (ShouldConfirmDiscardingEditorWork(
            Editor.Montage.HasUnsavedWork,
            Editor.HasUnsavedTrim,
            _sessionEnding)
            && !ConfirmCloseWithEditorWork())
        {
            e.Cancel = true;
            return;
        }
        if (ShouldHideForBackgroundTransfer(
            HasBackgroundWork, _viewModel.ShouldMinimizeToTrayOnClose))
        {
            // The close is cancelled and the window hidden with previews suspended, and the
            // release runs later at Background priority.
            e.Cancel = true;
            _releaseAfterBackgroundTransfer = true;
            SuspendEditorPreview();
            SuspendMontagePreview();
            Hide();
            Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(CompleteBackgroundTransferRelease));
            ShowTrayInformation(
                DescribeBackgroundWorkTitle(Cloud.IsTransferring, Editor.IsExporting),
                "Open Flashback from the tray to see its progress.");
            return;
        }
        // When ShouldCancelClose holds, the close becomes a fire-and-forget quit. Declining the
        // background-work prompt leaves the window open, because Cancel is already true.
        e.Cancel = ShouldCancelClose(_quitting, _viewModel.ShouldMinimizeToTrayOnClose);
        if (e.Cancel)
        {
            if (HasInterruptibleBackgroundWork && !_sessionEnding && !ConfirmQuitDuringBackgroundWork())
            {
                return;
            }
            _ = QuitAsync();
            return;
        }

        // A plain close: the preview is suspended, then the window is disposed and released.
        SuspendEditorPreview();
        Dispose();
        _releaseWindow(this, true);
    }
}
