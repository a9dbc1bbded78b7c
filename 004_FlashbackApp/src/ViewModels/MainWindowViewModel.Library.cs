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
    /// Keeps the Library's sort order in the settings, as the view mode is kept: a newer choice
    /// made while this one saves wins, and a failed save is ignored.
    /// </summary>
    private async Task PersistLibrarySortOrderAsync(LibrarySortOrder sortOrder, long saveVersion)
    {
        using var pendingSettings = _settingsSaveWork.TryRegister();
        if (pendingSettings is null)
        {
            return;
        }

        try
        {
            await _settingsSaveLock.WaitAsync();
            try
            {
                if (saveVersion != Volatile.Read(ref _librarySortSaveVersion))
                {
                    return;
                }

                var updated = _settings with { LibrarySortOrder = sortOrder };
                await _settingsStore.SaveAsync(updated);
                _settings = updated;
                _settingsUpdated(updated);
                HasUnsavedChanges = HasPendingSettingsChanges();
            }
            finally
            {
                _settingsSaveLock.Release();
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The order is convenience state; it is saved again with the next change.
        }
    }
}
