namespace Flashback.Infrastructure.Persistence;

/// <summary>
/// Reports the outcome of one quota pass: what Flashback itself occupies,
/// what non-Flashback media occupies, and whether the cleanup limit still
/// blocks new recordings.
/// </summary>
/// <param name="LimitBytes">
/// The configured Flashback cleanup limit.
/// </param>
/// <param name="FlashbackBytes">
/// Bytes occupied by files Flashback owns.
/// </param>
/// <param name="OtherMediaBytes">
/// Bytes occupied by media outside Flashback's storage, reported for
/// visibility.
/// </param>
/// <param name="OtherMediaCount">
/// Number of non-Flashback media files accounted above.
/// </param>
/// <param name="RemovedCount">
/// Flashback files deleted during this pass.
/// </param>
/// <param name="LimitReached">
/// <see langword="true"/> when the cleanup limit still blocks new
/// recordings.
/// </param>
public sealed record StorageCleanupSummary(
    long LimitBytes,
    long FlashbackBytes,
    long OtherMediaBytes,
    int OtherMediaCount,
    int RemovedCount,
    bool LimitReached,
    int KeptCount = 0,
    long KeptBytes = 0);
