namespace Flashback.Core.Models;

/// <summary>Controls local storage analysis.</summary>
public sealed record StorageIntelligenceOptions
{
    /// <summary>
    /// Upper bound on how many entries the largest-items list holds; the default of 8 keeps the
    /// list short enough to show at a glance.
    /// </summary>
    public int LargestItemCount { get; init; } = 8;
    /// <summary>
    /// Clips last written more than this long ago count as old; the default is 90 days.
    /// </summary>
    public TimeSpan OldClipAge { get; init; } = TimeSpan.FromDays(90);
    public bool FindExactDuplicates { get; init; } = true;
}

/// <summary>A local item used to explain where disk is being used.</summary>
public sealed record StorageItemInsight(ClipItem Clip, long SizeBytes, DateTimeOffset LastWriteTime);

/// <summary>A group of duplicate files with the space that removing them could reclaim.</summary>
public sealed record StorageDuplicateGroup(IReadOnlyList<StorageItemInsight> Items, long EstimatedReclaimableBytes, string Reason);

/// <summary>Reports scan progress by phase.</summary>
public sealed record StorageScanProgress(StorageScanPhase Phase, int Completed, int Total);
