namespace Flashback.Core.Models;

/// <summary>The ASS pixel position of the two flanking key sets.</summary>
/// <param name="KeyboardX">X of the WASD keyboard.</param>
/// <param name="KeyboardY">Y of the WASD keyboard.</param>
/// <param name="MouseX">X of the mouse buttons.</param>
/// <param name="MouseY">Y of the mouse buttons.</param>
/// <remarks>
/// Kept in 0..<see cref="CoordinateMaximum"/> rather than video pixels.
/// </remarks>
public readonly record struct InputOverlayPlacement(
    int KeyboardX,
    int KeyboardY,
    int MouseX,
    int MouseY)
{
    /// <summary>The coordinate space, inclusive of both edges.</summary>
    public const int CoordinateMaximum = 1000;

    /// <summary>Default X of the keyboard.</summary>
    public const int DefaultKeyboardX = 69;

    /// <summary>Default Y of the keyboard.</summary>
    public const int DefaultKeyboardY = 869;

    /// <summary>Default X of the mouse buttons.</summary>
    public const int DefaultMouseX = 164;

    /// <summary>Default Y of the mouse buttons.</summary>
    public const int DefaultMouseY = 881;

    /// <summary>Places both sets at the bottom left.</summary>
    public static InputOverlayPlacement Default { get; } = new(
        KeyboardX: DefaultKeyboardX,
        KeyboardY: DefaultKeyboardY,
        MouseX: DefaultMouseX,
        MouseY: DefaultMouseY);

    /// <summary>Converts one of the retired four-corner presets.</summary>
    public static InputOverlayPlacement FromLegacy(InputOverlayPosition position) => position switch
    {
        InputOverlayPosition.TopLeft => new(KeyboardX: 140, KeyboardY: 165, MouseX: 285, MouseY: 165),
        InputOverlayPosition.TopRight => new(KeyboardX: 715, KeyboardY: 165, MouseX: 860, MouseY: 165),
        InputOverlayPosition.BottomRight => new(KeyboardX: 715, KeyboardY: 835, MouseX: 860, MouseY: 835),
        _ => new(KeyboardX: 140, KeyboardY: 835, MouseX: 285, MouseY: 835),
    };

    /// <summary>Pins a coordinate into the editor's canvas.</summary>
    public static int Clamp(int coordinate) => Math.Clamp(coordinate, 0, CoordinateMaximum);
}
