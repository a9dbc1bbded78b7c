#nullable enable

namespace Flashback.App.Windows;

using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

// Drag-insertion marker for the two rail lists: a capsule line between
// two rows when dropping reorders to that slot. Y is null while there is
// no accepted insertion (hover over a group, no active drag).
internal sealed class InsertionLineAdorner : Adorner
{
    private readonly Pen _pen;
    private readonly Brush _brush;
    private double? _y;

    public InsertionLineAdorner(UIElement adornedElement, Brush brush) : base(adornedElement)
    {
        // Never hit-tested, so the marker cannot take drag-over or drop events from the list
        // beneath it.
        IsHitTestVisible = false;
        _brush = brush;
        _pen = new Pen(brush, 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        _pen.Freeze(); // Pen is a Freezable; freezing keeps rendering thread-safe.
    }

    public double? Y
    {
        get => _y;
        set
        {
            // Skipping equal values avoids a re-render on every drag-over event while the pointer
            // stays in one slot.
            if (_y == value)
            {
                return;
            }

            _y = value;
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (_y is not double y)
        {
            return;
        }

        // Inset to match the drop zone (InsertionLineGutter on each side).
        var width = AdornedElement.RenderSize.Width;
        const double gutter = 7;              // InsertionLineGutter
        const double dot = 3;                 // half of InsertionLineDiameter
        const double padding = 4;             // keeps the line clear of list chrome

        // The line runs between the two dot centres; e.g. width 200 draws from x 7 to 200 - 4 - 3
        // = 193.
        drawingContext.DrawLine(_pen, new Point(gutter, y), new Point(width - padding - dot, y));
        drawingContext.DrawEllipse(_brush, null, new Point(gutter, y), dot, dot);
        drawingContext.DrawEllipse(_brush, null, new Point(width - padding - dot, y), dot, dot);
    }
}
