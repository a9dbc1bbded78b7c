/*
 * Lays out the owner's items in a grid of equal cells, fills rows left to right and scrolls
 * vertically only, creating containers just for the rows in view plus the owner's cache length.
 * Measure keeps the cell size in step with the largest realized child and recomputes the column
 * count, extent, viewport and offset. It drops containers outside the needed range, recycling them
 * when the owner asks, and realizes the missing ones. Arrange then places each container by its
 * item index. Scroll calls clamp the offset and trigger a new measure. Item changes drop affected
 * containers, and CardsMoved is queued after the next arrange.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Flashback.App.Windows;

public sealed class VirtualizingWrapPanel : VirtualizingPanel, IScrollInfo
{
    /// <summary>
    /// Pixels per line step; wheel steps multiply it by the system wheel setting, so 3 wheel lines
    /// move 48 pixels.
    /// </summary>
    private const double LineDelta = 16;
    /// <summary>
    /// Differences below this count as equal, so rounding noise neither re-triggers layout nor
    /// notifies the scroll owner.
    /// </summary>
    private const double LayoutTolerance = 0.01;

    /// <summary>
    /// Never below 1, because ColumnsFor returns at least 1; index division and modulo by it cannot
    /// fail.
    /// </summary>
    private int _columns = 1;
    /// <summary>
    /// The size of every cell, taken from the largest realized child; it stays zero until the first
    /// child has been measured.
    /// </summary>
    private Size _itemSize;
    private Size _viewport;
    private Size _extent;
    private double _offset;
    /// <summary>
    /// Set by OnItemsChanged and cleared by the next arrange, so each batch of item changes raises
    /// CardsMoved once.
    /// </summary>
    private bool _itemsChangedSinceArrange;

    internal event EventHandler? CardsMoved;

    public ScrollViewer? ScrollOwner { get; set; }

    public bool CanHorizontallyScroll { get; set; }

    public bool CanVerticallyScroll { get; set; }

    public double ExtentWidth => _extent.Width;

    public double ExtentHeight => _extent.Height;

    public double ViewportWidth => _viewport.Width;

    public double ViewportHeight => _viewport.Height;

    /// <summary>
    /// Horizontal scrolling is fixed at zero, and the horizontal IScrollInfo members below do
    /// nothing.
    /// </summary>
    public double HorizontalOffset => 0;

    public double VerticalOffset => _offset;

    public void LineUp() => SetVerticalOffset(_offset - LineDelta);

    public void LineDown() => SetVerticalOffset(_offset + LineDelta);

    public void PageUp() => SetVerticalOffset(_offset - _viewport.Height);

    public void PageDown() => SetVerticalOffset(_offset + _viewport.Height);

    public void MouseWheelUp() => SetVerticalOffset(
        _offset - SystemParameters.WheelScrollLines * LineDelta);

    public void MouseWheelDown() => SetVerticalOffset(
        _offset + SystemParameters.WheelScrollLines * LineDelta);

    public void LineLeft()
    {
    }

    public void LineRight()
    {
    }

    public void PageLeft()
    {
    }

    public void PageRight()
    {
    }

    public void MouseWheelLeft()
    {
    }

    public void MouseWheelRight()
    {
    }

    public void SetHorizontalOffset(double offset)
    {
    }

    public void SetVerticalOffset(double offset)
    {
        // Math.Clamp would let NaN through as the offset, so it is rejected here.
        if (double.IsNaN(offset))
        {
            return;
        }

        // Example: extent 1000 and viewport 400 allow offsets 0 to 600; content shorter than the
        // viewport allows only 0.
        var maximum = Math.Max(0, _extent.Height - _viewport.Height);
        var value = Math.Clamp(offset, 0, maximum);
        if (Math.Abs(value - _offset) < LayoutTolerance)
        {
            return;
        }

        _offset = value;
        ScrollOwner?.InvalidateScrollInfo();
        // The range of realized items depends on the offset, so a new measure is needed to realize
        // the newly visible rows.
        InvalidateMeasure();
    }

    /// <summary>
    /// Converts the rectangle to panel coordinates and scrolls by the least amount that shows it.
    /// It returns the rectangle moved by that same delta.
    /// </summary>
    public Rect MakeVisible(Visual visual, Rect rectangle)
    {
        if (rectangle.IsEmpty || visual is null || ReferenceEquals(visual, this) ||
            !IsAncestorOf(visual))
        {
            return Rect.Empty;
        }

        var bounds = visual.TransformToAncestor(this).TransformBounds(rectangle);
        var delta = VisibleDelta(bounds.Top, bounds.Bottom, _viewport.Height);
        SetVerticalOffset(_offset + delta);
        bounds.Offset(0, -delta);
        return bounds;
    }

    protected override void BringIndexIntoView(int index)
    {
        if (index < 0 || index >= ItemCount || _itemSize.Height <= 0)
        {
            return;
        }

        // Example: index 7 with 3 columns is row 2; with 100-pixel rows and offset 50, its top
        // sits 150 pixels below the viewport top.
        var row = index / _columns;
        var top = row * _itemSize.Height - _offset;
        var delta = VisibleDelta(top, top + _itemSize.Height, _viewport.Height);
        SetVerticalOffset(_offset + delta);
    }

    /// <summary>
    /// Returns the scroll amount that brings [top, bottom] into a viewport of this height. With
    /// viewport 400, top 350 and bottom 450 give 50 (scroll down). Top -30 and bottom 70 give -30
    /// (scroll up). An item taller than the viewport, top 100 and bottom 600, gives 100, which
    /// aligns its top.
    /// </summary>
    internal static double VisibleDelta(double top, double bottom, double viewportHeight)
    {
        var overflow = bottom > viewportHeight ? bottom - viewportHeight : 0;
        return top - overflow < 0 ? top : overflow;
    }

    internal static int ColumnsFor(double width, double itemWidth)
    {
        // Unbounded width or an unknown cell width gives one column; width 350 with 100-wide cells
        // gives 3, and width 50 still gives 1.
        return double.IsFinite(width) && itemWidth > 0
            ? Math.Max(1, (int)(width / itemWidth))
            : 1;
    }

    internal static int RowCount(int itemCount, int columns)
    {
        // Ceiling division: 7 items in 3 columns give (7 + 2) / 3 = 3 rows.
        return itemCount > 0 ? (itemCount + columns - 1) / columns : 0;
    }

    private int ItemCount
    {
        get
        {
            var owner = ItemsControl.GetItemsOwner(this);
            return owner is { HasItems: true } ? owner.Items.Count : 0;
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Reading InternalChildren first makes the panel's ItemContainerGenerator available before
        // it is used below.
        _ = InternalChildren;
        var itemCount = ItemCount;
        // Unbounded height lets each child report its natural height, which then becomes the cell
        // height.
        var childConstraint = new Size(availableSize.Width, double.PositiveInfinity);

        // Each range is computed from the previous cell size. On the first pass the size is zero,
        // so only item 0 is realized. Its size then sizes the cells, and the next pass realizes
        // the real range. Passes stop when the size settles, or after three.
        for (var measurement = 0; measurement < 3; measurement++)
        {
            UpdateScrollInfo(availableSize, itemCount);
            var (first, last) = GetRealizedRange(itemCount);
            RemoveChildrenOutside(first, last);

            if (itemCount > 0)
            {
                GenerateChildren(first, last, childConstraint);
            }

            var measured = LargestChildSize();
            if (itemCount == 0 || measured.Height <= 0 || AreClose(measured, _itemSize))
            {
                break;
            }

            _itemSize = measured;
        }

        // The last pass may have set a new cell size without recomputing, so columns, extent and
        // offset are refreshed once more.
        UpdateScrollInfo(availableSize, itemCount);

        return new Size(
            double.IsFinite(availableSize.Width) ? availableSize.Width : _extent.Width,
            double.IsFinite(availableSize.Height) ? availableSize.Height : _extent.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var children = InternalChildren;
        var generator = ItemContainerGenerator;

        // Position comes from the item index, not child order. Index 7 with 3 columns, 100x120
        // cells and offset 50 lands at (100, 190).
        for (var childIndex = 0; childIndex < children.Count; childIndex++)
        {
            var index = generator.IndexFromGeneratorPosition(
                new GeneratorPosition(childIndex, 0));
            if (index >= 0)
            {
                children[childIndex].Arrange(new Rect(
                    index % _columns * _itemSize.Width,
                    index / _columns * _itemSize.Height - _offset,
                    _itemSize.Width,
                    _itemSize.Height));
            }
        }

        if (_itemsChangedSinceArrange)
        {
            _itemsChangedSinceArrange = false;
            // Loaded priority runs the handler after queued layout and render work, when the moved
            // cards have their new positions.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded,
                (Action)(() => CardsMoved?.Invoke(this, EventArgs.Empty)));
        }

        return finalSize;
    }

    protected override void OnItemsChanged(
        object sender,
        ItemsChangedEventArgs args)
    {
        // Removed, replaced or moved containers are dropped from the children so they stay aligned
        // with the generator positions. The next measure realizes whatever is needed.
        switch (args.Action)
        {
            case NotifyCollectionChangedAction.Remove:
            case NotifyCollectionChangedAction.Replace:
                RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
                break;
            case NotifyCollectionChangedAction.Move:
                RemoveInternalChildRange(args.OldPosition.Index, args.ItemUICount);
                break;
        }

        _itemsChangedSinceArrange = true;
    }

    private void UpdateScrollInfo(Size availableSize, int itemCount)
    {
        // Uses the old column count to find the item at the top row, so a column change keeps that
        // item at the top. With offset 250, 100-pixel rows and 3 columns, that is item 6; with 2
        // columns it is row 3, offset 300.
        var firstItem = _itemSize.Height > 0
            ? (int)(_offset / _itemSize.Height) * _columns
            : 0;
        var columns = ColumnsFor(availableSize.Width, _itemSize.Width);
        var extent = new Size(
            double.IsFinite(availableSize.Width)
                ? availableSize.Width
                : columns * _itemSize.Width,
            RowCount(itemCount, columns) * _itemSize.Height);
        // Without vertical scrolling, or with unbounded height, the viewport spans the whole
        // extent, so the clamp below forces the offset to 0.
        var viewport = new Size(
            extent.Width,
            double.IsFinite(availableSize.Height) && CanVerticallyScroll
                ? availableSize.Height
                : extent.Height);
        var offset = columns == _columns
            ? _offset
            : firstItem / columns * _itemSize.Height;
        offset = Math.Clamp(offset, 0, Math.Max(0, extent.Height - viewport.Height));
        var changed = extent != _extent || viewport != _viewport ||
            Math.Abs(offset - _offset) >= LayoutTolerance;

        _columns = columns;
        _extent = extent;
        _viewport = viewport;
        _offset = offset;
        if (changed)
        {
            ScrollOwner?.InvalidateScrollInfo();
        }
    }

    private (int First, int Last) GetRealizedRange(int itemCount)
    {
        // An empty range (0, -1) means nothing is generated and every child falls outside it.
        if (itemCount == 0)
        {
            return (0, -1);
        }

        if (_itemSize.Height <= 0)
        {
            // No cell size yet: realize item 0 alone so it can be measured.
            return (0, 0);
        }

        var (before, after) = GetCachePixels();
        // Example: offset 250, 100-pixel rows, viewport 400, no cache, 3 columns give rows 2 to 6,
        // so items 6 to 20, capped at the last item. The long product prevents int overflow.
        var firstRow = (int)Math.Max(0, (_offset - before) / _itemSize.Height);
        var lastRow = (int)Math.Ceiling(
            (_offset + _viewport.Height + after) / _itemSize.Height) - 1;
        return (
            firstRow * _columns,
            (int)Math.Min(itemCount - 1, (long)lastRow * _columns + _columns - 1));
    }

    private (double Before, double After) GetCachePixels()
    {
        var owner = ItemsControl.GetItemsOwner(this);
        var cacheLength = VirtualizingPanel.GetCacheLength(owner);
        // Item units convert at one row height shared across the columns, and Page units at one
        // viewport height. Other units count 1 per pixel, so a cache of 1 page on each side of a
        // 400-pixel viewport adds 400 pixels each way.
        var pixelsPerItem = VirtualizingPanel.GetCacheLengthUnit(owner) switch
        {
            VirtualizationCacheLengthUnit.Item => _itemSize.Height / _columns,
            VirtualizationCacheLengthUnit.Page => _viewport.Height,
            _ => 1.0
        };

        return (
            cacheLength.CacheBeforeViewport * pixelsPerItem,
            cacheLength.CacheAfterViewport * pixelsPerItem);
    }

    private void RemoveChildrenOutside(int first, int last)
    {
        var children = InternalChildren;
        var generator = ItemContainerGenerator;
        var recycler = VirtualizingPanel.GetVirtualizationMode(
            ItemsControl.GetItemsOwner(this)) == VirtualizationMode.Recycling
                ? generator as IRecyclingItemContainerGenerator
                : null;

        // Walks backwards so removing a child does not shift the indices still to be visited.
        for (var childIndex = children.Count - 1; childIndex >= 0; childIndex--)
        {
            var position = new GeneratorPosition(childIndex, 0);
            var index = generator.IndexFromGeneratorPosition(position);
            if (index < first || index > last)
            {
                // A child holding keyboard focus is kept even outside the range, so focus is not
                // lost while scrolling.
                if (children[childIndex].IsKeyboardFocusWithin)
                {
                    continue;
                }

                if (recycler is not null)
                {
                    recycler.Recycle(position, 1);
                }
                else
                {
                    generator.Remove(position, 1);
                }

                // The container goes back to the generator (recycled or removed) and is then
                // removed from the panel's children, keeping both at the same positions.
                RemoveInternalChildRange(childIndex, 1);
            }
        }
    }

    private void GenerateChildren(int first, int last, Size constraint)
    {
        var children = InternalChildren;
        var generator = ItemContainerGenerator;
        var startPosition = generator.GeneratorPositionFromIndex(first);
        // Offset 0 means the first item is already realized at that child index; otherwise it
        // falls after child Index, so insertion starts one later.
        var insertIndex = startPosition.Offset == 0
            ? startPosition.Index
            : startPosition.Index + 1;

        using (generator.StartAt(
            startPosition,
            GeneratorDirection.Forward,
            allowStartAtRealizedItem: true))
        {
            for (var index = first; index <= last; index++)
            {
                var child = (UIElement)generator.GenerateNext(out var newlyCreated);
                // Already realized containers come back from the generator in place and are
                // skipped; only new ones are inserted and prepared.
                if (insertIndex >= children.Count || children[insertIndex] != child)
                {
                    if (insertIndex >= children.Count)
                    {
                        AddInternalChild(child);
                    }
                    else
                    {
                        InsertInternalChild(insertIndex, child);
                    }

                    generator.PrepareItemContainer(child);
                }

                insertIndex++;
            }
        }

        // Every child is measured, including focused children kept outside the range.
        foreach (UIElement child in children)
        {
            child.Measure(constraint);
        }
    }

    private Size LargestChildSize()
    {
        // Width and height are maximized separately; with no children this stays 0x0, which ends
        // the measure passes.
        var size = default(Size);
        foreach (UIElement child in InternalChildren)
        {
            size.Width = Math.Max(size.Width, child.DesiredSize.Width);
            size.Height = Math.Max(size.Height, child.DesiredSize.Height);
        }

        return size;
    }

    private static bool AreClose(Size first, Size second)
    {
        return Math.Abs(first.Width - second.Width) < LayoutTolerance &&
            Math.Abs(first.Height - second.Height) < LayoutTolerance;
    }
}
