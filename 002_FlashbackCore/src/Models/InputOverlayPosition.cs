/*
 * Overlay positions; BottomCenter follows Custom, so its numeric value is 5.
 */
namespace Flashback.Core.Models;

public enum InputOverlayPosition
{
    BottomLeft,
    BottomRight,
    TopLeft,
    TopRight,
    Custom,
    BottomCenter
}
