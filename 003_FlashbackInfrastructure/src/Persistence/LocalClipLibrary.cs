/*
 * Runs automatic storage-limit cleanup and metadata writes for a folder-based capture library. The
 * snapshot reads each media file in the clip root under `_gate`. It fingerprints each file before
 * and after reading it and decides ownership from an exact marker, from file evidence, or from a
 * legacy name in a folder that holds a proven capture. The cleanup scan deletes the oldest owned
 * captures until the owned bytes fit the limit. It re-checks each file against the snapshot first
 * and then updates a cached estimate kept under `_cleanupEstimateLock`. Marker writers add their
 * byte counts to that estimate or discard it, and the scan flags let a concurrent marker write
 * invalidate an estimate the scan would otherwise keep.
 */
using System.Diagnostics;
using System.IO.Enumeration;
using System.Security;
using System.Text.Json;
using System.Text.RegularExpressions;
using Flashback.Core.Models;
using Flashback.Core.Services;

namespace Flashback.Infrastructure.Persistence;

public sealed partial class LocalClipLibrary : IClipLibrary, IDisposable
{
    /// <summary>
    /// Deletes owned captures in `root`, oldest first, until the owned total is at or below
    /// `limitBytes`, then folds the remaining total into a fresh cached estimate. It returns true
    /// when a candidate passed every re-check, so storage may have changed. It returns false when
    /// nothing qualified or when any of the listed exceptions, cancellation included, ends the
    /// pass.
    /// </summary>
    private async Task<bool> EnforceStorageLimitScanAsync(
        string root,
        long limitBytes,
        long snapshotStartedAt,
        CancellationToken cancellationToken)
    {
        try
        {
            // The lambda pins the snapshot to the root the caller already resolved. Markers are
            // not forgotten here because this pass sees only a cleanup view. The snapshot takes
            // and releases `_gate` itself, so the deletions below run outside that gate.
            var owned = (await GetAutomaticCleanupSnapshotAsync(
                    () => root,
                    forgetUnseenMarkers: false,
                    cancellationToken)
                .ConfigureAwait(false))
                .Where(item => item.IsOwnedByFlashback)
                .ToArray();
            // Unowned media never counts toward the limit. For example, owned sizes 4, 5 and 3 GB
            // give 12 GB against the limit.
            long ownedBytes = SaturatingSum(owned.Select(item => item.SizeBytes));
            // Candidates come oldest first. The newest capture, user-kept clips and items without
            // a deletion target are already excluded.
            var candidates = AutomaticCleanupCandidates(owned);
            bool mayChangeStorage = false;
            foreach (var candidate in candidates)
            {
                // Stops as soon as the running total fits. With a 10 GB limit, 12 GB owned and a 3
                // GB oldest candidate, the total drops to 9 GB after one deletion and the loop
                // ends.
                if (ownedBytes <= limitBytes)
                    break;

                cancellationToken.ThrowIfCancellationRequested();
                // A file that vanished after the snapshot is never re-planned, and its size is not
                // subtracted from the total.
                bool isMissing = !File.Exists(candidate.Clip.FilePath);
                if (isMissing)
                {
                    // Leftover metadata is dropped only when the deletion was confirmed for this
                    // exact path, size and creation time, or when the item never had a deletion
                    // target. Otherwise the record is kept so the identity of the capture stays
                    // stable.
                    if (GetDeleteConfirmationState(
                            candidate.Clip.FilePath,
                            candidate.SizeBytes,
                            candidate.Clip.CreatedAt.UtcTicks) == CaptureDeleteConfirmationState.Confirmed
                        ||
                        candidate.DeletionTarget is null)
                    {
                        DeleteStoredMetadata(candidate.Clip.FilePath);
                    }
                    continue;
                }

                // Binds the plan that was recorded when the snapshot's before-read and after-read
                // fingerprints matched.
                if (candidate.DeletionTarget is not CaptureDeletionPlanItem storedPlan)
                    continue;
                CaptureDeletionPlanItem plan;
                try
                {
                    // Builds a fresh plan from the current disk state and the stored delete state.
                    // Sidecars are not included. A planning failure skips only this candidate.
                    plan = PlanCaptureDeletion(
                        candidate.Clip,
                        storedPlan.DeleteCaptureState,
                        deleteSidecars: false,
                        // This pass has not opened/read the whole media payload.
                        // Ambiguous media must not gain associated metadata.
                        allowUnverifiedAmbiguousMetadataDeletion: false,
                        out _);
                }
                catch (InvalidOperationException)
                {
                    continue;
                }

                // Skips the candidate if the planned media is no longer the snapshot's media, or
                // if any sidecar the new plan expects has disappeared.
                if (!AreSameCaptureMedia(plan.Capture, storedPlan.Capture)
                    || plan.Sidecars.Any(sidecar => !File.Exists(sidecar.FilePath)))
                {
                    continue;
                }

                bool applyOwnedPlan = true;
                try
                {
                    // Prefers the fingerprint recorded in the delete state. Without one, the file
                    // is fingerprinted again now, and a null reading becomes
                    // FileNotFoundException, which the catch below turns into a skip.
                    CaptureFileFingerprint currentFingerprint = plan.DeleteCaptureState is not null
                        ? plan.DeleteCaptureState.Fingerprint
                        : plan.Capture is null
                            ? throw new InvalidOperationException()
                            : ReadCaptureFingerprint(plan.Capture.Path) ?? throw new FileNotFoundException();
                    // Uses the same evidence rule as the snapshot, the later of the creation and
                    // last-write times, so the two values are directly comparable.
                    long currentEvidence = Math.Max(
                        currentFingerprint.CreationTimeUtcTicks,
                        currentFingerprint.LastWriteTimeUtcTicks);
                    // The plan is applied only if both the length and the evidence time still
                    // equal what the snapshot recorded. A rewrite of the same size still changes
                    // the timestamp.
                    applyOwnedPlan = currentFingerprint.Length == candidate.SizeBytes
                        && currentEvidence == candidate.PhysicalTimestampTicks;
                }
                catch (Exception ex) when (ex is FileNotFoundException
                    or DirectoryNotFoundException
                    or IOException
                    or UnauthorizedAccessException
                    or SecurityException)
                {
                    // An I/O or access failure while checking the fingerprint skips this file and
                    // the loop moves on to the next candidate.
                    continue;
                }

                if (applyOwnedPlan)
                    ApplyCaptureDeletionPlan(plan);
                mayChangeStorage = true;
                // Each processed candidate's snapshot size comes off the running total, which the
                // check at the top of the loop compares with the limit.
                ownedBytes -= candidate.SizeBytes;
            }

            // File deletion and quota status must not depend on a later startup
            // or settings action. Keep the status value monotonic within one
            // capture window; the next normal manager pass refreshes it.
            if (mayChangeStorage)
                await MarkLibraryChangedAsync(cancellationToken).ConfigureAwait(false);

            // The estimate is updated only if it still describes this limit and root, compared
            // case-insensitively, and if it has not outlived its lifetime measured from the moment
            // this scan started. A cache replaced by a newer configuration is left alone.
            lock (_cleanupEstimateLock)
            {
                var estimate = _cleanupEstimate;
                if (estimate?.LimitBytes == limitBytes
                    && string.Equals(estimate.Root, root, StringComparison.OrdinalIgnoreCase)
                    && Stopwatch.GetTimestamp() - snapshotStartedAt
                        < estimate.LifetimeTimestamps)
                {
                    // Replaces only the byte count. The folders and timestamps that the other
                    // checks depend on stay as they were.
                    _cleanupEstimate = estimate with
                    {
                        OwnedBytes = ownedBytes
                    };
                }
            }

            return mayChangeStorage;
        }
        catch (Exception ex) when (ex is ArgumentException
            or ArgumentNullException
            or FileNotFoundException
            or DirectoryNotFoundException
            or IOException
            or NotSupportedException
            or PathTooLongException
            or OutOfMemoryException
            or OperationCanceledException
            or UnauthorizedAccessException
            or SecurityException)
        {
            // Any listed failure, cancellation included, is reported as no change and leaves the
            // cached estimate untouched.
            return false;
        }
    }

    /// <summary>
    /// Oldest owned capture first. The newest capture is never offered, and
    /// neither are clips kept by the user or media without a deletion target.
    /// </summary>
    private static IEnumerable<AutomaticCleanupSnapshotItem> AutomaticCleanupCandidates(
        IReadOnlyCollection<AutomaticCleanupSnapshotItem> owned)
    {
        // Picks the newest capture by evidence time, breaking ties by the path that sorts last
        // case-insensitively. With two files at the same tick, "b.mp4" is treated as newest and
        // "a.mp4" stays a candidate.
        var newestCapture = owned
            .OrderByDescending(item => item.PhysicalTimestampTicks)
            .ThenByDescending(item => item.Clip.FilePath, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        // Orders oldest first using the mirror of the newest-capture ordering, so ties are
        // resolved consistently with it.
        foreach (var item in owned
            .OrderBy(item => item.PhysicalTimestampTicks)
            .ThenBy(item => item.Clip.FilePath, StringComparer.OrdinalIgnoreCase))
        {
            // Compares paths rather than object references, so an item with the same path as the
            // newest capture is also excluded.
            if (newestCapture is not null
                && string.Equals(
                    item.Clip.FilePath,
                    newestCapture.Clip.FilePath,
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (item.DeletionTarget is not null && !item.Clip.IsKeptByUser)
                yield return item;
        }
    }

    /// <summary>
    /// Another version's storage pass: it enforces the limit in one folder and reports the owned
    /// bytes it knows of, or unknown. EnforceStorageLimitAsync is the pass the program runs.
    /// </summary>
    private Task<(bool Known, long? OwnedBytes, long? OverageBytes)> EnforceStorageLimitAndMeasureAsync(
        long limitBytes,
        string? clipDirectory,
        CancellationToken cancellationToken = default)
    {
        // A zero or negative limit throws before any work is queued.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limitBytes);

        // Resolve the final video folder immediately so a concurrent config
        // change cannot preview one folder and execute cleanup in another.
        string configuredRoot = clipDirectory ?? acw();
        // The scan runs on the thread pool and receives the caller's token, so a token that is
        // already cancelled prevents the work from starting.
        return Task.Run<(bool Known, long? OwnedBytes, long? OverageBytes)>(async () =>
        {
            // When a fresh, in-limit estimate exists for the current root and limit, the scan is
            // skipped and the cached numbers are reported below.
            if (!CanSkipCleanupScan(limitBytes))
            {
                lock (_cleanupEstimateLock)
                {
                    // These flags are raised under the same lock that AddToCleanupEstimate uses,
                    // so any marker write that starts after this point is recorded.
                    _cleanupScanActive = true;
                    _markerWrittenDuringCleanupScan = false;
                }

                bool changed;
                bool markerWrittenDuringScan;
                try
                {
                    // The timestamp is taken before the scan starts, so the scan's estimate update
                    // measures the estimate's age from the beginning of the scan rather than from
                    // its end.
                    changed = await EnforceStorageLimitScanAsync(
                            GetRoot(configuredRoot),
                            limitBytes,
                            Stopwatch.GetTimestamp(),
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                finally
                {
                    // The flags are reset even when the scan throws. The flag's value is read in
                    // the same locked step so that no marker write falls between the read and the
                    // reset.
                    lock (_cleanupEstimateLock)
                    {
                        _cleanupScanActive = false;
                        markerWrittenDuringScan = _markerWrittenDuringCleanupScan;
                        _markerWrittenDuringCleanupScan = false;
                    }
                }

                // A scan queued behind cleanup/deletion must still refresh when
                // its earlier guard predates a finished mutation.
                if (!changed && markerWrittenDuringScan)
                {
                    lock (_cleanupEstimateLock)
                    {
                        // A later call then has no estimate to skip with and performs a full scan.
                        _cleanupEstimate = null;
                    }
                }
            }

            lock (_cleanupEstimateLock)
            {
                var estimate = _cleanupEstimate;
                // Reports a known status only from a fresh estimate for this limit and root. This
                // covers both a skipped scan and an estimate that a scan has just updated.
                if (estimate is not null
                    && estimate.LimitBytes == limitBytes
                    && string.Equals(
                        estimate.Root,
                        GetRoot(configuredRoot),
                        StringComparison.OrdinalIgnoreCase)
                    && Stopwatch.GetElapsedTime(estimate.ScannedAtTimestamp)
                        < CleanupEstimateLifetime)
                {
                    // The overage is clamped at zero. With 12 GB owned and a 10 GB limit it is 2
                    // GB, and with 8 GB owned it is 0.
                    return (
                        true,
                        estimate.OwnedBytes,
                        Math.Max(0, estimate.OwnedBytes - limitBytes));
                }
                // The truthful no-usage status itself has this bounded
                // lifetime. Expiry becomes Unknown without another scan.
                _cleanupEstimate = null;
                // Stale or mismatched estimates are discarded here rather than rescanned, so the
                // caller sees an unknown status.
                return (false, null, null);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Returns true only when a cached estimate for the current root and this limit is fresh and
    /// already within the limit. If the root cannot be resolved, the scan is never skipped.
    /// </summary>
    private bool CanSkipCleanupScan(long limitBytes)
    {
        string root;
        try
        {
            // Same canonicalisation used by the previewed scan. The cache is
            // path-scoped, so a configured-directory change cannot inherit an
            // estimate from the old folder.
            root = GetRoot();
        }
        catch (Exception ex) when (ex is ArgumentException
            or NotSupportedException
            or PathTooLongException)
        {
            return false;
        }

        lock (_cleanupEstimateLock)
        {
            var estimate = _cleanupEstimate;
            // All conditions must hold. For example, an estimate of 9 GB allows a skip at a 10 GB
            // limit but not after the limit is lowered to 8 GB.
            return estimate is not null
                   && estimate.LimitBytes == limitBytes
                   && string.Equals(estimate.Root, root, StringComparison.OrdinalIgnoreCase)
                   && Stopwatch.GetElapsedTime(estimate.ScannedAtTimestamp)
                       < CleanupEstimateLifetime
                   // A reduced limit can make an otherwise unchanged, unpinned
                   // cache unsafe. Infrastructure decides cleanup eligibility.
                   && estimate.OwnedBytes <= limitBytes;
        }
    }

    /// <summary>
    /// Adds a newly marked capture's byte count to the cached estimate, or drops the estimate when
    /// the capture lies outside the folders the estimate covers. It also records the write for a
    /// scan that is running.
    /// </summary>
    private void AddToCleanupEstimate(string capturePath, long sizeBytes)
    {
        lock (_cleanupEstimateLock)
        {
            // A scan can finish enumeration immediately before this method
            // runs. Its guard is now stale and must not overwrite this bounded
            // cache with a snapshot that does not contain the new marker.
            if (_cleanupScanActive)
                _markerWrittenDuringCleanupScan = true;

            var estimate = _cleanupEstimate;
            // With no estimate there is nothing to adjust. The next storage pass scans from
            // scratch.
            if (estimate is null)
                return;

            // The storage contract is intentionally root-only: nested capture
            // folders are not recognized game folders and are not counted.
            var parent = Path.GetDirectoryName(capturePath);
            // A path without a parent yields an empty folder, which only matches an entry in
            // OwnedFolders.
            string folder = string.IsNullOrEmpty(parent)
                ? string.Empty
                : Path.TrimEndingDirectorySeparator(parent);
            // Accepts the capture only if its folder is the root itself or a folder the estimate
            // already counts as owned. Both comparisons ignore case, matching the rest of the
            // cache.
            if (!string.Equals(
                    folder,
                    Path.TrimEndingDirectorySeparator(estimate.Root),
                    StringComparison.OrdinalIgnoreCase)
                && !estimate.OwnedFolders.Contains(folder))
            {
                // A capture outside the cached library cannot be merged into
                // this bounded status. Conservative refresh is safer than a
                // library-wide scan on every overlay operation.
                _cleanupEstimate = null;
                return;
            }

            // Saturating addition, with negative sizes treated as zero. At OwnedBytes =
            // long.MaxValue - 5, adding 10 yields long.MaxValue instead of wrapping around to a
            // negative value.
            long next = long.MaxValue - estimate.OwnedBytes < sizeBytes
                ? long.MaxValue
                : estimate.OwnedBytes + Math.Max(0, sizeBytes);
            _cleanupEstimate = estimate with
            {
                OwnedBytes = next
            };
        }
    }

    /// <summary>
    /// Reads marker ownership and current file evidence from an isolated
    /// enumerator. Identity can acceptably fall back to media contents; the
    /// optional marker is local, app-private, and never a substitute for byte
    /// identity. Path data is returned only to the infrastructure deleter.
    /// </summary>
    internal Task<IReadOnlyList<AutomaticCleanupSnapshotItem>> GetAutomaticCleanupSnapshotAsync(
        CancellationToken cancellationToken)
        => GetAutomaticCleanupSnapshotAsync(
            acw,
            forgetUnseenMarkers: true,
            cancellationToken);

    /// <summary>
    /// Cleanup deliberately carries the selected root with this snapshot.
    /// Otherwise a directory picker (or another app) could append media to an
    /// existing child after the snapshot/re-check but before the marker scan
    /// reads the configuration again.
    /// </summary>
    private async Task<IReadOnlyList<AutomaticCleanupSnapshotItem>> GetAutomaticCleanupSnapshotAsync(
        Func<string?> configuredRootProvider,
        bool forgetUnseenMarkers,
        CancellationToken cancellationToken)
    {
        // Serialises the snapshot with the metadata and marker writers, which take the same gate.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The root provider is called only after the gate is held, so the root cannot change
            // between reading the configuration and listing the folder.
            string? configuredRoot = configuredRootProvider();
            string root = GetRoot(configuredRoot);

            if (!Directory.Exists(root))
            {
                // A configured custom root that does not exist is checked for readability instead
                // of being created. Only the default root is created on demand.
                if (!string.IsNullOrWhiteSpace(configuredRoot))
                {
                    // A selected folder may appear momentarily before the user
                    // finishes choosing it. Do not recreate a missing custom
                    // root, but do not report an ordinary empty library on a
                    // folder/volume that is inaccessible right now.
                    EnsureDirectoryReadable(root);
                }
                else
                {
                    Directory.CreateDirectory(root);
                }
            }

            EnsureDirectoryReadable(root);
            var snapshot = new List<AutomaticCleanupSnapshotItem>();
            // Holds snapshot indexes of legacy-named unowned items and their folders. Whether each
            // one is owned is decided only after every file has been seen.
            var legacyNameMatches = new List<(int SnapshotIndex, string Folder)>();
            var provenFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // One bounded entry pass. Legacy IDs and owner markers are read
            // from exact snapshot paths, not from a whole-app-data scan.
            var listing = TakeFolderListing(root, cancellationToken);
            // The listing is taken and its uncached records are parsed once. The marker list is
            // read from the metadata directory, and if it is null each marker is looked up by its
            // exact path instead.
            ParseUncachedRecords(listing, cancellationToken);
            var markers = ListMetadataRecords(MetadataDirectory, "*.owner");
            var seenMarkerPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var info in listing.Media)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // The fingerprint taken before the read is compared below with the one taken
                    // after it, to detect a file that changed while it was being read.
                    string canonicalPath = Path.GetFullPath(info.FullName);
                    var fingerprintBeforeRead = ReadCaptureFingerprint(canonicalPath);

                    MediaReading reading = await ReadMediaWithOwnershipAsync(
                            root,
                            canonicalPath,
                            seenMetadataPaths: null,
                            cancellationToken,
                            info,
                            listing)
                        .ConfigureAwait(false);
                    var item = reading.Clip;

                    // A null fingerprint after the read means the file is gone, so it is left out
                    // of the snapshot entirely.
                    var fingerprint = ReadCaptureFingerprint(canonicalPath);
                    if (fingerprint is null)
                        continue; // disappeared while being read

                    string markerPath = GetOwnershipMarkerPath(canonicalPath);
                    seenMarkerPaths.Add(markerPath);
                    var marker = markers is null
                        ? ExistingRecord(markerPath)
                        : FindListed(markers, markerPath);
                    bool hasExactMarker = marker is not null;
                    // An exact marker is verified against the current fingerprint. Without a
                    // marker, ownership is judged from the file evidence and the replay size.
                    bool isOwnedByFlashback = hasExactMarker
                        ? HasVerifiedOwnershipMarker(
                            canonicalPath,
                            fingerprint.Value,
                            markerPath,
                            marker)
                        : IsOwnedByFlashback(
                            canonicalPath,
                            fingerprint.Value,
                            reading.ReplaySizeBytes,
                            hasMarker: false);

                    // Uses the same separator-trimmed folder key that the legacy promotion step
                    // and the provenFolders set compare against.
                    string folder = Path.TrimEndingDirectorySeparator(
                        Path.GetDirectoryName(canonicalPath) ?? root);
                    if (isOwnedByFlashback)
                    {
                        provenFolders.Add(folder);
                    }
                    else if (!hasExactMarker
                        && IsLegacyFlashbackCaptureName(root, canonicalPath))
                    {
                        // An unmarked capture with the legacy name counts as
                        // owned only when its folder holds a proven capture.
                        legacyNameMatches.Add((snapshot.Count, folder));
                    }

                    CaptureDeletionPlanItem? target = null;
                    long evidenceTicks = Math.Max(
                        fingerprint.Value.CreationTimeUtcTicks,
                        fingerprint.Value.LastWriteTimeUtcTicks);
                    // A deletion target is built only when the records were readable and the whole
                    // fingerprint is unchanged across the read. Any change in length or time
                    // leaves the item without a target.
                    if (!reading.RecordsUnreadable && fingerprintBeforeRead is { } beforeRead)
                    {
                        bool unchangedWhileRead = fingerprint.Value == beforeRead;
                        if (unchangedWhileRead)
                        {
                            target = new CaptureDeletionPlanItem(
                                item,
                                canonicalPath,
                                beforeRead,
                                Array.Empty<CaptureDeletionSidecarPlan>(),
                                null);
                        }
                    }

                    // Items without a target are still recorded. If owned, they count toward the
                    // owned bytes in the cleanup scan but are never offered for deletion.
                    snapshot.Add(new AutomaticCleanupSnapshotItem(
                        item,
                        target,
                        evidenceTicks,
                        fingerprint.Value.Length,
                        isOwnedByFlashback));
                }
                catch (Exception ex) when (ex is FileNotFoundException
                    or DirectoryNotFoundException
                    or IOException
                    or InvalidOperationException
                    or UnauthorizedAccessException
                    or SecurityException)
                {
                }
            }

            // Only the public snapshot forgets markers that no media claims. The cleanup scan's
            // view passes false.
            if (forgetUnseenMarkers)
            {
                // Pair deletion is not atomic. The next authoritative scan can
                // forget a marker stranded after media deletion, while keeping
                // metadata so the Capture Program identity stays stable.
                ForgetUnseenOwnershipMarkers(seenMarkerPaths);
            }

            // Legacy-named captures become owned only if some proven capture shares their folder.
            // The proven capture may appear anywhere in the listing, which is why this runs after
            // the loop.
            foreach (var (index, folder) in legacyNameMatches)
            {
                if (provenFolders.Contains(folder))
                {
                    snapshot[index] = snapshot[index] with { IsOwnedByFlashback = true };
                }
            }

            // Strips deletion targets from unowned items, so only owned media can be deleted. The
            // result is ordered newest first with the same tie-break as the candidate selection.
            return snapshot
                .Select(item => item.IsOwnedByFlashback ? item : item with { DeletionTarget = null })
                .OrderByDescending(item => item.PhysicalTimestampTicks)
                .ThenByDescending(item => item.Clip.FilePath, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Sums the values with negatives clamped to zero and stops at long.MaxValue. For example, 5,
    /// -3 and 2 give 7.
    /// </summary>
    private static long SaturatingSum(IEnumerable<long> values)
    {
        long sum = 0;
        foreach (long value in values)
        {
            long bounded = Math.Max(0, value);
            if (long.MaxValue - sum < bounded)
                return long.MaxValue;
            sum += bounded;
        }
        return sum;
    }

    public Task WriteMetadataAsync(ClipItem clip, CancellationToken cancellationToken = default)
    {
        // A null clip root means the currently configured root is resolved inside the gate.
        return WriteMetadataCoreAsync(clip, clipRoot: null, cancellationToken);
    }

    public Task WriteMetadataAsync(ClipItem clip, string clipRoot, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clipRoot);
        return WriteMetadataCoreAsync(clip, clipRoot, cancellationToken);
    }

    private async Task WriteMetadataCoreAsync(ClipItem clip, string? clipRoot, CancellationToken cancellationToken)
    {
        // The metadata record and the ownership marker are written under one gate hold, so a
        // snapshot never sees the record without the marker.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string root = clipRoot is null ? GetRoot() : GetRoot(clipRoot);
            // The clip must lie under the chosen root before anything is written.
            EnsureChildPath(root, clip.FilePath);
            await WriteMetadataFileAsync(clip, cancellationToken).ConfigureAwait(false);
            // Whatever byte count the marker write returns is added to the cached estimate, or the
            // estimate is dropped if the clip's folder is outside it.
            long widgetOwnerMarkerBytes =
                await WriteOwnershipMarkerFileAsync(clip.FilePath, cancellationToken).ConfigureAwait(false);
            // Replay atomically publishes a marked stable capture. Do not
            // re-read the whole clip merely to perfect the next-boot estimate;
            // the write gate prevents a concurrent expansion during this tiny
            // bounded addition. A marker invalidates only if this exact
            // published path is later modified or deleted.
            AddToCleanupEstimate(Path.GetFullPath(clip.FilePath), widgetOwnerMarkerBytes);
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task MarkCapturedByFlashbackAsync(string capturePath, CancellationToken cancellationToken = default)
    {
        return MarkCapturedCoreAsync(capturePath, clipRoot: null, cancellationToken);
    }

    public Task MarkCapturedByFlashbackAsync(
        string capturePath,
        string clipRoot,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clipRoot);
        return MarkCapturedCoreAsync(capturePath, clipRoot, cancellationToken);
    }

    private async Task MarkCapturedCoreAsync(
        string capturePath,
        string? clipRoot,
        CancellationToken cancellationToken)
    {
        // The path is validated before the gate is taken, so a bad argument does not wait for
        // other writers.
        ArgumentException.ThrowIfNullOrWhiteSpace(capturePath);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string root = clipRoot is null ? GetRoot() : GetRoot(clipRoot);
            // The path is canonicalised once, so the root check, the marker and the estimate all
            // use the same string.
            string canonicalPath = Path.GetFullPath(capturePath);
            EnsureChildPath(root, canonicalPath);
            long ownerMarkerBytes =
                await WriteOwnershipMarkerFileAsync(canonicalPath, cancellationToken).ConfigureAwait(false);
            AddToCleanupEstimate(canonicalPath, ownerMarkerBytes);
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task MarkScreenshotCapturedByFlashbackAsync(
        ClipItem screenshot,
        CancellationToken cancellationToken = default)
    {
        return MarkScreenshotCapturedCoreAsync(screenshot, clipRoot: null, cancellationToken);
    }

    public Task MarkScreenshotCapturedByFlashbackAsync(
        ClipItem screenshot,
        string clipRoot,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clipRoot);
        return MarkScreenshotCapturedCoreAsync(screenshot, clipRoot, cancellationToken);
    }

    private async Task MarkScreenshotCapturedCoreAsync(
        ClipItem screenshot,
        string? clipRoot,
        CancellationToken cancellationToken)
    {
        // Both checks run before the gate is taken, so an invalid screenshot never waits or
        // writes.
        ArgumentNullException.ThrowIfNull(screenshot);
        ArgumentException.ThrowIfNullOrWhiteSpace(screenshot.FilePath);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string root = clipRoot is null ? GetRoot() : GetRoot(clipRoot);
            string canonicalPath = Path.GetFullPath(screenshot.FilePath);
            EnsureChildPath(root, canonicalPath);
            // The stored copy always carries the canonical path and the screenshot kind, whatever
            // the caller passed.
            var stored = screenshot with
            {
                FilePath = canonicalPath,
                MediaKind = CaptureMediaKind.Screenshot
            };
            // Persist a non-default game immediately. The metadata is still
            // only ownership evidence, not the authoritative grouping.
            if (HasStoredScreenshotGame(stored, root))
            {
                try
                {
                    // Failures while writing the record are swallowed, so the ownership marker
                    // below is still written.
                    await WriteMetadataFileAsync(stored, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException
                    or UnauthorizedAccessException
                    or SecurityException)
                {
                }
            }
            long ownerMarkerBytes =
                await WriteOwnershipMarkerFileAsync(canonicalPath, cancellationToken).ConfigureAwait(false);
            AddToCleanupEstimate(canonicalPath, ownerMarkerBytes);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns true as soon as the folder might hold media this library does not own. A missing
    /// folder returns false.
    /// </summary>
    public bool FolderHasMediaFromOtherApps(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        string canonicalFolder = Path.GetFullPath(folder);
        if (!Directory.Exists(canonicalFolder))
            return false;

        int entriesInspected = 0;
        try
        {
            foreach (string path in EnumerateClipFolderFiles(
                         canonicalFolder, static (ref FileSystemEntry entry) =>
                             entry.ToFullPath()))
            {
                // Past the inspection cap the answer is conservatively true rather than finishing
                // a very long enumeration.
                if (++entriesInspected > MaximumFolderInspectionEntries)
                    return true;
                // Files that are neither library media nor other media are ignored. Other media
                // alone is enough to return true.
                if (!IsLibraryMediaPath(path) && !IsOtherMediaPath(path))
                    continue;
                if (!IsLibraryMediaPath(path))
                    return true;

                string fullPath = Path.GetFullPath(path);
                // Library media counts as this app's if it has a marker, a metadata record, a
                // legacy capture name, or a stored identity record. Only when all four are absent
                // is the file foreign.
                if (!File.Exists(GetOwnershipMarkerPath(fullPath))
                    && !File.Exists(GetMetadataPath(fullPath))
                    && !IsLegacyFlashbackCaptureName(canonicalFolder, fullPath)
                    && (TryGetCaptureIdentity(fullPath) is not { } identity
                        || !File.Exists(GetIdentityMetadataPath(identity))))
                {
                    return true;
                }
            }
        }
        catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException
            or SecurityException)
        {
            // An unreadable folder is treated as possibly holding foreign media.
            return true;
        }
        return false;
    }

    /// <summary>
    /// Stores a health result only for an .mp4 under the root, and only while the result still
    /// matches the file. Returns false when the extension, the root or the freshness check rules it
    /// out.
    /// </summary>
    public async Task<bool> TryUpdateCaptureHealthAsync(
        string clipPath,
        CaptureHealthCache health,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clipPath);
        ArgumentNullException.ThrowIfNull(health);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string root = GetRoot();
            string fullPath = Path.GetFullPath(clipPath);
            EnsureChildPath(root, fullPath);
            if (!Path.GetExtension(fullPath).Equals(".mp4", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var media = new FileInfo(fullPath);
            // The freshness check runs both before and after the metadata read, so a file that
            // changed during the read is not stamped with stale health.
            if (!health.IsCurrentFor(media))
                return false;

            var item = await ReadMediaAsync(root, fullPath, null, cancellationToken).ConfigureAwait(false);
            media.Refresh();
            if (!health.IsCurrentFor(media))
                return false;

            await WriteMetadataFileAsync(item with { CaptureHealth = health }, cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task<ClipItem> SetTagsAsync(
        ClipItem clip,
        IReadOnlyList<string> tags,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(clip);
        ArgumentNullException.ThrowIfNull(tags);

        // Tags are validated first, and an invalid set throws ArgumentException carrying the
        // validator's message. An empty valid list is stored as null rather than as an empty list.
        var parsed = ClipTags.Validate(tags);
        if (!parsed.IsValid)
            throw new ArgumentException(parsed.Error, nameof(tags));
        IReadOnlyList<string>? normalized = parsed.Tags.Count == 0 ? null : parsed.Tags;
        return UpdateStoredMetadataAsync(
            clip,
            current => current with { Tags = normalized },
            cancellationToken);
    }

    public async Task<CloudCopyInfo?> GetCloudCopyAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        // Returns null for a path that is not library media or no longer exists. Otherwise it
        // returns the cloud copy from the current stored metadata.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string root = GetRoot();
            string fullPath = Path.GetFullPath(path);
            EnsureChildPath(root, fullPath);
            if (!IsLibraryMediaPath(fullPath) || !File.Exists(fullPath))
                return null;

            var item = await ReadMediaAsync(
                root, fullPath, null, cancellationToken).ConfigureAwait(false);
            return item.CloudCopy;
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task<ClipItem> SetCloudCopyAsync(
        ClipItem clip,
        CloudCopyInfo? copy,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(clip);
        // A null copy clears the cloud link. A non-null copy must have a valid shape.
        if (copy is not null && !copy.HasValidShape)
        {
            throw new ArgumentException(
                "A Cloud copy needs the Cloud clip ID, the account ID and the upload time.",
                nameof(copy));
        }

        return UpdateStoredMetadataAsync(
            clip,
            current => current with { CloudCopy = copy },
            cancellationToken);
    }

    /// <summary>
    /// Performs a read-modify-write under the gate. The current metadata is re-read from disk, so
    /// the caller's possibly stale clip supplies only the path.
    /// </summary>
    private async Task<ClipItem> UpdateStoredMetadataAsync(
        ClipItem clip,
        Func<ClipItem, ClipItem> update,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clip.FilePath);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string root = GetRoot();
            string fullPath = Path.GetFullPath(clip.FilePath);
            EnsureChildPath(root, fullPath);
            if (!IsLibraryMediaPath(fullPath))
                throw new InvalidOperationException("Only videos and screenshots in the library can be updated.");
            if (!File.Exists(fullPath))
                throw new FileNotFoundException(
                    "The capture could not be found. Refresh the library and try again.",
                    fullPath);

            var item = await ReadMediaAsync(
                root, fullPath, null, cancellationToken).ConfigureAwait(false);
            var updated = update(item);
            // A screenshot left with no tags, no cloud copy, no user rename and no non-inferred
            // game has its stored metadata deleted rather than rewritten.
            if (updated.IsScreenshot && !HasStoredSocialMetadata(updated)
                && !HasStoredScreenshotGame(updated, root))
            {
                // Removing these social properties must also remove the hidden
                // display fallback, otherwise Unassigned is reintroduced.
                await DeleteStoredMetadataAsync(fullPath, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await WriteMetadataFileAsync(
                    updated, cancellationToken).ConfigureAwait(false);
            }
            return updated;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A user's screenshot organisation is different from Flashback's split
    /// ownership sidecar. A game-only fallback must never make unchanged manual
    /// or third-party media look owned and therefore reclaimable by cleanup.
    /// </summary>
    private static bool HasStoredSocialMetadata(ClipItem clip)
        => clip.HasTags || clip.HasCloudCopy || clip.RenamedByUser;

    /// <summary>
    /// True only for a non-blank game name that differs ordinally from the inferred name. If the
    /// inferred name is "Desktop", a screenshot with GameName "Desktop" does not count and an empty
    /// name never does.
    /// </summary>
    private static bool HasStoredScreenshotGame(ClipItem screenshot, string root)
        => !string.IsNullOrWhiteSpace(screenshot.GameName)
           && !string.Equals(
               screenshot.GameName,
               InferScreenshotGameName(root, screenshot.FilePath),
               StringComparison.Ordinal);

    /// <summary>
    /// Tries the game folder under the root first, then the "game" group of the legacy screenshot
    /// name pattern, trimmed, and otherwise falls back to "Desktop".
    /// </summary>
    internal static string InferScreenshotGameName(string root, string filePath)
    {
        string? inferred = ClipOrganization.GetGameFolderName(root, filePath);
        if (inferred is not null)
            return inferred;

        var match = LegacyScreenshotNamePattern()
            .Match(Path.GetFileNameWithoutExtension(filePath));
        return match.Success && !string.IsNullOrWhiteSpace(match.Groups["game"].Value)
            ? match.Groups["game"].Value.Trim()
            : "Desktop";
    }

    /// <summary>
    /// Keeps only a cloud copy with a valid shape. An invalid copy becomes null.
    /// </summary>
    private static CloudCopyInfo? NormalizeCloudCopy(CloudCopyInfo? copy)
        => copy?.HasValidShape == true ? copy : null;

    /// <summary>
    /// Keeps only the item and drops the unreadable flag, so a missing record and an unreadable one
    /// both appear as null.
    /// </summary>
    private async Task<ClipItem?> ReadStoredMetadataAsync(
        string filePath,
        HashSet<string>? seenMetadataPaths,
        CancellationToken cancellationToken,
        FileInfo? knownInfo = null,
        FolderListing? listing = null)
    {
        return (await ReadStoredRecordsAsync(
            filePath,
            seenMetadataPaths,
            cancellationToken,
            knownInfo,
            listing)
            .ConfigureAwait(false)).Item1;
    }

    /// <summary>
    /// Returns (null, false) when no record exists and (null, true) when a record exists but
    /// neither it nor its identity copy can be read. Otherwise it returns the metadata and repairs
    /// drift between the stored copies.
    /// </summary>
    private async Task<(ClipItem? Item, bool Unreadable)> ReadStoredRecordsAsync(
        string filePath,
        HashSet<string>? seenMetadataPaths,
        CancellationToken cancellationToken,
        FileInfo? knownInfo = null,
        FolderListing? listing = null)
    {
        var location = FindStoredMetadata(filePath, knownInfo, listing);
        if (location is null)
        {
            return (null, false);
        }

        var (metadata, selectedLocation) = await ReadRecordOrItsCopyAsync(
                location,
                seenMetadataPaths,
                listing,
                cancellationToken)
            .ConfigureAwait(false);
        if (metadata is null)
            return (null, true);

        // Repair drift without turning an optional ownership probe into a
        // failed library enumeration.
        try
        {
            // JSON or unsupported-format errors during the repair are ignored, so the metadata
            // read above is still returned.
            await SyncStoredRecordsAsync(
                    selectedLocation!,
                    metadata,
                    filePath,
                    cancellationToken,
                    listing)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException
            or NotSupportedException)
        {
        }
        return (metadata, false);
    }

    /// <summary>
    /// A wrong-folder/matching-ID mirror must not hide a valid identity copy.
    /// The bounded filename scan covers ownership drift cases where both copies
    /// are unencrypted. A locked DPAPI record still makes the state Unreadable.
    /// </summary>
    private async Task<(ClipItem? Item, StoredMetadataLocation? Source)> ReadRecordOrItsCopyAsync(
        StoredMetadataLocation location,
        HashSet<string>? seenMetadataPaths,
        FolderListing? listing,
        CancellationToken cancellationToken)
    {
        // Reads the located record first. Only a path record with a known identity falls back to
        // the identity record.
        var first = await TryReadRecordAsync(location, seenMetadataPaths, cancellationToken)
            .ConfigureAwait(false);
        if (first is not null)
            return (first, location);
        if (location.IsIdentityRecord || location.Identity is not { } identity)
            return (null, null);

        string identityPath = GetIdentityMetadataPath(identity);
        // The identity record is found in the folder listing when one is supplied, or probed on
        // disk otherwise.
        if ((listing is null
                ? ExistingRecord(identityPath)
                : listing.FindIdentityRecord(identityPath)) is not { } identityFile)
            return (null, null);
        var copy = new StoredMetadataLocation(
            identityFile.FullName,
            identityFile,
            identity,
            IsIdentityRecord: true);
        var second = await TryReadRecordAsync(copy, seenMetadataPaths, cancellationToken)
            .ConfigureAwait(false);
        // The source returned is the record that was actually read, so the repair step syncs from
        // that copy.
        return second is null ? (null, null) : (second, copy);
    }
}
