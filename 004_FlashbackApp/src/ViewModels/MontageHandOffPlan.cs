using Flashback.Core.Models;

namespace Flashback.App.ViewModels;

/// <summary>
/// What handing a selection to the montage window would carry over, decided without touching the
/// UI. The rule is plain: a montage is made of videos, so screenshots in the selection are set
/// aside and reported, and a selection short of two videos has nothing to join.
/// </summary>
internal sealed record MontageHandOffPlan(IReadOnlyList<ClipItem> Videos, int SkippedScreenshots)
{
    /// <summary>
    /// A montage needs at least two videos to be worth making.
    /// </summary>
    public bool HasEnoughVideos => Videos.Count >= 2;

    /// <summary>
    /// True when the selection held more videos than a montage accepts.
    /// </summary>
    public bool HasTooManyVideos => Videos.Count > MontageViewModel.MaxClips;

    /// <summary>
    /// The message the Library shows instead of opening a montage that could not be built.
    /// </summary>
    public string? Error => HasEnoughVideos
        ? HasTooManyVideos
            ? $"A montage can have up to {MontageViewModel.MaxClips} videos, and {Videos.Count} are selected. Select fewer and try again."
            : null
        : "Select at least two videos to make a montage.";
}
