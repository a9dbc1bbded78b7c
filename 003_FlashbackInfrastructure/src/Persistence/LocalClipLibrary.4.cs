/*
 * Declares the private and internal record types that LocalClipLibrary keeps its per-file and
 * cleanup state in: media readings, metadata locations, cached capture identities and metadata
 * files, normalized input overlays, and cleanup snapshots and estimates.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Flashback.Core.Models;
using Flashback.Core.Services;

namespace Flashback.Infrastructure.Persistence;

public sealed partial class LocalClipLibrary : IClipLibrary, IDisposable
{
    private readonly partial record struct RecordFile;
    private readonly record struct MediaReading(ClipItem Clip, long? ReplaySizeBytes, bool RecordsUnreadable);
    private sealed record StoredMetadataLocation(
        string Path,
        RecordFile Info,
        string Identity,
        bool IsIdentityRecord);

    private sealed record CachedCaptureIdentity(
        long Length,
        long LastWriteTicks,
        long CreationTicks,
        string Identity);

    private sealed record NormalizedInputOverlay(
        TimeSpan Duration,
        InputOverlayTrack Track);

    internal sealed record AutomaticCleanupSnapshotItem(
        ClipItem Clip,
        CaptureDeletionPlanItem? DeletionTarget,
        long PhysicalTimestampTicks,
        long ObservedSizeBytes,
        bool IsOwnedByFlashback = false)
    {
        /// <summary>
        /// Uses the deletion target's size when there is one, otherwise the observed size, and
        /// never goes below zero: a null target with an observed size of -5 gives 0, while a target
        /// of 300 gives 300 whatever was observed.
        /// </summary>
        internal long SizeBytes => Math.Max(0, DeletionTarget?.SizeBytes ?? ObservedSizeBytes);
    }

    private sealed partial record CleanupEstimate(
        string Root,
        long LimitBytes,
        long OwnedBytes,
        long ScannedAtTimestamp,
        HashSet<string> OwnedFolders);

    private sealed partial record CachedMetadataFile(
        long Length,
        DateTime LastWriteUtc,
        ClipItem? Metadata);
}
