/*
 * Backs the dialog that creates or edits one game recording profile. The constructor seeds the
 * program list, the name and the override choices from an existing profile or from suggestions,
 * and from then on the setters and add and remove methods keep that state current while raising
 * change notifications for the properties that depend on it. Programs are added through
 * TryAddExecutable, which normalizes, validates, removes duplicates and enforces the cap, and also
 * takes the program out of the open-apps list. Build runs the final checks, including conflicts
 * with the other saved profiles, and either returns the profile or leaves one message in ErrorText
 * and returns null.
 */
using System.Collections.ObjectModel;
using Flashback.Core.Models;
using Flashback.Infrastructure.Windows;

namespace Flashback.App.ViewModels;

public sealed class GameProfileEditorViewModel : ObservableObject
{
    /// <summary>
    /// TryAddExecutable refuses a new program once the list holds this many, and CanAddExecutable
    /// reports the same limit to bindings.
    /// </summary>
    internal const int MaximumExecutables = 12;
    /// <summary>
    /// Label for the null entry that heads every option list; null means the profile inherits that
    /// setting.
    /// </summary>
    internal const string MainSettingsLabel = "Same as main settings";
    /// <summary>
    /// Applies both to the profile name in Build and to each program name in ValidateExecutable.
    /// </summary>
    private const int MaximumNameLength = 100;

    /// <summary>
    /// Null means a new profile is being created. When set, it supplies the Id, the Enabled flag,
    /// the overrides the editor does not show, and the stored title-matching choice.
    /// </summary>
    private readonly GameRecordingProfile? _original;
    /// <summary>
    /// Every saved profile except the one being edited, matched by Id ignoring case, so an edited
    /// profile never conflicts with itself in FindConflict.
    /// </summary>
    private readonly IReadOnlyList<GameRecordingProfile> _otherProfiles;

    private string _name;
    /// <summary>
    /// While false, adding the first program may replace the name with a suggestion; once true,
    /// only a blank name allows that.
    /// </summary>
    private bool _nameEditedByUser;
    private SettingOption<RecordingPreset?> _selectedQuality;
    private SettingOption<int?> _selectedReplayLength;
    private SettingOption<bool?> _selectedMicrophone;
    private SettingOption<bool?> _selectedGameAudio;
    private SettingOption<bool?> _selectedMousePointer;
    private bool _isLoadingApplications;
    private RunningApplication? _selectedRunningApplication;
    private string _executableText = string.Empty;
    private string _errorText = string.Empty;

    public GameProfileEditorViewModel(
        GameRecordingProfile? original,
        IEnumerable<GameRecordingProfile> savedProfiles,
        IReadOnlyList<SettingOption<int>> replayLengthOptions,
        string? suggestedName = null,
        IEnumerable<string>? suggestedExecutables = null)
    {
        ArgumentNullException.ThrowIfNull(replayLengthOptions);

        _original = original;
        _otherProfiles = (savedProfiles ?? [])
            .Where(profile => profile is not null && (original is null || !string.Equals(profile.Id, original.Id, StringComparison.OrdinalIgnoreCase)))
            .Select(profile => profile)
            .ToArray();

        // Programs of the edited profile take priority over suggestions. Each is normalized, and
        // blank results and case-insensitive duplicates are dropped.
        foreach (var candidate in original?.ProcessNames ?? suggestedExecutables ?? [])
        {
            var normalized = GameRecordingProfile.NormalizeProcessName(candidate);
            if (normalized.Length > 0 && !Executables.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            {
                Executables.Add(normalized);
            }
        }
        _name = original?.GameName?.Trim() ?? suggestedName?.Trim() ?? string.Empty;
        // Editing, or a non-blank suggested name, counts as a chosen name, so adding programs will
        // not overwrite it.
        _nameEditedByUser = original is not null || !string.IsNullOrWhiteSpace(suggestedName);

        var overrides = original?.Overrides ?? new GameRecordingOverrides();
        QualityOptions = CreateQualityOptions(overrides.Preset);
        ReplayLengthOptions = CreateReplayLengthOptions(replayLengthOptions, overrides.ClipDurationSeconds);
        // First cannot fail here: null matches the main-settings entry, and the option builders
        // append an entry for any stored value missing from the standard list.
        _selectedQuality = QualityOptions.First(option => option.Value == overrides.Preset);
        _selectedReplayLength = ReplayLengthOptions.First(option => option.Value == overrides.ClipDurationSeconds);
        // ToggleOptions covers null, true and false, so every stored value has a match.
        _selectedMicrophone = ToggleOptions.First(option => option.Value == overrides.CaptureMicrophone);
        _selectedGameAudio = ToggleOptions.First(option => option.Value == overrides.CaptureSystemAudio);
        _selectedMousePointer = ToggleOptions.First(option => option.Value == overrides.CaptureCursor);

        // Subscribed only after seeding, so the programs added above raise no notifications. After
        // this point every add or remove refreshes HasExecutables, CanAddExecutable and
        // MatchingHint.
        Executables.CollectionChanged += (_, _) => OnExecutablesChanged();
    }

    public ObservableCollection<string> Executables { get; } = [];

    public ObservableCollection<RunningApplication> RunningApplications { get; } = [];

    public IReadOnlyList<SettingOption<bool?>> ToggleOptions { get; } =
    [
        new(null, MainSettingsLabel),
        new(true, "On"),
        new(false, "Off")
    ];

    public bool IsNew => _original is null;

    public string Title => IsNew ? "Add a game or app" : "Edit game profile";

    public string PrimaryActionText => IsNew ? "Add profile" : "Save changes";

    public IReadOnlyList<SettingOption<RecordingPreset?>> QualityOptions { get; }

    public IReadOnlyList<SettingOption<int?>> ReplayLengthOptions { get; }

    public bool HasExecutables => Executables.Count > 0;

    public bool CanAddExecutable => Executables.Count < MaximumExecutables;

    public string Name
    {
        get => _name;
        set
        {
            if (SetProperty(ref _name, value ?? string.Empty))
            {
                // Clearing the name to blank makes it eligible for suggestion again.
                _nameEditedByUser = !string.IsNullOrWhiteSpace(_name);
                ClearError();
                OnPropertyChanged(nameof(MatchingHint));
            }
        }
    }

    public string ExecutableText
    {
        get => _executableText;
        set
        {
            if (SetProperty(ref _executableText, value ?? string.Empty))
            {
                ClearError();
            }
        }
    }

    public bool IsLoadingApplications
    {
        get => _isLoadingApplications;
        private set
        {
            if (SetProperty(ref _isLoadingApplications, value))
            {
                OnPropertyChanged(nameof(RunningApplicationsPlaceholder));
            }
        }
    }

    public string RunningApplicationsPlaceholder =>
        IsLoadingApplications ? "Looking for open apps…"
        : RunningApplications.Count == 0 ? "No other open apps found"
        : "Choose an open game or app";

    /// <summary>
    /// Picking an application adds it right away and then resets the selection to null. The two
    /// notifications let bound controls see the pick and then the reset, so the picker behaves as a
    /// list of actions, not a stored choice.
    /// </summary>
    public RunningApplication? SelectedRunningApplication
    {
        get => _selectedRunningApplication;
        set
        {
            if (value is null)
            {
                SetProperty(ref _selectedRunningApplication, null);
                return;
            }

            _selectedRunningApplication = value;
            OnPropertyChanged(nameof(SelectedRunningApplication));
            AddApplication(value);
            _selectedRunningApplication = null;
            OnPropertyChanged(nameof(SelectedRunningApplication));
        }
    }

    public SettingOption<RecordingPreset?> SelectedQuality
    {
        get => _selectedQuality;
        // A null value falls back to the first entry, the main-settings option; the other
        // selectors below do the same.
        set => SetProperty(ref _selectedQuality, value ?? QualityOptions[0]);
    }

    public SettingOption<int?> SelectedReplayLength
    {
        get => _selectedReplayLength;
        set
        {
            if (SetProperty(ref _selectedReplayLength, value ?? ReplayLengthOptions[0]))
            {
                ClearError();
            }
        }
    }

    public SettingOption<bool?> SelectedMicrophone
    {
        get => _selectedMicrophone;
        set => SetProperty(ref _selectedMicrophone, value ?? ToggleOptions[0]);
    }

    public SettingOption<bool?> SelectedGameAudio
    {
        get => _selectedGameAudio;
        set => SetProperty(ref _selectedGameAudio, value ?? ToggleOptions[0]);
    }

    public SettingOption<bool?> SelectedMousePointer
    {
        get => _selectedMousePointer;
        set => SetProperty(ref _selectedMousePointer, value ?? ToggleOptions[0]);
    }

    public string ErrorText
    {
        get => _errorText;
        private set
        {
            if (SetProperty(ref _errorText, value))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool HasError => ErrorText.Length > 0;

    /// <summary>
    /// True when the saved profile should only apply while the window title contains the game's name:
    /// for shared host programs, and for a single generic game executable unless an existing profile
    /// was saved without title matching.
    /// </summary>
    private bool RequiresGameNameMatch =>
        Executables.Any(GameRecordingProfile.IsSharedHostProcess) ||
        (Executables.Count == 1 &&
            GameRecordingProfile.IsGenericGameExecutable(Executables[0]) &&
            _original?.RequireGameNameMatch != false);

    /// <summary>
    /// Checked in order: a shared host program wins, then a single generic executable that needs
    /// title matching, then any programs at all, and finally the prompt shown for an empty list. In
    /// the generic case the quoted name has its trailing version removed by WithoutTrailingVersion.
    /// </summary>
    public string MatchingHint
    {
        get
        {
            var sharedHost = Executables.FirstOrDefault(GameRecordingProfile.IsSharedHostProcess);
            var name = string.IsNullOrWhiteSpace(Name) ? "the name above" : "\"" + Name.Trim() + "\"";

            if (sharedHost is not null)
            {
                return sharedHost + ".exe runs many apps, so this profile applies only when the window title contains " + name + ".";
            }

            if (RequiresGameNameMatch)
            {
                var gameName = string.IsNullOrWhiteSpace(Name)
                    ? "the name above"
                    : "\"" + GameRecordingProfile.WithoutTrailingVersion(Name) + "\"";
                return $"Many games are called {Executables[0]}.exe, so this profile applies only when the window title contains {gameName}.";
            }

            if (Executables.Count > 0)
            {
                return "Applies whenever one of these programs is in front on the recorded display.";
            }

            return "Pick an open app, browse to its .exe, or type the program name. It does not need to be a game Flashback already knows.";
        }
    }

    /// <summary>
    /// Leaves out applications already in Executables, compared by process name ignoring case, and
    /// ends the loading state.
    /// </summary>
    public void SetRunningApplications(IEnumerable<RunningApplication> applications)
    {
        RunningApplications.Clear();
        foreach (var application in applications ?? [])
        {
            if (!Executables.Contains(application.ProcessName, StringComparer.OrdinalIgnoreCase))
            {
                RunningApplications.Add(application);
            }
        }

        IsLoadingApplications = false;
        // Raised even when IsLoadingApplications was already false, because its setter raises
        // nothing in that case even though the list has changed.
        OnPropertyChanged(nameof(RunningApplicationsPlaceholder));
    }

    /// <summary>
    /// Call before SetRunningApplications so the placeholder shows the loading text.
    /// </summary>
    public void BeginLoadingApplications()
    {
        IsLoadingApplications = true;
    }

    /// <summary>
    /// Returns false only when TryAddExecutable rejects the program, and ErrorText then holds the
    /// reason. The suggested name is written to _name directly, bypassing the Name setter, so
    /// _nameEditedByUser stays false and the name still counts as automatic.
    /// </summary>
    public bool AddApplication(RunningApplication application)
    {
        ArgumentNullException.ThrowIfNull(application);
        if (!TryAddExecutable(application.ProcessName))
        {
            return false;
        }

        if (ShouldSuggestName() && !IsOnlyTheExecutableName(application.SuggestedName, application.ProcessName))
        {
            _name = application.SuggestedName;
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(MatchingHint));
        }

        return true;
    }

    /// <summary>
    /// Returns false with a message when the typed text is blank or rejected. When the typed text
    /// contains a path and the program is generic, the name is suggested from that path.
    /// </summary>
    public bool AddTypedExecutable()
    {
        var typed = ExecutableText;
        if (string.IsNullOrWhiteSpace(typed))
        {
            ErrorText = "Type the program's file name, for example MyGame.exe.";
            return false;
        }

        if (!TryAddExecutable(typed))
        {
            return false;
        }

        var processName = Executables[^1];

        // A generic game executable given with its path may get a better name from that path.
        var suggestedName = GameRecordingProfile.IsGenericGameExecutable(processName) && typed.IndexOfAny(['\\', '/']) >= 0
            ? ForegroundGameDetector.SuggestProfileName(processName, path: typed.Trim().Trim('"'))
            : processName;

        if (ShouldSuggestName() && !IsOnlyTheExecutableName(suggestedName, processName))
        {
            _name = suggestedName;
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(MatchingHint));
        }

        // Cleared only on success, so a rejected entry stays in the box for correction.
        ExecutableText = string.Empty;
        return true;
    }

    /// <summary>
    /// True only for a generic executable whose candidate name, after WithoutTrailingVersion,
    /// equals the normalized program name ignoring case. Such a name gives title matching nothing
    /// to tell the game apart, so it is neither suggested nor accepted by Build.
    /// </summary>
    private static bool IsOnlyTheExecutableName(string? name, string processName) =>
        GameRecordingProfile.IsGenericGameExecutable(processName) &&
        string.Equals(GameRecordingProfile.WithoutTrailingVersion(name ?? string.Empty), GameRecordingProfile.NormalizeProcessName(processName), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matching ignores case, and a name not in the list is ignored. The removed program is not put
    /// back into RunningApplications.
    /// </summary>
    public void RemoveExecutable(string processName)
    {
        var existing = Executables.FirstOrDefault(name => string.Equals(name, processName, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            Executables.Remove(existing);
        }
    }

    /// <summary>
    /// Trims whitespace and surrounding quotes, and reduces a path to its last part. Trailing
    /// separators are dropped first, so for example "C:\Games\MyGame.exe" becomes "MyGame.exe"
    /// before NormalizeProcessName runs.
    /// </summary>
    internal static string NormalizeTypedExecutable(string? typed)
    {
        var value = (typed ?? string.Empty).Trim().Trim('"').Trim();
        if (value.IndexOfAny(['\\', '/']) >= 0)
        {
            value = Path.GetFileName(value.TrimEnd('\\', '/'));
        }

        return GameRecordingProfile.NormalizeProcessName(value);
    }

    /// <summary>
    /// Returns null when the name is acceptable, otherwise the message to show. It checks for a
    /// blank name first, then length, path or wildcard characters and control characters, and
    /// finally reserved programs.
    /// </summary>
    internal static string? ValidateExecutable(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
        {
            return "Type the program's file name, for example MyGame.exe.";
        }

        if (processName.Length > MaximumNameLength ||
            processName.IndexOfAny(['\\', '/', '*', '?', ':', '<', '>', '|', '"']) >= 0 ||
            processName.Any(char.IsControl))
        {
            return "Use just the program's file name, such as MyGame.exe, without a folder or wildcards.";
        }

        return GameRecordingProfile.IsReservedExecutable(processName)
            ? $"{processName}.exe is part of Windows or Flashback, so it can't have a game profile."
            : null;
    }

    /// <summary>
    /// Each check stops at the first failure and sets ErrorText. The order matters: a pending typed
    /// entry is committed before the program list is checked or used for conflicts.
    /// </summary>
    public GameRecordingProfile? Build()
    {
        var name = Name.Trim();
        if (name.Length == 0)
        {
            ErrorText = "Give this profile a name.";
            return null;
        }

        if (name.Length > MaximumNameLength || name.Any(char.IsControl))
        {
            ErrorText = $"Keep the name under {MaximumNameLength} characters.";
            return null;
        }

        // Unsaved text in the program box is added first, so it is not silently lost. If it is
        // invalid, Build stops with that entry's message.
        if (!string.IsNullOrWhiteSpace(ExecutableText) && !AddTypedExecutable())
        {
            return null;
        }

        if (Executables.Count == 0)
        {
            ErrorText = "Add the game or app this profile is for.";
            return null;
        }

        // Computed once, after the program list is final, and used both for the name check and for
        // conflict detection.
        var requireGameNameMatch = RequiresGameNameMatch;

        if (Executables.Any(GameRecordingProfile.IsSharedHostProcess) && Executables.Count > 1)
        {
            var sharedHost = Executables.First(GameRecordingProfile.IsSharedHostProcess);
            ErrorText = sharedHost + ".exe runs many different apps, so give it a profile of its own.";
            return null;
        }

        // Only Executables[0] is checked, because this flag can only be set by a single generic
        // program or by a shared host, and a shared host must stand alone by the check above.
        if (requireGameNameMatch && IsOnlyTheExecutableName(name, Executables[0]))
        {
            ErrorText = $"Many games are called {Executables[0]}.exe, so name this profile after the game, as its window title shows it.";
            return null;
        }

        foreach (var executable in Executables)
        {
            var conflict = FindConflict(executable, name, requireGameNameMatch);
            if (conflict is not null)
            {
                ErrorText = $"{executable}.exe already has the {conflict.GameName} profile. Edit that profile instead.";
                return null;
            }
        }

        // Overrides the editor does not expose are carried over unchanged by the with expression
        // below.
        var overrides = _original?.Overrides ?? new GameRecordingOverrides();
        var replayLength = SelectedReplayLength.Value;
        // The segment duration is kept only when the profile sets its own replay length, and it is
        // capped at that length. For example, a 30-second clip with a stored 60-second segment
        // saves 30; with replay length left to main settings the segment is null.
        int? segmentDuration = replayLength is not null ? overrides.SegmentDurationSeconds : null;
        if (replayLength is { } clipSeconds && segmentDuration is { } chunkSeconds && chunkSeconds > clipSeconds)
        {
            segmentDuration = clipSeconds;
        }

        var profile = new GameRecordingProfile
        {
            Id = _original?.Id ?? Guid.NewGuid().ToString("N"),
            GameName = name,
            ProcessNames = Executables.ToArray(),
            RequireGameNameMatch = requireGameNameMatch,
            Enabled = _original?.Enabled ?? true,
            Overrides = overrides with
            {
                Preset = SelectedQuality.Value,
                ClipDurationSeconds = replayLength,
                SegmentDurationSeconds = segmentDuration,
                CaptureMicrophone = SelectedMicrophone.Value,
                CaptureSystemAudio = SelectedGameAudio.Value,
                CaptureCursor = SelectedMousePointer.Value
            }
        };

        // The model's own validation runs last, and only its first problem is shown.
        var problems = profile.Validate();
        if (problems.Count > 0)
        {
            ErrorText = problems[0];
            return null;
        }

        ErrorText = string.Empty;
        return profile;
    }

    /// <summary>
    /// Looks only at other profiles that list the same program after normalization. When both
    /// profiles use title matching, differing names are skipped; for generic programs the names are
    /// compared without trailing versions. A remaining candidate conflicts unless the program is
    /// generic and only one of the two profiles uses title matching. For example, two
    /// title-matching profiles named "A" and "B" for one program do not conflict, but the same name
    /// in any letter case does.
    /// </summary>
    private GameRecordingProfile? FindConflict(string processName, string name, bool requireNameMatch)
    {
        foreach (var candidate in _otherProfiles)
        {
            if (!(candidate.ProcessNames ?? []).Any(existing => string.Equals(GameRecordingProfile.NormalizeProcessName(existing), processName, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // Two title-matching profiles for the same program can each win for a different title,
            // so only overlaps the app can't tell apart really conflict.
            bool generic = GameRecordingProfile.IsGenericGameExecutable(processName);
            if (requireNameMatch && candidate.RequireGameNameMatch)
            {
                var existing = generic
                    ? GameRecordingProfile.WithoutTrailingVersion(candidate.GameName ?? string.Empty)
                    : candidate.GameName?.Trim();
                var wanted = generic ? GameRecordingProfile.WithoutTrailingVersion(name) : name;
                if (!string.Equals(existing, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
            }

            if (!generic || requireNameMatch == candidate.RequireGameNameMatch)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// A program already in the list returns true and clears the error without adding anything. The
    /// cap is checked after that, so re-adding an existing program succeeds even at the limit.
    /// </summary>
    private bool TryAddExecutable(string rawName)
    {
        var processName = NormalizeTypedExecutable(rawName);
        var problem = ValidateExecutable(processName);
        if (problem is not null)
        {
            ErrorText = problem;
            return false;
        }

        if (Executables.Contains(processName, StringComparer.OrdinalIgnoreCase))
        {
            ErrorText = string.Empty;
            return true;
        }

        if (!CanAddExecutable)
        {
            ErrorText = $"A profile can cover up to {MaximumExecutables} programs.";
            return false;
        }

        Executables.Add(processName);

        // Removed from the open-apps list so it cannot be picked twice. The placeholder is
        // refreshed because the list may now be empty.
        var known = RunningApplications.FirstOrDefault(
            application => string.Equals(application.ProcessName, processName, StringComparison.OrdinalIgnoreCase));
        if (known is not null)
        {
            RunningApplications.Remove(known);
            OnPropertyChanged(nameof(RunningApplicationsPlaceholder));
        }

        ErrorText = string.Empty;
        return true;
    }

    private void OnExecutablesChanged()
    {
        OnPropertyChanged(nameof(HasExecutables));
        OnPropertyChanged(nameof(CanAddExecutable));
        OnPropertyChanged(nameof(MatchingHint));
    }

    /// <summary>
    /// A blank name always allows a suggestion. Otherwise only an automatic name with exactly one
    /// program qualifies, which is the first program just added.
    /// </summary>
    private bool ShouldSuggestName() =>
        string.IsNullOrWhiteSpace(Name) || (!_nameEditedByUser && Executables.Count == 1);

    private void ClearError() => ErrorText = string.Empty;

    /// <summary>
    /// The main-settings entry comes first, then the known presets. A stored preset not among them
    /// is appended as a custom entry, so the constructor's First finds it.
    /// </summary>
    private static List<SettingOption<RecordingPreset?>> CreateQualityOptions(RecordingPreset? current)
    {
        var list = new List<SettingOption<RecordingPreset?>> { new(null, MainSettingsLabel) };
        list.AddRange(RecordingPresetDefinition.All.Select(
            definition => new SettingOption<RecordingPreset?>(definition.Id, definition.Name) { Detail = definition.Summary }));
        if (current is { } preset && list.All(option => option.Value != preset))
        {
            list.Add(new SettingOption<RecordingPreset?>(preset, "Custom · from the settings file"));
        }

        return list;
    }

    /// <summary>
    /// Non-positive standard values are dropped. A stored value not in the list is appended: for
    /// example, standard 30, 60 and 120 with a stored 45 gives null, 30, 60, 120 and "45 seconds ·
    /// custom".
    /// </summary>
    private static List<SettingOption<int?>> CreateReplayLengthOptions(
        IReadOnlyList<SettingOption<int>> standard,
        int? current)
    {
        var list = new List<SettingOption<int?>> { new(null, MainSettingsLabel) };
        list.AddRange(standard
            .Where(option => option.Value > 0)
            .Select(option => new SettingOption<int?>(option.Value, option.Label)));
        if (current is { } seconds && list.All(option => option.Value != seconds))
        {
            list.Add(new SettingOption<int?>(seconds, $"{seconds} seconds · custom"));
        }

        return list;
    }
}
