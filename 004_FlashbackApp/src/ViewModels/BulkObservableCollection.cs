using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Flashback.App.ViewModels;

/// <summary>
/// An <see cref="ObservableCollection{T}"/> that swaps its whole contents in one go.
/// </summary>
/// <remarks>
/// <see cref="Clear"/> and repeated <see cref="Add"/> calls raise one collection change for
/// every item, and a list bound to the result re-measures its scroll extent on each of
/// them — so a page that lands in ten batches shifts ten times after it has appeared.
/// <see cref="ReplaceAll"/> instead announces a single <see cref="NotifyCollectionChangedAction.Reset"/>,
/// the way a collection refresh is expected to: one relayout, against the complete set.
/// </remarks>
public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>Replaces every item, announcing a single reset instead of one change per item.</summary>
    public void ReplaceAll(IEnumerable<T> items)
    {
        // Throws if a CollectionChanged handler is already running, the same guard the per-item
        // methods apply.
        CheckReentrancy();

        // Writing to the inner list raises no events, so nothing is announced until the reset
        // below.
        Items.Clear();
        foreach (var item in items)
        {
            Items.Add(item);
        }

        // Count and the indexer are raised by hand, because the inner list changed without
        // ObservableCollection's own notifications.
        OnPropertyChanged(new(nameof(Count)));
        OnPropertyChanged(new("Item[]"));
        // A reset is raised even when the contents end up the same, so bound lists always relayout
        // once per call.
        OnCollectionChanged(new(NotifyCollectionChangedAction.Reset));
    }
}
