/*
 * A choice of profile visibility with a title, a description and, when it cannot be taken, the
 * reason why. An unavailable choice shows and announces that reason instead of its description,
 * and it cannot be selected.
 */
namespace Flashback.App.Windows;

public sealed class ProfileVisibilityOption : Flashback.App.ViewModels.ObservableObject
{
    private bool _isSelected;

    internal ProfileVisibilityOption(string value, string title, string description, string? unavailableReason = null)
    {
        Value = value;
        Title = title;
        Description = description;
        UnavailableReason = unavailableReason;
    }

    public string Value { get; }
    public string Title { get; }
    public string Description { get; }
    public string? UnavailableReason { get; }
    public bool IsAvailable => UnavailableReason is null;
    public string DetailText => UnavailableReason ?? Description;
    public string AutomationName => IsAvailable ? $"{Title}. {Description}" : $"{Title}. Not available: {UnavailableReason}";

    public bool IsSelected
    {
        get => _isSelected;
        // Setting true on an unavailable option stores false, so IsSelected never reads true while
        // UnavailableReason is set.
        set => SetProperty(ref _isSelected, value && IsAvailable);
    }
}
