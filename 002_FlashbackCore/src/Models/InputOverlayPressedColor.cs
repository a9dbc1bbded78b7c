namespace Flashback.Core.Models;

/// <summary>A named pressed-key colour offered as a swatch.</summary>
public sealed record InputOverlayPressedColorOption(string Name, string Hex);

/// <summary>The swatch list and its default.</summary>
public static class InputOverlayPressedColors
{
    /// <summary>White.</summary>
    public const string Default = "#FFFFFF";

    /// <summary>The swatches, in the order the editor shows them.</summary>
    public static IReadOnlyList<InputOverlayPressedColorOption> Options { get; } =
    [
        new("White", "#FFFFFF"),
        new("Orange", "#FF5A28"),
        new("Green", "#3DD68C"),
        new("Blue", "#4D9DFF"),
        new("Pink", "#FF6BC1"),
    ];
}
