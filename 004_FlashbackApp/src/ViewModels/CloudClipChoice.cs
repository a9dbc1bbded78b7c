namespace Flashback.App.ViewModels;

/// <summary>
/// One entry of a My clips filter or sort drop: the value it selects, its label, and, for the
/// game and visibility filters, how many clips it would show.
/// </summary>
/// <param name="Value">What the drop selects: a game name, a wire audience, or an enum value.</param>
/// <param name="Label">The choice's own name, without the count.</param>
/// <param name="Count">How many clips the choice matches, or null where no count is shown.</param>
/// <param name="IconGlyph">The choice's icon (Segoe MDL2 Assets), or null.</param>
public sealed record CloudClipChoice(object Value, string Label, int? Count = null, string? IconGlyph = null)
{
    /// <summary>What the drop shows: "Valorant (12)", or the bare label without a count.</summary>
    public string Text => Count is { } count ? $"{Label} ({count:N0})" : Label;

    public override string ToString() => Text;
}

/// <summary>
/// One chip of the filters in effect, which removes its filter when pressed.
/// </summary>
/// <param name="Kind">The filter it stands for: "text", "game", "audience", "type" or "date".</param>
/// <param name="Label">What the chip reads.</param>
public sealed record CloudClipActiveFilter(string Kind, string Label)
{
    public override string ToString() => Label;
}
