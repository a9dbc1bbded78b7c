/*
 * Checks and splits EditableAudioExclusion flag values against the three known flags, Discord,
 * Spotify and Browser, which together make up All.
 */
namespace Flashback.Core.Models;

public static class EditableAudioExclusionExtensions
{
    public const EditableAudioExclusion All = EditableAudioExclusion.Discord | EditableAudioExclusion.Spotify | EditableAudioExclusion.Browser;

    public static bool IsSupportedCombination(this EditableAudioExclusion value) =>
        (value & ~All) is 0;

    public static bool IsSingleSelection(this EditableAudioExclusion value)
    {
        var bits = (int)value;
        // Clearing the lowest set bit with bits & (bits - 1) gives zero only when exactly one bit
        // is set, e.g. 4 & 3 = 0 but 6 & 5 = 4.
        return IsSupportedCombination(value) && bits > 0 && (bits & (bits - 1)) == 0;
    }

    public static IEnumerable<EditableAudioExclusion> EnumerateSelections(this EditableAudioExclusion value)
    {
        // A value with any unknown bit yields nothing, not even the known flags it contains.
        if (!value.IsSupportedCombination())
            yield break;

        if (value.HasFlag(EditableAudioExclusion.Discord))
            yield return EditableAudioExclusion.Discord;
        if (value.HasFlag(EditableAudioExclusion.Spotify))
            yield return EditableAudioExclusion.Spotify;
        if (value.HasFlag(EditableAudioExclusion.Browser))
            yield return EditableAudioExclusion.Browser;
    }
}
