/*
 * Small view-model types that the settings UI binds to: theme choices, the outcome of applying
 * settings, a storage-limit confirmation, and toggles for overlay keys, auto-upload games and
 * default cloud audiences. The overlay-key and auto-upload options keep a weak reference to
 * MainWindowViewModel. Their bound setters consult or notify that owner when the user changes
 * them. SetSelected and SetChecked change state without calling the owner, for updates driven from
 * the owner's side.
 */
using System;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;

namespace Flashback.App.ViewModels;

public sealed record ThemeOption(
    AppTheme Value,
    string Name,
    string Description,
    string CanvasColor,
    string AccentColor,
    string SecondaryColor)
{
    /// <summary>
    /// Controls that display the record through ToString show only Name.
    /// </summary>
    public override string ToString() => Name;
}

public readonly record struct SettingsApplyResult(
    SettingsApplyOutcome Outcome,
    string? Message = null)
{
    public bool Succeeded => Outcome == SettingsApplyOutcome.Applied;
    /// <summary>
    /// True for every outcome except NotSaved, so SavedButRecorderNeedsAttention counts as saved
    /// although Succeeded is false.
    /// </summary>
    public bool SettingsSaved => Outcome != SettingsApplyOutcome.NotSaved;

    public static SettingsApplyResult Applied() => new(SettingsApplyOutcome.Applied);
    public static SettingsApplyResult NotSaved(string message) => new(SettingsApplyOutcome.NotSaved, message);
    public static SettingsApplyResult SavedButRecorderNeedsAttention(string message) =>
        new(SettingsApplyOutcome.SavedButRecorderNeedsAttention, message);
}

public sealed record StorageLimitConfirmation(
    int LimitGb,
    Flashback.Core.Models.StorageCleanupPreview Removal,
    string? NewFolder = null);

public sealed class OverlayKeyOption : ObservableObject
{
    private readonly InputOverlayKeyDefinition _definition;
    /// <summary>
    /// Weak, so an option does not keep the main view model alive; once it is collected, setters
    /// run without owner checks or callbacks.
    /// </summary>
    private readonly WeakReference<MainWindowViewModel> _owner;
    private bool _isSelected;

    internal OverlayKeyOption(InputOverlayKeyDefinition definition, bool isSelected, MainWindowViewModel owner)
    {
        _definition = definition;
        _isSelected = isSelected;
        _owner = new WeakReference<MainWindowViewModel>(owner);
    }

    public string Id => _definition.Id;
    public string Label => _definition.Label;
    public bool IsMouseButton => _definition.IsMouseButton;
    /// <summary>
    /// Example: width 100 gives 72; width 40 gives 28.8, raised to 36; width 200 gives 144, capped
    /// at 124.
    /// </summary>
    public double PreviewWidth => Math.Clamp(_definition.Width * 0.72, 36, 124);

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Clearing the last selected key is refused. PropertyChanged is raised with the field
            // unchanged, so the bound control reverts to checked.
            if (!value && _isSelected && _owner.TryGetTarget(out var owner) && owner.IsLastSelectedOverlayKey(this))
            {
                OnPropertyChanged();
                return;
            }

            // The owner is notified only when SetProperty reports an actual change.
            if (SetProperty(ref _isSelected, value) && _owner.TryGetTarget(out var window))
                window.OnOverlayKeysChanged();
        }
    }


    /// <summary>
    /// Does not call OnOverlayKeysChanged and skips the last-key rule.
    /// </summary>
    public void SetSelected(bool value)
    {
        if (_isSelected == value)
            return;

        _isSelected = value;
        OnPropertyChanged(nameof(IsSelected));
    }
}

public sealed class AutoUploadGameOption : ObservableObject
{
    private readonly WeakReference<MainWindowViewModel> _owner;
    private bool _isChecked;

    internal AutoUploadGameOption(string name, bool isChecked, MainWindowViewModel owner)
    {
        Name = name;
        _isChecked = isChecked;
        _owner = new WeakReference<MainWindowViewModel>(owner);
    }

    public string Name { get; }
    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            if (_isChecked == value)
                return;

            // The owner may veto the toggle by returning false. Raising PropertyChanged with the
            // old value makes the bound checkbox snap back.
            if (_owner.TryGetTarget(out var owner) && !owner.OnAutoUploadGameToggled(this, value))
            {
                OnPropertyChanged();
                return;
            }

            _isChecked = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Updates state without asking the owner for approval.
    /// </summary>
    internal void SetChecked(bool value)
    {
        if (_isChecked == value)
            return;

        _isChecked = value;
        OnPropertyChanged(nameof(IsChecked));
    }
}

public sealed class CloudDefaultAudienceChoice : ObservableObject
{
    private string _label;
    private string _detail;
    /// <summary>
    /// Starts available and stays so until Update supplies an option.
    /// </summary>
    private bool _isAvailable = true;

    internal CloudDefaultAudienceChoice(CloudClipAudience value)
    {
        Value = value;
        _label = CloudAudience.DisplayName(value);
        _detail = CloudAudienceRules.Describe(value);
    }

    public CloudClipAudience Value { get; }
    public string Label
    {
        get => _label;
        private set => SetProperty(ref _label, value);
    }
    public bool IsAvailable
    {
        get => _isAvailable;
        private set => SetProperty(ref _isAvailable, value);
    }
    public string Detail
    {
        get => _detail;
        private set => SetProperty(ref _detail, value);
    }

    internal void Update(CloudAudienceOption option)
    {
        IsAvailable = option.IsAvailable;
        // An unavailable option titled "X" is shown as "X (not available yet)".
        Label = option.IsAvailable ? option.Title : option.Title + " (not available yet)";
        Detail = option.DetailText;
    }

    public override string ToString() => Label;
}
