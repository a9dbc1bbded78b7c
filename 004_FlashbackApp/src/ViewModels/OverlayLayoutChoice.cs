/*
 * Immutable records pair a value with a display label for choice lists, and SettingOption displays
 * as its label.
 */
using Flashback.Core.Models;

namespace Flashback.App.ViewModels;

public sealed record OverlayLayoutChoice(
    InputOverlayPreset Value,
    string Label,
    string Detail);

public sealed record SettingOption<T>(T Value, string Label)
{
    public string? Detail { get; init; }

    public override string ToString() => Label;
}
