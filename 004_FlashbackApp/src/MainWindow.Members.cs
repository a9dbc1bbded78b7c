/*
 * Holds the main window's state and the members its other parts call. The constructor takes the
 * start's services, applies remembered bounds and wires handlers on the view models, hotkeys,
 * Cloud, image loader, system time and session. Dispose removes those again, stops the timers and
 * closes the players. QuitAsync waits for a capture change, disposes, shuts services down and
 * releases the window. Tag edits and batch deletes go one at a time through _captureMutation, and
 * MediaSourceGate keeps each player's source reports in order.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Flashback.App.Services;
using Flashback.App.ViewModels;
using Flashback.App.Windows;
using Flashback.Core.Models;
using Flashback.Core.Services;
using Flashback.Infrastructure.Logging;
using Flashback.Infrastructure.Persistence;
using Button = System.Windows.Controls.Button;
using DragEventArgs = System.Windows.DragEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using Point = System.Windows.Point;
using SelectionMode = System.Windows.Controls.SelectionMode;
using TextBox = System.Windows.Controls.TextBox;

namespace Flashback.App;

/// <summary>
/// The window's construction, its state and the members its other parts call: the services it
/// is handed by the start, the handlers the view wires, closing and quitting.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Text for refusing to delete a capture that the montage still uses; the montage must drop it
    /// first.
    /// </summary>
    internal const string MontageSourceDeletionBlockedMessage =
        "This capture is part of the montage being edited. Remove it from the montage first, then delete it.";
    private const string EditorLibraryPickerTitle = "Choose a clip to edit";
    private const string EditorLibraryPickerMessage = "Pick a video from your Library to trim, export or compress.";
    private const string MontageLibraryPickerTitle = "Add clips to the montage";
    private const string MontageLibraryPickerMessage = "Pick videos from your Library. They join the montage in the order shown.";
    /// <summary>
    /// Open-file filter in the Description|patterns form, with the patterns separated by
    /// semicolons.
    /// </summary>
    private const string MontageMusicFilter = "Music (MP3, M4A, AAC, WAV, FLAC, OGG, Opus)|*.mp3;*.m4a;*.aac;*.wav;*.flac;*.ogg;*.opus";
    private const string DiscordInviteUrl = "https://discord.gg/flashback";
    private const string CopyLinkFailedText = "Windows would not copy the link. Try again.";

    /// <summary>The last normal bounds, so a window opened again from the tray comes back where it was.</summary>
    private static Rect? s_normalBounds;

    private readonly MainWindowViewModel _viewModel;
    private readonly LocalClipLibrary _clipLibrary;
    private readonly AppLog _log;
    private readonly ICaptureHealthService _captureHealthService;
    private readonly IStorageIntelligenceService _storageIntelligenceService;
    private readonly GlobalHotkeyCoordinator _hotkeys;
    /// <summary>
    /// The start's callback; QuitAsync calls it last with false, which does not keep the app
    /// running in the tray.
    /// </summary>
    private readonly Action<MainWindow, bool> _releaseWindow;
    /// <summary>
    /// Admits one capture change at a time, such as tag edits and deletes; QuitAsync waits for it
    /// to go idle before tearing down.
    /// </summary>
    private readonly CaptureMutationGate _captureMutation = new();
    private readonly EditorStorageProtectionState _editorStorageProtection = new();
    /// <summary>
    /// There is one gate per player, editor and montage, so each player's opened and failed reports
    /// are matched to the source that caused them.
    /// </summary>
    private readonly MediaSourceGate _editorSourceGate = new();
    private readonly MediaSourceGate _montageSourceGate = new();
    private readonly LibrarySelection _librarySelection = new();
    /// <summary>
    /// Async interface work registers here so that Dispose can stop the tracker; a null
    /// registration means no more work is taken.
    /// </summary>
    private readonly AsyncWorkTracker _interfaceAsyncWork = new();
    /// <summary>
    /// Cancelled once, in Dispose.
    /// </summary>
    private readonly CancellationTokenSource _insightCancellation = new();
    /// <summary>
    /// Both playback timers tick every 50 ms at Render priority; Dispose stops them and unhooks
    /// their handlers.
    /// </summary>
    private readonly DispatcherTimer _editorPlaybackTimer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly DispatcherTimer _montagePlaybackTimer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(50) };

    private bool _disposed;
    /// <summary>
    /// Set first in QuitAsync, so a second call returns at once.
    /// </summary>
    private bool _quitting;
    /// <summary>
    /// Set when Windows signs out or shuts down; ShouldConfirmDiscardingEditorWork then asks
    /// nothing.
    /// </summary>
    private bool _sessionEnding;
    private bool _updatePrepared;
    /// <summary>
    /// The next activation clears this and rechecks AV1 support.
    /// </summary>
    private bool _av1StoreOpened;
    private bool _closingAfterBackgroundTransfer;
    /// <summary>
    /// Marks a window hidden for background work; CompleteBackgroundTransferRelease sets
    /// _closingAfterBackgroundTransfer just before it closes that window.
    /// </summary>
    private bool _releaseAfterBackgroundTransfer;
    private bool _pendingCloseAfterCaptureMutation;
    /// <summary>
    /// The next activation clears this and asks the view model to reconcile the library, unless the
    /// window has been disposed.
    /// </summary>
    private bool _reconcileLibraryOnNextActivation;

    private CancellationTokenSource? _activeInsightCancellation;
    private int _insightBusy;
    private bool _insightDisabledSurface;
    private UIElement? _insightFocusOrigin;

    private bool _workAreaMaximized;
    private bool _fittingMaximizedWindow;
    private bool _maximizeFitScheduled;
    private Rect? _restoreBoundsBeforeMaximize;

    /// <summary>
    /// True while code changes the list's selection itself, so OnLibrarySelectionChanged ignores
    /// those changes.
    /// </summary>
    private bool _syncingLibrarySelection;
    /// <summary>
    /// The selection count taken when a filter refresh starts, handed to the reconcile when the
    /// refresh completes.
    /// </summary>
    private int _selectionCountAtRefreshStart;
    private bool _pendingLibraryFocusFallback;
    private bool _preferLibraryContentFocusFallback;
    private bool _libraryGameFilterShown;
    private bool _libraryOneRowToolbar;
    private bool _libraryCompactHeaderLayout;
    private bool _libraryCompactToolbarLayout;
    private bool _settingsCompactLayout;
    private bool _editorCompactLayout;
    private bool _settingsSectionScrolling;
    private double _libraryWindowHeight;
    private TextBox? _lastNamingTemplateBox;
    private CloudLocalCopyIndex? _cloudCopies;
    private bool _cloudCopiesRefreshQueued;

    private bool _editorIsPlaying;
    private bool _editorMediaOpened;
    private bool _editorSeekScheduled;
    private bool _retriedEditorSourcePreview;
    /// <summary>
    /// A count: while it is above zero, switching to the Editor page resumes no preview.
    /// </summary>
    private int _suppressEditorPreviewResume;
    private int _editorPreviewAttachVersion;
    private double _editorMediaOffsetSeconds;
    private double? _pendingEditorSeekSeconds;
    private string? _earlyEditorPreviewPath;
    private string? _failedEditorPreviewPath;
    private string? _pendingRemovedEditorSourcePath;
    private RoutedEventHandler? _attachEditorPreviewOnLoaded;
    private SizeChangedEventHandler? _attachEditorPreviewOnSizeChanged;

    private bool _montageIsPlaying;
    private bool _montageMediaOpened;
    private bool _montagePlayWhenOpened;
    private bool _montageSeekScheduled;
    private double _montageMediaOffsetSeconds;
    private MontageClipViewModel? _observedMontageClip;
    /// <summary>
    /// The press point and clip of a possible drag; both are cleared once the pointer moves past
    /// the system drag distance and the drag starts.
    /// </summary>
    private Point? _montageDragStart;
    private MontageClipViewModel? _montageDragClip;
    /// <summary>
    /// Made on the first drag over the list and reused after that; a null Y hides it.
    /// </summary>
    private InsertionLineAdorner? _montageInsertionLine;

    /// <param name="releaseWindow">
    /// Called once the window has closed into the tray; true keeps Flashback running there.
    /// </param>
    public MainWindow(
        MainWindowViewModel viewModel,
        LocalClipLibrary clipLibrary,
        AppLog log,
        ICaptureHealthService captureHealthService,
        IStorageIntelligenceService storageIntelligenceService,
        GlobalHotkeyCoordinator hotkeys,
        CloudViewModel cloud,
        AppUpdateViewModel updates,
        ClipEditorViewModel editor,
        Action<MainWindow, bool> releaseWindow)
    {
        _viewModel = viewModel;
        _clipLibrary = clipLibrary;
        _log = log;
        _captureHealthService = captureHealthService;
        _storageIntelligenceService = storageIntelligenceService;
        _hotkeys = hotkeys;
        Cloud = cloud;
        Updates = updates;
        Editor = editor;
        _releaseWindow = releaseWindow;

        // Must run before the lines below, which reach named elements such as the shortcut editors
        // and PageTabs.
        InitializeComponent();
        // While a shortcut is recorded (the shortcuts are let go meanwhile), keys Windows or
        // another app holds are refused.
        ReplayShortcutEditor.IsShortcutAvailable = _hotkeys.IsAvailable;
        ScreenshotShortcutEditor.IsShortcutAvailable = _hotkeys.IsAvailable;
        // The frame's outline is drawn against the window's own background, which follows the theme.
        SetResourceReference(WindowEdgeBrushProperty, "CanvasBrush");
        ((TabItem)PageTabs.Items[2]).Content = new CloudPage(this, _viewModel);
        // s_normalBounds is static, so a window opened again takes the bounds its predecessor
        // remembered.
        if (s_normalBounds is { } bounds)
        {
            // With Manual placement, WPF keeps the Left and Top set here instead of positioning
            // the window itself.
            WindowStartupLocation = WindowStartupLocation.Manual;
            (Left, Top, Width, Height) = (bounds.Left, bounds.Top, bounds.Width, bounds.Height);
        }

        // Every handler added below to an object other than the window is removed again in
        // Dispose; keep the two lists in step.
        SourceInitialized += OnWindowSourceInitialized;
        Closing += OnClosing;
        Deactivated += OnWindowDeactivatedWhileListening;
        Activated += OnWindowActivated;
        Loaded += OnWindowLoaded;
        _editorPlaybackTimer.Tick += OnEditorPlaybackTick;
        _montagePlaybackTimer.Tick += OnMontagePlaybackTick;
        _hotkeys.WaitingChanged += OnHotkeysWaitingChanged;
        _viewModel.PropertyChanged += OnWindowOutlinePropertyChanged;
        _viewModel.PropertyChanged += OnLibraryViewModeChanging;
        _viewModel.PropertyChanged += OnLibraryGamePostersChanged;
        _viewModel.Clips.CollectionChanged += OnLibraryClipsChangedForCloud;
        _viewModel.LibraryFilterRefreshStarting += OnLibraryFilterRefreshStarting;
        _viewModel.LibraryFilterRefreshCompleted += OnLibraryFilterRefreshCompleted;
        _viewModel.LibraryVideoPathsRemoved += OnLibraryVideoPathsRemoved;
        _viewModel.Navigate.PageRequested += OnPageRequested;
        _viewModel.Navigate.ShortcutSetupRequested += OnShortcutSetupRequested;
        _viewModel.Navigate.ShortcutRetryRequested += OnShortcutRetryRequested;
        Editor.Montage.PropertyChanged += OnMontageStatePropertyChanged;
        // The Cloud view model calls back into the window to find a local copy of a clip and to
        // ask for terms consent; Dispose clears the consent callback.
        Cloud.LocalClipResolver = FindLocalCloudCopy;
        Cloud.ConfirmTermsAsync = ConfirmCloudTermsAsync;
        Cloud.PropertyChanged += OnCloudPropertyChanged;
        RemoteImageLoader.Shared.GateLinkRefused += OnRemoteImageGateLinkRefused;
        // SystemEvents is static, so this subscription holds the window until Dispose removes it.
        Microsoft.Win32.SystemEvents.TimeChanged += OnSystemTimeChanged;
        // Application.Current is null outside a running WPF application, so the hook is skipped
        // there.
        if (Application.Current is { } application)
        {
            application.SessionEnding += OnSessionEnding;
        }
    }

    public ClipEditorViewModel Editor { get; }
    public AppUpdateViewModel Updates { get; }
    public CloudViewModel Cloud { get; }
    public MainWindowViewModel SettingsViewModel => _viewModel;
    internal bool IsDisposed => _disposed;

    /// <summary>The window's own background colour, which the frame's outline is drawn against.</summary>
    public Brush? WindowEdgeBrush
    {
        get => (Brush?)GetValue(WindowEdgeBrushProperty);
        set => SetValue(WindowEdgeBrushProperty, value);
    }

    /// <summary>Uploads and exports go on when the window closes into the tray.</summary>
    private bool HasBackgroundWork => Cloud.IsTransferring || Editor.IsExporting || Editor.Montage.IsExporting;

    /// <summary>Work that quitting would stop part-way.</summary>
    private bool HasInterruptibleBackgroundWork => HasBackgroundWork || Updates.IsDownloading;

    /// <summary>
    /// Loaded is unhooked first, so this runs once even if the window raises Loaded again.
    /// </summary>
    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        Loaded -= OnWindowLoaded;
        // Runs before the awaits, on the size the window has when it first loads.
        ApplyResponsiveLayouts(new Size(ActualWidth, ActualHeight));
        UpdateReplayBackdropPlayback();
        // Registers the shortcuts in effect again for this window.
        RestoreHotkeys(_viewModel.ActiveSaveHotkey, _viewModel.ActiveScreenshotHotkey);
        try
        {
            // The three steps run in order; a failure skips the rest and is logged as a warning,
            // with no dialog.
            await _viewModel.InitializeInterfaceAsync();
            await Cloud.InitializeAsync();
            await Updates.CheckOnOpenAsync();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not ObjectDisposedException)
        {
            await TryWriteLogAsync("WARN", "The window could not finish loading its pages.", exception);
        }
    }

    private void OnWindowActivated(object? sender, EventArgs e)
    {
        UpdateReplayBackdropPlayback();
        // Back from the Store page: the AV1 extension may have just been installed.
        if (_av1StoreOpened)
        {
            // Cleared before the recheck, so only the first activation after the Store page
            // rechecks.
            _av1StoreOpened = false;
            _viewModel.RecheckAv1AfterStore();
        }

        // After Dispose the flag stays set and nothing is requested.
        if (_reconcileLibraryOnNextActivation && !_disposed)
        {
            _reconcileLibraryOnNextActivation = false;
            _viewModel.RequestLibraryReconciliation();
        }
    }

    /// <summary>The audiences offered as the upload default follow what the account and policy allow.</summary>
    private void OnCloudPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Choices are set only once both Policy and Account are present; a change while either is
        // null keeps the previous choices.
        if (e.PropertyName is nameof(CloudViewModel.Policy) or nameof(CloudViewModel.Account)
            && Cloud.Policy is { } policy && Cloud.Account is { } account)
        {
            _viewModel.SetCloudAudienceChoices(policy, account);
        }
    }

    /// <summary>A feed or search poster whose link the Cloud refused is shown again from a fresh card.</summary>
    private void OnRemoteImageGateLinkRefused(object? sender, string url) =>
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // BeginInvoke queues the refresh on the window's dispatcher whatever thread raised the
            // event, and this check skips it if the window was disposed in the meantime.
            if (!_disposed)
            {
                // The refresh task is started and not awaited.
                _ = Cloud.Social.RefreshRefusedPosterAsync(url);
            }
        }));

    private void OnSessionEnding(object? sender, SessionEndingCancelEventArgs e)
    {
        // Windows is signing out or shutting down: nothing asks, and the app quits.
        _sessionEnding = true;
        // QuitAsync is started without awaiting and the sign-out is not cancelled; _sessionEnding,
        // set just above, lets later checks skip their confirmations.
        _ = QuitAsync();
    }

    /// <summary>A page the view model asks for, scrolled to a Settings section when one is named.</summary>
    private void OnPageRequested(int page, string? section)
    {
        ShowPage(page);
        if (section is not null)
        {
            // The heading is looked up at Loaded priority, after the page switch is laid out, so
            // BringIntoView can find it; a section without a heading is ignored.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (!_disposed && FindSettingsSectionHeading(section) is { } heading)
                {
                    heading.BringIntoView();
                }
            }));
        }
    }

    /// <summary>
    /// Deferred to Loaded priority so the page is laid out before recording starts; save picks the
    /// replay editor, otherwise the screenshot editor.
    /// </summary>
    private void OnShortcutSetupRequested(bool save) =>
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            (save ? ReplayShortcutEditor : ScreenshotShortcutEditor).StartRecording()));

    /// <summary>
    /// A retry registers both active shortcuts again.
    /// </summary>
    private void OnShortcutRetryRequested() =>
        RestoreHotkeys(_viewModel.ActiveSaveHotkey, _viewModel.ActiveScreenshotHotkey);

    /// <summary>Library dates are local, so a clock or time zone change reads them again.</summary>
    private void OnSystemTimeChanged(object? sender, EventArgs e)
    {
        // ClearCachedData drops the cached local zone so the view model's refresh sees the new
        // one; the refresh is queued to run on the UI thread.
        TimeZoneInfo.ClearCachedData();
        Dispatcher.BeginInvoke(new Action(_viewModel.OnLocalTimeZoneChanged));
    }

    private void OnNavigationChecked(object sender, RoutedEventArgs e)
    {
        // Maps the checked nav button to its tab: Capture 0, Library 1, Cloud 2, Editor 3,
        // Overlays 4, and any other sender 5.
        var index = sender == CaptureNav ? 0
            : sender == LibraryNav ? 1
            : sender == CloudNav ? 2
            : sender == EditorNav ? 3
            : sender == OverlaysNav ? 4
            : 5;
        // Also covers a Checked event raised before PageTabs exists; choosing the page already
        // shown does nothing.
        if (PageTabs is null || PageTabs.SelectedIndex == index)
        {
            return;
        }

        // Read before the switch; leaving the Editor (tab 3) suspends both previews.
        var leavingEditor = PageTabs.SelectedIndex == 3;
        PageTabs.SelectedIndex = index;
        // The social sections load while the Cloud page is shown.
        Cloud.SetSocialPageOpen(index == 2);
        if (leavingEditor)
        {
            SuspendEditorPreview();
            SuspendMontagePreview();
        }
        else if (index == 3 && _suppressEditorPreviewResume == 0)
        {
            // Entering the Editor: montage mode attaches the montage player paused, at Loaded
            // priority once the page is laid out; otherwise the editor preview resumes.
            if (Editor.IsMontageMode)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => AttachMontagePreview(play: false)));
            }
            else
            {
                ResumeEditorPreview();
            }
        }

        // Selection mode belongs to the Library, so going to any other page ends it without moving
        // focus.
        if (index != 1 && _librarySelection.IsActive)
        {
            ExitLibrarySelectionMode(restoreFocus: false);
        }

        UpdateReplayBackdropPlayback();
    }

    /// <summary>
    /// The exception is logged when given, even after Dispose; the dialog is shown only while the
    /// window is live.
    /// </summary>
    internal void ShowActionError(string message, Exception? exception = null)
    {
        if (exception is not null)
        {
            // Logging is not awaited, so the dialog does not wait for it.
            _ = TryWriteLogAsync("WARN", message, exception);
        }

        if (_disposed)
        {
            return;
        }

        FlashbackDialog.Show(
            this,
            "Something went wrong",
            message,
            exception?.Message,
            "Close",
            tone: FlashbackDialogTone.Error);
    }

    /// <summary>
    /// HTTP, timeout, socket and cancelled-task failures get a connection hint as the detail, since
    /// a timed-out HttpClient call surfaces as TaskCanceledException; any other error shows its own
    /// message.
    /// </summary>
    internal void ShowCloudActionError(string message, Exception exception)
    {
        // A connection that could not be made gets its own hint; other failures show their reason.
        var detail = exception is HttpRequestException or TimeoutException or TaskCanceledException
            or System.Net.Sockets.SocketException
            ? "Flashback Cloud could not be reached. Check the connection and try again."
            : exception.Message;
        _ = TryWriteLogAsync("WARN", message, exception);
        if (_disposed)
        {
            return;
        }

        FlashbackDialog.Show(this, "Flashback Cloud", message, detail, "Close", tone: FlashbackDialogTone.Error);
    }

    /// <summary>A notice for when the window is not in front: the tray balloon, which opens the file when clicked.</summary>
    internal void ShowTrayInformation(string title, string message, string? filePath = null)
    {
        // Only the app's own App class has a tray; anywhere else the notice is dropped.
        if (Application.Current is App app)
        {
            app.ShowTrayInformation(title, message, filePath);
        }
    }

    /// <summary>
    /// With notifyOnFailure false the shortcut registers quietly; the result is returned either
    /// way.
    /// </summary>
    private HotkeyRegistrationResult RegisterHotkey(string shortcut, bool notifyOnFailure = true) =>
        ReportHotkeyRegistration(_hotkeys.RegisterReplay(shortcut), "replay", notifyOnFailure);

    private HotkeyRegistrationResult RegisterScreenshotHotkey(string shortcut, bool notifyOnFailure = true) =>
        ReportHotkeyRegistration(_hotkeys.RegisterScreenshot(shortcut), "screenshot", notifyOnFailure);

    /// <summary>Publishes the shortcut state and, when asked, says why a shortcut stayed off.</summary>
    private HotkeyRegistrationResult ReportHotkeyRegistration(HotkeyRegistrationResult result, string action, bool notifyOnFailure)
    {
        // The shortcut state is published for success and failure alike, before any notice.
        PublishShortcutRegistration();
        if (notifyOnFailure && !result.Succeeded && !_disposed)
        {
            // An unparsable shortcut is to be chosen again; any other failure is reported as
            // taken, naming the shortcut as ShortcutDisplay formats it.
            ShowTrayInformation(
                $"The {action} shortcut is off",
                result.Status == HotkeyRegistrationStatus.InvalidShortcut
                    ? "The shortcut could not be understood. Choose it again in Settings."
                    : $"{ShortcutDisplay.Format(result.Shortcut)} is taken by Windows or another app. Flashback keeps trying.");
        }

        return result;
    }

    private void RememberNormalBounds()
    {
        // Bounds are taken only from a loaded window in the normal state that is not filling the
        // work area, so a maximized size never becomes the one to come back to.
        if (WindowState == WindowState.Normal && !_workAreaMaximized && IsLoaded && ActualWidth > 0)
        {
            s_normalBounds = new Rect(Left, Top, ActualWidth, ActualHeight);
        }
    }

    private void ApplyGhostModeState(bool closeWindow)
    {
        // Closes into the tray with a notice; nothing happens when closeWindow is false or the
        // window is already disposed.
        if (closeWindow && !_disposed)
        {
            ShowTrayInformation("Flashback keeps recording", "Ghost mode is on. Open Flashback from the tray.");
            Close();
        }
    }

    /// <summary>
    /// Closing is deferred while a capture change is running.
    /// </summary>
    private static bool ShouldDeferWindowClose(bool captureMutationActive) => captureMutationActive;

    /// <summary>
    /// The window is hidden for background work only when it would not close into the tray by
    /// itself.
    /// </summary>
    private static bool ShouldHideForBackgroundTransfer(bool hasBackgroundWork, bool minimizeToTray) =>
        hasBackgroundWork && !minimizeToTray;

    /// <summary>True means the close turns into quitting; false lets the window close into the tray.</summary>
    private static bool ShouldCancelClose(bool quitting, bool minimizeToTray) => !quitting && !minimizeToTray;

    /// <summary>
    /// A session end never asks; otherwise an unsaved montage or trim asks before closing.
    /// </summary>
    private static bool ShouldConfirmDiscardingEditorWork(bool montageHasUnsavedWork, bool hasUnsavedTrim, bool sessionEnding) =>
        !sessionEnding && (montageHasUnsavedWork || hasUnsavedTrim);

    /// <summary>
    /// Both running gives the combined title, uploading alone gives the upload title, and every
    /// other case gives the export title.
    /// </summary>
    private static string DescribeBackgroundWorkTitle(bool uploading, bool exporting) =>
        uploading && exporting ? "Uploading and exporting in the background"
        : uploading ? "Uploading in the background"
        : "Exporting in the background";

    private bool ConfirmCloseWithUnappliedSettings() =>
        FlashbackDialog.Show(
            this,
            "Close without applying?",
            "Some settings were changed but not applied.",
            "Closing now keeps the settings you had before.",
            "Close anyway",
            "Keep editing",
            FlashbackDialogTone.Neutral);

    private bool ConfirmCloseWithEditorWork() =>
        FlashbackDialog.Show(
            this,
            "Close the editor work?",
            "The trim or montage you are editing has not been exported.",
            "Your clips stay in the Library; only the unexported edit is lost.",
            "Close anyway",
            "Keep editing",
            FlashbackDialogTone.Neutral);

    private bool ConfirmQuitDuringBackgroundWork() =>
        FlashbackDialog.Show(
            this,
            "Quit Flashback?",
            "An upload, export or update download is still running. Quitting stops it.",
            "Uploads can resume the next time Flashback opens.",
            "Quit",
            "Keep running",
            FlashbackDialogTone.Danger);

    /// <summary>Releases a window that was hidden for background work once that work has finished.</summary>
    private void CompleteBackgroundTransferRelease()
    {
        // Does nothing after Dispose, for a window not marked for release, or for one that has
        // been shown again.
        if (_disposed || !_releaseAfterBackgroundTransfer || IsVisible)
        {
            return;
        }

        if (HasBackgroundWork)
        {
            // Checks again every two seconds until uploads and exports finish; an update download
            // does not hold the release back.
            RunOnceAfter(TimeSpan.FromSeconds(2), CompleteBackgroundTransferRelease);
            return;
        }

        // Set before Close, so the close that follows is known to be this release.
        _closingAfterBackgroundTransfer = true;
        Close();
    }

    /// <summary>
    /// Quits Flashback: waits for a capture change to finish, lets go of the shortcuts and the
    /// window, stops the recorder, and ends the program.
    /// </summary>
    internal async Task QuitAsync()
    {
        // A second call, for example from a session end during a quit, returns at once.
        if (_quitting)
        {
            return;
        }

        _quitting = true;
        // Any running capture change stops before anything is torn down.
        await _captureMutation.RequestStopAndWaitForIdleAsync();
        await TryWriteLogAsync("INFO", _updatePrepared ? "Closing to install an update." : "Quitting.");
        // Hidden first; Dispose comes before ShutdownServicesAsync, and _releaseWindow runs last
        // with false.
        Hide();
        SuspendEditorPreview();
        Dispose();
        if (Application.Current is App app)
        {
            await app.ShutdownServicesAsync();
        }

        _releaseWindow(this, false);
    }

    public void Dispose()
    {
        // Only the first call runs, so QuitAsync and any other caller can both reach this.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Dispose is synchronous, so the tracker is told to stop but is not awaited.
        _insightCancellation.Cancel();
        _ = _interfaceAsyncWork.StopAndWaitForIdleAsync();
        _editorPlaybackTimer.Stop();
        _montagePlaybackTimer.Stop();
        _editorPlaybackTimer.Tick -= OnEditorPlaybackTick;
        _montagePlaybackTimer.Tick -= OnMontagePlaybackTick;
        _hotkeys.WaitingChanged -= OnHotkeysWaitingChanged;
        _viewModel.PropertyChanged -= OnWindowOutlinePropertyChanged;
        _viewModel.PropertyChanged -= OnLibraryViewModeChanging;
        _viewModel.PropertyChanged -= OnLibraryGamePostersChanged;
        _viewModel.Clips.CollectionChanged -= OnLibraryClipsChangedForCloud;
        _viewModel.LibraryFilterRefreshStarting -= OnLibraryFilterRefreshStarting;
        _viewModel.LibraryFilterRefreshCompleted -= OnLibraryFilterRefreshCompleted;
        _viewModel.LibraryVideoPathsRemoved -= OnLibraryVideoPathsRemoved;
        _viewModel.Navigate.PageRequested -= OnPageRequested;
        _viewModel.Navigate.ShortcutSetupRequested -= OnShortcutSetupRequested;
        _viewModel.Navigate.ShortcutRetryRequested -= OnShortcutRetryRequested;
        Editor.Montage.PropertyChanged -= OnMontageStatePropertyChanged;
        Microsoft.Win32.SystemEvents.TimeChanged -= OnSystemTimeChanged;
        Cloud.PropertyChanged -= OnCloudPropertyChanged;
        RemoteImageLoader.Shared.GateLinkRefused -= OnRemoteImageGateLinkRefused;
        // Clears the consent callback so the Cloud view model no longer calls into this window.
        Cloud.ConfirmTermsAsync = null;
        // The montage clip being watched is let go as well.
        if (_observedMontageClip is not null)
        {
            _observedMontageClip.PropertyChanged -= OnSelectedMontageClipPropertyChanged;
            _observedMontageClip = null;
        }

        if (Application.Current is { } application)
        {
            application.SessionEnding -= OnSessionEnding;
        }

        // Both players are closed if present, and the backdrop is barred from playing.
        EditorMedia?.Close();
        MontageMedia?.Close();
        _editorStorageProtection.Dispose();
        ReplayBackdrop.IsPlaybackAllowed = false;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The count is kept so the reconcile after the refresh can compare the selection against it.
    /// </summary>
    private void OnLibraryFilterRefreshStarting() => _selectionCountAtRefreshStart = _librarySelection.Count;

    private void OnLibraryFilterRefreshCompleted() => ReconcileLibrarySelectionAfterRefresh(_selectionCountAtRefreshStart);

    /// <summary>
    /// Videos that left the library stop being montage sources, and the editor lets go of its
    /// source once no capture change is running.
    /// </summary>
    private void OnLibraryVideoPathsRemoved(IReadOnlyList<string> paths)
    {
        if (_disposed)
        {
            return;
        }

        // Montage sources go at once; a removed editor source waits in
        // _pendingRemovedEditorSourcePath while a capture change runs.
        RemoveDeletedMontageSources(paths);
        if (Editor.SourcePath is { } source && paths.Any(path => PathsReferToSameFile(path, source)))
        {
            if (_captureMutation.IsActive)
            {
                _pendingRemovedEditorSourcePath = source;
            }
            else
            {
                ReconcileRemovedEditorSource(source);
            }
        }
    }

    private void ReconcileRemovedEditorSource(string path)
    {
        // Nothing is cleared if the editor has moved to another source or the file is still on
        // disk.
        if (!PathsReferToSameFile(Editor.SourcePath, path) || File.Exists(path))
        {
            return;
        }

        if (Editor.IsExporting || Editor.IsLoading)
        {
            // The export or load finishes on its own and reports the missing file.
            return;
        }

        ClearEditorPreviewAndProtection();
    }

    private void OnToastWatchRequested(object? sender, ClipItem clip)
    {
        // The failure message depends on whether the file is still on disk.
        if (!MainWindowViewModel.OpenClip(clip))
        {
            ShowActionError(DescribeOpenFailure(File.Exists(clip.FilePath)));
        }
    }

    /// <summary>
    /// Reuses the card buttons' click handlers by putting the clip in a throwaway element's Tag.
    /// </summary>
    private void OnToastEditRequested(object? sender, ClipItem clip) =>
        OnEditClipClick(new FrameworkElement { Tag = clip }, new RoutedEventArgs());

    private void OnToastUploadRequested(object? sender, ClipItem clip) =>
        OnUploadClipClick(new FrameworkElement { Tag = clip }, new RoutedEventArgs());

    #region Library selection

    private void OnBeginLibrarySelectionClick(object sender, RoutedEventArgs e)
    {
        // Ignored while a capture change runs or when selection mode is already on.
        if (_captureMutation.IsUnavailable || _librarySelection.IsActive)
        {
            return;
        }

        _librarySelection.Begin();
        LibraryClipList.SelectionMode = SelectionMode.Multiple;
        // The flag keeps UnselectAll from reaching OnLibrarySelectionChanged, and finally resets
        // it even if UnselectAll throws.
        _syncingLibrarySelection = true;
        try
        {
            LibraryClipList.UnselectAll();
        }
        finally
        {
            _syncingLibrarySelection = false;
        }

        UpdateLibrarySelectionPresentation();
        // Focus moves to Cancel after pending input is processed.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => LibraryCancelSelectionButton?.Focus()));
    }

    private void OnCancelLibrarySelectionClick(object sender, RoutedEventArgs e) =>
        ExitLibrarySelectionMode(restoreFocus: true);

    private void OnClearSelectedCapturesClick(object sender, RoutedEventArgs e)
    {
        if (!_librarySelection.IsActive)
        {
            return;
        }

        _librarySelection.Clear();
        SynchronizeLibraryListSelection();
        UpdateLibrarySelectionPresentation();
    }

    private void OnSelectAllShownCapturesClick(object sender, RoutedEventArgs e)
    {
        if (!_librarySelection.IsActive || _captureMutation.IsUnavailable)
        {
            return;
        }

        // Select all takes only the clips the filter shows, not the whole library.
        _librarySelection.Set(_viewModel.FilteredClips);
        SynchronizeLibraryListSelection();
        UpdateLibrarySelectionPresentation();
    }

    private async void OnDeleteSelectedCapturesClick(object sender, RoutedEventArgs e) =>
        await DeleteSelectedCapturesAsync();

    private async Task DeleteSelectedCapturesAsync()
    {
        // Resolved against the whole library, not only the filtered clips.
        var selected = _librarySelection.Resolve(_viewModel.Clips);
        if (selected.Count > 0)
        {
            await DeleteCaptureBatchAsync(selected, LibraryBatchDeletionKind.Selected);
        }
    }

    /// <summary>
    /// Takes every video in the library, whatever the filter; the screenshot variant below does the
    /// same for screenshots.
    /// </summary>
    private async void OnDeleteAllClipsClick(object sender, RoutedEventArgs e) =>
        await DeleteCaptureBatchAsync(_viewModel.Clips.Where(clip => clip.IsVideo).ToArray(), LibraryBatchDeletionKind.AllClips);

    private async void OnDeleteAllScreenshotsClick(object sender, RoutedEventArgs e) =>
        await DeleteCaptureBatchAsync(_viewModel.Clips.Where(clip => clip.IsScreenshot).ToArray(), LibraryBatchDeletionKind.AllScreenshots);

    private async Task DeleteCaptureBatchAsync(IReadOnlyCollection<ClipItem> captures, LibraryBatchDeletionKind kind)
    {
        // An empty batch does nothing and shows no error.
        if (captures.Count == 0)
        {
            return;
        }

        if (_captureMutation.IsUnavailable)
        {
            ShowActionError("Wait for the current capture change to finish before deleting captures.");
            return;
        }

        // A failed TryBeginCaptureMutation gets its own message, apart from the capture-change
        // case above.
        if (!TryBeginCaptureMutation())
        {
            ShowActionError("Wait for the current Flashback action to finish before deleting captures.");
            return;
        }

        try
        {
            await DeleteCaptureBatchCoreAsync(captures, kind);
        }
        finally
        {
            // Ended in finally, so a failed delete does not leave the gate held.
            EndCaptureMutation();
        }
    }

    private void OnLibrarySelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingLibrarySelection || !_librarySelection.IsActive)
        {
            return;
        }

        // The list's selected items replace the chosen set.
        _librarySelection.Set(LibraryClipList.SelectedItems.OfType<ClipItem>());
        UpdateLibrarySelectionPresentation();
    }

    /// <summary>Outside selection mode a click on a card opens nothing by itself; in it, a click toggles the card.</summary>
    private void OnLibraryCapturePreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Acts only in selection mode, outside capture changes, on a card and not on a button
        // within it; otherwise the click goes on as usual.
        if (!_librarySelection.IsActive
            || _captureMutation.IsUnavailable
            || ItemsControl.ContainerFromElement(LibraryClipList, e.OriginalSource as DependencyObject) is not ListBoxItem item
            || IsInsideButton(e.OriginalSource as DependencyObject))
        {
            return;
        }

        // Toggled here and marked Handled, so the ListBox's own click handling does not toggle the
        // card a second time.
        item.IsSelected = !item.IsSelected;
        item.Focus();
        e.Handled = true;
    }

    private void OnLibrarySelectionKeyDown(object sender, KeyEventArgs e)
    {
        // Space toggles the card only when the key comes from the item itself, not from a control
        // inside it.
        if (e.Key == Key.Space
            && _librarySelection.IsActive
            && e.OriginalSource is ListBoxItem item)
        {
            item.IsSelected = !item.IsSelected;
            e.Handled = true;
        }
    }

    private async void OnMakeMontageFromSelectionClick(object sender, RoutedEventArgs e)
    {
        var selected = _librarySelection.Resolve(_viewModel.Clips);
        // With too few videos, or while a capture change runs, nothing happens and selection mode
        // stays on.
        var handOff = MontageViewModel.PlanLibraryHandOff(selected);
        if (!handOff.HasEnoughVideos || _captureMutation.IsUnavailable)
        {
            return;
        }

        ExitLibrarySelectionMode(restoreFocus: false);
        ShowEditorWorkspace();
        // Montage mode is set and the old preview suspended before the clips are replaced; the new
        // preview attaches paused after layout.
        Editor.IsMontageMode = true;
        SuspendMontagePreview();
        Editor.Montage.ReplaceClips(handOff.Videos);
        await Dispatcher.InvokeAsync(() => AttachMontagePreview(play: false), DispatcherPriority.Loaded);
    }

    private void OnOpenLibraryManageMenuClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { ContextMenu: { } menu } button)
        {
            // The menu is toggled under the button, offset from the button's width; Handled stops
            // the click from going further.
            MenuToggle.Toggle(menu, button, placed => placed.HorizontalOffset = button.ActualWidth - 208);
            e.Handled = true;
        }
    }

    private void OnRevealClipClick(object sender, RoutedEventArgs e)
    {
        if (GetTaggedClip(sender) is { } clip && !MainWindowViewModel.RevealClip(clip))
        {
            ShowActionError(DescribeOpenFailure(File.Exists(clip.FilePath)));
        }
    }

    private async void OnClipTagsClick(object sender, RoutedEventArgs e)
    {
        if (GetTaggedClip(sender) is not { } clip || _captureMutation.IsUnavailable)
        {
            return;
        }

        // A cancelled prompt changes nothing; the prompt checks the text with ClipTags.Parse.
        if (!FlashbackDialog.TryPrompt(
                this,
                "Tags",
                "Tags help you find this capture in the Library. Separate them with commas.",
                ClipTags.Format(clip.Tags),
                "Save tags",
                out var text,
                value => ClipTags.Parse(value).Error,
                "A tagged capture is kept by automatic cleanup.",
                FlashbackDialogTone.Neutral,
                "Tags",
                "Capture tags",
                "Leave it empty to remove every tag."))
        {
            return;
        }

        // The gate is taken only after the prompt, so no capture change is held while the user
        // types.
        if (!TryBeginCaptureMutation())
        {
            ShowActionError("Wait for the current Flashback action to finish before changing tags.");
            return;
        }

        try
        {
            // The text is parsed again, and an empty text gives no tags, which clears them all.
            await _viewModel.SetClipTagsAsync(clip, ClipTags.Parse(text).Tags);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException
            or ArgumentException)
        {
            ShowActionError("The tags could not be saved.", exception);
        }
        finally
        {
            EndCaptureMutation();
        }
    }

    /// <summary>True when the element sits in a button, whose own click comes before any row gesture.</summary>
    private static bool IsInsideButton(DependencyObject? element)
    {
        // Walks up from the clicked element: a button met before the ListBoxItem means the click
        // belongs to the button, and reaching the item first means it does not.
        for (var current = element; current is not null; current = SmoothScroll.GetParent(current))
        {
            if (current is System.Windows.Controls.Primitives.ButtonBase)
            {
                return true;
            }

            if (current is ListBoxItem)
            {
                return false;
            }
        }

        return false;
    }

    #endregion

    #region Montage list, export and reveal

    private void OnMontageListPreviewMouseMove(object sender, MouseEventArgs e)
    {
        // A drag starts only with a recorded press, a clip under it and the left button still
        // held.
        if (_montageDragStart is not { } start
            || _montageDragClip is not { } clip
            || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var offset = e.GetPosition(MontageClipList) - start;
        // Movement under the system drag distance on both axes is still a click.
        if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Cleared before DoDragDrop, which blocks until the drop ends, so moves during the drag
        // start no second drag.
        _montageDragStart = null;
        _montageDragClip = null;
        DragDrop.DoDragDrop(MontageClipList, new DataObject(typeof(MontageClipViewModel), clip), DragDropEffects.Move);
        // The line is hidden after the drag however it ended.
        HideMontageInsertionLine();
    }

    private void OnMontageListDragOver(object sender, DragEventArgs e)
    {
        // Nothing is accepted while clips can't be edited; a montage clip moves, and outside files
        // copy in only if some are videos and clips can be added.
        if (!Editor.Montage.CanEditClips)
        {
            e.Effects = DragDropEffects.None;
        }
        else if (e.Data.GetDataPresent(typeof(MontageClipViewModel)))
        {
            e.Effects = DragDropEffects.Move;
            ShowMontageInsertionLine(MontageInsertionIndex(e.GetPosition(MontageClipList)));
        }
        else
        {
            e.Effects = GetDroppedVideoPaths(e.Data).Length > 0 && Editor.Montage.CanAddClips
                ? DragDropEffects.Copy
                : DragDropEffects.None;
        }

        // Handled so the list's own drag handling does not replace Effects.
        e.Handled = true;
    }

    private void OnMontageListDragLeave(object sender, DragEventArgs e) => HideMontageInsertionLine();

    private void OnMontageListDrop(object sender, DragEventArgs e)
    {
        // Hides the line and marks the event handled before the edit check, so both happen even
        // when the drop is refused.
        HideMontageInsertionLine();
        e.Handled = true;
        if (!Editor.Montage.CanEditClips)
        {
            return;
        }

        if (e.Data.GetData(typeof(MontageClipViewModel)) is MontageClipViewModel clip)
        {
            // IndexOf is -1 for a clip no longer in the montage, and then nothing moves.
            var oldIndex = Editor.Montage.Clips.IndexOf(clip);
            var insertAt = MontageInsertionIndex(e.GetPosition(MontageClipList));
            if (oldIndex >= 0)
            {
                // The insertion index counts slots as they are before removal; MoveTargetForInsert
                // turns it into the target Move expects.
                Editor.Montage.Move(oldIndex, MontageViewModel.MoveTargetForInsert(oldIndex, insertAt));
            }

            return;
        }

        // Anything else is taken as files dropped from outside.
        AddDroppedFilesToMontage(e.Data);
    }

    /// <summary>Alt+Up and Alt+Down move the focused clip; Delete removes it.</summary>
    private void OnMontageListPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.OriginalSource is not ListBoxItem { DataContext: MontageClipViewModel clip })
        {
            return;
        }

        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Modifiers must match exactly, so Ctrl+Alt+Up does nothing.
        var action = (key, Keyboard.Modifiers) switch
        {
            (Key.Up, ModifierKeys.Alt) => MontageListKeyAction.MoveUp,
            (Key.Down, ModifierKeys.Alt) => MontageListKeyAction.MoveDown,
            (Key.Delete, ModifierKeys.None) => MontageListKeyAction.Remove,
            _ => MontageListKeyAction.None
        };
        if (action == MontageListKeyAction.None || !Editor.Montage.CanEditClips)
        {
            return;
        }

        e.Handled = true;
        if (action == MontageListKeyAction.Remove)
        {
            // The index is taken before removal, so focus goes to the clip that takes its place,
            // or to the new last one: removing index 2 of 3 focuses index 1.
            var index = Editor.Montage.Clips.IndexOf(clip);
            if (RemoveMontageClip(clip) && Editor.Montage.Clips.Count > 0)
            {
                FocusMontageClip(Editor.Montage.Clips[Math.Min(index, Editor.Montage.Clips.Count - 1)], MontageListKeyAction.None);
            }

            return;
        }

        var moved = action == MontageListKeyAction.MoveUp ? Editor.Montage.MoveUp(clip) : Editor.Montage.MoveDown(clip);
        if (moved)
        {
            FocusMontageClip(clip, MontageListKeyAction.None);
        }
    }

    /// <summary>Focuses a clip's row, or the row's move button the arrow names.</summary>
    private void FocusMontageClip(MontageClipViewModel clip, MontageListKeyAction arrow)
    {
        // Scrolled into view first because a virtualized list may have no row for the clip yet;
        // the row is then looked up at Loaded priority.
        MontageClipList.ScrollIntoView(clip);
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (_disposed || MontageClipList.ItemContainerGenerator.ContainerFromItem(clip) is not ListBoxItem row)
            {
                return;
            }

            var name = arrow switch
            {
                MontageListKeyAction.MoveUp => "MoveUpButton",
                MontageListKeyAction.MoveDown => "MoveDownButton",
                _ => null
            };
            // Only MoveUp and MoveDown name a button; when there is no such button, or the arrow
            // is None, the row takes focus.
            if (name is not null && FindNamedDescendant(row, name) is { } button)
            {
                button.Focus();
                return;
            }

            row.Focus();
        }));
    }

    private static UIElement? FindNamedDescendant(DependencyObject root, string name)
    {
        // Depth-first in child order: each child's subtree is searched before the next child.
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is FrameworkElement { Name: var childName } element && childName == name)
            {
                return element;
            }

            if (FindNamedDescendant(child, name) is { } nested)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first clip whose row's middle lies below the pointer, skipping rows with no
    /// container, or the count for the end; with middles at 20, 60 and 100, a pointer at 70 gives
    /// 2.
    /// </summary>
    private int MontageInsertionIndex(Point position)
    {
        var clips = Editor.Montage.Clips;
        for (var index = 0; index < clips.Count; index++)
        {
            if (MontageClipList.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem row
                && row.TranslatePoint(new Point(0, row.ActualHeight / 2), MontageClipList).Y > position.Y)
            {
                return index;
            }
        }

        return clips.Count;
    }

    private void ShowMontageInsertionLine(int insertAt)
    {
        // Without an adorner layer no line is shown.
        if (_montageInsertionLine is null)
        {
            if (AdornerLayer.GetAdornerLayer(MontageClipList) is not { } layer)
            {
                return;
            }

            _montageInsertionLine = new InsertionLineAdorner(MontageClipList, (Brush)FindResource("AccentBrush"));
            layer.Add(_montageInsertionLine);
        }

        var clips = Editor.Montage.Clips;
        // The line sits at the top of the row it goes before, or at the bottom of the last row for
        // the end; it stays 0 when there are no rows.
        double y = 0;
        if (insertAt < clips.Count && MontageClipList.ItemContainerGenerator.ContainerFromIndex(insertAt) is ListBoxItem row)
        {
            y = row.TranslatePoint(new Point(0, 0), MontageClipList).Y;
        }
        else if (clips.Count > 0 && MontageClipList.ItemContainerGenerator.ContainerFromIndex(clips.Count - 1) is ListBoxItem last)
        {
            y = last.TranslatePoint(new Point(0, last.ActualHeight), MontageClipList).Y;
        }

        _montageInsertionLine.Y = y;
    }

    private void HideMontageInsertionLine()
    {
        if (_montageInsertionLine is not null)
        {
            // The adorner stays in the layer for the next drag.
            _montageInsertionLine.Y = null;
        }
    }

    private async void OnMontageExportClick(object sender, RoutedEventArgs e)
    {
        var montage = Editor.Montage;
        // Repeat clicks are ignored while an export is running.
        if (_disposed || !montage.CanExport || montage.IsExporting)
        {
            return;
        }

        // using ends the registration when the method returns; null means the tracker takes no
        // more work, and the export does not start.
        using var pendingExport = _interfaceAsyncWork.TryRegister();
        if (pendingExport is null)
        {
            return;
        }

        PauseMontagePlayback();
        try
        {
            // The montage is saved beside its clips when they share one game, else in Montages,
            // and recorded in the Library like any capture.
            var clipRoot = GetClipRoot();
            var placement = MontageViewModel.PlanLibraryPlacement(clipRoot, montage.Clips.Select(clip => clip.Source).ToArray());
            Directory.CreateDirectory(placement.Directory);
            // The callback runs with the export's result; it builds the Library entry with the
            // placement's game name and writes its metadata under the clip root.
            await montage.ExportAsync(
                MontageViewModel.CreateOutputPath(placement.Directory, DateTime.Now),
                async result =>
                {
                    var entry = MontageViewModel.CreateLibraryEntry(result.OutputPath, result, placement.GameName, DateTimeOffset.Now);
                    await _clipLibrary.WriteMetadataAsync(entry, clipRoot);
                    return entry;
                });
            // The confirmation appears only if the window is live and the export left a SavedClip;
            // the Library then reloads without a loading state.
            if (!_disposed && montage.SavedClip is { } saved)
            {
                ShowInAppConfirmation("Montage saved", saved.DisplayName);
                await RetryLibraryLoadAsync(showLoadingState: false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or TimeoutException)
        {
            // The montage's own status already says what went wrong.
            if (!_disposed)
            {
                // A cancelled export ends silently above; these failures show the montage's
                // StatusDetail, with the exception logged.
                ShowActionError(montage.StatusDetail, exception);
            }
        }
    }

    private void OnMontageCancelExportClick(object sender, RoutedEventArgs e) => Editor.Montage.CancelExport();

    private void OnMontageRevealClick(object sender, RoutedEventArgs e)
    {
        // Acts only after an export has left a path; a failed reveal gets an error.
        if (Editor.Montage.LastExportPath is { } path && !FileExplorerLauncher.TryRevealFile(path))
        {
            ShowActionError("The montage could not be shown in File Explorer.");
        }
    }

    #endregion

    /// <summary>
    /// Win32 monitor and window functions from user32, called with the window's handle.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr handle, uint flags);

    /// <summary>
    /// CharSet.Auto binds the Unicode GetMonitorInfoW on Windows.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    /// <summary>
    /// The return value is marshalled from the Win32 BOOL, a 4-byte integer.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(IntPtr handle, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    /// <summary>The Library's selection mode: the captures chosen, by canonical file path.</summary>
    internal sealed class LibrarySelection
    {
        /// <summary>
        /// Case-insensitive, so two paths that differ only in case count as one capture.
        /// </summary>
        private readonly HashSet<string> _paths = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only Begin and Cancel change IsActive; Clear keeps the mode on.
        /// </summary>
        internal bool IsActive { get; private set; }
        internal int Count => _paths.Count;

        internal void Begin()
        {
            IsActive = true;
            _paths.Clear();
        }

        internal void Cancel()
        {
            IsActive = false;
            _paths.Clear();
        }

        internal void Clear() => _paths.Clear();

        internal void Set(IEnumerable<ClipItem> clips)
        {
            // Replaces the set rather than adding to it; clips whose path can't be made canonical
            // are left out.
            _paths.Clear();
            foreach (var clip in clips)
            {
                if (TryGetCanonicalFilePath(clip.FilePath, out var path))
                {
                    _paths.Add(path);
                }
            }
        }

        /// <summary>Drops chosen paths that the library no longer shows.</summary>
        internal void Prune(IEnumerable<ClipItem> clips)
        {
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var clip in clips)
            {
                if (TryGetCanonicalFilePath(clip.FilePath, out var path))
                {
                    present.Add(path);
                }
            }

            // Keeps only chosen paths that are still present; Prune never adds a path.
            _paths.IntersectWith(present);
        }

        /// <summary>The chosen captures among these, the first item per path.</summary>
        internal IReadOnlyList<ClipItem> Resolve(IEnumerable<ClipItem> clips)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var resolved = new List<ClipItem>();
            foreach (var clip in clips)
            {
                // seen.Add is false for a path already taken, so duplicates give only their first
                // clip, in the order clips lists them.
                if (TryGetCanonicalFilePath(clip.FilePath, out var path) && _paths.Contains(path) && seen.Add(path))
                {
                    resolved.Add(clip);
                }
            }

            return resolved;
        }
    }

    /// <summary>
    /// Keeps one player's sources in order. A source is opening from the moment it is given to
    /// the player until it reports opened or failed; a source asked for meanwhile waits as
    /// pending and is given when the opening one reports, so a late report of an older source is
    /// never taken for the newer one. Generation counts the sources given.
    /// </summary>
    internal sealed class MediaSourceGate
    {
        /// <summary>
        /// A source has been given and has not reported yet.
        /// </summary>
        private bool _opening;
        /// <summary>
        /// Only the latest waiting assignment is kept; an earlier one is overwritten.
        /// </summary>
        private Func<bool>? _pendingAssignment;
        /// <summary>
        /// The editor set a new source itself while an older one was still opening.
        /// </summary>
        private bool _pendingDirect;

        /// <summary>
        /// Rises on each source given and on Closed, so a report carrying an older number matches
        /// nothing.
        /// </summary>
        internal long Generation { get; private set; }
        internal bool HasPendingSource => _pendingAssignment is not null || _pendingDirect;

        /// <summary>Gives the source now when nothing is opening; otherwise it waits as pending.</summary>
        internal void Assign(Func<bool> assign)
        {
            // With source A opening at generation 5, assigning B stores it; A's Opened(5) clears
            // opening and gives B, which makes the generation 6.
            if (_opening)
            {
                _pendingAssignment = assign;
                return;
            }

            // assign reports whether a source was given; false leaves the gate as it was.
            if (assign())
            {
                MarkOpening();
            }
        }

        /// <summary>
        /// The editor sets its source itself: while an older one is still opening, the new one
        /// counts as pending until that older one reports.
        /// </summary>
        internal void Prepare(ClipEditorViewModel editor)
        {
            // Pending only if something is opening and the editor holds a clip; either way the new
            // source counts as opening under a new generation.
            _pendingDirect = _opening && editor.HasClip;
            MarkOpening();
        }

        internal void MarkOpening()
        {
            Generation++;
            _opening = true;
        }

        /// <summary>
        /// Opened and Failed are treated alike: either report ends the opening.
        /// </summary>
        internal void Opened(long generation) => Reported(generation);

        internal void Failed(long generation) => Reported(generation);

        /// <summary>The player holds no source any more.</summary>
        internal void Closed()
        {
            // Raising the generation makes any late report from the closed source stale.
            Generation++;
            _opening = false;
            _pendingAssignment = null;
            _pendingDirect = false;
        }

        /// <summary>
        /// Drops waiting sources but keeps the current one opening.
        /// </summary>
        internal void DropPending()
        {
            _pendingAssignment = null;
            _pendingDirect = false;
        }

        private void Reported(long generation)
        {
            // The first report after Prepare's pending flag is taken as the older source's,
            // whatever its number; it only clears the flag, so the newer source stays opening
            // until its own report matches Generation.
            if (_pendingDirect)
            {
                // The older source reported; the newer one is now the one opening.
                _pendingDirect = false;
                return;
            }

            // A report from a source replaced since then changes nothing.
            if (generation != Generation)
            {
                return;
            }

            _opening = false;
            if (_pendingAssignment is { } pending)
            {
                // Cleared before Assign so the waiting source is given once; _opening is false
                // here, so Assign gives it at once.
                _pendingAssignment = null;
                Assign(pending);
            }
        }
    }
}
