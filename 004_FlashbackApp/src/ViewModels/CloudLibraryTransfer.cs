using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.ViewModels;

/// <summary>
/// One clip to fetch, and where to put it.
/// </summary>
/// <remarks>
/// <see cref="Path"/> carries the extension the bytes should have, and is expected to be unique among the
/// transfers headed for the same folder: two saves racing to the same name would overwrite one another.
/// </remarks>
public sealed record CloudClipDownload(CloudClip Clip, string Path, bool Overwrite = false);

/// <summary>
/// What came back from moving a stack of clips to the library: how many landed, and the ones that did not.
/// </summary>
/// <remarks>
/// A failure is always <see cref="CloudBulkDeleteFailure"/>, whichever way the stack was moving.
/// </remarks>
public sealed record CloudDownloadResult(
    int Saved,
    IReadOnlyList<CloudBulkDeleteFailure> Failed,
    bool Canceled,
    string? LastPath);
