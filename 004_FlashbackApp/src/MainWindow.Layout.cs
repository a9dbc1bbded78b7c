/*
 * Declares the window's named controls as internal fields and builds them in code.
 * InitializeComponent creates each stored element through Create<T>, which sets its Name to the
 * field's name via nameof, then subscribes the matching handler of this partial class. Controls
 * that need no later access come from the CreateButton, CreateMenuItem, CreateSectionButton,
 * CreateToggle and CreateDropDown helpers, which attach one handler and return the new control.
 * The fields stay null until InitializeComponent runs, so code that reads them must run after it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using Flashback.App.Windows;

namespace Flashback.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Assigned this in InitializeComponent, so it refers to the window itself; the window's Name
    /// is set to the same text.
    /// </summary>
    internal MainWindow RootWindow;
    internal ScrollViewer RailNavigationScroller;
    internal StackPanel TopNavigation;
    /// <summary>
    /// All six navigation radio buttons subscribe the same OnNavigationChecked handler to Checked,
    /// so that handler learns which page was chosen from the sender.
    /// </summary>
    internal RadioButton CaptureNav;
    internal RadioButton LibraryNav;
    internal RadioButton CloudNav;
    internal RadioButton EditorNav;
    internal RadioButton OverlaysNav;
    internal RadioButton PreferencesNav;
    /// <summary>
    /// This button, ReplayUpdateButton and an unnamed button in the updates settings card all share
    /// OnUpdateActionClick.
    /// </summary>
    internal Button TitleBarUpdateButton;
    internal Border TitleBarStatusPill;
    internal TextBlock TitleBarStatusGame;
    internal Button MaximizeButton;
    internal TextBlock MaximizeGlyph;
    internal Grid MainInteractiveSurface;
    internal PageHostTabControl PageTabs;

    internal ScrollViewer ReplayPageScroller;
    internal Border ReplayHero;
    internal LastClipBackdrop ReplayBackdrop;
    internal Rectangle ReplayHeroShade;
    internal Button ReplayLastClipButton;
    internal TextBlock ReplayStatusTitle;
    internal TextBlock ReplayStatusAnnouncement;
    internal Button ReplaySaveButton;
    internal ShortcutKeys ReplaySaveShortcutKeys;
    internal ShortcutKeys ReplayScreenshotShortcutKeys;
    internal TextBlock ReplaySaveShortcutProblem;
    internal TextBlock ReplayScreenshotShortcutProblem;
    internal StackPanel ReplaySaveDestination;
    internal TextBlock RailPrivacyLabel;
    internal Border ReplayUpdateCard;
    internal Button ReplayUpdateButton;
    internal TextBlock ReplayQualityText;
    internal ItemsControl ReplayRecentClips;

    internal Grid LibraryPageLayout;
    internal Grid LibraryHeaderLayout;
    internal StackPanel LibraryHeaderCopy;
    internal StackPanel LibraryHeadingRow;
    internal TextBlock LibraryHeading;
    internal TextBlock LibraryFilterResultAnnouncement;
    internal TextBlock LibraryStatusAnnouncement;
    internal WrapPanel LibraryHeaderActions;
    internal StackPanel LibraryStorageMeter;
    internal Button LibrarySelectButton;
    internal Button LibraryManageButton;
    /// <summary>
    /// OnOpenClipFolderClick is attached here, to LibraryEmptyOpenFolderButton and to
    /// LibraryErrorOpenFolderButton, so all three open the same folder action.
    /// </summary>
    internal Button LibraryOpenFolderButton;
    internal Grid LibraryGamePosterRow;
    internal ScrollViewer LibraryGamePosterStrip;
    /// <summary>
    /// ColumnDefinition is not a FrameworkElement, so this and the other column definitions are
    /// built with an object initializer; Create&lt;T&gt; would not compile for them.
    /// </summary>
    internal ColumnDefinition LibraryGameFilterGap;
    internal ColumnDefinition LibraryGameFilterColumn;
    internal StackPanel LibrarySearchFilter;
    internal TextBox LibrarySearchBox;
    internal StackPanel LibraryGameFilter;
    internal ComboBox LibraryGameFilterBox;
    internal StackPanel LibraryMediaFilter;
    internal ListBox LibraryMediaSwitch;
    internal Grid LibraryToolbarLayout;
    internal StackPanel LibraryToolbarControls;
    internal TextBlock LibraryViewLabel;
    internal TextBlock LibrarySortLabel;
    internal Grid LibrarySelectionBarLayout;
    internal TextBlock LibrarySelectionAnnouncement;
    internal WrapPanel LibrarySelectionActions;
    internal Button LibraryMakeMontageButton;
    internal Button LibraryClearSelectionButton;
    internal Button LibraryDeleteSelectedButton;
    internal Button LibraryCancelSelectionButton;
    internal ScrollViewer LibraryLoadingScroller;
    internal ScrollViewer LibraryEmptyScroller;
    internal Button LibraryEmptyOpenFolderButton;
    internal ScrollViewer LibraryErrorScroller;
    internal Button LibraryErrorOpenFolderButton;
    internal ScrollViewer LibraryNoMatchesScroller;
    internal Button LibraryClearFiltersButton;
    /// <summary>
    /// Gets four handlers: SelectionChanged, a preview left-button press, a preview key press and a
    /// right-button release; the Preview events tunnel, so their handlers see the input before the
    /// ListBox's own selection handling does.
    /// </summary>
    internal ListBox LibraryClipList;

    /// <summary>
    /// Routes both DragEnter and DragOver to OnEditorDragEnter, so that handler runs on entry and
    /// again on every drag movement over the page.
    /// </summary>
    internal Grid EditorPageLayout;
    internal StackPanel EditorModeSwitcher;
    internal RadioButton EditorTrimModeButton;
    internal RadioButton EditorMontageModeButton;
    internal DockPanel EditorHeaderClip;
    internal StackPanel EditorHeaderActions;
    internal Button EditorHeaderLibraryButton;
    internal Button EditorHeaderOpenFileButton;
    internal Border EditorDropZone;
    internal WrapPanel EditorSourceChoices;
    internal Button EditorChooseFromLibraryButton;
    internal Button EditorOpenFileButton;
    internal Grid EditorColumns;
    internal ColumnDefinition EditorPrimaryColumnDefinition;
    internal Grid EditorPreviewSurface;
    /// <summary>
    /// Subscribes MediaOpened, MediaEnded and MediaFailed; MontageMedia gets the matching montage
    /// handlers in the same way.
    /// </summary>
    internal MediaElement EditorMedia;
    internal Image EditorSwapFrame;
    internal Image EditorInitialFrame;
    internal Border EditorTransportBar;
    internal Button EditorPlayButton;
    internal TextBlock EditorPlayGlyph;
    internal TextBlock EditorPlayLabel;
    internal Button EditorMuteButton;
    internal Border EditorTimelineBlock;
    internal TrimRangeSlider EditorTimeline;
    internal StackPanel EditorRightColumn;
    internal TextBlock EditorSelectionLength;
    internal Border DiscordShareCard;

    internal Grid MontageWorkspace;
    internal Grid MontageColumns;
    internal ColumnDefinition MontagePrimaryColumnDefinition;
    internal Grid MontagePreviewSurface;
    internal MediaElement MontageMedia;
    internal Image MontageSwapFrame;
    internal Image MontageInitialFrame;
    internal TextBlock MontagePlayGlyph;
    internal TextBlock MontagePlayLabel;
    internal TrimRangeSlider MontageTimeline;
    internal Border MontageClipSoundRow;
    internal Border MontageSoundCard;
    internal Button MontageChooseMusicButton;
    internal StackPanel MontageRightColumn;
    /// <summary>
    /// Combines a preview press and preview mouse move with DragOver, DragLeave and Drop handlers,
    /// plus a preview key handler.
    /// </summary>
    internal ListBox MontageClipList;
    internal Border MontageExportCard;
    internal Button MontageExportButton;
    internal Button MontageUploadButton;

    internal Grid OverlaysLayoutGrid;
    internal ColumnDefinition OverlaysGapColumn;
    internal ColumnDefinition OverlaysSideColumn;
    internal CheckBox OverlayRecordInputsSwitch;
    internal InputOverlayPlacementEditor OverlayPlacementPreview;
    internal Border OverlayRecordingOffNotice;
    internal ToggleButton OverlayCustomKeysToggle;
    internal WrapPanel OverlayControlCards;
    internal StackPanel OverlaysSidePanel;
    internal ListBox OverlayStyleList;

    /// <summary>
    /// InitializeComponent creates twelve section buttons for this nav in a loop, each a
    /// RadioButton wired to OnSettingsSectionClick; none is kept in a field.
    /// </summary>
    internal Border SettingsSectionNav;
    internal StackPanel SettingsSectionList;
    internal ScrollViewer SettingsScrollViewer;
    internal Grid SettingsContentGrid;
    internal ListBox ThemeSelector;
    internal ListBox RecordingPresetList;
    internal Grid SettingsColumns;
    internal StackPanel SettingsLeftColumn;
    /// <summary>
    /// Both naming template boxes share OnNamingTemplateFocused on GotKeyboardFocus.
    /// </summary>
    internal TextBox ClipNameTemplateBox;
    internal TextBox ScreenshotNameTemplateBox;
    internal StackPanel SettingsRightColumn;
    internal Grid SystemAudioVolumeRow;
    internal Grid MicrophoneVolumeRow;
    internal CheckBox ReduceMicrophoneNoiseSwitch;
    internal Grid MicrophoneNoiseReductionStrengthRow;
    internal ListBox MicrophoneNoiseReductionStrengthSwitch;
    internal TextBlock VoiceUploadHelpText;
    internal Grid SoundVolumeRow;
    internal Border StorageSettingsCard;
    internal ShortcutEditor ReplayShortcutEditor;
    internal ShortcutEditor ScreenshotShortcutEditor;
    internal Border StartupRegistrationWarningNote;
    internal Border AppUpdatesSettingsCard;
    internal Grid SettingsFooterLayout;
    internal StackPanel SettingsFooterStatus;
    internal StackPanel SettingsFooterActions;

    /// <summary>
    /// InsightCancelButton is the only control in this group with a handler, OnCancelInsightClick.
    /// </summary>
    internal Border InsightBusyOverlay;
    internal TextBlock InsightActivityTitle;
    internal TextBlock InsightActivityDetail;
    internal ProgressBar InsightProgressBar;
    internal TextBlock InsightProgressText;
    internal Button InsightCancelButton;
    internal ToastHost Toasts;
    internal WindowEdgeOutline WindowOutline;

    /// <summary>
    /// The FrameworkElement and new() constraints let it construct T and set Name in one
    /// expression; passing nameof of the target field keeps both names equal, e.g.
    /// Create&lt;Grid&gt;(nameof(LibraryPageLayout)) yields a Grid named LibraryPageLayout.
    /// </summary>
    private static T Create<T>(string name) where T : FrameworkElement, new() => new T { Name = name };

    /// <summary>
    /// Builds an unnamed button with one Click handler; the caller decides whether to keep the
    /// reference.
    /// </summary>
    private static Button CreateButton(RoutedEventHandler onClick)
    {
        var button = new Button();
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Same pattern for menu items: one Click handler, no name.
    /// </summary>
    private static MenuItem CreateMenuItem(RoutedEventHandler onClick)
    {
        var item = new MenuItem();
        item.Click += onClick;
        return item;
    }

    /// <summary>
    /// Wires Click rather than Checked, so the handler runs on every click, including a click on a
    /// button that is already checked.
    /// </summary>
    private static RadioButton CreateSectionButton(RoutedEventHandler onClick)
    {
        var button = new RadioButton();
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Wires Click rather than Checked or Unchecked, so one handler runs in both directions and can
    /// read IsChecked to tell which.
    /// </summary>
    private static ToggleButton CreateToggle(RoutedEventHandler onClick)
    {
        var toggle = new ToggleButton();
        toggle.Click += onClick;
        return toggle;
    }

    /// <summary>
    /// Takes a plain EventHandler because ComboBox.DropDownOpened is not a routed event; the
    /// handler runs each time the list opens.
    /// </summary>
    private static ComboBox CreateDropDown(System.EventHandler onOpened)
    {
        var comboBox = new ComboBox();
        comboBox.DropDownOpened += onOpened;
        return comboBox;
    }

    /// <summary>
    /// Sets RootWindow and the window name first, then subscribes StateChanged, LocationChanged and
    /// SizeChanged before building each page in field order. Several unnamed buttons share one
    /// handler: four use OnEditorNudgeClick, four OnMontageNudgeClick, five
    /// OnOverlayPlacementClick, and three toggles use OnAudioExclusionToggleClick.
    /// </summary>
    public void InitializeComponent()
    {
        RootWindow = this;
        Name = nameof(RootWindow);
        StateChanged += OnWindowStateChanged;
        LocationChanged += OnWindowLocationChanged;
        SizeChanged += OnWindowSizeChanged;

        CreateMenuItem(OnCaptureHealthClick);
        CreateMenuItem(OnRenameClipClick);
        CreateMenuItem(OnClipTagsClick);
        CreateMenuItem(OnShareClipClick);
        CreateMenuItem(OnUploadClipClick);
        CreateMenuItem(OnRevealClipClick);
        CreateMenuItem(OnCopyClipPathClick);
        CreateMenuItem(OnDeleteClipClick);
        CreateMenuItem(OnDeleteAllClipsClick);
        CreateMenuItem(OnDeleteAllScreenshotsClick);

        var titleBar = new Border();
        titleBar.MouseLeftButtonDown += OnTitleBarMouseDown;

        RailNavigationScroller = Create<ScrollViewer>(nameof(RailNavigationScroller));
        TopNavigation = Create<StackPanel>(nameof(TopNavigation));
        CaptureNav = Create<RadioButton>(nameof(CaptureNav));
        CaptureNav.Checked += OnNavigationChecked;
        LibraryNav = Create<RadioButton>(nameof(LibraryNav));
        LibraryNav.Checked += OnNavigationChecked;
        CloudNav = Create<RadioButton>(nameof(CloudNav));
        CloudNav.Checked += OnNavigationChecked;
        EditorNav = Create<RadioButton>(nameof(EditorNav));
        EditorNav.Checked += OnNavigationChecked;
        OverlaysNav = Create<RadioButton>(nameof(OverlaysNav));
        OverlaysNav.Checked += OnNavigationChecked;
        PreferencesNav = Create<RadioButton>(nameof(PreferencesNav));
        PreferencesNav.Checked += OnNavigationChecked;
        TitleBarUpdateButton = Create<Button>(nameof(TitleBarUpdateButton));
        TitleBarUpdateButton.Click += OnUpdateActionClick;
        TitleBarStatusPill = Create<Border>(nameof(TitleBarStatusPill));
        TitleBarStatusGame = Create<TextBlock>(nameof(TitleBarStatusGame));
        CreateButton(OnMinimizeClick);
        MaximizeButton = Create<Button>(nameof(MaximizeButton));
        MaximizeButton.Click += OnMaximizeClick;
        MaximizeGlyph = Create<TextBlock>(nameof(MaximizeGlyph));
        CreateButton(OnCloseClick);
        MainInteractiveSurface = Create<Grid>(nameof(MainInteractiveSurface));
        PageTabs = Create<PageHostTabControl>(nameof(PageTabs));

        ReplayPageScroller = Create<ScrollViewer>(nameof(ReplayPageScroller));
        ReplayHero = Create<Border>(nameof(ReplayHero));
        ReplayBackdrop = Create<LastClipBackdrop>(nameof(ReplayBackdrop));
        ReplayHeroShade = Create<Rectangle>(nameof(ReplayHeroShade));
        ReplayLastClipButton = Create<Button>(nameof(ReplayLastClipButton));
        ReplayLastClipButton.Click += OnOpenClipClick;
        ReplayStatusTitle = Create<TextBlock>(nameof(ReplayStatusTitle));
        ReplayStatusAnnouncement = Create<TextBlock>(nameof(ReplayStatusAnnouncement));
        ReplaySaveButton = Create<Button>(nameof(ReplaySaveButton));
        ReplaySaveButton.Click += OnSaveReplayClick;
        ReplaySaveShortcutKeys = Create<ShortcutKeys>(nameof(ReplaySaveShortcutKeys));
        CreateButton(OnSaveScreenshotClick);
        ReplayScreenshotShortcutKeys = Create<ShortcutKeys>(nameof(ReplayScreenshotShortcutKeys));
        CreateButton(OnToggleRecorderClick);
        ReplaySaveShortcutProblem = Create<TextBlock>(nameof(ReplaySaveShortcutProblem));
        ReplayScreenshotShortcutProblem = Create<TextBlock>(nameof(ReplayScreenshotShortcutProblem));
        ReplaySaveDestination = Create<StackPanel>(nameof(ReplaySaveDestination));
        RailPrivacyLabel = Create<TextBlock>(nameof(RailPrivacyLabel));
        ReplayUpdateCard = Create<Border>(nameof(ReplayUpdateCard));
        ReplayUpdateButton = Create<Button>(nameof(ReplayUpdateButton));
        ReplayUpdateButton.Click += OnUpdateActionClick;
        CreateButton(OnNavigateButtonClick);
        CreateButton(OnUseAv1Click);
        CreateButton(OnDeclineAv1OfferClick);
        CreateButton(OnShowAudioTroubleshootingGuideClick);
        CreateButton(OnOpenMicrophoneHelpClick);
        ReplayQualityText = Create<TextBlock>(nameof(ReplayQualityText));
        CreateButton(OnNavigateButtonClick);
        CreateButton(OnNavigateButtonClick);
        ReplayRecentClips = Create<ItemsControl>(nameof(ReplayRecentClips));

        LibraryPageLayout = Create<Grid>(nameof(LibraryPageLayout));
        LibraryHeaderLayout = Create<Grid>(nameof(LibraryHeaderLayout));
        LibraryHeaderCopy = Create<StackPanel>(nameof(LibraryHeaderCopy));
        LibraryHeadingRow = Create<StackPanel>(nameof(LibraryHeadingRow));
        LibraryHeading = Create<TextBlock>(nameof(LibraryHeading));
        LibraryFilterResultAnnouncement = Create<TextBlock>(nameof(LibraryFilterResultAnnouncement));
        LibraryStatusAnnouncement = Create<TextBlock>(nameof(LibraryStatusAnnouncement));
        LibraryHeaderActions = Create<WrapPanel>(nameof(LibraryHeaderActions));
        LibraryStorageMeter = Create<StackPanel>(nameof(LibraryStorageMeter));
        LibrarySelectButton = Create<Button>(nameof(LibrarySelectButton));
        LibrarySelectButton.Click += OnBeginLibrarySelectionClick;
        LibraryManageButton = Create<Button>(nameof(LibraryManageButton));
        LibraryManageButton.Click += OnOpenLibraryManageMenuClick;
        LibraryOpenFolderButton = Create<Button>(nameof(LibraryOpenFolderButton));
        LibraryOpenFolderButton.Click += OnOpenClipFolderClick;
        LibraryGamePosterRow = Create<Grid>(nameof(LibraryGamePosterRow));
        LibraryGamePosterStrip = Create<ScrollViewer>(nameof(LibraryGamePosterStrip));
        LibraryGamePosterStrip.ScrollChanged += OnLibraryPosterScrollChanged;
        LibraryGameFilterGap = new ColumnDefinition { Name = nameof(LibraryGameFilterGap) };
        LibraryGameFilterColumn = new ColumnDefinition { Name = nameof(LibraryGameFilterColumn) };
        LibrarySearchFilter = Create<StackPanel>(nameof(LibrarySearchFilter));
        LibrarySearchBox = Create<TextBox>(nameof(LibrarySearchBox));
        LibrarySearchBox.PreviewKeyDown += OnLibrarySearchKeyDown;
        CreateButton(OnClearClipSearchClick);
        LibraryGameFilter = Create<StackPanel>(nameof(LibraryGameFilter));
        LibraryGameFilterBox = Create<ComboBox>(nameof(LibraryGameFilterBox));
        LibraryMediaFilter = Create<StackPanel>(nameof(LibraryMediaFilter));
        LibraryMediaSwitch = Create<ListBox>(nameof(LibraryMediaSwitch));
        LibraryToolbarLayout = Create<Grid>(nameof(LibraryToolbarLayout));
        LibraryToolbarControls = Create<StackPanel>(nameof(LibraryToolbarControls));
        LibraryViewLabel = Create<TextBlock>(nameof(LibraryViewLabel));
        LibrarySortLabel = Create<TextBlock>(nameof(LibrarySortLabel));
        LibrarySelectionBarLayout = Create<Grid>(nameof(LibrarySelectionBarLayout));
        LibrarySelectionAnnouncement = Create<TextBlock>(nameof(LibrarySelectionAnnouncement));
        LibrarySelectionActions = Create<WrapPanel>(nameof(LibrarySelectionActions));
        LibraryMakeMontageButton = Create<Button>(nameof(LibraryMakeMontageButton));
        LibraryMakeMontageButton.Click += OnMakeMontageFromSelectionClick;
        CreateButton(OnSelectAllShownCapturesClick);
        LibraryClearSelectionButton = Create<Button>(nameof(LibraryClearSelectionButton));
        LibraryClearSelectionButton.Click += OnClearSelectedCapturesClick;
        LibraryDeleteSelectedButton = Create<Button>(nameof(LibraryDeleteSelectedButton));
        LibraryDeleteSelectedButton.Click += OnDeleteSelectedCapturesClick;
        LibraryCancelSelectionButton = Create<Button>(nameof(LibraryCancelSelectionButton));
        LibraryCancelSelectionButton.Click += OnCancelLibrarySelectionClick;
        LibraryLoadingScroller = Create<ScrollViewer>(nameof(LibraryLoadingScroller));
        LibraryEmptyScroller = Create<ScrollViewer>(nameof(LibraryEmptyScroller));
        LibraryEmptyOpenFolderButton = Create<Button>(nameof(LibraryEmptyOpenFolderButton));
        LibraryEmptyOpenFolderButton.Click += OnOpenClipFolderClick;
        LibraryErrorScroller = Create<ScrollViewer>(nameof(LibraryErrorScroller));
        CreateButton(OnRetryLibraryClick);
        LibraryErrorOpenFolderButton = Create<Button>(nameof(LibraryErrorOpenFolderButton));
        LibraryErrorOpenFolderButton.Click += OnOpenClipFolderClick;
        CreateButton(OnChooseLibraryFolderClick);
        LibraryNoMatchesScroller = Create<ScrollViewer>(nameof(LibraryNoMatchesScroller));
        LibraryClearFiltersButton = Create<Button>(nameof(LibraryClearFiltersButton));
        LibraryClearFiltersButton.Click += OnClearClipFiltersClick;
        LibraryClipList = Create<ListBox>(nameof(LibraryClipList));
        LibraryClipList.SelectionChanged += OnLibrarySelectionChanged;
        LibraryClipList.PreviewMouseLeftButtonDown += OnLibraryCapturePreviewMouseLeftButtonDown;
        LibraryClipList.PreviewKeyDown += OnLibrarySelectionKeyDown;
        LibraryClipList.MouseRightButtonUp += OnLibraryCaptureMouseRightButtonUp;

        EditorPageLayout = Create<Grid>(nameof(EditorPageLayout));
        EditorPageLayout.DragEnter += OnEditorDragEnter;
        EditorPageLayout.DragOver += OnEditorDragEnter;
        EditorPageLayout.DragLeave += OnEditorDragLeave;
        EditorPageLayout.Drop += OnEditorDrop;
        EditorModeSwitcher = Create<StackPanel>(nameof(EditorModeSwitcher));
        EditorTrimModeButton = Create<RadioButton>(nameof(EditorTrimModeButton));
        EditorTrimModeButton.Checked += OnEditorModeChecked;
        EditorMontageModeButton = Create<RadioButton>(nameof(EditorMontageModeButton));
        EditorMontageModeButton.Checked += OnEditorModeChecked;
        EditorHeaderClip = Create<DockPanel>(nameof(EditorHeaderClip));
        EditorHeaderActions = Create<StackPanel>(nameof(EditorHeaderActions));
        EditorHeaderLibraryButton = Create<Button>(nameof(EditorHeaderLibraryButton));
        EditorHeaderLibraryButton.Click += OnEditorChooseFromLibraryClick;
        EditorHeaderOpenFileButton = Create<Button>(nameof(EditorHeaderOpenFileButton));
        EditorHeaderOpenFileButton.Click += OnEditorBrowseClick;
        CreateButton(OnEditorClearClick);
        EditorDropZone = Create<Border>(nameof(EditorDropZone));
        EditorSourceChoices = Create<WrapPanel>(nameof(EditorSourceChoices));
        EditorChooseFromLibraryButton = Create<Button>(nameof(EditorChooseFromLibraryButton));
        EditorChooseFromLibraryButton.Click += OnEditorChooseFromLibraryClick;
        EditorOpenFileButton = Create<Button>(nameof(EditorOpenFileButton));
        EditorOpenFileButton.Click += OnEditorBrowseClick;
        EditorColumns = Create<Grid>(nameof(EditorColumns));
        EditorPrimaryColumnDefinition = new ColumnDefinition { Name = nameof(EditorPrimaryColumnDefinition) };
        EditorPreviewSurface = Create<Grid>(nameof(EditorPreviewSurface));
        EditorMedia = Create<MediaElement>(nameof(EditorMedia));
        EditorMedia.MediaOpened += OnEditorMediaOpened;
        EditorMedia.MediaEnded += OnEditorMediaEnded;
        EditorMedia.MediaFailed += OnEditorMediaFailed;
        EditorSwapFrame = Create<Image>(nameof(EditorSwapFrame));
        EditorInitialFrame = Create<Image>(nameof(EditorInitialFrame));
        EditorTransportBar = Create<Border>(nameof(EditorTransportBar));
        EditorPlayButton = Create<Button>(nameof(EditorPlayButton));
        EditorPlayButton.Click += OnEditorPlayPauseClick;
        EditorPlayGlyph = Create<TextBlock>(nameof(EditorPlayGlyph));
        EditorPlayLabel = Create<TextBlock>(nameof(EditorPlayLabel));
        EditorMuteButton = Create<Button>(nameof(EditorMuteButton));
        EditorMuteButton.Click += OnEditorMuteClick;
        CreateButton(OnEditorFullscreenClick);
        EditorTimelineBlock = Create<Border>(nameof(EditorTimelineBlock));
        EditorTimeline = Create<TrimRangeSlider>(nameof(EditorTimeline));
        EditorRightColumn = Create<StackPanel>(nameof(EditorRightColumn));
        EditorSelectionLength = Create<TextBlock>(nameof(EditorSelectionLength));
        CreateButton(OnEditorResetTrimClick);
        CreateButton(OnEditorNudgeClick);
        CreateButton(OnEditorNudgeClick);
        CreateButton(OnEditorNudgeClick);
        CreateButton(OnEditorNudgeClick);
        CreateButton(OnEditorSaveClick);
        CreateButton(OnEditorSaveAsClick);
        CreateButton(OnEditorCancelExportClick);
        CreateButton(OnEditorRevealExportClick);
        DiscordShareCard = Create<Border>(nameof(DiscordShareCard));
        CreateButton(OnEditorCompressForDiscordClick);
        CreateButton(OnEditorCompressForDiscordAsClick);

        MontageWorkspace = Create<Grid>(nameof(MontageWorkspace));
        MontageColumns = Create<Grid>(nameof(MontageColumns));
        MontagePrimaryColumnDefinition = new ColumnDefinition { Name = nameof(MontagePrimaryColumnDefinition) };
        MontagePreviewSurface = Create<Grid>(nameof(MontagePreviewSurface));
        MontageMedia = Create<MediaElement>(nameof(MontageMedia));
        MontageMedia.MediaOpened += OnMontageMediaOpened;
        MontageMedia.MediaEnded += OnMontageMediaEnded;
        MontageMedia.MediaFailed += OnMontageMediaFailed;
        MontageSwapFrame = Create<Image>(nameof(MontageSwapFrame));
        MontageInitialFrame = Create<Image>(nameof(MontageInitialFrame));
        CreateButton(OnMontageAddClipsClick);
        CreateButton(OnMontagePlayPauseClick);
        MontagePlayGlyph = Create<TextBlock>(nameof(MontagePlayGlyph));
        MontagePlayLabel = Create<TextBlock>(nameof(MontagePlayLabel));
        CreateButton(OnMontageResetTrimClick);
        MontageTimeline = Create<TrimRangeSlider>(nameof(MontageTimeline));
        CreateButton(OnMontageNudgeClick);
        CreateButton(OnMontageNudgeClick);
        CreateButton(OnMontageNudgeClick);
        CreateButton(OnMontageNudgeClick);
        MontageClipSoundRow = Create<Border>(nameof(MontageClipSoundRow));
        MontageSoundCard = Create<Border>(nameof(MontageSoundCard));
        MontageChooseMusicButton = Create<Button>(nameof(MontageChooseMusicButton));
        MontageChooseMusicButton.Click += OnMontageChooseMusicClick;
        CreateButton(OnMontageRemoveMusicClick);
        MontageRightColumn = Create<StackPanel>(nameof(MontageRightColumn));
        CreateButton(OnMontageAddClipsClick);
        MontageClipList = Create<ListBox>(nameof(MontageClipList));
        MontageClipList.PreviewMouseLeftButtonDown += OnMontageListPreviewMouseLeftButtonDown;
        MontageClipList.PreviewMouseMove += OnMontageListPreviewMouseMove;
        MontageClipList.DragOver += OnMontageListDragOver;
        MontageClipList.DragLeave += OnMontageListDragLeave;
        MontageClipList.Drop += OnMontageListDrop;
        MontageClipList.PreviewKeyDown += OnMontageListPreviewKeyDown;
        CreateButton(OnMontageClearClick);
        MontageExportCard = Create<Border>(nameof(MontageExportCard));
        MontageExportButton = Create<Button>(nameof(MontageExportButton));
        MontageExportButton.Click += OnMontageExportClick;
        CreateButton(OnMontageCancelExportClick);
        MontageUploadButton = Create<Button>(nameof(MontageUploadButton));
        MontageUploadButton.Click += OnUploadClipClick;
        CreateButton(OnMontageRevealClick);

        OverlaysLayoutGrid = Create<Grid>(nameof(OverlaysLayoutGrid));
        OverlaysGapColumn = new ColumnDefinition { Name = nameof(OverlaysGapColumn) };
        OverlaysSideColumn = new ColumnDefinition { Name = nameof(OverlaysSideColumn) };
        OverlayRecordInputsSwitch = Create<CheckBox>(nameof(OverlayRecordInputsSwitch));
        OverlayPlacementPreview = Create<InputOverlayPlacementEditor>(nameof(OverlayPlacementPreview));
        OverlayRecordingOffNotice = Create<Border>(nameof(OverlayRecordingOffNotice));
        CreateButton(OnTurnOnInputRecordingClick);
        CreateButton(OnOverlayPlacementClick);
        CreateButton(OnOverlayPlacementClick);
        CreateButton(OnOverlayPlacementClick);
        CreateButton(OnOverlayPlacementClick);
        CreateButton(OnOverlayPlacementClick);
        CreateButton(OnOverlayDragHintClick);
        OverlayCustomKeysToggle = Create<ToggleButton>(nameof(OverlayCustomKeysToggle));
        OverlayControlCards = Create<WrapPanel>(nameof(OverlayControlCards));
        OverlaysSidePanel = Create<StackPanel>(nameof(OverlaysSidePanel));
        OverlayStyleList = Create<ListBox>(nameof(OverlayStyleList));
        CreateButton(OnApplyOverlayClick);

        SettingsSectionNav = Create<Border>(nameof(SettingsSectionNav));
        SettingsSectionList = Create<StackPanel>(nameof(SettingsSectionList));
        for (var section = 0; section < 12; section++)
        {
            CreateSectionButton(OnSettingsSectionClick);
        }
        SettingsScrollViewer = Create<ScrollViewer>(nameof(SettingsScrollViewer));
        SettingsScrollViewer.ScrollChanged += OnSettingsScrollChanged;
        SettingsContentGrid = Create<Grid>(nameof(SettingsContentGrid));
        ThemeSelector = Create<ListBox>(nameof(ThemeSelector));
        ThemeSelector.SelectionChanged += OnThemeSelectionChanged;
        CreateButton(OnChooseWindowOutlineColorClick);
        RecordingPresetList = Create<ListBox>(nameof(RecordingPresetList));
        SettingsColumns = Create<Grid>(nameof(SettingsColumns));
        SettingsLeftColumn = Create<StackPanel>(nameof(SettingsLeftColumn));
        CreateDropDown(OnDisplayDropDownOpened);
        CreateButton(OnOpenAv1VideoExtensionClick);
        CreateButton(OnApplyCustomReplayLengthClick);
        CreateButton(OnResetActiveGameProfileClick);
        CreateButton(OnResetAllGameProfilesClick);
        CreateButton(OnAddGameProfileClick);
        ClipNameTemplateBox = Create<TextBox>(nameof(ClipNameTemplateBox));
        ClipNameTemplateBox.GotKeyboardFocus += OnNamingTemplateFocused;
        ScreenshotNameTemplateBox = Create<TextBox>(nameof(ScreenshotNameTemplateBox));
        ScreenshotNameTemplateBox.GotKeyboardFocus += OnNamingTemplateFocused;
        SettingsRightColumn = Create<StackPanel>(nameof(SettingsRightColumn));
        CreateDropDown(OnAudioDeviceDropDownOpened);
        SystemAudioVolumeRow = Create<Grid>(nameof(SystemAudioVolumeRow));
        CreateButton(OnResetSystemAudioVolumeClick);
        CreateDropDown(OnAudioDeviceDropDownOpened);
        MicrophoneVolumeRow = Create<Grid>(nameof(MicrophoneVolumeRow));
        CreateButton(OnResetMicrophoneVolumeClick);
        ReduceMicrophoneNoiseSwitch = Create<CheckBox>(nameof(ReduceMicrophoneNoiseSwitch));
        MicrophoneNoiseReductionStrengthRow = Create<Grid>(nameof(MicrophoneNoiseReductionStrengthRow));
        MicrophoneNoiseReductionStrengthSwitch = Create<ListBox>(nameof(MicrophoneNoiseReductionStrengthSwitch));
        CreateToggle(OnAudioExclusionToggleClick);
        CreateToggle(OnAudioExclusionToggleClick);
        CreateToggle(OnAudioExclusionToggleClick);
        VoiceUploadHelpText = Create<TextBlock>(nameof(VoiceUploadHelpText));
        CreateButton(OnOpenCloudUploadSettingsClick);
        CreateDropDown(OnAudioDeviceDropDownOpened);
        SoundVolumeRow = Create<Grid>(nameof(SoundVolumeRow));
        CreateButton(OnPreviewSoundClick);
        var customSoundDropTarget = new Border();
        customSoundDropTarget.Drop += OnCustomSoundDrop;
        customSoundDropTarget.DragOver += OnCustomSoundDragOver;
        CreateButton(OnBrowseCustomSoundClick);
        CreateButton(OnRemoveCustomSoundClick);
        StorageSettingsCard = Create<Border>(nameof(StorageSettingsCard));
        CreateButton(OnBrowseFolderClick);
        CreateButton(OnReviewStorageClick);
        ReplayShortcutEditor = Create<ShortcutEditor>(nameof(ReplayShortcutEditor));
        ScreenshotShortcutEditor = Create<ShortcutEditor>(nameof(ScreenshotShortcutEditor));
        StartupRegistrationWarningNote = Create<Border>(nameof(StartupRegistrationWarningNote));
        AppUpdatesSettingsCard = Create<Border>(nameof(AppUpdatesSettingsCard));
        CreateButton(OnUpdateActionClick);
        CreateButton(OnOpenChangelogClick);
        CreateButton(OnReportBugClick);
        CreateButton(OnJoinDiscordClick);
        SettingsFooterLayout = Create<Grid>(nameof(SettingsFooterLayout));
        SettingsFooterStatus = Create<StackPanel>(nameof(SettingsFooterStatus));
        SettingsFooterActions = Create<StackPanel>(nameof(SettingsFooterActions));
        CreateButton(OnRestoreDefaultsClick);
        CreateButton(OnSupportDiagnosticsClick);
        CreateButton(OnApplySettingsClick);

        InsightBusyOverlay = Create<Border>(nameof(InsightBusyOverlay));
        InsightActivityTitle = Create<TextBlock>(nameof(InsightActivityTitle));
        InsightActivityDetail = Create<TextBlock>(nameof(InsightActivityDetail));
        InsightProgressBar = Create<ProgressBar>(nameof(InsightProgressBar));
        InsightProgressText = Create<TextBlock>(nameof(InsightProgressText));
        InsightCancelButton = Create<Button>(nameof(InsightCancelButton));
        InsightCancelButton.Click += OnCancelInsightClick;
        Toasts = Create<ToastHost>(nameof(Toasts));
        WindowOutline = Create<WindowEdgeOutline>(nameof(WindowOutline));
    }
}
