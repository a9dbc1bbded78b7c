/*
 * Exposes library, settings and AV1 codec state to the main window's bindings. Property setters
 * normalize incoming values, store them, raise change notifications for the computed properties
 * that depend on them, and then start filtering, persistence or probing work. Settings edits
 * recompute HasUnsavedChanges, which in turn derives the pending-overlay state and its texts. For
 * AV1, a change to a relevant setting refreshes the codec options and schedules a probe, and each
 * probe result refreshes them again along with the one-time offer. Accepting or declining the
 * offer saves through the settings mutation path. Accepting also holds the recorder lifecycle so a
 * restart cannot overlap other recorder work.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using Flashback.App.Services;
using Flashback.Core.Models;
using Flashback.Infrastructure.Media;
using System.Threading;
namespace Flashback.App.ViewModels;
public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Resolution is checked before frame rate. Examples: 4K at 144 FPS with Automatic gives the
    /// H.264 warning. 4K at 144 with HEVC gives the extreme-workload text. 4K at 60 gives the 45–60
    /// Mbps text. 1080p at 240 gives the 240 Hz text, at 120 the high-refresh text, and at 60 the
    /// default text.
    /// </summary>
    internal static string DescribeFrameRateGuidance(OutputResolution outputResolution, int framesPerSecond, CaptureVideoCodecPreference codecPreference)
    {
        if (outputResolution == OutputResolution.UltraHd2160)
        {
            // Only Automatic and H.264 get the encoder warning; HEVC and AV1 above 120 FPS fall
            // through to the extreme-workload text below.
            if (framesPerSecond > 120 && codecPreference is CaptureVideoCodecPreference.Automatic or CaptureVideoCodecPreference.H264)
            {
                return "Hardware H.264 encoders usually can't keep up with 4K above 120 FPS, so clips skip frames. Choose HEVC or AV1, or record 4K at 120 FPS or less.";
            }

            if (framesPerSecond < 120)
            {
                return "4K is a demanding encoder workload. Start with 45–60 Mbps. Displays below 4K are kept at native size instead of being upscaled.";
            }

            // Reached for 4K at 120 FPS or more whenever the H.264 warning did not apply,
            // including exactly 120.
            return "4K at 120 or 240 FPS is an extreme encoder workload. Start with 60 FPS and 45–60 Mbps, then increase only if your clips stay smooth.";
        }

        if (framesPerSecond >= 240)
        {
            return "240 FPS needs a 240 Hz or faster display and a strong hardware encoder. Flashback will warn you if the PC cannot sustain it.";
        }

        return framesPerSecond >= 120
            ? "High frame rates need a matching high-refresh display and more encoder headroom."
            : "Flashback watches demanding capture modes and warns when the hardware encoder cannot keep up.";
    }
    /// <summary>
    /// Static, so every instance reports the same value, read from ClipToolsMissing.
    /// </summary>
    public static bool AreClipToolsMissing => ClipToolsMissing.Value;
    public static string FfmpegStatus => DescribeClipTools(!AreClipToolsMissing);

    /// <summary>
    /// True gives "Ready"; false gives the reinstall message.
    /// </summary>
    internal static string DescribeClipTools(bool found) =>
        !found ? "Missing. Reinstall Flashback to save and edit clips again." : "Ready";
    public string DataDirectory => _paths.LocalDataRoot;
    public double BufferProgressPercent
    {
        get => _bufferProgressPercent;
        // SetProperty is used in conditions elsewhere as "changed or not", so notifications fire
        // only when the percentage actually differs.
        private set => SetProperty(ref _bufferProgressPercent, value);
    }
    /// <summary>
    /// Gated on IsLibraryReady, so before the library loads both HasFilteredClips and
    /// HasNoFilteredClips are false and neither the list nor the empty state shows.
    /// </summary>
    public bool HasClips => IsLibraryReady && Clips.Count > 0;
    public bool HasRecentClips => IsLibraryReady && RecentClips.Count > 0;
    /// <summary>
    /// Unlike the properties around it, these two are not gated on IsLibraryReady and scan Clips on
    /// every read.
    /// </summary>
    public bool HasVideoCaptures => Clips.Any(clip => clip.IsVideo);
    public bool HasScreenshots => Clips.Any(clip => clip.IsScreenshot);
    public bool HasFilteredClips => IsLibraryReady && FilteredClips.Count > 0;
    public bool HasNoFilteredClips => IsLibraryReady && FilteredClips.Count == 0;

    public string FilteredLibrarySummary
    {
        get
        {
            // Filters that hide nothing fall back to LibrarySummary. Otherwise 3 of 10 visible
            // gives "Showing 3 of 10 captures", with both numbers passed through FormatCount.
            if (FilteredClips.Count != Clips.Count)
            {
                return $"Showing {FormatCount(FilteredClips.Count)} of {FormatCount(Clips.Count)} captures";
            }

            return LibrarySummary;
        }
    }

    public string LibraryHeaderSummary
    {
        get
        {
            // Empty while loading or when there are no captures at all.
            if (!IsLibraryReady || Clips.Count == 0)
            {
                return string.Empty;
            }

            // When nothing is filtered out, the header shows separate video and screenshot counts
            // instead of the "Showing x of y" text.
            return FilteredClips.Count == Clips.Count
                ? DescribeLibraryCounts(
                    Clips.Count(clip => clip.IsVideo),
                    Clips.Count(clip => clip.IsScreenshot))
                : FilteredLibrarySummary;
        }
    }

    /// <summary>
    /// A dedicated message is returned only when captures exist but the filters hide every one of
    /// them.
    /// </summary>
    public string LibraryFilterAnnouncement => IsLibraryReady && Clips.Count > 0 && FilteredClips.Count == 0
        ? "No captures match the current Library filters."
        : FilteredLibrarySummary;
    public bool IsLibrarySelectionMode => _isLibrarySelectionMode;
    /// <summary>
    /// 0 or fewer gives "No captures selected". 1 gives "1 capture selected · " plus FormatBytes of
    /// the total. 5 gives FormatCount(5) plus " captures selected · " and the bytes.
    /// </summary>
    public string LibrarySelectionSummary => _selectedLibraryCaptureCount <= 0
        ? "No captures selected"
        : _selectedLibraryCaptureCount == 1
            ? "1 capture selected · " + FormatBytes(_selectedLibraryCaptureBytes)
            : FormatCount(_selectedLibraryCaptureCount) + " captures selected · " + FormatBytes(_selectedLibraryCaptureBytes);

    public void SetLibrarySelectionState(bool active, int selectedCount, long selectedBytes)
    {
        // Leaving selection mode forces count and bytes to zero so the summary resets, and
        // negative inputs are clamped to zero.
        int normalizedCount = active ? Math.Max(0, selectedCount) : 0;
        long normalizedBytes = active ? Math.Max(0, selectedBytes) : 0;
        bool modeChanged = _isLibrarySelectionMode != active;
        bool summaryChanged = _selectedLibraryCaptureCount != normalizedCount ||
                              _selectedLibraryCaptureBytes != normalizedBytes;
        _isLibrarySelectionMode = active;
        _selectedLibraryCaptureCount = normalizedCount;
        _selectedLibraryCaptureBytes = normalizedBytes;
        // Notifications fire only for real changes. The summary is also raised on a mode change,
        // because its text depends on the stored counts that the mode just reset.
        if (modeChanged) OnPropertyChanged(nameof(IsLibrarySelectionMode));
        if (modeChanged || summaryChanged) OnPropertyChanged(nameof(LibrarySelectionSummary));
    }

    public LibraryViewMode LibraryViewMode
    {
        get => _libraryViewMode;
        set
        {
            // Undefined enum values, such as an out-of-range integer cast, and unchanged values
            // both stop here without persisting.
            if (!Enum.IsDefined(value) || !SetProperty(ref _libraryViewMode, value))
            {
                return;
            }

            // The three radio-style booleans derive from this mode, so each is raised after any
            // change.
            OnPropertyChanged(nameof(IsLibraryComfortableView));
            OnPropertyChanged(nameof(IsLibraryCompactView));
            OnPropertyChanged(nameof(IsLibraryGridView));
            HasUnsavedChanges = HasPendingSettingsChanges();
            // Each change takes a new, higher number from _libraryViewSaveVersion and passes it
            // along with the value.
            PersistLibraryViewModeAsync(value, Interlocked.Increment(ref _libraryViewSaveVersion));
        }
    }

    public LibrarySortOrder LibrarySortOrder
    {
        get => _librarySortOrder;
        set
        {
            if (!Enum.IsDefined(value) || !SetProperty(ref _librarySortOrder, value))
            {
                return;
            }

            // The list is re-filtered before the unsaved-changes check and the save.
            ApplyClipFilter();
            HasUnsavedChanges = HasPendingSettingsChanges();
            PersistLibrarySortOrderAsync(value, Interlocked.Increment(ref _librarySortSaveVersion));
        }
    }

    public bool IsLibraryComfortableView
    {
        get => LibraryViewMode == LibraryViewMode.Comfortable;
        // Assigning false does nothing, so a radio button unchecking as another checks never
        // clears the mode.
        set { if (value) LibraryViewMode = LibraryViewMode.Comfortable; }
    }

    public bool IsLibraryCompactView
    {
        get => LibraryViewMode == LibraryViewMode.Compact;
        set { if (value) LibraryViewMode = LibraryViewMode.Compact; }
    }

    public bool IsLibraryGridView
    {
        get => LibraryViewMode == LibraryViewMode.Grid;
        set { if (value) LibraryViewMode = LibraryViewMode.Grid; }
    }
    public bool HasUnsavedChanges
    {
        get => _hasUnsavedChanges;
        private set
        {
            // The title and detail are raised only when the flag flips, but the overlay comparison
            // below runs on every assignment, since overlay edits can change while the flag stays
            // true.
            if (SetProperty(ref _hasUnsavedChanges, value))
            {
                OnPropertyChanged(nameof(SettingsStateTitle));
                OnPropertyChanged(nameof(SettingsStateDetail));
            }

            // Overlay changes are pending only if something is unsaved and the saved settings,
            // filled with defaults, differ in overlay terms from BuildSettings(). When value is
            // false, && skips building settings entirely.
            HasPendingOverlayChanges = value && !Flashback.Core.Models.InputOverlaySettings.OverlayEquals(
                FillDefaultsForComparison(_settings),
                BuildSettings());
            OnPropertyChanged(nameof(OverlayStateTitle));
            OnPropertyChanged(nameof(OverlayStateDetail));
        }
    }

    public bool HasPendingOverlayChanges
    {
        get => _hasPendingOverlayChanges;
        private set => SetProperty(ref _hasPendingOverlayChanges, value);
    }

    public string SettingsStateTitle => HasUnsavedChanges ? "Ready to apply" : "Settings are up to date";

    /// <summary>
    /// With nothing unsaved, a startup registration warning takes precedence over the generic hint.
    /// </summary>
    public string SettingsStateDetail => HasUnsavedChanges
        ? "Your changes are ready to save."
        : HasStartupRegistrationWarning
            ? StartupRegistrationFooterNote
            : "Choose a preset or adjust the controls above.";

    public string OverlayStateTitle => HasPendingOverlayChanges
        ? "Overlay ready to apply"
        : "Overlay is up to date";

    public string OverlayStateDetail
    {
        get
        {
            if (HasPendingOverlayChanges)
            {
                // Separate texts for overlay-only changes and for overlay changes mixed with other
                // settings, which this button does not apply.
                return HasPendingNonOverlayChanges()
                    ? "Apply the new layout to future saved clips. Your other changes stay unsaved until you apply them in Settings."
                    : "Apply the new layout to future saved clips.";
            }

            if (HasUnsavedChanges)
            {
                return "Your other changes are waiting in Settings. Apply them there.";
            }

            return "Drag the overlay or pick a layout and style.";
        }
    }

    public string ClipSearchText
    {
        get => _clipSearchText;
        set
        {
            // The tag list is derived from the search text, so its properties are raised before
            // the filter is reapplied.
            if (SetProperty(ref _clipSearchText, value))
            {
                OnPropertyChanged(nameof(ActiveSearchTags));
                OnPropertyChanged(nameof(HasActiveSearchTags));
                ApplyClipFilter();
            }
        }
    }

    /// <summary>The '#tags' in the search box.</summary>
    public IReadOnlyList<string> ActiveSearchTags =>
    [
        .. (_clipSearchText ?? string.Empty)
            .Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)
            .Where(word => word.Length > 1 && word[0] == '#')
            .Distinct(StringComparer.OrdinalIgnoreCase)
    ];

    /// <summary>
    /// ActiveSearchTags splits the text again on every read; a lone "#" is not a tag, because words
    /// must be longer than one character.
    /// </summary>
    public bool HasActiveSearchTags => ActiveSearchTags.Count > 0;

    /// <summary>Removes one tag from the search box.</summary>
    public void RemoveSearchTag(string tag)
    {
        // A null separator array splits on whitespace. Every word equal to the tag, ignoring case,
        // is dropped. Example: "#boss  win #Boss" with tag "#boss" becomes "win".
        IEnumerable<string> words = (_clipSearchText ?? string.Empty)
            .Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)
            .Where(word => !string.Equals(word, tag, StringComparison.OrdinalIgnoreCase));
        // Assigning through the property reapplies the filter and raises the tag notifications;
        // the rejoin also collapses repeated spaces.
        ClipSearchText = string.Join(" ", words);
    }

    public string SelectedGameFilter
    {
        get => _selectedGameFilter;
        set
        {
            // Blank names and an empty filter list are ignored.
            if (string.IsNullOrWhiteSpace(value) || GameFilters.Count == 0)
            {
                return;
            }

            // The match ignores case. With no match, FirstOrDefault returns the default tuple
            // whose index is 0, so an unknown name selects the first entry.
            var index = GameFilters
                .Select((game, index) => (game, index))
                .FirstOrDefault(item => string.Equals(item.game, value, StringComparison.OrdinalIgnoreCase))
                .index;

            // Routing through the index setter gives _selectedGameFilter the exact casing stored
            // in GameFilters.
            SelectedGameFilterIndex = index;
        }
    }

    public int SelectedGameFilterIndex
    {
        get => _selectedGameFilterIndex;
        set
        {
            if (GameFilters.Count == 0)
            {
                return;
            }

            // Out-of-range values map to 0. Example: 5 with three filters selects index 0.
            var normalizedIndex = value >= 0 && value < GameFilters.Count ? value : 0;
            if (SetProperty(ref _selectedGameFilterIndex, normalizedIndex))
            {
                // The backing field is written directly so the SelectedGameFilter setter is not
                // re-entered.
                _selectedGameFilter = GameFilters[normalizedIndex];
                OnPropertyChanged(nameof(SelectedGameFilter));
                UpdateGamePosterSelection();
                ApplyClipFilter();
            }
        }
    }

    public int SelectedMediaFilterIndex
    {
        get => _selectedMediaFilterIndex;
        set
        {
            // Negative values, such as a combo box clearing its selection with -1, are ignored
            // here, whereas the game filter maps them to 0.
            if (value < 0)
            {
                return;
            }

            var normalizedIndex = value < MediaFilters.Count ? value : 0;
            if (SetProperty(ref _selectedMediaFilterIndex, normalizedIndex))
            {
                ApplyClipFilter();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // The three Can* properties are raised whenever busy changes, so buttons bound to them
            // refresh.
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanSaveReplay));
                OnPropertyChanged(nameof(CanTakeScreenshot));
                OnPropertyChanged(nameof(CanToggleRecorder));
            }
        }
    }

    public int ClipDurationSeconds
    {
        get => _clipDurationSeconds;
        set
        {
            // Clamped to 15 seconds through 24 hours: 10 becomes 15 and 100000 becomes 86400.
            var normalizedValue = Math.Clamp(value, 15, 86400);
            if (SetSettingProperty(ref _clipDurationSeconds, normalizedValue))
            {
                // While ApplyCustomReplayLength is running the editor is left as is. Otherwise a
                // non-standard length opens it with a seeded draft and a standard one closes it.
                if (!_applyingCustomReplayLength)
                {
                    SetCustomReplayLengthEditorVisible(
                        !IsStandardClipDuration(normalizedValue),
                        seedDraft: true);
                }

                RefreshSmartClipLengthOptions();
                OnPropertyChanged(nameof(SelectedReplayLengthOptionValue));
                OnPropertyChanged(nameof(CustomReplayLengthCurrentText));
                OnPropertyChanged(nameof(EstimatedClipSizeText));
            }
        }
    }

    /// <summary>
    /// The replay length choice the settings combo should show. Returns 0 for the
    /// custom entry, which also means the custom editor is visible. Setting a standard
    /// value closes the custom editor and applies that length.
    /// </summary>
    public int SelectedReplayLengthOptionValue
    {
        // 0 stands for the custom entry whenever the editor is open, whatever the current length.
        get => IsCustomReplayLengthEditorVisible ? 0 : ClipDurationSeconds;
        set
        {
            // 0 opens the editor, a non-zero non-standard value is ignored, and a standard value
            // closes the editor without seeding before the length is applied.
            if (value == 0)
            {
                SetCustomReplayLengthEditorVisible(true, seedDraft: true);
                return;
            }

            if (!IsStandardClipDuration(value))
            {
                return;
            }

            SetCustomReplayLengthEditorVisible(false, seedDraft: false);
            ClipDurationSeconds = value;
            // Raised again because ClipDurationSeconds notifies only when the length changes, and
            // picking the current length still closes the editor.
            OnPropertyChanged(nameof(SelectedReplayLengthOptionValue));
        }
    }

    public bool IsCustomReplayLengthEditorVisible => _isCustomReplayLengthEditorVisible;

    public string CustomReplayHoursText
    {
        get => _customReplayHoursText;
        // Null is stored as empty, and each real change re-runs validation.
        set { if (SetProperty(ref _customReplayHoursText, value ?? string.Empty)) RefreshCustomReplayLengthValidation(); }
    }

    public string CustomReplayMinutesText
    {
        get => _customReplayMinutesText;
        set { if (SetProperty(ref _customReplayMinutesText, value ?? string.Empty)) RefreshCustomReplayLengthValidation(); }
    }

    public string CustomReplaySecondsText
    {
        get => _customReplaySecondsText;
        set { if (SetProperty(ref _customReplaySecondsText, value ?? string.Empty)) RefreshCustomReplayLengthValidation(); }
    }

    /// <summary>
    /// All three fields are parsed again on every read.
    /// </summary>
    public bool CanApplyCustomReplayLength => TryParseCustomReplayLength(
        CustomReplayHoursText,
        CustomReplayMinutesText,
        CustomReplaySecondsText,
        out _,
        out _);

    public string CustomReplayLengthStatusText
    {
        get
        {
            // Returns the parser's error text, or the length together with a size estimate at the
            // current bitrate.
            if (!TryParseCustomReplayLength(
                CustomReplayHoursText,
                CustomReplayMinutesText,
                CustomReplaySecondsText,
                out var seconds,
                out var error))
            {
                return error;
            }

            return FormatReplayLengthLong(seconds) + " · "
                + FormatEstimatedClipSize(seconds, BitrateMbps) + " at the current quality";
        }
    }

    public string CustomReplayLengthCurrentText =>
        "Current replay: " + FormatReplayLengthLong(ClipDurationSeconds);

    /// <summary>Compact "Last 2 min" style label for the replay length.</summary>
    public string ReplayLengthDisplayText => "Last " + FormatReplayLengthCompact(ResolveReplaySecondsNow());

    public bool ApplyCustomReplayLength()
    {
        // On a parse failure, validation is refreshed so the error shows and false is returned
        // without touching the length.
        if (!TryParseCustomReplayLength(
            CustomReplayHoursText,
            CustomReplayMinutesText,
            CustomReplaySecondsText,
            out var seconds,
            out _))
        {
            RefreshCustomReplayLengthValidation();
            return false;
        }

        // The flag keeps the ClipDurationSeconds setter from toggling the editor, and the finally
        // block clears it even if a change handler throws. The value still passes through the 15
        // to 86400 clamp.
        _applyingCustomReplayLength = true;
        try
        {
            ClipDurationSeconds = seconds;
        }
        finally
        {
            _applyingCustomReplayLength = false;
        }

        // Raised here too, since applying the length already in effect causes no change
        // notification from the setter.
        OnPropertyChanged(nameof(SelectedReplayLengthOptionValue));
        OnPropertyChanged(nameof(CustomReplayLengthCurrentText));
        return true;
    }

    public int FramesPerSecond
    {
        get => _framesPerSecond;
        set
        {
            if (SetSettingProperty(ref _framesPerSecond, value))
            {
                // Any manual frame rate change moves the preset to Custom.
                MarkPresetCustom();
                OnPropertyChanged(nameof(FrameRateGuidance));
            }
        }
    }

    public int BitrateMbps
    {
        get => _bitrateMbps;
        set
        {
            if (SetSettingProperty(ref _bitrateMbps, value))
            {
                MarkPresetCustom();
                // Both size estimates depend on bitrate, so both are refreshed.
                OnPropertyChanged(nameof(EstimatedClipSizeText));
                OnPropertyChanged(nameof(CustomReplayLengthStatusText));
            }
        }
    }

    public string EstimatedClipSizeText
    {
        get
        {
            // Megabits per second plus 0.2, times seconds, divided by 8 gives megabytes, with 2%
            // added. Example: 20 Mbps for 120 s gives 20.2 × 120 / 8 = 303, then 309.06, which
            // rounds up to 310 MB.
            double megabytes = ((BitrateMbps + 0.2) * ClipDurationSeconds / 8.0)
                * 1.02;
            return $"About {Math.Ceiling(megabytes):N0} MB for each {FormatReplayLengthLong(ClipDurationSeconds)} clip";
        }
    }

    public RecordingPreset SelectedPreset
    {
        get => _selectedPreset;
        set
        {
            // Presets are applied only on a real change to a non-Custom value; choosing Custom
            // just records it.
            if (!SetSettingProperty(ref _selectedPreset, value) || value == RecordingPreset.Custom)
            {
                return;
            }

            ApplyPreset(value);
        }
    }

    public OutputResolution OutputResolution
    {
        get => _outputResolution;
        set
        {
            if (SetSettingProperty(ref _outputResolution, value))
            {
                MarkPresetCustom();
                // Switching to 4K with a bitrate below 35 raises it to 45 through the BitrateMbps
                // setter, which also refreshes the estimates. A bitrate of 40 is kept.
                if (value == OutputResolution.UltraHd2160 && BitrateMbps < 35)
                {
                    BitrateMbps = 45;
                }

                OnPropertyChanged(nameof(FrameRateGuidance));
            }
        }
    }

    public CaptureApi CaptureApi
    {
        get => _captureApi;
        set => SetSettingProperty(ref _captureApi, value);
    }

    public CaptureVideoCodecPreference VideoCodecPreference
    {
        get => _videoCodecPreference;
        set
        {
            if (SetSettingProperty(ref _videoCodecPreference, value))
            {
                OnPropertyChanged(nameof(CodecModeSummary));
                OnPropertyChanged(nameof(FrameRateGuidance));
            }
        }
    }

    /// <summary>
    /// The summary is computed on every read from the preference and the capabilities chosen below.
    /// </summary>
    public string CodecModeSummary =>
        RecorderCodecSelector.Select(VideoCodecPreference, CodecCapabilitiesForSettings, 0).Summary;

    /// <summary>
    /// The AV1 sentences are included only when the probe reports a hardware AV1 encoder; a null
    /// probe counts as none.
    /// </summary>
    public string VideoCodecToolTip => DescribeVideoCodecChoice(_av1Probe?.HasHardwareAv1Encoder == true);

    internal static string DescribeVideoCodecChoice(bool hasHardwareAv1Encoder) =>
        "Automatic prefers hardware H.264 for Flashback's most-tested replay path and widest compatibility. " +
        "It uses hardware HEVC only when H.264 acceleration is unavailable and local HEVC playback is verified." +
        (hasHardwareAv1Encoder
            ? " Automatic never records AV1. Choose AV1, once Flashback has checked it at your settings, for clips about a third smaller at the same quality. Discord's in-chat player, iPhones before the 15 Pro and Premiere can't play AV1 files directly. Discord copies and Cloud uploads made in Flashback are always H.264."
            : string.Empty);

    /// <summary>
    /// Shows when a hardware AV1 encoder was found and encoding was verified, but local
    /// playback of AV1 clips has not been confirmed.
    /// </summary>
    public bool ShowAv1VideoExtensionHint =>
        _av1Probe?.GetCached(CurrentAv1ProbeKey) is { HardwareEncoderFound: true, EncodeVerified: true, LocalPlaybackVerified: false };

    /// <summary>
    /// One-time offer to record AV1. Shown only while the saved preference is Automatic
    /// or H.264, the offer has not been answered, AV1 can be offered at these settings
    /// and no game capture is in progress. Accepting switches to AV1; declining
    /// never asks again.
    /// </summary>
    public bool ShowAv1Offer
    {
        get => _showAv1Offer;
        private set => SetProperty(ref _showAv1Offer, value);
    }

    internal static bool ResolveAv1Offer(
        bool answered,
        CaptureVideoCodecPreference savedPreference,
        Av1RecordingSupport? support,
        RecorderStatusSnapshot status,
        bool gameRunning)
    {
        // Every condition must hold. While Recording or Stopped, the offer is allowed only when
        // the active process is blank or "desktop", so recording "game.exe" hides it. Saving
        // always hides it. RefreshAv1Offer passes the probe's busy state as gameRunning.
        return !answered
            && (savedPreference == CaptureVideoCodecPreference.Automatic || savedPreference == CaptureVideoCodecPreference.H264)
            && support is { CanBeOffered: true }
            && !gameRunning
            && status.State != RecordingState.Saving
            && (status.State is not (RecordingState.Recording or RecordingState.Stopped)
                || string.IsNullOrWhiteSpace(status.ActiveProcess)
                || string.Equals(status.ActiveProcess, "desktop", StringComparison.OrdinalIgnoreCase));
    }

    public void RefreshAv1Offer()
    {
        // After disposal, or without a probe, the offer is hidden.
        if (_disposed || _av1Probe is not { } probe)
        {
            ShowAv1Offer = false;
            return;
        }

        bool busy;
        try
        {
            busy = probe.IsBusy();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failed busy check counts as busy, which hides the offer.
            busy = true;
        }

        // _settings is read once so every argument comes from the same saved settings. The probe
        // key is built from those saved settings, not from unsaved screen edits, and the lookup is
        // skipped once the offer is answered.
        var settings = _settings;
        ShowAv1Offer = ResolveAv1Offer(
            settings.Av1OfferAnswered,
            settings.VideoCodecPreference,
            settings.Av1OfferAnswered ? null : probe.GetCached(Av1ProbeKey.From(settings)),
            _lastRecorderStatus,
            busy);
    }

    /// <summary>
    /// Built from the on-screen fields; the display name is trimmed, and null becomes empty.
    /// </summary>
    Av1ProbeKey CurrentAv1ProbeKey => new Av1ProbeKey(
        _selectedDisplayDeviceName?.Trim() ?? string.Empty,
        _outputResolution,
        _framesPerSecond,
        _bitrateMbps);

    RecorderCodecCapabilities CodecCapabilitiesForSettings
    {
        get
        {
            var probe = _av1Probe;
            // The cached AV1 result replaces the AV1 capability only while AV1 is the chosen
            // preference.
            return probe is null || VideoCodecPreference != CaptureVideoCodecPreference.Av1
                ? _codecCapabilities
                : _codecCapabilities with { Av1 = probe.GetCached(CurrentAv1ProbeKey) };
        }
    }
    void OnAv1RelevantSettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these five properties refresh AV1 state and schedule a delayed probe; all others
        // are ignored.
        switch (e.PropertyName)
        {
            case nameof(FramesPerSecond):
            case nameof(BitrateMbps):
            case nameof(OutputResolution):
            case nameof(SelectedDisplayDeviceName):
            case nameof(VideoCodecPreference):
                RefreshAv1State();
                ScheduleAv1Probe(Av1SettingsCheckDelay);
                break;
        }
    }

    void OnAv1ProbeChanged(object? sender, EventArgs e) =>
        RunOnInterfaceThreadAsync(RefreshAv1State);

    async Task LoadCodecCapabilitiesAsync()
    {
        try
        {
            // Probing runs on the thread pool and the result is applied on the interface thread.
            // Failures are swallowed, leaving the earlier capabilities in place.
            var capabilities = await Task.Run(RecorderCodecCapabilities.ProbeRecording).ConfigureAwait(false);
            await RunOnInterfaceThreadAsync(() => ApplyCodecCapabilities(capabilities)).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
    }
    internal void ApplyCodecCapabilities(RecorderCodecCapabilities capabilities)
    {
        // The old texts are captured before the swap so notifications fire only for real changes,
        // and _recordingQualityNow is cleared before the new tooltip is read.
        var oldCode = CodecModeSummary;
        var oldText = RecordingQualityToolTip;
        _codecCapabilities = capabilities;
        _recordingQualityNow = null;
        if (!string.Equals(oldCode, CodecModeSummary, StringComparison.Ordinal))
            OnPropertyChanged(nameof(CodecModeSummary));
        if (!string.Equals(oldText, RecordingQualityToolTip, StringComparison.Ordinal))
            RaiseRecordingSettingsNowChanged();
    }

    void RefreshAv1State()
    {
        var support = _av1Probe?.GetCached(CurrentAv1ProbeKey);
        var encoderReady = support is { CanRecord: true };
        var optionVisible = _videoCodecOptions.Contains(Av1CodecOption);
        // The AV1 option stays listed while AV1 is the chosen preference, even if the probe has no
        // positive result, and is removed only when the encoder is not ready and AV1 is not
        // chosen.
        if (encoderReady || VideoCodecPreference == CaptureVideoCodecPreference.Av1)
        {
            if (!optionVisible)
                _videoCodecOptions.Add(Av1CodecOption);
        }
        else if (!encoderReady && VideoCodecPreference != CaptureVideoCodecPreference.Av1 && optionVisible)
        {
            _videoCodecOptions.Remove(Av1CodecOption);
        }

        // The dependent properties are raised unconditionally, then the offer is evaluated again
        // against the new state.
        OnPropertyChanged(nameof(CodecModeSummary));
        RaiseRecordingSettingsNowChanged();
        OnPropertyChanged(nameof(VideoCodecToolTip));
        OnPropertyChanged(nameof(ShowAv1VideoExtensionHint));
        RefreshAv1Offer();
    }

    void ScheduleAv1Probe(TimeSpan delay)
    {
        // A single request for the current settings; OfferOpen stays true until the offer has been
        // answered.
        _av1Probe?.ScheduleChecks(
            SettingsAv1CheckSource,
            [new Av1ProbeRequest(
                CurrentAv1ProbeKey,
                VideoCodecPreference,
                OfferOpen: !_settings.Av1OfferAnswered)],
            delay);
    }

    public void RecheckAv1AfterStore()
    {
        if (_disposed || _av1Probe is not { } probe)
        {
            return;
        }

        // Playback support is retried and the recorded failure for the current key is dropped,
        // then a probe is scheduled with no delay.
        Av1PlaybackSupport.Retry();
        probe.ForgetFailure(CurrentAv1ProbeKey);
        ScheduleAv1Probe(TimeSpan.Zero);
    }

    /// <summary>
    /// Remembers that the AV1 offer was declined, so it is not shown again. Saves the
    /// answer through the ordinary settings path.
    /// </summary>
    public async Task DeclineAv1OfferAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The offer is hidden before saving, so it stays hidden even if the save throws.
        ShowAv1Offer = false;
        // A null registration is treated as disposal; using releases the registration when the
        // method ends.
        using var pendingSettings = _settingsSaveWork.TryRegister() ??
                                    throw new ObjectDisposedException(nameof(MainWindowViewModel));
        var saved = await SaveSettingsMutationAsync(
            settings => settings with { Av1OfferAnswered = true }).ConfigureAwait(true);
        // ConfigureAwait(true) resumes on the captured context for these updates. Unsaved changes
        // are recomputed because the saved baseline has just changed.
        _settingsUpdated(saved);
        HasUnsavedChanges = HasPendingSettingsChanges();
    }

    /// <summary>
    /// Accepts the offer: saves AV1 as the codec preference, applies it to this screen,
    /// and restarts the recorder when it was recording with the replay buffer enabled.
    /// </summary>
    public async Task<SettingsApplyResult> AcceptAv1OfferAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ShowAv1Offer = false;
        // Entry happens before the try block, so ExitRecorderLifecycle runs only after a
        // successful entry; a failed entry throws ObjectDisposedException.
        ObjectDisposedException.ThrowIf(!await TryEnterRecorderLifecycleAsync().ConfigureAwait(true), this);
        try
        {
            using var pendingSettings = _settingsSaveWork.TryRegister() ??
                                        throw new ObjectDisposedException(nameof(MainWindowViewModel));
            // Read before saving, so the restart decision reflects the state when the offer was
            // accepted.
            var wasRecording = IsRecording;
            // Persist the accepted choice before restarting the recorder.
            var saved = await SaveSettingsMutationAsync(
                settings => settings with
                {
                    VideoCodecPreference = CaptureVideoCodecPreference.Av1,
                    Av1OfferAnswered = true
                }).ConfigureAwait(true);
            // AV1 is added to the options before the probe confirms it, so the combo can show the
            // new preference.
            if (!_videoCodecOptions.Contains(Av1CodecOption))
            {
                _videoCodecOptions.Add(Av1CodecOption);
            }

            // The field is written through SetProperty rather than the VideoCodecPreference
            // setter, then the two properties that setter raises are raised here.
            if (SetProperty(ref _videoCodecPreference, CaptureVideoCodecPreference.Av1))
            {
                OnPropertyChanged(nameof(CodecModeSummary));
                OnPropertyChanged(nameof(FrameRateGuidance));
            }

            _settingsUpdated(saved);
            HasUnsavedChanges = HasPendingSettingsChanges();

            // A restart happens only if the recorder was recording and the saved settings keep the
            // replay buffer enabled; otherwise Applied is returned straight away.
            if (wasRecording && saved.ReplayBufferEnabled)
            {
                return await RestartRecorderWithAv1Async(saved).ConfigureAwait(true);
            }

            return SettingsApplyResult.Applied();
        }
        finally
        {
            ExitRecorderLifecycle();
        }
    }
}
