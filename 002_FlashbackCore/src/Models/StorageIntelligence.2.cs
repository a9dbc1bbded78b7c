/*
 * Defines the phases of a storage scan and the immutable report that holds its counts, byte totals
 * and item lists.
 */
using System;
using System.Collections.Generic;

namespace Flashback.Core.Models;

public enum StorageScanPhase
{
    Inventory,
    DuplicateSamples,
    DuplicateHashes
}

/// <summary>
/// Positional record, so equality compares the list fields by reference, not by their contents.
/// </summary>
public sealed record StorageIntelligenceReport(
    DateTimeOffset ScannedAt,
    int FilesConsidered,
    int FilesUnavailable,
    long TotalBytes,
    IReadOnlyList<StorageItemInsight> LargestItems,
    IReadOnlyList<StorageItemInsight> OldItems,
    IReadOnlyList<StorageDuplicateGroup> ExactDuplicateGroups,
    long EstimatedExactDuplicateSavingsBytes);
