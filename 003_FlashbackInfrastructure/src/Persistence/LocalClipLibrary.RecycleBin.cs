using Flashback.Infrastructure.Windows;

namespace Flashback.Infrastructure.Persistence;

public sealed partial class LocalClipLibrary
{
    /// <summary>
    /// Where reviewed deletions go when the capture folder has one (Windows' Recycle Bin), so that
    /// they can be undone from there; without one a deletion is permanent.
    /// </summary>
    public ICaptureRecycleBin? RecycleBin { get; init; } = OperatingSystem.IsWindows() ? new WindowsCaptureRecycleBin() : null;

    /// <summary>Moves a reviewed capture to the Recycle Bin; one that can't go there stays, as a failure.</summary>
    private void RecycleReviewedFile(string path)
    {
        if (RecycleBin?.CanRecycleFile(path) != true)
        {
            throw new IOException("This capture can't go to the Recycle Bin, so it was left in place.");
        }

        RecycleBin.Recycle(path);
    }
}
