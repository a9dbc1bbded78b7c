using Flashback.Core.Models;

namespace Flashback.App.ViewModels;

// One entry in the Library's game row: a poster card, or the "every capture" entry at
// its head.
public sealed class GamePoster : ObservableObject
{
    private bool _isSelected;

    public GamePoster(string name, int count, ClipItem? cover, bool isAllGames)
    {
        Name = name;
        Count = count;
        Cover = cover;
        IsAllGames = isAllGames;
    }

    public string Name { get; }
    public int Count { get; }
    public ClipItem? Cover { get; }
    public bool IsAllGames { get; }

    // Whether another poster shows the same thing: name, count, kind, and the cover's
    // path and duration.
    internal bool Matches(GamePoster other) =>
        string.Equals(Name, other.Name, StringComparison.Ordinal)
        && Count == other.Count
        && IsAllGames == other.IsAllGames
        && string.Equals(Cover?.FilePath, other.Cover?.FilePath, StringComparison.OrdinalIgnoreCase)
        && Cover?.Duration == other.Cover?.Duration;

    public bool HasCover => Cover is not null;
    /// <summary>
    /// The all-games entry ignores Count in its label, though Matches still compares it.
    /// </summary>
    public string CountText => IsAllGames
        ? "Every capture"
        : Count == 1 ? "1 capture" : $"{Count:N0} captures";

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
