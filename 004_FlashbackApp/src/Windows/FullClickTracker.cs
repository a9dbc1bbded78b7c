namespace Flashback.App.Windows;

/// <summary>
/// Whether a mouse press is still a candidate click. A press and its release are two separate events and nothing guarantees the release is delivered to the surface it was delivered to, so the surface has to remember its own press rather than trust <see cref="System.Windows.Input.Mouse.PreviewMouseUpEvent"/> having the press source to hand
/// </summary>
internal sealed class FullClickTracker
{
    /// <summary>
    /// Compared by reference, so two surfaces that compare equal still count as different surfaces.
    /// </summary>
    private object? _pressed;

    public void Press(object surface) =>
        _pressed = surface;

    /// <summary>
    /// A press is only a candidate while it stays over the surface that started it
    /// </summary>
    public void Leave(object surface)
    {
        // Leaving a surface other than the pressed one leaves the candidate armed.
        if (ReferenceEquals(_pressed, surface))
        {
            _pressed = null;
        }
    }

    /// <summary>
    /// True when this surface was pressed and the release is somewhere on it.
    /// Always consumes the candidate, or a release delivered anywhere else it never saw would find a stale press still armed and fire from a position the pointer had long since left
    /// </summary>
    public bool Release(object surface)
    {
        // A release on a surface that was never pressed returns false, and it still disarms the
        // press made on another surface.
        bool complete = ReferenceEquals(_pressed, surface);

        _pressed = null;

        return complete;
    }
}
