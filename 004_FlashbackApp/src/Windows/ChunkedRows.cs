using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace Flashback.App.Windows;

/// <summary>
/// Lays a flat source out in rows of as many items as fit the available width.
/// </summary>
public static class ChunkedRows
{
    internal const int DefaultColumns = 3;

    /// <summary>Width held back for the rows' scroll viewer so columns do not jitter against it.</summary>
    internal const double ReservedWidth = 20;

    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.RegisterAttached("Source",
            typeof(IEnumerable), typeof(ChunkedRows),
            new PropertyMetadata(null, OnSourceChanged));

    public static IEnumerable? GetSource(DependencyObject element) =>
        (IEnumerable?)element.GetValue(SourceProperty);

    public static void SetSource(DependencyObject element, IEnumerable? value) =>
        element.SetValue(SourceProperty, value);

    /// <summary>
    /// Lets the cap-preview grid request wider cells than the library's 240, which is tuned for
    /// thumbnails and filename labels — not for full-width two-up panels.
    /// </summary>
    public static readonly DependencyProperty MinItemWidthProperty =
        DependencyProperty.RegisterAttached("MinItemWidth",
            typeof(double), typeof(ChunkedRows),
            new PropertyMetadata(240.0, OnLayoutInputChanged));

    public static double GetMinItemWidth(DependencyObject element) =>
        (double)element.GetValue(MinItemWidthProperty);

    public static void SetMinItemWidth(DependencyObject element, double value) =>
        element.SetValue(MinItemWidthProperty, value);

    private static readonly DependencyPropertyKey ColumnsPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly("Columns",
            typeof(int), typeof(ChunkedRows),
            new PropertyMetadata(DefaultColumns));

    public static readonly DependencyProperty ColumnsProperty = ColumnsPropertyKey.DependencyProperty;

    public static int GetColumns(DependencyObject element) => (int)element.GetValue(ColumnsProperty);

    private static readonly DependencyProperty SubscriptionProperty =
        DependencyProperty.RegisterAttached("Subscription",
            typeof(Subscription), typeof(ChunkedRows),
            new PropertyMetadata(null));

    /// <summary>
    /// How many columns of at least <paramref name="minItemWidth"/> fit the width, never below one.
    /// </summary>
    internal static int ColumnsFor(double width, double minItemWidth)
    {
        // A zero, negative or non-finite width happens before the first layout pass, and it yields
        // one column rather than dividing by it.
        if (!double.IsFinite(width) || width <= 0) return 1;

        // The minimum item width is floored at 1 to avoid dividing by zero or by a negative. For
        // example, a width of 740 with a minimum of 240 gives floor(3.08) = 3 columns.
        var minWidth = Math.Max(1, minItemWidth);
        return Math.Max(1, (int)Math.Floor(width / minWidth));
    }

    /// <summary>
    /// The last row may hold fewer than the column count; 7 items in 3 columns give rows of 3, 3
    /// and 1.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<object>> Chunk(IEnumerable source, int columns) =>
        [.. source.Cast<object>().Chunk(Math.Max(1, columns)).Select(row => (IReadOnlyList<object>)row)];

    private sealed class Subscription : IDisposable
    {
        private readonly ItemsControl _list;
        private readonly INotifyCollectionChanged? _changes;
        private bool _pending;

        public Subscription(ItemsControl list, IEnumerable source)
        {
            _list = list;
            _changes = source as INotifyCollectionChanged;
            if (_changes is not null) _changes.CollectionChanged += OnCollectionChanged;

            list.SizeChanged += OnSizeChanged;
            BindingOperations.SetBinding(list, ObservedVisibilityProperty,
                new Binding("Visibility") { Source = list });
        }

        public void Dispose()
        {
            if (_changes is not null) _changes.CollectionChanged -= OnCollectionChanged;
            _list.SizeChanged -= OnSizeChanged;
            BindingOperations.ClearBinding(_list, ObservedVisibilityProperty);
        }

        /// <summary>
        /// A change to the collection always rebuilds, even when the column count is unchanged,
        /// because the rows hold snapshot arrays.
        /// </summary>
        private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
            Rebuild(_list, force: true);

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only width affects the column count, and while a rebuild is already queued, further
            // events are dropped.
            if (!e.WidthChanged || _pending) return;

            // Coalesced, because growing the window emits a run of width changes and each rebuild
            // materializes one ItemsControl per row.
            _pending = true;
            _list.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                // The flag is cleared before rebuilding, so a width change that arrives during the
                // rebuild can queue another one.
                _pending = false;
                Rebuild(_list, force: false);
            });
        }
    }

    private static void OnSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is not ItemsControl list) return;

        (list.GetValue(SubscriptionProperty) as Subscription)?.Dispose();
        // The previous source's handlers are removed first, so a replaced collection no longer
        // triggers rebuilds of this list.
        list.ClearValue(SubscriptionProperty);

        // Subscribed before the first rebuild, because the cap tabs populate their source inline and a
        // later REC create or to-tab move may mutate it without reassigning it.
        if (args.NewValue is IEnumerable { } source)
            list.SetValue(SubscriptionProperty, new Subscription(list, source));

        Rebuild(list, force: true);
    }

    private static void OnLayoutInputChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is ItemsControl list) Rebuild(list, force: false);
    }

    // Mirrors the list's Visibility: a hidden list drops its rows at once, and a list shown again
    // rebuilds once layout has given it its width.
    private static readonly DependencyProperty ObservedVisibilityProperty =
        DependencyProperty.RegisterAttached("ObservedVisibility",
            typeof(Visibility), typeof(ChunkedRows),
            new PropertyMetadata(Visibility.Visible, OnObservedVisibilityChanged));

    private static void OnObservedVisibilityChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is not ItemsControl list) return;

        if ((Visibility)args.NewValue != Visibility.Visible)
        {
            Rebuild(list, force: true);
            return;
        }

        // The rebuild is deferred to Loaded priority, since ActualWidth is still stale when
        // Visibility changes.
        list.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => Rebuild(list, force: true));
    }

    private static void Rebuild(ItemsControl list, bool force)
    {
        var source = GetSource(list);
        if (source is null || list.Visibility != Visibility.Visible)
        {
            // A hidden list or a missing source releases its rows, so hidden tabs hold no row
            // controls.
            list.ItemsSource = null;
            return;
        }

        // The usable width excludes padding and the scrollbar reserve; for example 800 - 10 - 10 -
        // 20 leaves 760.
        var width = list.ActualWidth - list.Padding.Left - list.Padding.Right - ReservedWidth;
        // Before layout, ActualWidth is 0, so the last known column count is kept, which starts at
        // DefaultColumns.
        var columns = list.ActualWidth > 0
            ? ColumnsFor(width, GetMinItemWidth(list))
            : GetColumns(list);

        // An unforced rebuild is skipped when the column count has not changed, which avoids
        // recreating every row on each resize.
        if (!force && columns == GetColumns(list) && list.ItemsSource is not null) return;

        list.SetValue(ColumnsPropertyKey, columns);
        list.ItemsSource = Chunk(source, columns);
    }
}
