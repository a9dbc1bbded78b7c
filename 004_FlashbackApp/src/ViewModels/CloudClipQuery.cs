using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.ViewModels;

/// <summary>
/// One snapshot of the cloud library's filter and sort controls.
/// </summary>
/// <remarks>
/// The loaded library already holds every story. Refining the visible set happens over that
/// in-memory list so a search that matches nothing still offers the way back out, and each
/// keystroke costs no round trip. Immutable: the view model builds a fresh query per gesture.
/// </remarks>
public sealed record CloudClipQuery(
    string Text = "",
    string? Game = null,
    CloudClipAudience? Audience = null,
    CloudClipTypeFilter Type = CloudClipTypeFilter.All,
    CloudClipDateFilter Date = CloudClipDateFilter.AnyTime,
    CloudClipSort Sort = CloudClipSort.Newest)
{
    /// <summary>The choices for the "Sort by" drop.</summary>
    public static IReadOnlyList<CloudClipChoice> SortChoices { get; } =
    [
        new CloudClipChoice(CloudClipSort.Newest, "Newest"),
        new CloudClipChoice(CloudClipSort.Oldest, "Oldest"),
        new CloudClipChoice(CloudClipSort.Name, "Name A–Z"),
        new CloudClipChoice(CloudClipSort.Largest, "Largest"),
        new CloudClipChoice(CloudClipSort.MostViewed, "Most viewed"),
    ];

    /// <summary>The choices for the clip/screenshot type drop.</summary>
    public static IReadOnlyList<CloudClipChoice> TypeChoices { get; } =
    [
        new CloudClipChoice(CloudClipTypeFilter.All, "All types"),
        new CloudClipChoice(CloudClipTypeFilter.Clips, "Clips"),
        new CloudClipChoice(CloudClipTypeFilter.Screenshots, "Screenshots"),
    ];

    /// <summary>The choices for the date-uploaded drop.</summary>
    public static IReadOnlyList<CloudClipChoice> DateChoices { get; } =
    [
        new CloudClipChoice(CloudClipDateFilter.AnyTime, "Any time"),
        new CloudClipChoice(CloudClipDateFilter.Last7Days, "Last 7 days"),
        new CloudClipChoice(CloudClipDateFilter.Last30Days, "Last 30 days"),
        new CloudClipChoice(CloudClipDateFilter.ThisYear, "This year"),
    ];

    /// <summary>Whether any control actually narrows the library, for the copy that names what is hidden.</summary>
    public bool HasFilters =>
        !string.IsNullOrWhiteSpace(Text) || Game is not null || Audience is not null
        || Type is not CloudClipTypeFilter.All || Date is not CloudClipDateFilter.AnyTime;

    /// <summary>Filters, then sorts, the clips into the order the grid shows.</summary>
    public IEnumerable<CloudClip> Apply(IEnumerable<CloudClip> clips, DateTimeOffset now) =>
        Order(Filter(clips, now), Sort);

    /// <summary>The clips the query keeps, in the library's own order.</summary>
    public IEnumerable<CloudClip> Filter(IEnumerable<CloudClip> clips, DateTimeOffset now)
    {
        // Parsed once per call rather than per clip, so a long library costs one parse of the
        // search text.
        var words = CloudClipFilter.Parse(Text);
        // Worked out once against the same instant, so every clip is compared with one cutoff even
        // if the filter runs across a clock tick.
        var since = Since(Date, now);
        return clips.Where(clip =>
            words.Matches(clip)
            && (Game is null || string.Equals(clip.GameName, Game, StringComparison.OrdinalIgnoreCase))
            && (Audience is null || clip.AudienceValue == Audience)
            && Type switch
            {
                CloudClipTypeFilter.Clips => !clip.IsImage,
                CloudClipTypeFilter.Screenshots => clip.IsImage,
                _ => true,
            }
            && (since is null || clip.CreatedAt >= since));
    }

    /// <summary>The filter's wording for one audience.</summary>
    public static string FilterLabel(CloudClipAudience audience) => audience switch
    {
        CloudClipAudience.Private => "Only me",
        CloudClipAudience.Unlisted => "Link",
        CloudClipAudience.Friends => "Friends",
        _ => "Public",
    };

    /// <summary>
    /// Orders clips by the chosen sort, ties falling back to newest first so a page of
    /// equal sizes or views reads the same way every time the library reloads.
    /// </summary>
    internal static IEnumerable<CloudClip> Order(IEnumerable<CloudClip> clips, CloudClipSort sort) => sort switch
    {
        CloudClipSort.Oldest => clips
            .OrderBy(clip => clip.CreatedAt)
            .ThenBy(clip => clip.Id, StringComparer.Ordinal),
        CloudClipSort.Name => clips
            .OrderBy(clip => clip.Title, NaturalNameComparer.CurrentCulture)
            .ThenByDescending(clip => clip.CreatedAt),
        CloudClipSort.Largest => clips
            .OrderByDescending(clip => clip.SizeBytes)
            .ThenByDescending(clip => clip.CreatedAt),
        CloudClipSort.MostViewed => clips
            .OrderByDescending(clip => clip.Views ?? 0)
            .ThenByDescending(clip => clip.CreatedAt),
        _ => clips
            .OrderByDescending(clip => clip.CreatedAt)
            .ThenBy(clip => clip.Id, StringComparer.Ordinal),
    };

    /// <summary>The date a date-uploaded filter reads back to, or <c>null</c> for any time.</summary>
    /// <remarks>"This year" is reckoned against the local calendar, the one a viewer reads the date in.</remarks>
    internal static DateTimeOffset? Since(CloudClipDateFilter date, DateTimeOffset now)
    {
        // Only "This year" needs the local calendar; the rolling windows subtract from the given
        // instant directly, so 7 days is exactly 168 hours whatever the offset.
        var local = now.ToLocalTime();
        // With now at 3 March 14:00 local, Last7Days gives 24 February 14:00 and ThisYear gives 1
        // January 00:00 at the local offset.
        return date switch
        {
            CloudClipDateFilter.Last7Days => now.AddDays(-7),
            CloudClipDateFilter.Last30Days => now.AddDays(-30),
            CloudClipDateFilter.ThisYear => new DateTimeOffset(local.Year, 1, 1, 0, 0, 0, local.Offset),
            _ => null,
        };
    }
}
