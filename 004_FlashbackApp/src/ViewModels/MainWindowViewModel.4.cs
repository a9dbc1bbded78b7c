/*
 * Backs the settings screen of the main window with bindable properties. Most setters go through
 * SetSettingProperty, and its true-on-change result decides when dependent computed properties get
 * change notifications. Cloud sharing edits are saved in the background, and a version counter
 * stops an older save from refreshing the machine key slot once a newer edit has started. Game
 * recording profiles are edited as immutable record copies held in _gameProfiles, and each edit
 * recomputes HasUnsavedChanges and refreshes the active-game editor. The window outline colour is
 * kept as one string, and the colour choice, opacity and display colour are all derived from it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Flashback.Core.Models;
using Flashback.Infrastructure.Logging;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;

namespace Flashback.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The upload summary is raised before the early return, so the UI still updates while defaults
    /// are being restored or after disposal, even though nothing is saved in those cases.
    /// </summary>
    private void SaveCloudSharingEdit()
    {
        RaiseCloudUploadSummary();
        if (_disposed || _restoringDefaults) return;

        // The returned task is not awaited, so this is fire-and-forget. Each edit first takes a
        // new, higher version number, so a save that finishes later can tell that it has been
        // overtaken.
        PersistCloudSharingAsync(BuildCloudSharing(), Interlocked.Increment(ref _cloudSharingSaveVersion));
    }

    private async Task PersistCloudSharingAsync(CloudSharingSettings sharing, long saveVersion)
    {
        // Every exception, including one from the machine store call, is logged and swallowed.
        // This matters because the caller drops the task, so nothing else would observe a failure.
        try
        {
            // The updater replaces only the CloudSharing member via a record `with`, and the
            // predicate checks the stored value against this snapshot using ==.
            // CancellationToken.None means the save is not cancelled. Example: edits take versions
            // 5 and 6; if save 5 ends after edit 6 began, it reads 6, which is not 5, so it passes
            // null below.
            await _settingsStore.SaveVersionedAsync(
                settings => settings with { CloudSharing = sharing },
                saved => saved.CloudSharing == sharing,
                cancellationToken: CancellationToken.None);

            // A newer keystroke wins the authoritative machine file. This slot is only used when the live memory ahead of the file,
            // so it is refreshed on every edit and cannot carry a password that has since been cleared or changed.
            MachineCloudSharingStore.SaveEncryptionKeyIfChanged(Interlocked.Read(ref _cloudSharingSaveVersion) == saveVersion ? sharing : null);
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, not the stack trace.
            RuntimeLog.Warning(RuntimeLog.Composition, $"Could not save cloud sharing. {ex.Message}");
        }
    }

    /// <summary>
    /// These plain toggles need no follow-up notifications; SetSettingProperty both stores the
    /// value and reports the change.
    /// </summary>
    public bool CaptureCursor
    {
        get => _captureCursor;
        set => SetSettingProperty(ref _captureCursor, value);
    }

    public bool EnableSounds
    {
        get => _enableSounds;
        set => SetSettingProperty(ref _enableSounds, value);
    }

    /// <summary>
    /// IsCustomClipSoundSelected has no field of its own, so it must be raised here whenever the
    /// preset really changes.
    /// </summary>
    public ClipSoundPreset ClipSoundPreset
    {
        get => _clipSoundPreset;
        set
        {
            if (SetSettingProperty(ref _clipSoundPreset, value))
            {
                OnPropertyChanged(nameof(IsCustomClipSoundSelected));
            }
        }
    }

    public bool IsCustomClipSoundSelected => ClipSoundPreset == ClipSoundPreset.Custom;

    /// <summary>
    /// The setter is private, so the path changes only from inside the view model. Both computed
    /// properties below depend on it.
    /// </summary>
    public string CustomClipSoundPath
    {
        get => _customClipSoundPath;
        private set
        {
            if (SetSettingProperty(ref _customClipSoundPath, value))
            {
                OnPropertyChanged(nameof(HasCustomClipSound));
                OnPropertyChanged(nameof(CustomClipSoundDisplayName));
            }
        }
    }

    /// <summary>
    /// This checks the file system on every read, so a path whose file was deleted reads as no
    /// sound. No notification fires when the file disappears.
    /// </summary>
    public bool HasCustomClipSound => !string.IsNullOrWhiteSpace(CustomClipSoundPath) && File.Exists(CustomClipSoundPath);

    public string CustomClipSoundDisplayName
    {
        // The fallback label covers the case where Path.GetFileName yields null.
        get => HasCustomClipSound
            ? Path.GetFileName(CustomClipSoundPath) ?? "Custom clip sound"
            : "Drop an MP3 here or choose a file";
    }

    /// <summary>
    /// StatusDotColor depends on the pending theme choice, so it is raised only on a real change.
    /// </summary>
    public AppTheme SelectedTheme
    {
        get => _selectedTheme;
        set
        {
            if (SetSettingProperty(ref _selectedTheme, value))
            {
                OnPropertyChanged(nameof(StatusDotColor));
            }
        }
    }

    /// <summary>
    /// This reads _settings.Theme rather than _selectedTheme, so it can differ from SelectedTheme
    /// while an edit is pending.
    /// </summary>
    public AppTheme AppliedTheme => _settings.Theme;

    public bool WindowOutlineEnabled
    {
        get => _windowOutlineEnabled;
        set => SetSettingProperty(ref _windowOutlineEnabled, value);
    }

    public string WindowOutlineColor
    {
        get => _windowOutlineColor;
        set
        {
            // Blank input is ignored outright, so the colour can never be cleared through this
            // setter.
            if (string.IsNullOrWhiteSpace(value)) return;

            // Upper-casing makes spellings that differ only in case compare equal, so they raise
            // no change.
            var normalized = value.ToUpperInvariant();
            // This runs before the equality check, so the option list is extended even when the
            // stored value ends up unchanged.
            EnsureWindowOutlineColorOption(GetOpaqueWindowOutlineColor(normalized));
            if (SetSettingProperty(ref _windowOutlineColor, normalized))
            {
                OnPropertyChanged(nameof(WindowOutlineColorChoice));
                OnPropertyChanged(nameof(WindowOutlineOpacityPercent));
                OnPropertyChanged(nameof(WindowOutlineDisplayColor));
            }
        }
    }

    public string WindowOutlineColorChoice
    {
        // The choice and the opacity are both derived from the single stored _windowOutlineColor
        // string. No separate field exists for either.
        get => GetOpaqueWindowOutlineColor(_windowOutlineColor);
        set
        {
            // The new choice is merged with the current stored value and routed through
            // WindowOutlineColor, so normalisation and all three notifications happen in one
            // place.
            if (!string.IsNullOrWhiteSpace(value))
                WindowOutlineColor = WithWindowOutlineColorChoice(_windowOutlineColor, value);
        }
    }

    public int WindowOutlineOpacityPercent
    {
        get => GetWindowOutlineOpacityPercent(_windowOutlineColor);
        // No range check happens here; the value goes straight to WithWindowOutlineOpacity and
        // then through the WindowOutlineColor setter.
        set => WindowOutlineColor = WithWindowOutlineOpacity(_windowOutlineColor, value);
    }

    public string WindowOutlineDisplayColor => GetWindowOutlineDisplayColor(_windowOutlineColor);

    public bool StartWithWindows
    {
        get => _startWithWindows;
        set
        {
            // The startup warning depends on this toggle as well as the reported result, so it has
            // to be re-raised on each change.
            if (SetSettingProperty(ref _startWithWindows, value))
            {
                RaiseStartupRegistrationWarningChanged();
            }
        }
    }

    // The App layer reports the startup-registration result it observed once per app
    // launch. Kept as App-layer state, never persisted.
    public void ReportStartupRegistration(bool? unfollowedChoice)
    {
        // A repeated identical report returns early and raises no notifications.
        if (_startupRegistrationUnfollowedChoice == unfollowedChoice) return;

        _startupRegistrationUnfollowedChoice = unfollowedChoice;
        RaiseStartupRegistrationWarningChanged();
    }

    private void RaiseStartupRegistrationWarningChanged()
    {
        OnPropertyChanged(nameof(StartupRegistrationWarning));
        OnPropertyChanged(nameof(HasStartupRegistrationWarning));
        // SettingsStateDetail is raised too, because it depends on the warning state.
        OnPropertyChanged(nameof(SettingsStateDetail));
    }

    /// <summary>
    /// Example: a report of true with start-with-Windows on gives the "add" warning. If the user
    /// then turns start-with-Windows off, no arm matches and the warning clears. A report of null
    /// never matches an arm.
    /// </summary>
    public string StartupRegistrationWarning => _startupRegistrationUnfollowedChoice switch
    {
        true when _startWithWindows => "Windows didn't let Flashback add itself to startup, so it won't open when you sign in. Flashback tries again each time it starts.",
        false when !_startWithWindows => "Windows didn't let Flashback remove itself from startup, so it may still open when you sign in. Flashback tries again each time it starts.",
        _ => string.Empty,
    };

    /// <summary>
    /// Any warning is non-empty, so Length &gt; 0 marks that one is present.
    /// </summary>
    public bool HasStartupRegistrationWarning => StartupRegistrationWarning.Length > 0;

    public bool StartMinimized
    {
        get => _startMinimized;
        set => SetSettingProperty(ref _startMinimized, value);
    }

    public bool MinimizeToTrayOnClose
    {
        get => _minimizeToTrayOnClose;
        set => SetSettingProperty(ref _minimizeToTrayOnClose, value);
    }

    public bool GhostModeEnabled
    {
        get => _ghostModeEnabled;
        set
        {
            // Example: if ghost mode is pending on but the applied setting is off,
            // GhostModeClosesWindowOnApply is true. It turns false once the applied setting
            // matches.
            if (SetSettingProperty(ref _ghostModeEnabled, value))
            {
                OnPropertyChanged(nameof(GhostModeClosesWindowOnApply));
            }
        }
    }

    public bool ActiveGhostModeEnabled => _settings.GhostModeEnabled;

    public bool GhostModeClosesWindowOnApply =>
        _ghostModeEnabled && !_settings.GhostModeEnabled;

    public bool DiscordRichPresenceEnabled
    {
        get => _discordRichPresenceEnabled;
        set => SetSettingProperty(ref _discordRichPresenceEnabled, value);
    }

    public bool AnonymousUserCountEnabled
    {
        get => _anonymousUserCountEnabled;
        set => SetSettingProperty(ref _anonymousUserCountEnabled, value);
    }

    public bool AutoInstallUpdates
    {
        get => _autoInstallUpdates;
        set => SetSettingProperty(ref _autoInstallUpdates, value);
    }

    public bool InputOverlayEnabled
    {
        get => _inputOverlayEnabled;
        set => SetSettingProperty(ref _inputOverlayEnabled, value);
    }

    public InputOverlayPosition InputOverlayPosition
    {
        get => _inputOverlayPosition;
        set => SetSettingProperty(ref _inputOverlayPosition, value);
    }

    public int InputOverlayScalePercent
    {
        get => _inputOverlayScalePercent;
        set
        {
            // KeepInputOverlayArrangement is called only on a real scale change.
            if (SetSettingProperty(ref _inputOverlayScalePercent, value))
            {
                KeepInputOverlayArrangement();
            }
        }
    }

    public int InputOverlayMouseScalePercent
    {
        get => _inputOverlayMouseScalePercent;
        set => SetSettingProperty(ref _inputOverlayMouseScalePercent, value);
    }

    public int InputOverlayKeyboardX
    {
        get => _inputOverlayKeyboardX;
        // The four overlay coordinates go through SetOverlayCoordinate instead of
        // SetSettingProperty.
        set => SetOverlayCoordinate(ref _inputOverlayKeyboardX, value);
    }

    public int InputOverlayKeyboardY
    {
        get => _inputOverlayKeyboardY;
        set => SetOverlayCoordinate(ref _inputOverlayKeyboardY, value);
    }

    public int InputOverlayMouseX
    {
        get => _inputOverlayMouseX;
        set => SetOverlayCoordinate(ref _inputOverlayMouseX, value);
    }

    public int InputOverlayMouseY
    {
        get => _inputOverlayMouseY;
        set => SetOverlayCoordinate(ref _inputOverlayMouseY, value);
    }

    public string InputOverlayKeys => _inputOverlayKeys;

    /// <summary>
    /// The coordinates are shown as tenths of a percent. Example: 455 displays as 45.5%, and 500
    /// displays as 50% because the format is 0.#.
    /// </summary>
    public string InputOverlayPlacementSummary =>
        $"Overlay  {InputOverlayKeyboardX / 10d:0.#}%, {InputOverlayKeyboardY / 10d:0.#}%";

    /// <summary>
    /// Any arrangement other than the five named ones produces an empty string.
    /// </summary>
    public string InputOverlayPlacementName => _inputOverlayArrangement switch
    {
        InputOverlayArrangement.LowerLeft => "lower-left",
        InputOverlayArrangement.LowerCenter => "lower-center",
        InputOverlayArrangement.LowerRight => "lower-right",
        InputOverlayArrangement.UpperLeft => "upper-left",
        InputOverlayArrangement.UpperRight => "upper-right",
        _ => string.Empty,
    };

    public string InputOverlayPressedColor
    {
        get => _inputOverlayPressedColor;
        // The value is normalised before the comparison, so the field only ever holds NormalizeHex
        // output.
        set => SetSettingProperty(ref _inputOverlayPressedColor, InputOverlayColor.NormalizeHex(value));
    }

    public bool IsInputOverlayCustomKeysOpen
    {
        get => _isInputOverlayCustomKeysOpen;
        // This uses SetProperty, not SetSettingProperty, so the open state of the custom-keys
        // panel is not handled like the settings above.
        set => SetProperty(ref _isInputOverlayCustomKeysOpen, value);
    }

    public bool InputOverlayShowClicksPerSecond
    {
        get => _inputOverlayShowClicksPerSecond;
        set => SetSettingProperty(ref _inputOverlayShowClicksPerSecond, value);
    }

    public InputOverlayPreset InputOverlayPreset
    {
        get => _inputOverlayPreset;
        set
        {
            // A named preset applies its values; Custom keeps the current ones. The arrangement is
            // kept in both cases.
            if (SetSettingProperty(ref _inputOverlayPreset, value))
            {
                if (value != InputOverlayPreset.Custom)
                {
                    ApplyInputOverlayPreset(value);
                }
                KeepInputOverlayArrangement();
            }
        }
    }

    public InputOverlayStyle InputOverlayStyle
    {
        get => _inputOverlayStyle;
        set
        {
            if (SetSettingProperty(ref _inputOverlayStyle, value))
            {
                OnPropertyChanged(nameof(InputOverlayStyleDescription));
            }
        }
    }

    /// <summary>
    /// Any style without an arm of its own, including the default one, gets the translucent-squares
    /// description.
    /// </summary>
    public string InputOverlayStyleDescription => InputOverlayStyle switch
    {
        InputOverlayStyle.Minimal => "Letters only, with a shadow; held keys light up.",
        InputOverlayStyle.HighContrast => "Dark keys that fill with the pressed colour.",
        InputOverlayStyle.Neon => "A thin outline around each key; held keys fill in.",
        _ => "Translucent black squares; held keys turn solid.",
    };

    public int InputOverlayOpacityPercent
    {
        get => _inputOverlayOpacityPercent;
        set => SetSettingProperty(ref _inputOverlayOpacityPercent, value);
    }

    /// <summary>
    /// This reads the applied _settings, not the pending fields. Either applied option on its own
    /// makes the close button hide the window to the tray.
    /// </summary>
    public bool ShouldMinimizeToTrayOnClose => _settings.MinimizeToTrayOnClose || _settings.GhostModeEnabled;

    public string CloseButtonToolTip => ShouldMinimizeToTrayOnClose
        ? "Hide to tray"
        : "Quit Flashback";

    public bool GameRecognitionEnabled
    {
        get => _gameRecognitionEnabled;
        set
        {
            if (SetSettingProperty(ref _gameRecognitionEnabled, value))
            {
                // Toggling recognition changes what the Profiles tab shows: the saved profiles remain,
                // but nothing activates until detection is on again.
                RefreshActiveGameProfileEditor();
            }
        }
    }

    public bool SortClipsIntoGameFolders
    {
        get => _sortClipsIntoGameFolders;
        set => SetSettingProperty(ref _sortClipsIntoGameFolders, value);
    }

    public bool SortClipsIntoMonthFolders
    {
        get => _sortClipsIntoMonthFolders;
        set => SetSettingProperty(ref _sortClipsIntoMonthFolders, value);
    }

    /// <summary>
    /// The check is false when recognition is off, when no process is known, or when the process is
    /// "desktop" in any letter case.
    /// </summary>
    public bool CanConfigureActiveGameProfile =>
        GameRecognitionEnabled &&
        !string.IsNullOrWhiteSpace(_profileGameProcess) &&
        !string.Equals(_profileGameProcess, "desktop", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// There are four cases: a configurable game with a profile, a configurable game without a
    /// profile, recognition on with no game detected, and recognition off.
    /// </summary>
    public string ActiveGameProfileTitle =>
        CanConfigureActiveGameProfile
            ? HasActiveGameProfile
                ? $"Profile for {_profileGameName}"
                : $"{_profileGameName} is in front"
            : GameRecognitionEnabled ? "No game detected" : "Game detection is off";

    public string ActiveGameProfileDetail
    {
        get
        {
            if (!CanConfigureActiveGameProfile)
            {
                return GameRecognitionEnabled
                    ? "Open a game to set up its profile here, or add any game or app below."
                    : "Every game uses your main settings until detection is back on.";
            }

            var profile = FindActiveGameProfile();
            if (profile is null)
            {
                return "It uses your main settings. Turn on a profile to give it its own quality and replay length.";
            }

            // The override summary appears only while the profile is switched on.
            return ActiveGameProfileEnabled
                ? $"{DescribeGameProfileOverrides(profile.Overrides)} · switches automatically"
                : "This profile is off, so your main settings are in use.";
        }
    }

    public bool HasActiveGameProfile => FindActiveGameProfile() is not null;

    public bool HasSavedGameProfiles => SavedGameProfileCount > 0;

    /// <summary>
    /// A null profile list counts as empty, and null entries are skipped.
    /// </summary>
    public int SavedGameProfileCount =>
        (_gameProfiles.Profiles ?? Array.Empty<GameRecordingProfile>()).Count(profile => profile is not null);

    /// <summary>
    /// This is zero unless both the profiles master switch and recognition are on. Only entries
    /// with Enabled == true are counted.
    /// </summary>
    public int ActiveGameProfileCount =>
        _gameProfiles.Enabled && GameRecognitionEnabled
            ? (_gameProfiles.Profiles ?? Array.Empty<GameRecordingProfile>()).Count(profile => profile?.Enabled == true)
            : 0;

    public string GameProfileCountText => FormatGameProfileCountText(
        SavedGameProfileCount,
        ActiveGameProfileCount,
        !GameRecognitionEnabled);

    public bool ActiveGameProfileEnabled
    {
        get => _activeGameProfileEnabled;
        set
        {
            // Writes are ignored while _updatingActiveGameProfile is set, when the value is
            // unchanged, or when no game can be configured.
            if (_updatingActiveGameProfile || _activeGameProfileEnabled == value || !CanConfigureActiveGameProfile)
            {
                return;
            }

            // A profile is created on demand for the game in front. CreateActiveGameProfile may
            // still yield null, and then nothing changes.
            var profile = FindActiveGameProfile() ?? CreateActiveGameProfile();
            if (profile is null)
            {
                return;
            }

            if (value)
            {
                // Switching one profile on also turns on the profiles master switch.
                TurnOnGameProfilesForOneProfile();
            }

            ReplaceGameProfile(profile with { Enabled = value });
            // The field is assigned directly, so both notifications are raised by hand here.
            _activeGameProfileEnabled = value;
            OnPropertyChanged(nameof(ActiveGameProfileEnabled));
            OnPropertyChanged(nameof(ActiveGameProfileDetail));
        }
    }

    public RecordingPreset ActiveGameProfilePreset
    {
        get => _activeGameProfilePreset;
        set
        {
            if (_updatingActiveGameProfile || _activeGameProfilePreset == value)
            {
                return;
            }

            _activeGameProfilePreset = value;
            OnPropertyChanged(nameof(ActiveGameProfilePreset));
            // A null Overrides is replaced by an empty one before only Preset is set, so any other
            // overrides are kept.
            UpdateActiveGameProfile(profile => profile with
            {
                Overrides = (profile.Overrides ?? new GameRecordingOverrides()) with { Preset = value },
            });
        }
    }

    public int ActiveGameProfileClipDurationSeconds
    {
        get => _activeGameProfileClipDurationSeconds;
        set
        {
            // Example: 5 becomes 15 and 100000 becomes 86400. The equality check uses the clamped
            // value, so repeated out-of-range entries do nothing.
            var normalized = Math.Clamp(value, 15, 86400);
            if (_updatingActiveGameProfile || _activeGameProfileClipDurationSeconds == normalized)
            {
                return;
            }

            _activeGameProfileClipDurationSeconds = normalized;
            OnPropertyChanged(nameof(ActiveGameProfileClipDurationSeconds));
            // The duration options are raised as well, because they depend on the selected
            // duration.
            OnPropertyChanged(nameof(ActiveGameProfileClipDurationOptions));
            UpdateActiveGameProfile(profile => profile with
            {
                Overrides = (profile.Overrides ?? new GameRecordingOverrides()) with { ClipDurationSeconds = normalized },
            });
        }
    }

    public void ResetActiveGameProfile()
    {
        var activeProfile = FindActiveGameProfile();
        if (activeProfile is null)
        {
            return;
        }

        // Profiles are matched by Id ignoring case. Null entries are also dropped while the array
        // is rebuilt.
        _gameProfiles = _gameProfiles with
        {
            Profiles = (_gameProfiles.Profiles ?? Array.Empty<GameRecordingProfile>())
                .Where(profile => profile is not null && !string.Equals(profile.Id, activeProfile.Id, StringComparison.OrdinalIgnoreCase))
                .ToArray(),
        };
        // HasUnsavedChanges is recomputed rather than set to true, so undoing an edit can return
        // the screen to a clean state.
        HasUnsavedChanges = HasPendingSettingsChanges();
        RefreshActiveGameProfileEditor();
    }

    public void ResetAllGameProfiles()
    {
        if (!HasSavedGameProfiles)
        {
            return;
        }

        // The master switch and the other profile-set fields are kept; only the list is emptied.
        _gameProfiles = _gameProfiles with { Profiles = Array.Empty<GameRecordingProfile>() };
        HasUnsavedChanges = HasPendingSettingsChanges();
        RefreshActiveGameProfileEditor();
    }

    public ObservableCollection<GameProfileRow> GameProfileRows
    {
        get
        {
            // The collection is created and filled on first read only.
            if (_gameProfileRows is null)
            {
                _gameProfileRows = new ObservableCollection<GameProfileRow>();
                RebuildGameProfileRows();
            }

            return _gameProfileRows;
        }
    }

    /// <summary>
    /// The limit of 100 here matches the check in SaveGameProfile.
    /// </summary>
    public bool CanAddGameProfile => SavedGameProfileCount < 100;

    public string AddGameProfileToolTip => CanAddGameProfile
        ? "Make a profile for any game or app, even one Flashback does not recognize on its own."
        : $"Flashback keeps up to {100} game profiles. Remove one to add another.";

    /// <summary>
    /// The notice shows only when recognition is off and at least one profile is saved.
    /// </summary>
    public string GameProfilesNotice => GameRecognitionEnabled || !HasSavedGameProfiles
        ? string.Empty
        : "These profiles are paused while “Name captures after the game you're playing” is off in Naming & organization. Turn it back on to use them.";

    public bool HasGameProfilesNotice => GameProfilesNotice.Length > 0;

    /// <summary>
    /// Builds a fresh dialog model for one profile, given the saved profiles. Passing an existing
    /// profile id edits it; otherwise the game currently in front is suggested when it has no
    /// profile yet.
    /// </summary>
    public GameProfileEditorViewModel CreateGameProfileEditor(string? profileId = null)
    {
        var saved = _gameProfiles.Profiles ?? Array.Empty<GameRecordingProfile>();
        var existing = string.IsNullOrWhiteSpace(profileId)
            ? null
            : saved.FirstOrDefault(profile => profile is not null
                && string.Equals(profile.Id, profileId, StringComparison.OrdinalIgnoreCase));

        if (existing is not null)
        {
            return new GameProfileEditorViewModel(existing, saved, ClipDurationOptions);
        }

        // A new-profile dialog suggests the game in front only when that game is configurable and
        // has no profile yet.
        var activeGame = CanConfigureActiveGameProfile && FindActiveGameProfile() is null
            ? GetActiveGameContext()
            : null;

        return new GameProfileEditorViewModel(
            null,
            saved,
            ClipDurationOptions,
            activeGame?.Name,
            activeGame is null ? null : new[] { activeGame.ProcessName });
    }

    /// <summary>
    /// Commits a profile the dialog has edited. Returns false without changing anything when the
    /// model would need to exceed the limit of 100 saved profiles or fails validation. Like every
    /// other settings edit, nothing is written until Save.
    /// </summary>
    public bool SaveGameProfile(GameRecordingProfile profile)
    {
        // A null profile throws; everything else that fails returns false.
        ArgumentNullException.ThrowIfNull(profile);

        var saved = _gameProfiles.Profiles ?? Array.Empty<GameRecordingProfile>();
        // An Id that matches an existing profile, ignoring case, makes this an edit, and edits are
        // not held to the 100 limit.
        var isNew = !saved.Any(existing => existing is not null
            && string.Equals(existing.Id, profile.Id, StringComparison.OrdinalIgnoreCase));

        // Checked before the profiles switch is turned on, so turning it on is never a side effect
        // of a save that then fails.
        if (profile.Validate().Count > 0 || (isNew && saved.Count >= 100))
        {
            return false;
        }

        if (profile.Enabled)
        {
            TurnOnGameProfilesForOneProfile();
        }

        // The previous record is kept so that, if the merged set fails validation, _gameProfiles
        // can be restored as a whole.
        var previous = _gameProfiles;
        ReplaceGameProfileSilently(profile);
        if (_gameProfiles.Validate().Count > 0)
        {
            _gameProfiles = previous;
            return false;
        }

        HasUnsavedChanges = HasPendingSettingsChanges();
        RefreshActiveGameProfileEditor();
        return true;
    }

    public void RemoveGameProfile(string profileId)
    {
        var saved = _gameProfiles.Profiles ?? Array.Empty<GameRecordingProfile>();
        // An unknown id is a no-op and leaves HasUnsavedChanges untouched.
        if (!saved.Any(profile => profile is not null
            && string.Equals(profile.Id, profileId, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // Null entries are dropped while the array is rebuilt.
        _gameProfiles = _gameProfiles with
        {
            Profiles = saved
                .Where(profile => profile is not null
                    && !string.Equals(profile.Id, profileId, StringComparison.OrdinalIgnoreCase))
                .ToArray(),
        };
        HasUnsavedChanges = HasPendingSettingsChanges();
        RefreshActiveGameProfileEditor();
    }

    public void SetGameProfileEnabled(string profileId, bool enabled)
    {
        var existing = (_gameProfiles.Profiles ?? Array.Empty<GameRecordingProfile>())
            .FirstOrDefault(profile => profile is not null
                && string.Equals(profile.Id, profileId, StringComparison.OrdinalIgnoreCase));
        // Enabling a profile that is already on still proceeds while the master switch is off, so
        // that the switch gets turned on. Example: Enabled is already true, enabled is true and
        // the master switch is off, so the method continues.
        if (existing is null || (existing.Enabled == enabled && (_gameProfiles.Enabled || !enabled)))
        {
            return;
        }

        if (enabled)
        {
            TurnOnGameProfilesForOneProfile();
        }

        ReplaceGameProfileSilently(existing with { Enabled = enabled });
        HasUnsavedChanges = HasPendingSettingsChanges();
        RefreshActiveGameProfileEditor();
    }

    internal static string DescribePreset(RecordingPreset preset)
    {
        // A preset with no definition is described as "Custom quality".
        var definition = RecordingPresetDefinition.All.FirstOrDefault(item => item.Id == preset);
        return definition?.Name ?? "Custom quality";
    }

    internal static string DescribeGameProfileOverrides(GameRecordingOverrides? overrides)
    {
        if (overrides is null || overrides.IsEmpty)
        {
            return "Same as your main settings";
        }

        var parts = new List<string>();
        if (overrides.Preset is { } preset)
        {
            parts.Add(DescribePreset(preset));
        }

        if (overrides.ClipDurationSeconds is { } seconds)
        {
            parts.Add($"{FormatReplayLengthCompact(seconds)} replays");
        }

        // FPS is listed only when no preset is set or the preset is Custom, so a named preset is
        // not shown alongside an FPS value.
        if (overrides.FramesPerSecond is { } framesPerSecond
            && overrides.Preset is null or RecordingPreset.Custom)
        {
            parts.Add($"{framesPerSecond} FPS");
        }

        AddToggle(overrides.CaptureSystemAudio, "Game audio");
        AddToggle(overrides.CaptureMicrophone, "Microphone");
        AddToggle(overrides.CaptureCursor, "Pointer");
        // Toggles left null are omitted; set ones read as "Microphone off", for example.
        void AddToggle(bool? value, string label)
        {
            if (value is { } on)
            {
                parts.Add($"{label} {(on ? "on" : "off")}");
            }
        }

        // The generic text covers overrides that hold only fields not listed here. Example: a
        // preset plus 60 seconds plus microphone off gives "preset name · length replays ·
        // Microphone off".
        return parts.Count == 0
            ? "Custom recording settings"
            : string.Join(" · ", parts);
    }
}
