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
}
