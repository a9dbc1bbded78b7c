/*
 * Records for a catalogue key and a key placed in a layout, with derived label, kind and far
 * edges.
 */
namespace Flashback.Core.Models;

public sealed record InputOverlayKeyDefinition(string Id, string Label, int Row, double X, double Width,uint? VirtualKey = null,
    bool IsMouseButton = false,string? OverlayLabel = null)
{
    public string ShortLabel => OverlayLabel ?? Label;
    public InputOverlayKeyKind Kind => IsMouseButton ? InputOverlayKeyKind.Mouse :
        Id == "Space" ? InputOverlayKeyKind.SpaceBar : InputOverlayKeyKind.Key;
}

public sealed record InputOverlayLayoutKey(string Id, string Label, InputOverlayKeyKind Kind, double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
}
