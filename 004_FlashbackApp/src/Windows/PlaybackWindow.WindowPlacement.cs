using System.Windows;

namespace Flashback.App.Windows;

/// <summary>The window's position in the WPF space shared with <see cref="MainWindow"/>.</summary>
/// <remarks>
/// Restoring via <c>WindowState</c> lost this: Windows remembers only minimised / normal / maximised,
/// so the lecture player reopened wherever Windows put it rather than where it was put.
/// </remarks>
internal readonly record struct WindowPlacementMemory(int Left, int Top, int Width, int Height, bool Maximized)
{
    internal bool HasSize => Width > 0 && Height > 0;

    /// <summary>The position shifted the least needed to lie wholly within the area.</summary>
    internal WindowPlacementMemory KeepWithin(int areaLeft, int areaTop, int areaRight, int areaBottom)
    {
        // An empty or inverted area gives nothing to fit into, so the placement is returned
        // unchanged rather than collapsed to zero size.
        if (areaRight <= areaLeft || areaBottom <= areaTop)
            return this;

        // Size is clamped before position, so that Math.Clamp's upper bound is never below its
        // lower bound.
        var width = Math.Min(Width, areaRight - areaLeft);
        var height = Math.Min(Height, areaBottom - areaTop);

        return this with
        {
            Left = Math.Clamp(Left, areaLeft, areaRight - width),
            Top = Math.Clamp(Top, areaTop, areaBottom - height),
            Width = width,
            Height = height,
        };
    }

    /// <summary>The same relative position on another screen, at that target's scale.</summary>
    internal WindowPlacementMemory MoveOnto(ScreenWorkArea from, ScreenWorkArea to)
    {
        // Scales are used only when both are positive; otherwise size carries over unchanged.
        // Example: from 1.0 to 1.5 turns a 800-wide window 100 from the left into 1200 wide, 150
        // from the left.
        var ratio = from.Scale > 0 && to.Scale > 0 ? to.Scale / from.Scale : 1;

        var moved = this with
        {
            Left = to.Left + (int)Math.Round((Left - from.Left) * ratio),
            Top = to.Top + (int)Math.Round((Top - from.Top) * ratio),
            Width = (int)Math.Round(Width * ratio),
            Height = (int)Math.Round(Height * ratio),
        };

        // Rounding and scaling can push the result past the target's edges, so it is pulled back
        // inside.
        return moved.KeepWithin(to.Left, to.Top, to.Right, to.Bottom);
    }
}

internal readonly record struct ScreenWorkArea(int Left, int Top, int Right, int Bottom, double Scale);
