using Flashback.Core.Models;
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

    /// <summary>
    /// Keeps the Library's sort order as soon as it is picked, as the view mode is kept: a newer
    /// pick supersedes an older save, and a failed save is ignored.
    /// </summary>
    private async Task PersistLibrarySortOrderAsync(LibrarySortOrder sortOrder, long saveVersion)
    {
        using var pendingSettings = _settingsSaveWork.TryRegister();
        if (pendingSettings is null || saveVersion != Volatile.Read(ref _librarySortSaveVersion))
        {
            return;
        }

        try
        {
            var saved = await SaveSettingsMutationAsync(settings => settings with { LibrarySortOrder = sortOrder });
            _settingsUpdated(saved);
            HasUnsavedChanges = HasPendingSettingsChanges();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The order is convenience state; it is saved again with the next change.
        }
    }
}
