using System.Threading;
using System.Threading.Tasks;
using Flashback.Core.Models;

namespace Flashback.Core.Services;

public interface ISettingsStore
{
    /// <summary>
    /// Reads the stored recording settings; SaveAsync writes a whole settings object back.
    /// </summary>
    Task<RecordingSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(
        RecordingSettings settings,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies one edit to the settings as they are stored now and writes the result, so an edit
    /// made elsewhere in the meantime is kept; nothing is written when isSaved already holds for
    /// the stored settings.
    /// </summary>
    async Task SaveVersionedAsync(
        Func<RecordingSettings, RecordingSettings> update,
        Func<RecordingSettings, bool> isSaved,
        CancellationToken cancellationToken = default)
    {
        var stored = await LoadAsync(cancellationToken).ConfigureAwait(false);
        if (!isSaved(stored))
            await SaveAsync(update(stored), cancellationToken).ConfigureAwait(false);
    }
}
