/*
 * Backs the main window: it loads the saved recording settings, turns them into the editable
 * values and option lists that the window's pickers bind to, and reports recorder state, the
 * buffer clock, status text and the capture library's load state as bindable properties. The
 * constructor's order matters. Settings are loaded first. The picker durations are normalized
 * before game profiles and smart clip lengths use them. ApplySettings runs before the overlay key
 * rows read `_inputOverlayKeys`. The command and event wiring comes last. Each setter raises
 * change notifications for the computed properties that read it. The `Active*` members read the
 * applied `_settings` snapshot rather than the editable fields beside it.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Flashback.Core.Models;
using Flashback.Core.Services;
using Flashback.Infrastructure;
using Flashback.Infrastructure.Cloud;
using Flashback.Infrastructure.Logging;
using Flashback.Infrastructure.Media;
using Flashback.App.Services;
using Flashback.App.Windows;
using System.IO;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Flashback.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    internal const int MaxImmediateLibraryRefreshAttempts = 2;

    private readonly ISettingsStore _settingsStore;
    private readonly IClipLibrary _clipLibrary;
    private readonly IReplayRecorder _recorder;
    private readonly ICaptureDeviceCatalog _deviceCatalog;
    /// <summary>
    /// A second device catalog kept apart from `_deviceCatalog`. When no voice command service is
    /// passed in, the constructor hands this one to the `VoiceCommandService` it creates.
    /// </summary>
    private readonly ICaptureDeviceCatalog _voiceDeviceCatalog;
    private readonly ApplicationPaths _paths;
    private readonly AppLog _log;
    private readonly CustomClipSoundService _customClipSoundService;
    /// <summary>
    /// Never null after construction, because the constructor substitutes a do-nothing delegate
    /// when the caller passes none. Code can therefore invoke it without a null check.
    /// </summary>
    private readonly Action<RecordingSettings> _settingsUpdated;
    private readonly IVoiceCommandService _voiceCommandService;
    /// <summary>
    /// The applied settings snapshot. `ActiveSaveHotkey`, `ActiveScreenshotHotkey` and
    /// `ActiveStorageLimitBytes` read from here, not from the separate editable fields declared
    /// below it, so those three follow `_settings` alone.
    /// </summary>
    private RecordingSettings _settings;
    private RecordingState _recordingState = RecordingState.Stopped;
    private string _statusTitle = "Ready";
    private string _statusDetail = "Choose an audio preset, then save your first replay";
    private string _bufferedText = "Buffer paused";
    private string _bufferClockText = "--:--";
    private string _bufferClockDetail = "buffer paused";
    private string _bufferPillText = "buffer off";
    private string _replayLengthAgoText = "-0:00";
    private ClipItem? _latestClip;
    private string _activeGame = "No game detected";
    private string _librarySummary = "No clips yet";
    private LibraryLoadState _libraryState = LibraryLoadState.Loading;
    private string _libraryErrorDetail = "Flashback couldn't load the capture library.";
    private string _lastSavedText = "Save a replay after the buffer is warm";
    private bool _savedInThisWindow;
    private int _clipDurationSeconds;
    private bool _isCustomReplayLengthEditorVisible;
    private bool _applyingCustomReplayLength;
    private string _customReplayHoursText = "0";
    private string _customReplayMinutesText = "0";
    private string _customReplaySecondsText = "30";
    private int _framesPerSecond;
    private int _bitrateMbps;
    private CaptureVideoCodecPreference _videoCodecPreference = CaptureVideoCodecPreference.Automatic;
    private int _storageLimitGb;
    private bool _unlimitedStorage;
    private int _soundVolumePercent;
    private int _systemAudioVolumePercent;
    private int _microphoneVolumePercent;
    private bool _captureSystemAudio;
    private bool _captureMicrophone;
    private bool _separateAudioTracks;
    /// <summary>
    /// A nullable tuple pairing a capture flag with an audio exclusion. A null value means nothing
    /// is held.
    /// </summary>
    private (bool CaptureSystemAudio, EditableAudioExclusion Exclusion)? _audioChoicesClearedWithDesktopAudio;
    private bool _reduceMicrophoneNoise;
    private MicrophoneNoiseReductionStrength _microphoneNoiseReductionStrength =
        MicrophoneNoiseReductionStrength.Medium;
    private EditableAudioExclusion _audioExclusion = new();
    private bool _voiceCommandsEnabled;
    private int _voiceCommandSensitivity;
    private bool _captureCursor;
    private bool _enableSounds;
    private ClipSoundPreset _clipSoundPreset = ClipSoundPreset.Soft;
    private string _customClipSoundPath = string.Empty;
    private AppTheme _selectedTheme = AppTheme.Pulse;
    private bool _windowOutlineEnabled;
    private string _windowOutlineColor = WindowOutlineAppearance.DefaultColor;
    private LibraryViewMode _libraryViewMode = LibraryViewMode.Comfortable;
    private long _libraryViewSaveVersion;
    private LibrarySortOrder _librarySortOrder = LibrarySortOrder.NewestFirst;
    private long _librarySortSaveVersion;
    private bool _startWithWindows;
    private bool? _startupRegistrationUnfollowedChoice;
    private bool _startMinimized = true;
    private bool _minimizeToTrayOnClose = true;
    private bool _ghostModeEnabled;
    private bool _discordRichPresenceEnabled = true;
    private bool _anonymousUserCountEnabled = true;
    private bool _autoInstallUpdates = true;
    private bool _inputOverlayEnabled;
    private InputOverlayPosition _inputOverlayPosition = InputOverlayPosition.BottomCenter;
    private int _inputOverlayScalePercent = 100;
    private InputOverlayPreset _inputOverlayPreset = InputOverlayPreset.BattleRoyale;
    private InputOverlayStyle _inputOverlayStyle = InputOverlayStyle.Pulse;
    private int _inputOverlayOpacityPercent = 80;
    private int _inputOverlayMouseScalePercent = 115;
    private int _inputOverlayKeyboardX;
    private int _inputOverlayKeyboardY;
    private int _inputOverlayMouseX = 240;
    private int _inputOverlayMouseY;
    private string _inputOverlayKeys = "W,A,S,D,Space";
    private string _inputOverlayPressedColor = InputOverlayPressedColors.Default;
    private bool _inputOverlayShowClicksPerSecond = true;
    private InputOverlayArrangement? _inputOverlayArrangement;
    private bool _applyingInputOverlayPreset;
    private bool _gameRecognitionEnabled = true;
    private bool _sortClipsIntoGameFolders;
    private bool _sortClipsIntoMonthFolders;
    private string _desktopName = NamingPatternSettings.DefaultDesktopName;
    private string _desktopFolderName = NamingPatternSettings.DefaultDesktopFolderName;
    private string _clipFileNameTemplate = NamingPatternSettings.DefaultClipFilePattern;
    private string _screenshotFileNameTemplate = NamingPatternSettings.DefaultScreenshotFilePattern;
    private string _gameNamingRules = string.Empty;
    private string _saveHotkey = "F9";
    private string _screenshotHotkey = "F8";
    private string _clipDirectory = string.Empty;
    private string _selectedDisplayDeviceName = RecordingSettings.AnyDisplayDeviceName;
    private string _selectedMicrophoneDeviceId = RecordingSettings.DefaultMicrophoneDeviceId;
    private string _selectedAudioOutputDeviceId = RecordingSettings.DefaultAudioOutputDeviceId;
    private string _selectedVoiceMicrophoneDeviceId = RecordingSettings.AnyVoiceMicrophoneDeviceId;
    private bool _refreshingAudioDevices;
    private bool _refreshingDisplays;
    /// <summary>
    /// Keyed with an ordinal, case-insensitive comparer, so "Display1" and "DISPLAY1" find the same
    /// entry.
    /// </summary>
    private readonly Dictionary<string, string> _knownDisplayNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Uses the same case-insensitive ordinal comparer as `_knownDisplayNames`, so device ids that
    /// differ only in letter case share one name.
    /// </summary>
    private readonly Dictionary<string, string> _knownAudioDeviceNames = new(StringComparer.OrdinalIgnoreCase);
    private SmartClipLengthSettings _smartClipLengths = new();
    private GameProfileSet _gameProfiles = new();
    private CloudClipAudience _cloudDefaultAudience = CloudClipAudience.Friends;
    private bool _autoUploadEnabled;
    private CloudAutoUploadTiming _autoUploadTiming = CloudAutoUploadTiming.AfterPlaying;
    private CloudUploadCompression _uploadCompression = CloudUploadCompression.AlwaysFullQuality;
    private bool _voiceUploadEnabled;
    private bool _isCloudUploadSettingsOpen;
    private int _playingUploadLimitMbps;
    private readonly List<string> _autoUploadGameNames = [];
    private long _cloudSharingSaveVersion;
    private bool _restoringDefaults;
    private string _profileGameName = string.Empty;
    private string _profileGameProcess = string.Empty;
    private bool _updatingActiveGameProfile;
    private bool _activeGameProfileEnabled;
    private ObservableCollection<GameProfileRow> _gameProfileRows = [];
    private RecordingPreset _activeGameProfilePreset;
    private int _activeGameProfileClipDurationSeconds;
    private VoiceCommandStatusSnapshot _voiceCommandStatus = VoiceCommandStatusSnapshot.Off;
    private RecordingPreset _selectedPreset;
    private OutputResolution _outputResolution;
    private CaptureApi _captureApi;
    private bool _isBusy;
    private bool _applyingPreset;
    private bool _hasUnsavedChanges;
    private bool _hasPendingOverlayChanges;
    private double _bufferProgressPercent;
    private string _clipSearchText = string.Empty;
    /// <summary>
    /// The mutable list behind the read-only `FilteredClips` wrapper. The constructor hooks its
    /// `CollectionChanged` event so every add, remove or reset refreshes the properties derived
    /// from it.
    /// </summary>
    private readonly ResettableObservableCollection<ClipItem> _filteredClips = [];
    /// <summary>
    /// Starts as the same text as `AllGamesFilter`.
    /// </summary>
    private string _selectedGameFilter = "All games";
    private int _selectedGameFilterIndex;
    private int _selectedMediaFilterIndex;
    private bool _isLibrarySelectionMode;
    private int _selectedLibraryCaptureCount;
    private long _selectedLibraryCaptureBytes;
    private bool _hasCapturePerformanceWarning;
    private string _capturePerformanceMessage = string.Empty;
    private bool _hasMicrophoneHealthWarning;
    private string _microphoneHealthMessage = string.Empty;
    private bool _disposed;
    /// <summary>
    /// Like the two semaphores below it, this one is created with an initial and maximum count of
    /// 1, so at most one holder is inside it at a time.
    /// </summary>
    private readonly SemaphoreSlim _libraryRefreshLock = new(1, 1);
    private readonly SemaphoreSlim _settingsSaveLock = new(1, 1);
    /// <summary>
    /// The constructor passes this gate to `SelectPresetAsync` from `SelectPresetCommand`, so
    /// choosing a preset shares the gate with any other code that takes it.
    /// </summary>
    private readonly SemaphoreSlim _recorderLifecycleGate = new(1, 1);
    private readonly AsyncWorkTracker _settingsSaveWork = new();
    private readonly object _libraryReconciliationLock = new();
    private readonly CancellationTokenSource _libraryReconciliationShutdown = new();
    private Task? _libraryReconciliationTask;
    private Task? _pendingLibraryImmediateUpdate;
    private bool _libraryReconciliationWorkerRunning;
    private long _libraryReconciliationScheduleVersion;
    private long _libraryReconciliationWorkerGeneration;
    /// <summary>
    /// Read with `Volatile.Read` in `LibraryReconciliationWorkerStartCount`, so a reader on another
    /// thread sees the most recent stored count.
    /// </summary>
    private int _libraryReconciliationWorkerStartCount;
    private LibraryFolderMonitor? _libraryFolderMonitor;
    private readonly LibraryMonitorRecoveryState _libraryMonitorRecovery = new();
    private long? _pendingLibraryMonitorRebindGeneration;
    private long _libraryMutationVersion;
    private bool _updatingLibraryState;
    /// <summary>
    /// Starts as the unknown capability set. The constructor describes the three codec options from
    /// this starting value before it starts `_codecCapabilitiesLoad`.
    /// </summary>
    private RecorderCodecCapabilities _codecCapabilities =
        RecorderCodecCapabilityService.UnknownCapabilities();
    /// <summary>
    /// Assigned at the end of the constructor from the deferred capability computation. The
    /// constructor does not await it.
    /// </summary>
    private readonly Task _codecCapabilitiesLoad;
    private readonly Av1RecordingProbeService _av1Probe;
    private bool _showAv1Offer;
    private RecorderStatusSnapshot? _lastRecorderStatus;
    /// <summary>
    /// Created at Background dispatcher priority with a 250 ms interval, which is four ticks a
    /// second. The constructor only attaches the tick handler and doesn't start the timer.
    /// </summary>
    private readonly DispatcherTimer _bufferReadinessTimer;
    private long _bufferReadinessTimestamp;
    private double _reportedBufferedSeconds;
    private int _bufferReplaySeconds;
    private RecordingState _bufferReadinessState = RecordingState.Stopped;
    private string? _heldSaveFailure;
    private long _heldSaveFailureTimestamp;
    private bool _isSaveShortcutRegistered;
    private bool _isSaveShortcutWaiting;
    private bool _isScreenshotShortcutRegistered;
    private bool _isScreenshotShortcutWaiting;
    private RecordingQualityText _recordingQualityNow;
    private string? _shownSaveHint;
    private const double MaximumBufferEstimateSeconds = 2.5;
    private const string AllGamesFilter = "All games";
    private const string AllMediaFilter = "All captures";
    private const string VideoMediaFilter = "Clips";
    private const string ScreenshotMediaFilter = "Screenshots";
    private readonly ResettableObservableCollection<ClipItem> _clips;
    private readonly ObservableCollection<SettingOption<CaptureVideoCodecPreference>> _videoCodecOptions;
    internal static readonly SettingOption<CaptureVideoCodecPreference> Av1CodecOption;
    private static readonly Lazy<bool> ClipToolsMissing;
    internal const string StartupRegistrationFooterNote =
        "Windows didn't accept the startup choice. See Startup & background.";
    private const string Av1ConversionClause =
        "Discord copies and Cloud uploads made in Flashback are always H.264";
    /// <summary>
    /// Built entirely from constants, so the AV1 offer text and `Av1ConversionClause` always read
    /// the same clause. The clause is followed here by a closing period.
    /// </summary>
    public const string Av1OfferDetail =
        "Your GPU can record AV1, which makes clips about a third smaller at the same quality. " +
        "Discord's in-chat player, iPhones before the 15 Pro and Premiere can't play AV1 files directly. " +
        Av1ConversionClause + ".";
    internal static readonly TimeSpan Av1SettingsCheckDelay;
    internal const string SettingsAv1CheckSource = "settings";
    public const double StorageLimitStepMaximum = 170.0;
    internal static readonly MicrophoneNoiseReductionStrength[] MicrophoneNoiseReductionStrengthOrder;
    private bool _isInputOverlayCustomKeysOpen;
    internal const string CheckingStorageLimitStatus =
        "Checking which older captures the storage limit removes...";
    /// <summary>
    /// One gigabyte is 1024 × 1024 × 1024 = 1,073,741,824 bytes. The `L` suffixes keep the product
    /// in long arithmetic. For example, 50 GB becomes 53,687,091,200 bytes, which would overflow an
    /// int.
    /// </summary>
    private const long BytesPerGigabyte = 1024L * 1024L * 1024L;
    internal const string RelativeClipDirectoryMessage =
        "Enter the capture folder's full path, such as D:\\Clips, or choose it with Browse.";
    internal const string ClipFolderInsideInstallMessage =
        "The capture folder is inside the folder Flashback is installed in, and updating or uninstalling " +
        "Flashback can delete it. Choose a folder outside it, such as your Videos folder.";
    internal const int MinimumWindowOutlineOpacityPercent = 10;
    internal const string NamingPreviewRootLabel = "Capture folder";
    private const string NamingFolderSeparator = "  ›  ";
    private static readonly HashSet<string> NamingInputProperties;
    private static readonly string[] NamingOutputProperties;
    private static readonly NamingPresetChoice CustomNamingChoice;
    private static readonly GameContext NamingPreviewGame;
    private bool _namingCustomPatternChosen;
    private bool _isNamingCustomizationOpen;

    /// <summary>
    /// Builds the view model in a fixed order. It loads settings, stores its dependencies,
    /// subscribes to recorder, voice and AV1 probe events, and builds the option lists. It then
    /// normalizes profiles and smart lengths, applies settings, builds the overlay key rows and the
    /// folder monitor, and creates the commands. Last, it starts the device, display and hotkey
    /// refreshes. The last three parameters are optional and have default replacements.
    /// </summary>
    public MainWindowViewModel(
        ISettingsStore settingsStore,
        IClipLibrary clipLibrary,
        IReplayRecorder recorder,
        ICaptureDeviceCatalog deviceCatalog,
        ICaptureDeviceCatalog voiceDeviceCatalog,
        ApplicationPaths paths,
        AppLog log,
        CustomClipSoundService? customClipSoundService = null,
        Action<RecordingSettings>? settingsUpdated = null,
        IVoiceCommandService? voiceCommandService = null)
    {
        _settingsStore = settingsStore;
        // The saved settings are read first: everything below is built from them. The store
        // repairs an unreadable file from its backups and continues off the UI thread.
        _settings = settingsStore.LoadAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        _clipLibrary = clipLibrary;
        _recorder = recorder;
        _deviceCatalog = deviceCatalog;
        _voiceDeviceCatalog = voiceDeviceCatalog;
        _paths = paths;
        // The probe is obtained once from the application paths. Its `Changed` event is subscribed
        // further down.
        _av1Probe = Av1RecordingProbeService.For(paths);
        _log = log;
        // When no service is passed in, a new `CustomClipSoundService` is created, so
        // `_customClipSoundService` is never null.
        _customClipSoundService = customClipSoundService ?? new CustomClipSoundService();
        _settingsUpdated = settingsUpdated ?? (_ => { });
        // When no voice service is injected, the default one is built from the voice catalog and
        // paths stored just above. Those two fields must therefore be assigned before this line.
        _voiceCommandService = voiceCommandService ??
            new VoiceCommandService(_voiceDeviceCatalog, _paths);
        // A recognized voice command is routed to `OnVoiceClipRequested`, and status changes go to
        // `OnVoiceCommandStatusChanged`.
        _voiceCommandService.CommandRecognized += OnVoiceClipRequested;
        _voiceCommandService.StatusChanged += OnVoiceCommandStatusChanged;
        // The recorder's status and saves reach the window through these; Dispose removes them.
        _recorder.StatusChanged += OnRecorderStatusChanged;
        _recorder.ClipSaved += OnClipSaved;
        _recorder.ScreenshotSaved += OnScreenshotSaved;
        _av1Probe.Changed += OnAv1ProbeChanged;
        // The library collections start empty, and the library state begins as `Loading`.
        _clips = [];
        RecentClips = [];
        FilteredClips = new ReadOnlyObservableCollection<ClipItem>(_filteredClips);
        // `FilteredClips` is only a read-only view, so these five derived properties have no
        // setter of their own to raise them. This handler keeps them in step whenever the backing
        // list changes.
        _filteredClips.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasFilteredClips));
            OnPropertyChanged(nameof(HasNoFilteredClips));
            OnPropertyChanged(nameof(FilteredLibrarySummary));
            OnPropertyChanged(nameof(LibraryHeaderSummary));
            OnPropertyChanged(nameof(LibraryFilterAnnouncement));
        };
        // Every duration list below derives from this normalized list. The smart clip length seed
        // reads its second entry.
        ClipDurations = NormalizeClipDurations(ClipDurationOptionPolicy.PickerDurationsSeconds);
        // The same durations with two label styles: long labels for `ClipDurationOptions` and
        // compact labels for `ReplayLengthOptions`. Both arrays keep the order of `ClipDurations`,
        // so index i in either refers to the same seconds value.
        ClipDurationOptions = ClipDurations.Select(seconds => new SettingOption<int>(seconds, FormatReplayLengthLong(seconds))).ToArray();
        ReplayLengthOptions = ClipDurations.Select(seconds => new SettingOption<int>(seconds, FormatReplayLengthCompact(seconds))).ToArray();
        // Replaces the field's initial `Comfortable` value with whatever `FromSettings` returns
        // for `false`.
        _libraryViewMode = LibraryViewModeDisplay.FromSettings(false);
        // Unlike the other option lists, which are arrays, the codec choices are held in an
        // `ObservableCollection`, so a binding sees changes to its entries. Each label is
        // described from `_codecCapabilities` as it stands at this point.
        _videoCodecOptions = new ObservableCollection<SettingOption<CaptureVideoCodecPreference>>(
        [
            new(
                CaptureVideoCodecPreference.Automatic,
                RecorderCodecCapabilityService.DescribeCodec(
                    CaptureVideoCodecPreference.Automatic,
                    _codecCapabilities)),
            new(
                CaptureVideoCodecPreference.H264,
                RecorderCodecCapabilityService.DescribeCodec(
                    CaptureVideoCodecPreference.H264,
                    _codecCapabilities)),
            new(
                CaptureVideoCodecPreference.Av1,
                RecorderCodecCapabilityService.DescribeCodec(
                    CaptureVideoCodecPreference.Av1,
                    _codecCapabilities))
        ]);
        // `FrameRates` and `FrameRateOptions` both list 30 and 60 and must be kept in step when a
        // rate is added.
        FrameRates = [30, 60];
        FrameRateOptions = [new(30, "30 fps"), new(60, "60 fps")];
        Resolutions =
        [
            new(OutputResolution.Source, DescribeResolution(OutputResolution.Source)),
            new(OutputResolution.Hd720, DescribeResolution(OutputResolution.Hd720)),
            new(OutputResolution.FullHd1080, DescribeResolution(OutputResolution.FullHd1080)),
            new(OutputResolution.QuadHd1440, DescribeResolution(OutputResolution.QuadHd1440))
        ];
        // `WindowsGraphicsCapture` is labelled "Automatic" here. `CaptureMethodDescription` maps
        // the same value to "Automatic display capture" and every other value to "Windows display
        // capture".
        CaptureApis =
        [
            new(CaptureApi.WindowsGraphicsCapture, "Automatic"),
            new(CaptureApi.DesktopDuplication, "Desktop capture")
        ];
        ClipSoundOptions = BuildClipSoundOptions();
        // Each entry pairs a hex color constant with its display name.
        WindowOutlineColors =
        [
            new(WindowOutlineAppearance.BlueHex, "Blue"),
            new(WindowOutlineAppearance.SkyHex, "Sky"),
            new(WindowOutlineAppearance.TealHex, "Teal"),
            new(WindowOutlineAppearance.WhiteHex, "White"),
            new(WindowOutlineAppearance.CharcoalHex, "Charcoal")
        ];
        LibrarySortOptions =
        [
            new(LibrarySortOrder.NewestFirst, "Newest first"),
            new(LibrarySortOrder.OldestFirst, "Oldest first"),
            new(LibrarySortOrder.HighestResolution, "Highest resolution first"),
            new(LibrarySortOrder.LargestFirst, "Largest file first")
        ];
        InputOverlayPresets =
        [
            new(InputOverlayPreset.Fps, "FPS"),
            new(InputOverlayPreset.BattleRoyale, "Battle royale"),
            new(InputOverlayPreset.Moba, "MOBA"),
            new(InputOverlayPreset.Custom, "Custom")
        ];
        InputOverlayStyles =
        [
            new(InputOverlayStyle.Pulse, "Pulse"),
            new(InputOverlayStyle.Minimal, "Minimal"),
            new(InputOverlayStyle.HighContrast, "High contrast"),
            new(InputOverlayStyle.Neon, "Neon"),
            new(InputOverlayStyle.FullRow, "Full row")
        ];
        // `Custom` is left out, so the preset picker offers only the fixed presets.
        Presets = RecordingPresetDefinition.All
            .Where(definition => definition.Id != RecordingPreset.Custom)
            .ToArray();
        // Three themes are offered here. `StatusDotColor` also has a case for `Galaxy`, and any
        // other theme falls back to its default color there.
        Themes =
        [
            ThemeManager.Describe(AppTheme.Pulse, "Classic", "The original dark Flashback look."),
            ThemeManager.Describe(AppTheme.Daylight, "Studio", "A clean, colorful theme with bright accents."),
            ThemeManager.Describe(
                AppTheme.Ember,
                "Ember",
                "Paprika red, pepper orange, and pomegranate purple on a dark coal base.")
        ];
        // Profiles are clamped against the same duration and bitrate bounds the main settings
        // use. A profile can therefore never hold a value the pickers can't show.
        _gameProfiles = GameProfileSet.Normalize(
            _settings.GameProfiles,
            ClipDurations,
            ClipDurationOptionPolicy.MaximumClipDurationSeconds,
            RecordingSettings.MinimumBitrateMbps,
            RecordingSettings.MaximumBitrateMbps);
        // Seeds smart clip lengths from the normalized picker list: the double tap starts at the
        // second picker length, so ClipDurations must hold at least two entries.
        _smartClipLengths = new SmartClipLengthSettings
        {
            Enabled = false,
            DoubleTapDurationSeconds = ClipDurations[1]
        };
        ClipSoundOptions = BuildClipSoundOptions();
        // `ApplySettings` runs after every option list above exists and before the overlay rows
        // below, which read `_inputOverlayKeys` once to decide which keys start ticked.
        ApplySettings(_settings, forceControlRefresh: true);
        // The keys the custom overlay can show, one list a keyboard row (mouse buttons last),
        // ticked as the applied settings choose.
        var overlayKeys = InputOverlayLayout.ParseKeys(_inputOverlayKeys);
        // A local function that builds one keyboard row. Each option receives the parsed key set
        // to decide its starting tick, and `this` so it can reach the view model.
        OverlayKeyOption[] OverlayKeyRow(int row) => InputOverlayLayout.Keys
            .Where(key => key.Row == row)
            .Select(key => new OverlayKeyOption(key, overlayKeys.Contains(key.Id), this))
            .ToArray();
        // Rows 0 to 5 map in order to the number, top, home, bottom, modifier and mouse rows. A
        // key whose `Row` falls outside 0–5 appears in none of them.
        InputOverlayNumberKeys = OverlayKeyRow(0);
        InputOverlayTopKeys = OverlayKeyRow(1);
        InputOverlayHomeKeys = OverlayKeyRow(2);
        InputOverlayBottomKeys = OverlayKeyRow(3);
        InputOverlayModifierKeys = OverlayKeyRow(4);
        InputOverlayMouseKeys = OverlayKeyRow(5);
        // Created only after settings are applied.
        _libraryFolderMonitor = CreateLibraryFolderMonitor();

        // The command passes `validateCurrentSelection: false` together with the recorder
        // lifecycle gate.
        SelectPresetCommand = new AsyncRelayCommand<RecordingPreset>(
            preset => SelectPresetAsync(preset, validateCurrentSelection: false, _recorderLifecycleGate));
        ClearCustomSoundCommand = new RelayCommand(RemoveCustomClipSound);
        ResetInputOverlayCommand = new RelayCommand(() => ApplyInputOverlayPreset(InputOverlayPreset));
        // The command can execute only while `InputOverlayUsesCustomKeys` is true.
        EditInputOverlayCustomKeysCommand =
            new RelayCommand(EditInputOverlayCustomKeys, () => InputOverlayUsesCustomKeys);
        // Both refresh commands wrap their calls in lambdas. `RefreshCommand` passes
        // `refreshLibrary: true`, so a manual refresh also reloads the library.
        RetryAudioDevicesCommand = new AsyncRelayCommand(() => RefreshAudioDevicesAsync());
        RefreshCommand = new AsyncRelayCommand(() => RefreshCoreAsync(refreshLibrary: true));
        BrowseClipDirectoryCommand = new RelayCommand(BrowseClipFolder);
        SetReplayLengthCommand = new RelayCommand<int>(SelectReplayLength);
        OpenCustomReplayLengthCommand = new RelayCommand(OpenCustomReplayLength);
        CancelCustomReplayLengthCommand = new RelayCommand(CancelCustomReplayLength);
        ApplyCustomReplayLengthCommand = new RelayCommand(() => ApplyCustomReplayLength());
        OpenNamingCustomizationCommand = new RelayCommand(OpenNamingCustomization);
        ResetNamingToPresetCommand = new RelayCommand(ReapplyChosenNamingPreset);
        // The flag chooses the part to add: `false` adds the left part and `true` adds the game
        // folder part.
        TemplateLeftPartCommand = new RelayCommand(() => AddTemplatePart(false));
        TemplateGameFolderPartCommand = new RelayCommand(() => AddTemplatePart(true));
        // `save: true` sets up the save-replay shortcut and `save: false` sets up the screenshot
        // shortcut. The two commands differ only in this flag.
        SetupSaveShortcutCommand = new RelayCommand(() => StartShortcutSetup(save: true));
        SetupScreenshotShortcutCommand = new RelayCommand(() => StartShortcutSetup(save: false));
        TryUnblockShortcutsCommand = new AsyncRelayCommand(FindOtherAppForSaveKeyAsync);
        OpenShortcutsSettingsCommand = new RelayCommand(Navigate.OpenShortcutsSettings);
        OpenVoiceCommandsSettingsCommand = new RelayCommand(Navigate.OpenVoiceCommandsSettings);
        OpenAudioSupportCommand = new RelayCommand(() => Navigate.OpenApplicationAtPage("Settings"));
        _bufferReadinessTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _bufferReadinessTimer.Tick += OnBufferReadinessTimerTick;
        // Started last among the deferred work and kept in `_codecCapabilitiesLoad`. The codec
        // labels built earlier still reflect the unknown capabilities until something rebuilds
        // them.
        _codecCapabilitiesLoad = ComputeDeferredRecorderCodecCapabilitiesAsync();
        // Both device refreshes are started and their tasks are discarded. They run on after the
        // constructor returns, and nothing here awaits them or observes their exceptions.
        _ = RefreshAudioDevicesAsync();
        _ = RefreshVoiceMicrophonesAsync();
        // The display refresh and both hotkey reconciliations run synchronously at the very end,
        // after every command and the timer exist.
        RefreshDisplays();
        ReconcileSaveHotkeyState();
        ReconcileScreenshotHotkeyState();
    }

    /// <summary>
    /// Exposes the mutable backing list directly, whereas `FilteredClips` is read-only.
    /// </summary>
    public ObservableCollection<ClipItem> Clips => _clips;

    public ObservableCollection<ClipItem> RecentClips { get; }

    public ReadOnlyObservableCollection<ClipItem> FilteredClips { get; }

    internal event Action? LibraryFilterRefreshStarting;

    internal event Action? LibraryFilterRefreshCompleted;

    internal event Action<IReadOnlyList<string>>? LibraryVideoPathsRemoved;

    /// <summary>
    /// False when no monitor exists, and otherwise whatever the monitor reports.
    /// </summary>
    internal bool HasActiveLibraryFolderMonitor => _libraryFolderMonitor?.HasActiveWatcher ?? false;

    internal int LibraryReconciliationWorkerStartCount =>
        Volatile.Read(ref _libraryReconciliationWorkerStartCount);

    public ObservableCollection<string> GameFilters { get; } = [];

    public ObservableCollection<GamePoster> GamePosters { get; } = [];

    /// <summary>
    /// True only when there are more than two posters. With exactly two, for example, it is false.
    /// </summary>
    public bool HasGamePosters => GamePosters.Count > 2;

    public IReadOnlyList<string> MediaFilters { get; } = [AllMediaFilter, VideoMediaFilter, ScreenshotMediaFilter];

    public ObservableCollection<AudioDeviceOption> Displays { get; } = [];

    public ObservableCollection<AudioDeviceOption> Microphones { get; } = [];

    public ObservableCollection<AudioDeviceOption> AudioOutputDevices { get; } = [];

    public ObservableCollection<AudioDeviceOption> VoiceMicrophones { get; } = [];

    public IReadOnlyList<RecordingPresetDefinition> Presets { get; }

    public IReadOnlyList<ThemeOption> Themes { get; }

    public IReadOnlyList<int> ClipDurations { get; }

    public IReadOnlyList<int> FrameRates { get; }

    public IReadOnlyList<SettingOption<int>> FrameRateOptions { get; }

    public IReadOnlyList<SettingOption<int>> ClipDurationOptions { get; }

    public IReadOnlyList<SettingOption<int>> ReplayLengthOptions { get; }

    /// <summary>
    /// Computed afresh on every read from the profile's current seconds and the base duration
    /// options. Reading it raises no change notification of its own.
    /// </summary>
    public IReadOnlyList<SettingOption<int>> ActiveGameProfileClipDurationOptions =>
        GetClipDurationOptionsIncludingCustom(ActiveGameProfileClipDurationSeconds, ClipDurationOptions);

    public IReadOnlyList<SettingOption<int>> SmartClipDurationOptions =>
        GetSmartClipDurationOptions(ClipDurationSeconds, ClipDurationOptions);

    /// <summary>
    /// True exactly when `SmartClipDurationOptions` has at least one entry. That list is recomputed
    /// from `ClipDurationSeconds` on each read.
    /// </summary>
    public bool CanEnableSmartClipLengths => SmartClipDurationOptions.Count > 0;

    public IReadOnlyList<SettingOption<OutputResolution>> Resolutions { get; }

    public IReadOnlyList<SettingOption<CaptureApi>> CaptureApis { get; }

    public IReadOnlyList<SettingOption<CaptureVideoCodecPreference>> VideoCodecOptions => _videoCodecOptions;

    public IReadOnlyList<SettingOption<ClipSoundPreset>> ClipSoundOptions { get; }

    public ObservableCollection<SettingOption<string>> WindowOutlineColors { get; }

    public IReadOnlyList<SettingOption<LibrarySortOrder>> LibrarySortOptions { get; }

    public IReadOnlyList<SettingOption<InputOverlayPosition>> InputOverlayPositions { get; }

    public IReadOnlyList<SettingOption<InputOverlayPreset>> InputOverlayPresets { get; }

    public IReadOnlyList<SettingOption<InputOverlayStyle>> InputOverlayStyles { get; }

    public IReadOnlyList<OverlayLayoutChoice> InputOverlayLayoutChoices { get; }

    public IReadOnlyList<InputOverlayPressedColorOption> InputOverlayPressedColorOptions { get; }

    public IReadOnlyList<OverlayKeyOption> InputOverlayNumberKeys { get; }

    public IReadOnlyList<OverlayKeyOption> InputOverlayTopKeys { get; }

    public IReadOnlyList<OverlayKeyOption> InputOverlayHomeKeys { get; }

    public IReadOnlyList<OverlayKeyOption> InputOverlayBottomKeys { get; }

    public IReadOnlyList<OverlayKeyOption> InputOverlayModifierKeys { get; }

    public IReadOnlyList<OverlayKeyOption> InputOverlayMouseKeys { get; }

    /// <summary>
    /// The dependent properties are raised only when `SetProperty` reports an actual change, so
    /// setting the same state twice sends no notifications. Properties that depend only on `IsBusy`
    /// are not raised here.
    /// </summary>
    public RecordingState RecordingState
    {
        get => _recordingState;
        private set
        {
            if (SetProperty(ref _recordingState, value))
            {
                OnPropertyChanged(nameof(IsRecording));
                OnPropertyChanged(nameof(CanSaveReplay));
                OnPropertyChanged(nameof(ToggleButtonText));
                OnPropertyChanged(nameof(StatusDotColor));
                OnPropertyChanged(nameof(StatusEyebrow));
                OnPropertyChanged(nameof(RecorderStateLabel));
                OnPropertyChanged(nameof(StatusPillLabel));
                OnPropertyChanged(nameof(IsBufferRunning));
                OnPropertyChanged(nameof(ReplayActivityText));
            }
        }
    }

    /// <summary>
    /// `Stopped`, and any state without its own case, shows "Paused".
    /// </summary>
    public string StatusPillLabel => RecordingState switch
    {
        RecordingState.Recording => "Replay on",
        RecordingState.Saving => "Saving",
        RecordingState.Starting => "Starting",
        RecordingState.Stopping => "Stopping",
        RecordingState.Faulted => "Needs attention",
        _ => "Paused"
    };

    /// <summary>
    /// Starting, Recording and Saving count as running. Stopping, Faulted and Stopped do not.
    /// `IsRecording` uses the same three states.
    /// </summary>
    public bool IsBufferRunning => RecordingState is
        RecordingState.Starting or RecordingState.Recording or RecordingState.Saving;

    public string BufferClockText
    {
        get => _bufferClockText;
        private set => SetProperty(ref _bufferClockText, value);
    }

    public string BufferClockDetail
    {
        get => _bufferClockDetail;
        private set => SetProperty(ref _bufferClockDetail, value);
    }

    /// <summary>
    /// Changing the text also raises `HasBufferPillText`, which is false for null or empty text.
    /// </summary>
    public string BufferPillText
    {
        get => _bufferPillText;
        private set
        {
            if (SetProperty(ref _bufferPillText, value))
            {
                OnPropertyChanged(nameof(HasBufferPillText));
            }
        }
    }

    public string ReplayLengthAgoText
    {
        get => _replayLengthAgoText;
        private set => SetProperty(ref _replayLengthAgoText, value);
    }

    public ClipItem? LatestClip
    {
        get => _latestClip;
        private set => SetProperty(ref _latestClip, value);
    }

    /// <summary>
    /// Non-finite input and negative input both become 0, and fractions are floored. Under an hour
    /// the format is m:ss, for example 125.7 → "2:05". From an hour up it is h:mm:ss, using total
    /// hours, for example 3725 → "1:02:05" and 90000 → "25:00:00". Minutes are unpadded below an
    /// hour.
    /// </summary>
    internal static string FormatBufferClock(double seconds)
    {
        var safeSeconds = Math.Max(0, double.IsFinite(seconds) ? seconds : 0);
        var time = TimeSpan.FromSeconds((int)Math.Floor(safeSeconds));
        return time.TotalHours >= 1
            ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}"
            : $"{time.Minutes}:{time.Seconds:00}";
    }

    public bool IsRecording => RecordingState is
        RecordingState.Starting or RecordingState.Recording or RecordingState.Saving;

    /// <summary>
    /// True only in exactly the `Recording` state and while not busy. `Starting` and `Saving` do
    /// not allow a save even though `IsRecording` is true for them.
    /// </summary>
    public bool CanSaveReplay => RecordingState == RecordingState.Recording && !IsBusy;

    public bool CanTakeScreenshot => !IsBusy;

    public bool CanToggleRecorder => !IsBusy;

    /// <summary>
    /// Follows `IsRecording`, so while `Stopping` or `Faulted` the button reads "Start buffer".
    /// </summary>
    public string ToggleButtonText => IsRecording ? "Pause buffer" : "Start buffer";

    public string StatusEyebrow =>
        RecordingState == RecordingState.Recording ? "REPLAY BUFFER ON" : "REPLAY BUFFER";

    public string RecorderStateLabel => RecordingState switch
    {
        RecordingState.Recording => "Buffer active",
        RecordingState.Saving => "Saving replay",
        RecordingState.Starting => "Starting buffer",
        RecordingState.Stopping => "Stopping buffer",
        RecordingState.Faulted => "Needs attention",
        _ => "Buffer paused"
    };

    /// <summary>
    /// While recording, the dot takes the active theme's accent color. The three transitional
    /// states share one color, `Faulted` has its own, and `Stopped` or any unlisted state is grey.
    /// The `RecordingState` setter raises this property, so a state change updates the dot.
    /// </summary>
    public string StatusDotColor => RecordingState switch
    {
        RecordingState.Recording => SelectedTheme switch
        {
            AppTheme.Daylight => "#356FE0",
            AppTheme.Ember => "#F2A93B",
            AppTheme.Galaxy => "#9B7BFF",
            _ => "#FF5A28"
        },
        RecordingState.Starting or RecordingState.Saving or RecordingState.Stopping => "#FFB86B",
        RecordingState.Faulted => "#FF6B7A",
        _ => "#5D6575"
    };

    /// <summary>
    /// Raises `StatusAnnouncement` too, because that property concatenates this title with
    /// `StatusDetail`.
    /// </summary>
    public string StatusTitle
    {
        get => _statusTitle;
        private set
        {
            if (SetProperty(ref _statusTitle, value))
            {
                OnPropertyChanged(nameof(StatusAnnouncement));
            }
        }
    }

    /// <summary>
    /// Raises `StatusAnnouncement` for the same reason as `StatusTitle`.
    /// </summary>
    public string StatusDetail
    {
        get => _statusDetail;
        private set
        {
            if (SetProperty(ref _statusDetail, value))
            {
                OnPropertyChanged(nameof(StatusAnnouncement));
            }
        }
    }

    /// <summary>
    /// Title "Ready" with detail "Saving replay" gives "Ready. Saving replay". A detail that is
    /// null, empty or whitespace gives the title alone.
    /// </summary>
    public string StatusAnnouncement => string.IsNullOrWhiteSpace(StatusDetail)
        ? StatusTitle
        : StatusTitle + ". " + StatusDetail;

    public string BufferedText
    {
        get => _bufferedText;
        private set => SetProperty(ref _bufferedText, value);
    }

    /// <summary>
    /// A change also raises `ReplayActivityText`, which embeds the game name.
    /// </summary>
    public string ActiveGame
    {
        get => _activeGame;
        private set
        {
            if (SetProperty(ref _activeGame, value))
            {
                OnPropertyChanged(nameof(ReplayActivityText));
            }
        }
    }

    /// <summary>
    /// The "Recording " prefix appears only in the `Recording` and `Saving` states. `Starting` and
    /// every other state show the game text unchanged.
    /// </summary>
    public string ReplayActivityText =>
        RecordingState is RecordingState.Recording or RecordingState.Saving
            ? "Recording " + ActiveGame
            : ActiveGame;

    public bool HasBufferPillText => !string.IsNullOrEmpty(BufferPillText);

    /// <summary>
    /// Always refreshes the filter-related summaries. `LibraryAnnouncement` is skipped while
    /// `_updatingLibraryState` is set, so it isn't raised for each intermediate step of a batch
    /// update.
    /// </summary>
    public string LibrarySummary
    {
        get => _librarySummary;
        private set
        {
            if (SetProperty(ref _librarySummary, value))
            {
                OnPropertyChanged(nameof(FilteredLibrarySummary));
                OnPropertyChanged(nameof(LibraryHeaderSummary));
                OnPropertyChanged(nameof(LibraryFilterAnnouncement));
                if (!_updatingLibraryState)
                {
                    OnPropertyChanged(nameof(LibraryAnnouncement));
                }
            }
        }
    }

    /// <summary>
    /// Raises every property that reads the load state, because each of them switches on
    /// `LibraryState`. It gates `LibraryAnnouncement` on `_updatingLibraryState` in the same way as
    /// `LibrarySummary`.
    /// </summary>
    public LibraryLoadState LibraryState
    {
        get => _libraryState;
        private set
        {
            if (SetProperty(ref _libraryState, value))
            {
                OnPropertyChanged(nameof(IsLibraryLoading));
                OnPropertyChanged(nameof(IsLibraryReadyEmpty));
                OnPropertyChanged(nameof(IsLibraryReady));
                OnPropertyChanged(nameof(IsLibraryError));
                OnPropertyChanged(nameof(HasClips));
                OnPropertyChanged(nameof(HasRecentClips));
                OnPropertyChanged(nameof(HasFilteredClips));
                OnPropertyChanged(nameof(HasNoFilteredClips));
                OnPropertyChanged(nameof(FilteredLibrarySummary));
                OnPropertyChanged(nameof(LibraryHeaderSummary));
                OnPropertyChanged(nameof(LibraryFilterAnnouncement));
                OnPropertyChanged(nameof(LibraryPageDescription));
                if (!_updatingLibraryState)
                {
                    OnPropertyChanged(nameof(LibraryAnnouncement));
                }
            }
        }
    }

    /// <summary>
    /// Only `LibraryAnnouncement` reads this text, and it is skipped under the same batch-update
    /// flag as the other library setters.
    /// </summary>
    public string LibraryErrorDetail
    {
        get => _libraryErrorDetail;
        private set
        {
            if (SetProperty(ref _libraryErrorDetail, value) && !_updatingLibraryState)
            {
                OnPropertyChanged(nameof(LibraryAnnouncement));
            }
        }
    }

    public bool IsLibraryLoading => LibraryState == LibraryLoadState.Loading;

    public bool IsLibraryReadyEmpty => LibraryState == LibraryLoadState.ReadyEmpty;

    public bool IsLibraryReady => LibraryState == LibraryLoadState.Ready;

    public bool IsLibraryError => LibraryState == LibraryLoadState.Error;

    /// <summary>
    /// `Ready` and `ReadyEmpty` share the last description.
    /// </summary>
    public string LibraryPageDescription => LibraryState switch
    {
        LibraryLoadState.Loading => "Reading your local capture folder...",
        LibraryLoadState.Error =>
            "Your captures are still on disk, but Flashback cannot read the folder right now.",
        _ => "Every clip and screenshot, organized locally and ready to open."
    };

    /// <summary>
    /// In the `Ready` state, a summary of "12 clips" gives "Capture library loaded. 12 clips." An
    /// unlisted state yields an empty string.
    /// </summary>
    public string LibraryAnnouncement => LibraryState switch
    {
        LibraryLoadState.Loading => "Loading capture library.",
        LibraryLoadState.ReadyEmpty => "Capture library loaded. No captures yet.",
        LibraryLoadState.Ready => "Capture library loaded. " + LibrarySummary + ".",
        LibraryLoadState.Error => "Capture library unavailable. " + LibraryErrorDetail,
        _ => string.Empty
    };

    public string LastSavedText
    {
        get => _lastSavedText;
        private set => SetProperty(ref _lastSavedText, value);
    }

    /// <summary>
    /// Reads the applied settings, so an edited but unsaved hotkey does not show here.
    /// </summary>
    public string ActiveSaveHotkey => _settings.SaveHotkey;

    public string ActiveScreenshotHotkey => _settings.ScreenshotHotkey;

    /// <summary>
    /// Null means no limit. Otherwise the gigabyte count is widened through the long literals, so
    /// 50 gives 53,687,091,200 bytes without overflow.
    /// </summary>
    internal long? ActiveStorageLimitBytes => _settings.UnlimitedStorage
        ? null
        : _settings.StorageLimitGb * 1024L * 1024L * 1024L;

    /// <summary>
    /// Resolves the recording settings on every read. Only `WindowsGraphicsCapture` gives the
    /// automatic label, and any other API gives the Windows label.
    /// </summary>
    public string CaptureMethodDescription =>
        ResolveRecordingSettingsNow().CaptureApi == CaptureApi.WindowsGraphicsCapture
            ? "Automatic display capture"
            : "Windows display capture";

    /// <summary>
    /// This property and `RecordingQualityToolTip` each call `ResolveRecordingQualityNow` on their
    /// own, so reading both resolves the quality twice.
    /// </summary>
    public string RecordingQualitySummary => ResolveRecordingQualityNow().Summary;

    public string RecordingQualityToolTip => ResolveRecordingQualityNow().ToolTip;

    public bool HasCapturePerformanceWarning
    {
        get => _hasCapturePerformanceWarning;
        private set => SetProperty(ref _hasCapturePerformanceWarning, value);
    }

    public string CapturePerformanceMessage
    {
        get => _capturePerformanceMessage;
        private set => SetProperty(ref _capturePerformanceMessage, value);
    }

    public bool HasMicrophoneHealthWarning
    {
        get => _hasMicrophoneHealthWarning;
        private set => SetProperty(ref _hasMicrophoneHealthWarning, value);
    }

    public string MicrophoneHealthMessage
    {
        get => _microphoneHealthMessage;
        private set => SetProperty(ref _microphoneHealthMessage, value);
    }

    /// <summary>
    /// Rebuilt on each read from the current resolution, frame rate and codec choice. This property
    /// raises no notification of its own.
    /// </summary>
    public string FrameRateGuidance =>
        DescribeFrameRateGuidance(OutputResolution, FramesPerSecond, VideoCodecPreference);
}
