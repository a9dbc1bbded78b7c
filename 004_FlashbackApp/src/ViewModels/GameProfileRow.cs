/*
 * One row in the list of game profiles, holding fixed display text and an enabled switch. Turning
 * the switch from the UI calls the supplied callback with the row's Id and new value, while
 * ShowEnabled changes the switch without that callback. HasSameContent compares the display
 * fields, ignoring IsEnabled.
 */
namespace Flashback.App.ViewModels;

public sealed class GameProfileRow : ObservableObject
{
    /// <summary>
    /// Called with the row's Id and the new value whenever IsEnabled actually changes through its
    /// setter.
    /// </summary>
    private readonly Action<string, bool> _setEnabled;
    private bool _isEnabled;

    public GameProfileRow(
        string id,
        string name,
        string executablesText,
        string summaryText,
        bool isEnabled,
        bool isCurrentGame,
        Action<string, bool> setEnabled)
    {
        Id = id;
        Name = name;
        ExecutablesText = executablesText;
        SummaryText = summaryText;
        _isEnabled = isEnabled;
        IsCurrentGame = isCurrentGame;
        _setEnabled = setEnabled;
    }

    public string Id { get; }

    public string Name { get; }

    public string ExecutablesText { get; }

    public string SummaryText { get; }

    public bool IsCurrentGame { get; }

    public string EnableAutomationName => "Use the " + Name + " profile";

    public string EditAutomationName => "Edit the " + Name + " profile";

    public string RemoveAutomationName => "Remove the " + Name + " profile";

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (SetProperty(ref _isEnabled, value))
            {
                // Runs only after a real change, so setting the same value does not call back.
                _setEnabled(Id, value);
            }
        }
    }

    /// <summary>
    /// Raises the IsEnabled notification without calling _setEnabled, for updates that come from
    /// elsewhere.
    /// </summary>
    internal void ShowEnabled(bool isEnabled) => SetProperty(ref _isEnabled, isEnabled, nameof(IsEnabled));

    /// <summary>
    /// Ordinal, case-sensitive comparison of every displayed field except IsEnabled.
    /// </summary>
    internal bool HasSameContent(GameProfileRow other) =>
        string.Equals(Id, other.Id, StringComparison.Ordinal) &&
        string.Equals(Name, other.Name, StringComparison.Ordinal) &&
        string.Equals(ExecutablesText, other.ExecutablesText, StringComparison.Ordinal) &&
        string.Equals(SummaryText, other.SummaryText, StringComparison.Ordinal) &&
        IsCurrentGame == other.IsCurrentGame;
}
