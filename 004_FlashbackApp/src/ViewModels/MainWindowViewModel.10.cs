/*
 * Holds helpers nested in the view model: a search-term record, an observable collection that
 * replaces its whole contents with one Reset notification, and a binary indexed tree that counts
 * positions still marked active. The tree starts with every position active, Remove deactivates
 * one, and CountBefore returns the active count ahead of an index in logarithmic time.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Numerics;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Flashback.App.Windows;
using Flashback.Core.Models;
using Flashback.Core.Services;
using Flashback.Infrastructure.Logging;
using Flashback.Infrastructure.Media;
using Flashback.Infrastructure.Persistence;
using Velopack;
using WPoint = System.Windows.Point;

namespace Flashback.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    internal readonly record struct LibrarySearchTerm(string Text, bool TagOnly);

    private sealed class ResettableObservableCollection<T> : ObservableCollection<T>
    {
        internal void Reset(IReadOnlyList<T> items)
        {
            ArgumentNullException.ThrowIfNull(items);
            // Throws if a CollectionChanged handler is changing the collection while being
            // notified, before any item is touched.
            CheckReentrancy();
            // Writing to Items raises no per-item events, so listeners get the single Reset below
            // instead of one Add per item.
            Items.Clear();
            foreach (var item in items)
                Items.Add(item);

            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }

    private sealed class ActiveIndexTree
    {
        private readonly int[] _tree;

        internal ActiveIndexTree(int count)
        {
            _tree = new int[count + 1];
            for (var treeIndex = 1; treeIndex < _tree.Length; treeIndex++)
                _tree[treeIndex] = treeIndex & -treeIndex;
        }

        internal int CountBefore(int zeroBasedIndex)
        {
            var count = 0;
            // Sums the 1-based nodes up to zeroBasedIndex, so the position itself is excluded;
            // CountBefore(6) adds node 6 (2) and node 4 (4) for 6.
            for (var treeIndex = zeroBasedIndex; treeIndex > 0; treeIndex -= treeIndex & -treeIndex)
                count += _tree[treeIndex];
            return count;
        }

        internal void Remove(int zeroBasedIndex)
        {
            // Shifts to the 1-based index and decrements each node whose range covers that
            // position.
            for (var treeIndex = zeroBasedIndex + 1; treeIndex < _tree.Length; treeIndex += treeIndex & -treeIndex)
                _tree[treeIndex]--;
        }
    }
}
