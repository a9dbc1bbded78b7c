/*
 * Immutable records describe a classic keyboard-and-mouse overlay: key definitions with a row and
 * horizontal position, their placed bounds, and mouse button placements, all gathered into one
 * frame layout with canvas size and separate keyboard and mouse scales.
 */
using System.Collections.Generic;

namespace Flashback.Core.Models;

public sealed record ClassicInputOverlayKey(
    string Id,
    string Label,
    int Row,
    double X,
    double Width);

public sealed record ClassicInputOverlayKeyPlacement(
    ClassicInputOverlayKey Key,
    InputOverlayRect Bounds);

public sealed record ClassicInputOverlayMouseButtonPlacement(
    string Id,
    InputOverlayRect Bounds,
    double CornerRadius);

public sealed record ClassicInputOverlayFrameLayout(
    double CanvasWidth,
    double CanvasHeight,
    double KeyboardScale,
    double MouseScale,
    InputOverlayRect? KeyboardBounds,
    IReadOnlyList<ClassicInputOverlayKeyPlacement> Keys,
    InputOverlayRect? MouseBounds,
    double MouseCornerRadius,
    IReadOnlyList<ClassicInputOverlayMouseButtonPlacement> MouseButtons)
{
    /// <summary>
    /// Derived on each read from a base of 20; a KeyboardScale of 0.5 gives 10.
    /// </summary>
    public double LabelFontSize => 20 * KeyboardScale;
}
