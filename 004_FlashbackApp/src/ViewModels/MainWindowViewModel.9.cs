/*
 * Keeps the main window's capture library in step with Clips: the summary text, recent clips, game
 * posters, game filters and the filtered, sorted list the view shows. UpdateLibrarySummary and
 * RefreshGameFilters rebuild derived state from Clips. ApplyClipFilter parses the search box,
 * filters and sorts, then turns the result into a few row edits or one bulk reset, wrapped in
 * start and completed notifications to the view. The shown library state setters all route through
 * SetLibraryResult, which raises LibraryAnnouncement only when its text changes. The library view
 * mode is saved under the settings lock, and a version check drops saves that a newer request has
 * replaced.
 */
namespace Flashback.App.ViewModels;

using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Flashback.App.Services;
using Flashback.Core.Models;
using Flashback.Core.Services;
using Flashback.Infrastructure.Logging;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Recomputes the library overview from Clips and then raises notifications for the computed
    /// properties that read it.
    /// </summary>
    private void UpdateLibrarySummary()
    {
        // Takes the first four videos in Clips' existing order. No sorting happens here, so
        // "recent" and LatestClip depend on how Clips is already ordered.
        ClipItem[] recentClips = Clips
            .Where(clip => clip.IsVideo)
            .Take(4)
            .ToArray();
        LatestClip = recentClips.FirstOrDefault();
        // RecentClips is rebuilt only when the instances differ by reference, so an unchanged
        // library raises no collection events. A replaced clip object still triggers a rebuild
        // even if its data is the same.
        if (!RecentClips.SequenceEqual(recentClips, ReferenceEqualityComparer.Instance))
        {
            RecentClips.Clear();
            foreach (ClipItem clip in recentClips)
            {
                RecentClips.Add(clip);
            }
        }

        long totalSize = Clips.Sum(clip => clip.SizeBytes);

        int videoCount = Clips.Count(clip => clip.IsVideo);
        int screenshotCount = Clips.Count(clip => clip.IsScreenshot);

        // An empty library gets fixed text, so DescribeLibrary is only called when there is at
        // least one capture.
        string summary = Clips.Count == 0
            ? "No captures yet"
            : DescribeLibrary(videoCount, screenshotCount, totalSize);

        // After a save in this window, LastSavedText is left as it is. Otherwise it is derived
        // from the newest capture on disk.
        if (!_savedInThisWindow)
        {
            LastSavedText = DescribeNewestCapture(Clips, DateTimeOffset.Now);
        }

        // The error detail is cleared on every successful summary, and the state is chosen by
        // whether Clips is empty.
        SetLibraryResult(Clips.Count == 0 ? LibraryLoadState.ReadyEmpty : LibraryLoadState.Ready, summary, string.Empty);

        // These computed properties are raised explicitly so bindings re-read them after Clips has
        // changed.
        OnPropertyChanged(nameof(HasClips));
        OnPropertyChanged(nameof(HasRecentClips));
        OnPropertyChanged(nameof(HasVideoCaptures));
        OnPropertyChanged(nameof(HasScreenshots));
        OnPropertyChanged(nameof(FilteredLibrarySummary));
        OnPropertyChanged(nameof(LibraryHeaderSummary));
        OnPropertyChanged(nameof(LibraryFilterAnnouncement));
        NotifyStorageUsageChanged();
    }

    /// <summary>Chooses the state-accurate label for the newest successful capture.</summary>
    internal static string DescribeNewestCapture(
        IEnumerable<ClipItem> captures,
        DateTimeOffset now)
    {
        // MaxBy picks the newest capture by CreatedAt whatever the order of the input, and it
        // returns null for an empty sequence.
        ClipItem? latest = captures.MaxBy(capture => capture.CreatedAt);
        if (latest is null)
        {
            return "Nothing saved yet";
        }

        return DescribeSavedCapture(
            latest.IsScreenshot,
            latest.Duration,
            latest.GameName,
            latest.CreatedAt,
            now);
    }

    /// <summary>
    /// Builds the status line for a saved capture. A screenshot never shows a length, and a video
    /// shows one only when its duration is positive.
    /// </summary>
    private static string DescribeSavedCapture(
        bool screenshot,
        TimeSpan duration,
        string? gameName,
        DateTimeOffset createdAt,
        DateTimeOffset now)
    {
        // A missing game name is shown as "Desktop", the same fallback used for grouping and
        // filtering below.
        string target = gameName ?? "Desktop";
        string when = CaptureDates.FormatShort(createdAt, now, CultureInfo.CurrentCulture);
        if (screenshot)
        {
            return $"Screenshot saved to {target} · {when}";
        }

        if (duration > TimeSpan.Zero)
        {
            // The duration is rounded half away from zero to whole seconds. For example, 29.5 s
            // gives 30 and 90.4 s gives 90.
            int seconds = (int)Math.Round(duration.TotalSeconds, MidpointRounding.AwayFromZero);
            return $"Saved {FormatReplayLengthCompact(seconds)} to {target} · {when}";
        }

        return $"Saved to {target} · {when}";
    }


    /// <summary>
    /// A Loading state swaps in the loading text, and any other state keeps the current summary.
    /// The error detail survives only while the state is Error and is cleared otherwise.
    /// </summary>
    private void SetLibraryState(LibraryLoadState state)
    {
        string summary = state == LibraryLoadState.Loading
            ? "Loading captures..."
            : LibrarySummary;

        string errorDetail = state == LibraryLoadState.Error
            ? LibraryErrorDetail
            : string.Empty;

        SetLibraryResult(state, summary, errorDetail);
    }

    private void SetLibraryFailure(Exception exception)
    {
        // Maps the failure type to user guidance. Derived types also match their arm, so
        // ArgumentNullException falls into the invalid-path message and any other exception gets
        // the generic text.
        string detail = exception switch
        {
            UnauthorizedAccessException or System.Security.SecurityException
                => "Windows blocked access to the configured folder. Check its permissions or choose another folder.",
            DirectoryNotFoundException
                => "The configured folder could not be found. Reconnect its drive or choose another folder.",
            ArgumentException
                => "The configured capture-folder path is not valid. Choose another folder to continue.",
            _ => "Flashback could not read the configured folder. Try again, open it in File Explorer, or choose another folder."
        };

        SetLibraryResult(LibraryLoadState.Error, "Clip library unavailable", detail);
        // Recording is reported as unaffected because only the library read failed.
        StatusDetail = "Recording can continue, but the capture library needs attention.";
    }

    /// <summary>
    /// Writes the summary, error detail and state as one unit, so callers never set them one by
    /// one.
    /// </summary>
    private void SetLibraryResult(
        LibraryLoadState state,
        string summary,
        string errorDetail)
    {
        // LibraryAnnouncement is read before and after the three writes. Its change notification
        // is raised at most once, and only when the text differs ordinally.
        string previousAnnouncement = LibraryAnnouncement;
        // The flag stays set across all three writes and is always cleared in finally, even if a
        // setter or one of its handlers throws.
        _updatingLibraryState = true;
        try
        {
            LibrarySummary = summary;
            LibraryErrorDetail = errorDetail;
            LibraryState = state;
        }
        finally
        {
            _updatingLibraryState = false;
        }

        if (!string.Equals(previousAnnouncement, LibraryAnnouncement, StringComparison.Ordinal))
        {
            OnPropertyChanged(nameof(LibraryAnnouncement));
        }
    }

    /// <summary>
    /// Runs the action inline when there is no WPF application or the caller is already on the
    /// dispatcher thread. An exception then surfaces synchronously instead of through the returned
    /// task.
    /// </summary>
    private static Task RunOnInterfaceThreadAsync(Action action)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        // Otherwise the action is queued on the dispatcher, and the returned task completes once
        // it has run there.
        return dispatcher.InvokeAsync(action).Task;
    }

    private void RefreshGamePosters()
    {
        // The first poster always stands for all games. It carries the total clip count and the
        // first video in Clips.
        List<GamePoster> nextPosters = [
            new GamePoster(AllGamesFilter, Clips.Count, Clips.FirstOrDefault(clip => clip.IsVideo), true)
        ];

        // Games are grouped case-insensitively, and each poster uses the spelling of the group's
        // first clip. For example, "Halo", "halo" and "Doom" give Halo (2) followed by Doom (1),
        // with equal counts ordered by natural name.
        nextPosters.AddRange(
            Clips.GroupBy(
                    clip => clip.GameName ?? "Desktop",
                    StringComparer.OrdinalIgnoreCase)
                .Select(group => new GamePoster(
                    group.First().GameName ?? "Desktop",
                    group.Count(),
                    group.FirstOrDefault(clip => clip.IsVideo),
                    false))
                .OrderByDescending(poster => poster.Count)
                .ThenBy(poster => poster.Name, NaturalNameComparer.CurrentCulture));

        // Updates the observable list in place, replacing only positions whose poster no longer
        // matches. Unchanged poster objects and their UI rows are kept.
        for (int index = 0; index < nextPosters.Count; index++)
        {
            if (index >= GamePosters.Count)
            {
                GamePosters.Add(nextPosters[index]);
            }
            else if (!GamePosters[index].Matches(nextPosters[index]))
            {
                GamePosters[index] = nextPosters[index];
            }
        }

        // Surplus posters are removed from the end, so the remaining indexes stay valid during the
        // loop.
        while (GamePosters.Count > nextPosters.Count)
        {
            GamePosters.RemoveAt(GamePosters.Count - 1);
        }

        OnPropertyChanged(nameof(HasGamePosters));
        // Selection is reapplied last, because replaced posters are new objects whose IsSelected
        // has not been set yet.
        UpdateGamePosterSelection();
    }

    private void UpdateGamePosterSelection()
    {
        foreach (GamePoster poster in GamePosters)
        {
            // The comparison ignores case, matching how the game filter compares names elsewhere.
            poster.IsSelected = string.Equals(
                poster.Name,
                SelectedGameFilter,
                StringComparison.OrdinalIgnoreCase);
        }
    }

    private void RefreshGameFilters()
    {
        RefreshAutoUploadGameOptions();
        RefreshGamePosters();

        // The selected game is captured before GameFilters is cleared, so it can be found again in
        // the rebuilt list.
        string selected = SelectedGameFilter;
        // Distinct ignores case and keeps the first spelling it sees, then sorts by natural name.
        string[] games = Clips
            .Select(clip => clip.GameName ?? "Desktop")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(game => game, NaturalNameComparer.CurrentCulture)
            .ToArray();
        // When the list would be identical (the all-games entry first, then the same names
        // ignoring case), the rebuild is skipped and only the clip filter is reapplied.
        if (GameFilters.Count == games.Length + 1 &&
            string.Equals(GameFilters[0], AllGamesFilter, StringComparison.Ordinal) &&
            games.Select((game, index) => (game, index))
                .All(item => string.Equals(
                    GameFilters[item.index + 1],
                    item.game,
                    StringComparison.OrdinalIgnoreCase)))
        {
            ApplyClipFilter();
            return;
        }

        GameFilters.Clear();
        GameFilters.Add(AllGamesFilter);
        foreach (string game in games)
        {
            GameFilters.Add(game);
        }

        // If the old selection no longer exists, FirstOrDefault returns a default tuple whose
        // index is 0, so the selection falls back to the all-games entry.
        int selectedIndex = GameFilters
            .Select((game, index) => (game, index))
            .FirstOrDefault(item => string.Equals(item.game, selected, StringComparison.OrdinalIgnoreCase))
            .index;
        // Reassigning the same SelectedItem can leave WPF's ComboBox displaying
        // an earlier selection index after the backing collection is rebuilt.
        _selectedGameFilterIndex = -1;
        OnPropertyChanged(nameof(SelectedGameFilterIndex));
        SelectedGameFilterIndex = selectedIndex;
    }

    private void ApplyClipFilter()
    {
        IReadOnlyList<LibrarySearchTerm> searchTerms = ParseLibrarySearch(ClipSearchText);
        bool filterByGame =
            !string.Equals(SelectedGameFilter, AllGamesFilter, StringComparison.OrdinalIgnoreCase);
        // SelectedMediaFilterIndex must be a valid index into MediaFilters, or this indexer
        // throws.
        string mediaFilter = MediaFilters[SelectedMediaFilterIndex];

        // This is a deferred query that runs once inside the chosen sort. A clip must pass the
        // game check, then the media check, then every search term. Media filters other than the
        // video and screenshot ones pass every clip.
        IEnumerable<ClipItem> matchingClips = Clips
            .Where(clip =>
            {
                string game = clip.GameName ?? "Desktop";
                if (filterByGame &&
                    !string.Equals(game, SelectedGameFilter, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (string.Equals(mediaFilter, VideoMediaFilter, StringComparison.Ordinal) &&
                    !clip.IsVideo)
                {
                    return false;
                }

                if (string.Equals(mediaFilter, ScreenshotMediaFilter, StringComparison.Ordinal) &&
                    !clip.IsScreenshot)
                {
                    return false;
                }

                return MatchesLibrarySearch(clip, searchTerms);
            });

        // Each order has a tie-breaker so clips with equal keys keep a stable position. Any value
        // without its own arm sorts newest first.
        ClipItem[] filteredClips = LibrarySortOrder switch
        {
            LibrarySortOrder.OldestFirst => matchingClips
                .OrderBy(clip => clip.CreatedAt)
                .ThenBy(clip => clip.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            LibrarySortOrder.LargestFirst => matchingClips
                .OrderByDescending(clip => clip.SizeBytes)
                .ThenByDescending(clip => clip.CreatedAt)
                .ToArray(),
            LibrarySortOrder.SmallestFirst => matchingClips
                .OrderBy(clip => clip.SizeBytes)
                .ThenByDescending(clip => clip.CreatedAt)
                .ToArray(),
            LibrarySortOrder.NameAscending => matchingClips
                .OrderBy(clip => clip.DisplayName, NaturalNameComparer.CurrentCulture)
                .ThenByDescending(clip => clip.CreatedAt)
                .ToArray(),
            _ => matchingClips
                .OrderByDescending(clip => clip.CreatedAt)
                .ThenBy(clip => clip.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToArray()
        };

        // If the same instances appear in the same order, the view gets no notifications at all.
        if (FilteredClipSnapshotsEqual(filteredClips))
        {
            return;
        }

        // The completed notification runs in finally, so the view is told the refresh ended even
        // when reconciliation throws.
        NotifyLibraryFilterRefreshStarting();
        try
        {
            ReconcileFilteredClipSnapshot(filteredClips);
            OnPropertyChanged(nameof(HasFilteredClips));
            OnPropertyChanged(nameof(HasNoFilteredClips));
            OnPropertyChanged(nameof(FilteredLibrarySummary));
            OnPropertyChanged(nameof(LibraryHeaderSummary));
            OnPropertyChanged(nameof(LibraryFilterAnnouncement));
        }
        finally
        {
            NotifyLibraryFilterRefreshCompleted();
        }
    }

    /// <summary>
    /// Splits on any whitespace and drops empty tokens. For example, "#Clutch  boss" gives one tag
    /// term built from "#Clutch" and one text term "boss". A lone "#" is ignored.
    /// </summary>
    internal static IReadOnlyList<LibrarySearchTerm> ParseLibrarySearch(string? search)
    {
        if (string.IsNullOrWhiteSpace(search))
        {
            return Array.Empty<LibrarySearchTerm>();
        }

        List<LibrarySearchTerm> terms = [];
        foreach (string rawTerm in search.Split(
            null as char[],
            StringSplitOptions.RemoveEmptyEntries))
        {
            if (rawTerm.StartsWith('#'))
            {
                if (rawTerm.Length == 1)
                {
                    continue;
                }

                // When Normalize yields null, the term's text is empty, and MatchesLibrarySearch
                // then rejects every clip for that term.
                terms.Add(new LibrarySearchTerm(
                    ClipTags.Normalize(rawTerm) ?? string.Empty,
                    TagOnly: true));
                continue;
            }

            // Text terms are composed to NFC here so they line up with values composed the same
            // way in SearchContains.
            terms.Add(new LibrarySearchTerm(
                ComposeForSearch(rawTerm),
                TagOnly: false));
        }

        return terms;
    }

    /// <summary>
    /// Terms are combined with AND. A tag term needs an exact ordinal tag match, while a text term
    /// needs a substring in the display name, the game name or any tag. A null Tags list counts as
    /// no tags.
    /// </summary>
    internal static bool MatchesLibrarySearch(
        ClipItem clip,
        IReadOnlyList<LibrarySearchTerm> terms)
    {
        foreach (LibrarySearchTerm term in terms)
        {
            if (term.TagOnly)
            {
                // The stored tag came from ClipTags.Normalize, so a lookup that
                // applies the same normalization cannot select a superset tag.
                if (term.Text.Length == 0 ||
                    clip.Tags?.Contains(term.Text, StringComparer.Ordinal) != true)
                {
                    return false;
                }
                continue;
            }

            if (!SearchContains(clip.DisplayName, term.Text) &&
                !SearchContains(clip.GameName ?? "Desktop", term.Text) &&
                clip.Tags?.Any(tag => SearchContains(tag, term.Text)) != true)
            {
                return false;
            }
        }

        // No syntax other than `#tag` is recognized: empty input is simply no
        // filter and every token is compared as literal text.
        return true;
    }

    /// <summary>
    /// An empty term matches any value, and a null or empty value matches no other term.
    /// </summary>
    internal static bool SearchContains(string? value, string term)
    {
        if (string.IsNullOrEmpty(term))
        {
            return true;
        }

        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        // Compare the composed value ignoring case and diacritics; fall back to
        // an ordinal case-insensitive match if the culture comparer rejects it.
        string composedValue = ComposeForSearch(value);
        try
        {
            // With IgnoreNonSpace, the term "cafe" finds "Café" as well as "CAFE".
            return CultureInfo.InvariantCulture.CompareInfo.IndexOf(
                composedValue,
                term,
                CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
        }
        catch (ArgumentException)
        {
            return composedValue.Contains(term, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The Normalize allocation is skipped when the value is already NFC. Invalid UTF-16 makes
    /// these calls throw ArgumentException, and the value is then returned unchanged.
    /// </summary>
    internal static string ComposeForSearch(string value)
    {
        try
        {
            return value.IsNormalized(NormalizationForm.FormC)
                ? value
                : value.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            return value;
        }
    }

    /// <summary>
    /// Compares by reference and by position, so a reordered or replaced instance counts as
    /// different.
    /// </summary>
    private bool FilteredClipSnapshotsEqual(ClipItem[] snapshot)
    {
        if (_filteredClips.Count != snapshot.Length)
        {
            return false;
        }

        for (int index = 0; index < snapshot.Length; index++)
        {
            if (!ReferenceEquals(_filteredClips[index], snapshot[index]))
            {
                return false;
            }
        }

        return true;
    }

    // Applies the new snapshot as removals, inserts, moves and replacements
    // when only a few rows differ, and as a single reset otherwise.
    private void ReconcileFilteredClipSnapshot(ClipItem[] snapshot)
    {
        // When either side is empty there is nothing to diff, so the whole snapshot is applied at
        // once.
        if (_filteredClips.Count == 0 || snapshot.Length == 0)
        {
            _filteredClips.Reset(snapshot);
            return;
        }

        // Rows are matched by canonical file path, ignoring case, and not by instance.
        string[] currentKeys = new string[_filteredClips.Count];
        var currentIndexes = new Dictionary<string, int>(
            _filteredClips.Count,
            StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < _filteredClips.Count; index++)
        {
            // A path without a canonical key or a duplicate key takes the
            // bulk reset.
            if (!TryGetCanonicalPath(_filteredClips[index].FilePath, out string currentKey) ||
                !currentIndexes.TryAdd(currentKey, index))
            {
                _filteredClips.Reset(snapshot);
                return;
            }

            currentKeys[index] = currentKey;
        }

        string[] nextKeys = new string[snapshot.Length];
        var nextIndexes = new Dictionary<string, int>(snapshot.Length, StringComparer.OrdinalIgnoreCase);
        int retained = 0;
        int latestRetainedIndex = -1;
        bool orderPreserved = true;
        int replacements = 0;
        // Counts rows kept from the current list, kept rows whose instance changed, and whether
        // kept rows appear in rising current order. For example, current [A, B, C] and next [C, A]
        // give C at 2 and then A at 0, so the order is not preserved.
        for (int index = 0; index < snapshot.Length; index++)
        {
            if (!TryGetCanonicalPath(snapshot[index].FilePath, out string nextKey) ||
                !nextIndexes.TryAdd(nextKey, index))
            {
                _filteredClips.Reset(snapshot);
                return;
            }

            nextKeys[index] = nextKey;
            if (!currentIndexes.TryGetValue(nextKey, out int currentIndex))
            {
                continue;
            }

            retained++;
            if (!ReferenceEquals(_filteredClips[currentIndex], snapshot[index]))
            {
                replacements++;
            }
            if (currentIndex <= latestRetainedIndex)
            {
                orderPreserved = false;
            }
            latestRetainedIndex = currentIndex;
        }

        if (retained == 0)
        {
            // No shared rows remain; a reset is the smallest representation.
            _filteredClips.Reset(snapshot);
            return;
        }

        // Source positions describe the intermediate list built below: kept rows in their current
        // order, followed by new rows in snapshot order.
        Dictionary<string, int>? sourcePositions = null;
        int outOfOrder = 0;
        if (!orderPreserved)
        {
            // Retained rows keep their current relative order, followed by the
            // inserted rows; count the rows that must move to reach the target.
            sourcePositions = new Dictionary<string, int>(snapshot.Length, StringComparer.OrdinalIgnoreCase);
            foreach (string key in currentKeys)
            {
                if (nextIndexes.ContainsKey(key))
                {
                    sourcePositions.Add(key, sourcePositions.Count);
                }
            }
            foreach (string key in nextKeys)
            {
                if (!currentIndexes.ContainsKey(key))
                {
                    sourcePositions.Add(key, sourcePositions.Count);
                }
            }

            var activeIndexes = new ActiveIndexTree(snapshot.Length);
            for (int index = 0; index < snapshot.Length; index++)
            {
                int sourcePosition = sourcePositions[nextKeys[index]];
                // The condition reduces to CountBefore(sourcePosition) being non-zero. This is the
                // same offset used to find a row's current index in the move pass.
                if (index + activeIndexes.CountBefore(sourcePosition) != index)
                {
                    outOfOrder++;
                }
                activeIndexes.Remove(sourcePosition);
            }
        }

        // Estimates removals, insertions, instance replacements and moves. For example, 10 current
        // rows, 12 next rows, 9 kept, 1 replaced and none moved give 1 + 3 + 1 + 0 = 5.
        int estimatedChanges = _filteredClips.Count - retained
            + snapshot.Length - retained
            + replacements
            + outOfOrder;
        if (ShouldResetFilteredCollection(
            _filteredClips.Count,
            snapshot.Length,
            estimatedChanges))
        {
            _filteredClips.Reset(snapshot);
            return;
        }

        // Removals walk backwards so the indexes still to be checked do not shift.
        for (int index = _filteredClips.Count - 1; index >= 0; index--)
        {
            if (!nextIndexes.ContainsKey(currentKeys[index]))
            {
                _filteredClips.RemoveAt(index);
            }
        }

        if (orderPreserved)
        {
            // After removals, the kept rows are already in target order. So any position whose key
            // differs from the snapshot key must be a new row and is inserted there.
            for (int index = 0; index < snapshot.Length; index++)
            {
                if (index < _filteredClips.Count &&
                    TryGetCanonicalPath(_filteredClips[index].FilePath, out string retainedKey) &&
                    string.Equals(
                        retainedKey,
                        nextKeys[index],
                        StringComparison.OrdinalIgnoreCase))
                {
                    if (!ReferenceEquals(_filteredClips[index], snapshot[index]))
                    {
                        _filteredClips[index] = snapshot[index];
                    }
                }
                else
                {
                    _filteredClips.Insert(index, snapshot[index]);
                }
            }
            return;
        }

        // New rows are appended in snapshot order, which makes the list match the layout
        // sourcePositions describes.
        foreach (ClipItem clip in snapshot)
        {
            if (TryGetCanonicalPath(clip.FilePath, out string nextKey) &&
                !currentIndexes.ContainsKey(nextKey))
            {
                _filteredClips.Add(clip);
            }
        }

        // sourcePositions is always built on this path, because orderPreserved is false here.
        Dictionary<string, int> targetPositions = sourcePositions!;
        var remainingIndexes = new ActiveIndexTree(_filteredClips.Count);
        // Rows already placed fill positions 0 to index-1. A row's current index is therefore
        // index plus the unplaced rows counted before its source position, and it is moved up to
        // index.
        for (int index = 0; index < snapshot.Length; index++)
        {
            int sourcePosition = targetPositions[nextKeys[index]];
            int currentIndex = index + remainingIndexes.CountBefore(sourcePosition);
            if (currentIndex != index)
            {
                _filteredClips.Move(currentIndex, index);
            }
            remainingIndexes.Remove(sourcePosition);
        }

        // Replace rows whose item instance changed.
        for (int index = 0; index < snapshot.Length; index++)
        {
            if (!ReferenceEquals(_filteredClips[index], snapshot[index]))
            {
                _filteredClips[index] = snapshot[index];
            }
        }
    }

    /// <summary>
    /// Any count over 512 resets, and so does one over 64 that is more than a quarter of the larger
    /// list. For example, 100 changes on 300 rows resets because 400 &gt; 300, while 100 on 1000
    /// rows does not. The long multiply avoids overflow.
    /// </summary>
    internal static bool ShouldResetFilteredCollection(
        int currentCount,
        int nextCount,
        int estimatedChangeCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(currentCount);
        ArgumentOutOfRangeException.ThrowIfNegative(nextCount);
        ArgumentOutOfRangeException.ThrowIfNegative(estimatedChangeCount);

        int currentSize = Math.Max(currentCount, nextCount);
        return estimatedChangeCount > 512 ||
               estimatedChangeCount > 64 && (long)estimatedChangeCount * 4L > currentSize;
    }

    /// <summary>
    /// Allows the view to suspend index-only UI state while the filtered
    /// clips are updated.
    /// </summary>
    private void NotifyLibraryFilterRefreshStarting()
    {
        // Nothing is raised after disposal or when nobody has subscribed.
        if (_disposed || LibraryFilterRefreshStarting is null)
        {
            return;
        }

        try
        {
            LibraryFilterRefreshStarting();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Playback selection is advisory UI state. A subscriber fault must
            // not abort a refresh and leave the library half-applied.
            WriteLogAsync(
                "WARN",
                "The interface could not prepare its Library selection for a refreshed view.",
                exception);
        }
    }

    /// <summary>
    /// This mirrors the start notification, so a faulting subscriber cannot stop the refresh from
    /// finishing.
    /// </summary>
    private void NotifyLibraryFilterRefreshCompleted()
    {
        if (_disposed || LibraryFilterRefreshCompleted is null)
        {
            return;
        }

        try
        {
            LibraryFilterRefreshCompleted();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The log task is not awaited, so a slow log write does not hold up the refresh.
            WriteLogAsync(
                "WARN",
                "The interface could not finish reconciling its Library selection after a refreshed view.",
                exception);
        }
    }

    /// <summary>
    /// Without a logger this returns an already completed task.
    /// </summary>
    private Task WriteLogAsync(
        string level,
        string message,
        Exception? exception)
        => _log?.WriteAsync(level, message, exception) ?? Task.CompletedTask;

    /// <summary>
    /// Does nothing more and returns false when the value is unchanged. Otherwise it recomputes
    /// HasUnsavedChanges and re-raises the naming output properties when a naming input changed.
    /// </summary>
    private bool SetSettingProperty<T>(
        ref T field,
        T value,
        [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (!SetProperty(ref field, value, propertyName))
        {
            return false;
        }

        HasUnsavedChanges = HasPendingSettingsChanges();
        // A null property name is looked up as the empty string.
        if (NamingInputProperties.Contains(propertyName ?? string.Empty))
        {
            foreach (var output in NamingOutputProperties)
                OnPropertyChanged(output);
        }

        return true;
    }

    private async Task PersistLibraryViewModeAsync(
        LibraryViewMode viewMode,
        long saveVersion)
    {
        System.IDisposable? pendingSettings = _settingsSaveWork.TryRegister();
        if (pendingSettings is null)
        {
            // No new background save starts once the tracker stops accepting work.
            return;
        }

        try
        {
            // Serialises this write with the other settings saves that share the lock.
            await _settingsSaveLock.WaitAsync();
            try
            {
                // Only the newest request is written. If version 3 waits for the lock while
                // version 4 is requested, version 3 returns without saving.
                if (saveVersion != Volatile.Read(ref _libraryViewSaveVersion))
                {
                    return;
                }
                // The in-memory settings are replaced only after SaveAsync succeeds, so a failed
                // save leaves them unchanged.
                RecordingSettings updated = _settings with
                {
                    SchemaVersion = 22,
                    LibraryViewMode = viewMode
                };
                await _settingsStore.SaveAsync(updated);
                _settings = updated;
                NotifyStorageUsageChanged();
                _settingsUpdated(updated);
                HasUnsavedChanges = HasPendingSettingsChanges();
            }
            finally
            {
                _settingsSaveLock.Release();
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Persistence is convenience state; a failed save is ignored.
            return;
        }
        finally
        {
            // The registration is released on every exit path, including the early version return
            // and a failed save.
            pendingSettings.Dispose();
        }
    }
}
