using Flashback.Infrastructure.Persistence;

namespace Flashback.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Deletes the capture the person reviewed, as planned, and then takes it off the list. A
    /// capture that changed since, is locked or is denied throws and stays listed.
    /// </summary>
    public async Task DeleteClipAsync(CaptureDeletionPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var library = _clipLibrary as LocalClipLibrary
            ?? throw new InvalidOperationException("Reviewed deletions need the local capture library.");
        await library.DeleteAsync(plan);
        ApplyDeletedClips(plan.Targets.Select(target => target.FilePath).ToArray());
    }
}
