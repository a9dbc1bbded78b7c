/*
 * Builds the state behind a clip picker from library clips. It keeps only videos that
 * ClipEditorViewModel.IsSupportedVideo accepts, drops repeated paths, sorts newest first, and
 * wraps each clip in an item whose IsSelected changes it listens to. OnItemPropertyChanged turns
 * those toggles into _selectionOrder, which records pick order and drives the numbering and
 * summaries. Search text and the game filter rebuild FilteredClips through ApplyFilter. TryConfirm
 * checks the picked files with a caller-supplied existence test, and RemoveItems prunes missing
 * ones while repairing the recent clips, the game filters and the numbering.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Flashback.Core.Models;

namespace Flashback.App.ViewModels;

public sealed class LibraryClipPickerViewModel : ObservableObject
{
    public const string AllGamesFilter = "All games";
    public const string DesktopGameName = "Desktop";
    public const int RecentClipLimit = 4;

    /// <summary>
    /// Kept newest first, with ties broken by display name. Only RemoveItems shrinks it.
    /// </summary>
    private readonly List<LibraryClipPickerItem> _allItems;
    private int _selectedGameFilterIndex;
    private string? _notice;
    /// <summary>
    /// Re-entrancy guard. While it is true, OnItemPropertyChanged ignores IsSelected changes that
    /// this class makes itself.
    /// </summary>
    private bool _updatingSelection;
    /// <summary>
    /// While GameFilters is cleared and refilled, a bound control may push index changes, and the
    /// setter must ignore them.
    /// </summary>
    private bool _rebuildingGameFilters;
    /// <summary>
    /// Picked items in pick order. The last entry is SelectedItem, and each item's SelectionNumber
    /// is its index plus 1.
    /// </summary>
    private readonly List<LibraryClipPickerItem> _selectionOrder = [];
    private string _searchText = string.Empty;

    public LibraryClipPickerViewModel(
        IEnumerable<ClipItem> clips,
        bool allowMultiple = false,
        string? currentClipPath = null,
        int maximumSelection = int.MaxValue)
    {
        ArgumentNullException.ThrowIfNull(clips);

        AllowMultiple = allowMultiple;
        // Single mode forces a limit of 1. Multi mode clamps the limit to at least 1, so 0 or -3
        // becomes 1.
        MaximumSelection = allowMultiple ? Math.Max(1, maximumSelection) : 1;
        // Paths that differ only by case count as one clip, and the first in input order wins
        // before sorting. PathsMatch marks the clip that is already open in the editor.
        _allItems = clips.Where(static clip =>
                clip.IsVideo && ClipEditorViewModel.IsSupportedVideo(clip.FilePath))
            .GroupBy(static clip => clip.FilePath, StringComparer.OrdinalIgnoreCase)
            .Select(static group => group.First())
            .OrderByDescending(static clip => clip.CreatedAt)
            .ThenBy(static clip => clip.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(clip => new LibraryClipPickerItem(clip, PathsMatch(
                clip.FilePath,
                currentClipPath)))
            .ToList();

        // Items are toggled directly, for example through a binding, so the view model learns of
        // picks from this event.
        foreach (var item in _allItems)
        {
            item.PropertyChanged += OnItemPropertyChanged;
        }

        GameFilters = new ObservableCollection<string>(BuildGameFilters(_allItems));
        // Because _allItems is sorted newest first, this takes the four newest clips.
        RecentClips = new ObservableCollection<LibraryClipPickerItem>(_allItems.Take(RecentClipLimit));
        FilteredClips = new ObservableCollection<LibraryClipPickerItem>();
        // With empty search text and index 0 ("All games"), this fills FilteredClips with every
        // item.
        ApplyFilter();
    }

    public bool AllowMultiple { get; }

    public int MaximumSelection { get; }

    public bool HasSelectionLimit => AllowMultiple && MaximumSelection < int.MaxValue;

    public bool IsOverSelectionLimit => _selectionOrder.Count > MaximumSelection;

    public ObservableCollection<string> GameFilters { get; }

    public ObservableCollection<LibraryClipPickerItem> RecentClips { get; }

    public ObservableCollection<LibraryClipPickerItem> FilteredClips { get; }

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value ?? string.Empty))
            {
                ApplyFilter();
            }
        }
    }

    public int SelectedGameFilterIndex
    {
        get => _selectedGameFilterIndex;
        set
        {
            if (_rebuildingGameFilters)
            {
                return;
            }

            // An out-of-range value, such as -1 from a cleared list control, falls back to index
            // 0, which is "All games".
            var normalized = value >= 0 && value < GameFilters.Count ? value : 0;
            if (SetProperty(ref _selectedGameFilterIndex, normalized))
            {
                OnPropertyChanged(nameof(SelectedGameFilter));
                ApplyFilter();
            }
        }
    }

    public string SelectedGameFilter =>
        _selectedGameFilterIndex < 0 || _selectedGameFilterIndex >= GameFilters.Count
            ? AllGamesFilter
            : GameFilters[_selectedGameFilterIndex];

    public bool HasLibraryClips => _allItems.Count > 0;

    public bool IsLibraryEmpty => _allItems.Count == 0;

    public bool IsFiltering =>
        !string.IsNullOrWhiteSpace(_searchText) ||
        !string.Equals(SelectedGameFilter, AllGamesFilter, StringComparison.Ordinal);

    /// <summary>
    /// The recent section appears only unfiltered and with more than four clips. With exactly four
    /// it would repeat the whole list.
    /// </summary>
    public bool ShowRecentClips => !IsFiltering && _allItems.Count > RecentClipLimit;

    public bool HasMatches => FilteredClips.Count > 0;

    public bool HasNoMatches => HasLibraryClips && FilteredClips.Count == 0;

    public string ListHeading => IsFiltering ? "MATCHING CLIPS" : "ALL CLIPS";

    /// <summary>
    /// For example, "3 of 12 clips" while filtering, or "12 clips" otherwise.
    /// </summary>
    public string ResultSummary => IsFiltering
        ? $"{FilteredClips.Count} of {FormatClipCount(_allItems.Count)}"
        : FormatClipCount(_allItems.Count);

    public LibraryClipPickerItem? SelectedItem =>
        _selectionOrder.Count == 0 ? null : _selectionOrder[^1];

    /// <summary>
    /// A new array on every read, in pick order.
    /// </summary>
    public IReadOnlyList<ClipItem> SelectedClips =>
        _selectionOrder.Select(static item => item.Clip).ToArray();

    public int SelectedCount => _selectionOrder.Count;

    /// <summary>
    /// Multi mode does not block extra picks, so the count can exceed the limit. Confirming stays
    /// disabled until enough clips are unpicked.
    /// </summary>
    public bool CanConfirm => _selectionOrder.Count > 0 && !IsOverSelectionLimit;

    public string ConfirmText => AllowMultiple
        ? _selectionOrder.Count switch
        {
            0 => "Add clips",
            1 => "Add 1 clip",
            _ => $"Add {_selectionOrder.Count} clips",
        }
        : "Open in editor";

    public string SelectionSummary
    {
        get
        {
            if (IsLibraryEmpty)
            {
                return string.Empty;
            }

            if (AllowMultiple)
            {
                if (IsOverSelectionLimit)
                {
                    // For example, with a limit of 3 and 5 picked: "5 clips picked, but only 3
                    // clips fit. Unpick 2 clips."
                    var extra = _selectionOrder.Count - MaximumSelection;
                    return $"{_selectionOrder.Count} clips picked, but only " +
                        $"{FormatClipCount(MaximumSelection)} fit. Unpick {FormatClipCount(extra)}.";
                }

                return _selectionOrder.Count switch
                {
                    0 => HasSelectionLimit
                        ? "Pick up to " + FormatClipCount(MaximumSelection) +
                            ". They are added in the order you pick them."
                        : "Pick the clips to add. They are added in the order you pick them.",
                    1 => "1 clip picked",
                    _ => $"{_selectionOrder.Count} clips picked",
                };
            }

            // Single mode shows the picked clip's name, or a hint when nothing is picked.
            return SelectedItem?.DisplayName
                ?? "Pick a clip, then open it. Double-click opens it right away.";
        }
    }

    public string? Notice
    {
        get => _notice;
        private set
        {
            if (SetProperty(ref _notice, value))
            {
                OnPropertyChanged(nameof(HasNotice));
            }
        }
    }

    public bool HasNotice => !string.IsNullOrWhiteSpace(_notice);

    public void ClearFilters()
    {
        SearchText = string.Empty;
        // The SearchText setter runs ApplyFilter itself, and this index setter does too, but only
        // when the index actually changes.
        SelectedGameFilterIndex = 0;
    }

    public void Select(LibraryClipPickerItem? item)
    {
        if (item is null)
        {
            ClearSelection();
            return;
        }

        // The item's change event does the real work. In single mode it unpicks the previous item.
        item.IsSelected = true;
    }

    public void ClearSelection()
    {
        // Iterates over a copy because each IsSelected = false makes the handler remove that item
        // from _selectionOrder.
        foreach (var item in _selectionOrder.ToArray())
        {
            item.IsSelected = false;
        }
    }

    /// <summary>
    /// Returns false with an empty list when nothing is picked or any picked file is missing.
    /// Missing files are removed and explained in Notice, so the caller must confirm again. Only a
    /// fully verified selection is returned.
    /// </summary>
    public bool TryConfirm(
        Func<string, bool> fileExists,
        out IReadOnlyList<ClipItem> clips)
    {
        ArgumentNullException.ThrowIfNull(fileExists);

        clips = Array.Empty<ClipItem>();
        if (_selectionOrder.Count == 0)
        {
            return false;
        }

        var removed = _selectionOrder
            .Where(item => !SafeExists(fileExists, item.Clip.FilePath))
            .ToArray();
        if (removed.Length > 0)
        {
            RemoveItems(removed);
            Notice = removed.Length == 1
                ? $"\"{removed[0].DisplayName}\" was moved or deleted, so it was taken off the list."
                : $"{removed.Length} clips were moved or deleted, so they were taken off the list.";
            return false;
        }

        Notice = null;
        clips = SelectedClips;
        return true;
    }

    private void RemoveItems(IReadOnlyCollection<LibraryClipPickerItem> items)
    {
        // Stops the handler from reacting to each IsSelected = false below, since this method
        // updates the lists directly.
        _updatingSelection = true;
        try
        {
            foreach (var item in items)
            {
                item.PropertyChanged -= OnItemPropertyChanged;
                item.IsSelected = false;
                item.SelectionNumber = 0;
                _selectionOrder.Remove(item);
                _allItems.Remove(item);
                RecentClips.Remove(item);
            }
        }
        finally
        {
            _updatingSelection = false;
        }

        // Tops RecentClips back up to four with the newest items not already in it, appended at
        // the end. For example, after one of four is removed, the fifth newest clip is added.
        foreach (var next in _allItems.Except(RecentClips).Take(RecentClipLimit - RecentClips.Count).ToArray())
        {
            RecentClips.Add(next);
        }

        var filters = BuildGameFilters(_allItems);
        // Rebuilds only when the set of game names changed, for example when the last clip of a
        // game was deleted.
        if (!filters.SequenceEqual(GameFilters, StringComparer.Ordinal))
        {
            var selectedGame = SelectedGameFilter;
            _rebuildingGameFilters = true;
            try
            {
                GameFilters.Clear();
                foreach (var filter in filters)
                {
                    GameFilters.Add(filter);
                }
            }
            finally
            {
                _rebuildingGameFilters = false;
            }

            // Restores the previous game case-insensitively. If that game no longer exists, it
            // falls back to "All games".
            var restored = GameFilters.ToList().FindIndex(game =>
                string.Equals(game, selectedGame, StringComparison.OrdinalIgnoreCase));
            // Resetting to -1 makes the setter see a change even when the restored index equals
            // the old one, so it always notifies and reapplies the filter.
            _selectedGameFilterIndex = -1;
            SelectedGameFilterIndex = restored < 0 ? 0 : restored;
        }

        NumberSelection();
        ApplyFilter();
        OnPropertyChanged(nameof(HasLibraryClips));
        OnPropertyChanged(nameof(IsLibraryEmpty));
        RaiseSelectionChanged();
    }

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Ignores this class's own updates and any property other than IsSelected.
        if (_updatingSelection || sender is not LibraryClipPickerItem item ||
            e.PropertyName is not nameof(LibraryClipPickerItem.IsSelected))
        {
            return;
        }

        _updatingSelection = true;
        try
        {
            if (item.IsSelected)
            {
                if (!AllowMultiple)
                {
                    // In single mode, a new pick unpicks every other item. Those IsSelected
                    // changes are ignored by the guard, so they are also removed from the list
                    // here.
                    foreach (var other in _selectionOrder.Where(other => !ReferenceEquals(other, item)).ToArray())
                    {
                        other.IsSelected = false;
                        _selectionOrder.Remove(other);
                    }
                }

                // The Contains check keeps each item in the list at most once.
                if (!_selectionOrder.Contains(item))
                {
                    _selectionOrder.Add(item);
                }
            }
            else
            {
                _selectionOrder.Remove(item);
            }

            NumberSelection();
        }
        finally
        {
            _updatingSelection = false;
        }

        // Any change to the picks clears a stale missing-file notice.
        Notice = null;
        RaiseSelectionChanged();
    }

    private void NumberSelection()
    {
        foreach (var item in _allItems)
        {
            var index = _selectionOrder.IndexOf(item);
            // Numbers appear only in multi mode. For example, after picks A, B, C, unpicking A
            // renumbers B to 1 and C to 2.
            item.SelectionNumber = AllowMultiple && index >= 0 ? index + 1 : 0;
        }
    }

    private void RaiseSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedItem));
        OnPropertyChanged(nameof(SelectedClips));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(IsOverSelectionLimit));
        OnPropertyChanged(nameof(CanConfirm));
        OnPropertyChanged(nameof(ConfirmText));
        OnPropertyChanged(nameof(SelectionSummary));
    }

    private void ApplyFilter()
    {
        // Search text is parsed and matched with the same rules as MainWindowViewModel.
        var terms = MainWindowViewModel.ParseLibrarySearch(_searchText);
        var game = SelectedGameFilter;
        var filterByGame = !string.Equals(game, AllGamesFilter, StringComparison.Ordinal);
        var matches = _allItems.Where(item =>
            (!filterByGame || string.Equals(item.GameName, game, StringComparison.OrdinalIgnoreCase)) &&
            MainWindowViewModel.MatchesLibrarySearch(item.Clip, terms)).ToArray();
        // Skips the rebuild when the same items are already shown in the same order, to avoid list
        // churn.
        if (!matches.SequenceEqual(FilteredClips))
        {
            FilteredClips.Clear();
            foreach (var item in matches)
            {
                FilteredClips.Add(item);
            }
        }

        // These are raised even when the matches did not change, because IsFiltering depends on
        // the inputs as well as the results.
        OnPropertyChanged(nameof(IsFiltering));
        OnPropertyChanged(nameof(ShowRecentClips));
        OnPropertyChanged(nameof(HasMatches));
        OnPropertyChanged(nameof(HasNoMatches));
        OnPropertyChanged(nameof(ListHeading));
        OnPropertyChanged(nameof(ResultSummary));
    }

    /// <summary>
    /// Blank game names arrive here already as "Desktop". The distinct step keeps the first
    /// spelling met, names are sorted naturally, and "All games" is placed first.
    /// </summary>
    private static List<string> BuildGameFilters(IEnumerable<LibraryClipPickerItem> items)
    {
        var names = items
            .Select(static item => item.GameName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static game => game, NaturalNameComparer.CurrentCulture)
            .ToList();
        names.Insert(0, AllGamesFilter);
        return names;
    }

    private static string FormatClipCount(int count) =>
        count == 1 ? "1 clip" : $"{count} clips";

    /// <summary>
    /// Exceptions of the listed types count as a missing file. Any other exception propagates.
    /// </summary>
    private static bool SafeExists(Func<string, bool> fileExists, string path)
    {
        try
        {
            return fileExists(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Null or blank paths never match. Comparing full paths lets relative and absolute forms of
    /// the same file match, case-insensitively. If a path cannot be resolved, the raw strings are
    /// compared instead.
    /// </summary>
    internal static bool PathsMatch(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        try
        {
            return string.Equals(
                Path.GetFullPath(left),
                Path.GetFullPath(right),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }
}

/// <summary>
/// Wraps one ClipItem as a picker row. IsSelected is the bindable toggle that the view model
/// watches, and SelectionNumber is set only from inside the assembly.
/// </summary>
public sealed class LibraryClipPickerItem : ObservableObject
{
    private bool _isSelected;
    private int _selectionNumber;

    public LibraryClipPickerItem(ClipItem clip, bool isInEditor = false)
    {
        Clip = clip ?? throw new ArgumentNullException(nameof(clip));
        IsInEditor = isInEditor;
    }

    public ClipItem Clip { get; }

    public string FilePath => Clip.FilePath;

    public string DisplayName => Clip.DisplayName;

    /// <summary>
    /// Clips without a game name are grouped under "Desktop", which is also the name the game
    /// filter shows.
    /// </summary>
    public string GameName =>
        string.IsNullOrWhiteSpace(Clip.GameName)
            ? LibraryClipPickerViewModel.DesktopGameName
            : Clip.GameName;

    public TimeSpan Duration => Clip.Duration;

    public DateTimeOffset CreatedAt => Clip.CreatedAt;

    public string CreatedAtText => Clip.CreatedAtText;

    public string DurationText => FormatDuration(Clip.Duration);

    public string SizeText => Clip.SizeText;

    public bool HasEditableInputOverlay => Clip.HasEditableInputOverlay;

    public bool HasTags => Clip.HasTags;

    /// <summary>
    /// For example, tags a and b give "#a #b".
    /// </summary>
    public string TagsText => Clip.HasTags
        ? string.Join(" ", Clip.Tags.Select(static tag => $"#{tag}"))
        : string.Empty;

    public bool IsInEditor { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public int SelectionNumber
    {
        get => _selectionNumber;
        internal set
        {
            if (SetProperty(ref _selectionNumber, value))
            {
                OnPropertyChanged(nameof(HasSelectionNumber));
            }
        }
    }

    public bool HasSelectionNumber => _selectionNumber > 0;

    /// <summary>
    /// Combines name, game, duration and save time, formatted as "MMM d, yyyy h:mm tt", with a
    /// suffix when the clip is already open in the editor.
    /// </summary>
    public string AutomationName =>
        $"{DisplayName}, {GameName}, {DurationText} long, saved {CreatedAt:MMM d, yyyy h:mm tt}" +
        (IsInEditor ? ", open in the editor now" : string.Empty);

    internal static string FormatDuration(TimeSpan duration)
    {
        // Zero or negative durations show "0:00" and are never passed to ClipItem.FormatDuration.
        return duration <= TimeSpan.Zero
            ? "0:00"
            : ClipItem.FormatDuration(duration);
    }
}
