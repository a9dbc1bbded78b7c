/*
 * Builds a storage report over the clip library: it lists the clip files on disk, totals their
 * sizes, picks the largest and the oldest, and can also find byte-identical duplicates. ScanAsync
 * normalizes the options and joins any running scan that has the same options, so callers running
 * at the same time share one task. That task runs without any caller's cancellation token, and a
 * continuation clears the shared slot when it ends. Duplicates are found in three steps: files of
 * equal nonzero size, then a hash of up to three 64 KiB samples, then a full SHA-256. Both hashes
 * are kept in a bounded cache keyed by path, and a hash is dropped if the file no longer matches
 * its snapshot.
 */
using System.Security.Cryptography;
using System.Text;
using Flashback.Core.Models;
using Flashback.Core.Services;

namespace Flashback.Infrastructure.Persistence;

public sealed class StorageIntelligenceService : IStorageIntelligenceService
{
    /// <summary>
    /// Used when the caller's age is zero or negative; ages above MaximumOldClipAge are clamped
    /// down to 3650 days instead.
    /// </summary>
    private static readonly TimeSpan DefaultOldClipAge = TimeSpan.FromDays(90);
    private static readonly TimeSpan MaximumOldClipAge = TimeSpan.FromDays(3650);
    /// <summary>
    /// Upper clamp for LargestItemCount; Normalize uses 1 as the lower bound.
    /// </summary>
    private const int MaximumLargestItems = 50;
    /// <summary>
    /// When the cache is full, adding a new path evicts whichever key the dictionary enumerates
    /// first, which is not necessarily the oldest entry.
    /// </summary>
    private const int MaximumHashCacheEntries = 512;
    /// <summary>
    /// Size of each sampled window and of the sample stream's buffer.
    /// </summary>
    private const int SampleBytes = 64 * 1024;

    private IClipLibrary _clipLibrary;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Persists across scans and is guarded by locking on the dictionary itself; an entry counts
    /// only while its length and last-write ticks match the file.
    /// </summary>
    private readonly Dictionary<string, CachedFileHashes> _hashCache;
    /// <summary>
    /// Guards _activeScan and _activeScanKey together so that joining, starting and clearing a scan
    /// cannot interleave.
    /// </summary>
    private readonly object _scanSync;
    /// <summary>
    /// The in-flight scan that callers share; null when no scan is running.
    /// </summary>
    private Task<StorageIntelligenceReport>? _activeScan;
    private ScanKey _activeScanKey;

    public StorageIntelligenceService(IClipLibrary clipLibrary, TimeProvider? timeProvider = null)
    {
        _clipLibrary = clipLibrary;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Case-insensitive keys, so paths that differ only in letter case share one entry.
        _hashCache = new Dictionary<string, CachedFileHashes>(StringComparer.OrdinalIgnoreCase);
        _scanSync = new object();
    }

    public Task<StorageIntelligenceReport> ScanAsync(
        StorageIntelligenceOptions? options = null,
        IProgress<StorageScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A token that is already cancelled returns at once, without starting or joining a shared
        // scan.
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<StorageIntelligenceReport>(cancellationToken);
        }

        var effectiveOptions = Normalize(options);
        // The key is built from the normalized options, so for example LargestItemCount 0 and 1
        // both become 1 and can join the same scan.
        var key = new ScanKey(
            effectiveOptions.LargestItemCount,
            effectiveOptions.OldClipAge,
            effectiveOptions.FindExactDuplicates);

        return JoinOrRunScanAsync(key, effectiveOptions, progress, cancellationToken);
    }

    private async Task<StorageIntelligenceReport> JoinOrRunScanAsync(
        ScanKey key,
        StorageIntelligenceOptions options,
        IProgress<StorageScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        Task<StorageIntelligenceReport> scan;

        lock (_scanSync)
        {
            if (_activeScan is not null)
            {
                if (!_activeScanKey.Equals(key))
                {
                    // A caller whose options differ fails at once rather than waiting for the
                    // running scan to finish.
                    throw new InvalidOperationException(
                        "A storage scan with different options is already in progress.");
                }

                scan = _activeScan;
            }
            else
            {
                // Runs with CancellationToken.None because the task is shared, so one caller
                // cancelling must not abort the scan for the others. The task is stored before the
                // lock is released, so the next caller joins it.
                scan = ScanCoreAsync(options, progress, CancellationToken.None);
                _activeScan = scan;
                _activeScanKey = key;
                // Registered after _activeScan is set. If the scan has already finished, the
                // continuation runs synchronously here, and because Monitor locks are reentrant it
                // can still clear the slot.
                ObserveAndClear(scan);
            }
        }

        // WaitAsync lets this caller stop waiting when its own token fires, while the shared scan
        // keeps running for the others.
        return await scan.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private void ObserveAndClear(Task<StorageIntelligenceReport> scan)
    {
        scan.ContinueWith(
            completed =>
            {
                // Reading Exception marks a fault as observed, so a failed scan that no caller
                // awaits does not surface as an unobserved task exception.
                _ = completed.Exception;
                lock (_scanSync)
                {
                    // Clears the slot only if it still holds this task, so a late continuation
                    // cannot clear a newer scan.
                    if (ReferenceEquals(_activeScan, completed))
                    {
                        _activeScan = null;
                    }
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private async Task<StorageIntelligenceReport> ScanCoreAsync(
        StorageIntelligenceOptions effectiveOptions,
        IProgress<StorageScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        // One timestamp serves as the report time and as the base for the old-clip cutoff.
        var scannedAt = _timeProvider.GetUtcNow();
        var clips = await _clipLibrary.GetClipsAsync(cancellationToken).ConfigureAwait(false);
        var unavailable = 0;

        var files = new List<FileSnapshot>(clips.Count);
        // A clip whose resolved path was already seen is skipped and counted neither as a file nor
        // as unavailable.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var scanned = 0;
        foreach (var clip in clips)
        {
            cancellationToken.ThrowIfCancellationRequested();
            scanned++;
            // Progress is reported for every clip, including clips that are then skipped.
            progress?.Report(new StorageScanProgress(StorageScanPhase.Inventory, scanned, clips.Count));

            if (string.IsNullOrWhiteSpace(clip.FilePath))
            {
                unavailable++;
                continue;
            }

            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(clip.FilePath);
            }
            catch (Exception exception)
                when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                unavailable++;
                continue;
            }

            if (!seenPaths.Add(fullPath))
            {
                continue;
            }

            try
            {
                var info = new FileInfo(fullPath);
                if (!info.Exists)
                {
                    unavailable++;
                    continue;
                }

                // LastWriteUtcTicks recorded here is the baseline that IsStable and the hash cache
                // later compare against.
                files.Add(
                    new FileSnapshot(
                        new StorageItemInsight(clip, Math.Max(0, info.Length), info.LastWriteTimeUtc),
                        fullPath,
                        info.LastWriteTimeUtc.Ticks));
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException)
            {
                unavailable++;
            }
        }

        var totalBytes = SaturatingSum(files.Select(static file => file.Item.SizeBytes));
        // Files of equal size are ordered newest CreatedAt first before the list is cut to
        // LargestItemCount.
        var largest = files
            .OrderByDescending(static file => file.Item.SizeBytes)
            .ThenByDescending(static file => file.Item.Clip.CreatedAt)
            .Take(effectiveOptions.LargestItemCount)
            .Select(static file => file.Item)
            .ToArray();
        // Subtracting the age from a time within that span of MinValue would throw, so in that
        // case the cutoff becomes MinValue.
        var oldCutoff = scannedAt < DateTimeOffset.MinValue + effectiveOptions.OldClipAge
            ? DateTimeOffset.MinValue
            : scannedAt - effectiveOptions.OldClipAge;
        // Oldest first by effective creation time; equal times put the larger file first.
        var oldItems = files
            .Where(file => GetEffectiveCreatedAt(file.Item, scannedAt) <= oldCutoff)
            .OrderBy(file => GetEffectiveCreatedAt(file.Item, scannedAt))
            .ThenByDescending(static file => file.Item.SizeBytes)
            .Select(static file => file.Item)
            .ToArray();

        IReadOnlyList<StorageDuplicateGroup> duplicateGroups = Array.Empty<StorageDuplicateGroup>();
        if (effectiveOptions.FindExactDuplicates)
        {
            var duplicateScan = await FindExactDuplicatesAsync(files, progress, cancellationToken).ConfigureAwait(false);
            duplicateGroups = duplicateScan.Groups;
            unavailable += duplicateScan.UnavailableFiles;
        }

        // Totals the reclaimable bytes over all groups; the value stays at zero when the duplicate
        // search is off.
        var reclaimable = SaturatingSum(duplicateGroups.Select(static group => group.EstimatedReclaimableBytes));
        return new StorageIntelligenceReport(
            scannedAt,
            files.Count,
            unavailable,
            totalBytes,
            largest,
            oldItems,
            duplicateGroups,
            reclaimable);
    }

    private async Task<DuplicateScanResult> FindExactDuplicatesAsync(
        IReadOnlyList<FileSnapshot> files,
        IProgress<StorageScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        var groups = new List<StorageDuplicateGroup>();
        var unavailable = 0;
        // Zero-byte files are excluded, and only sizes shared by at least two files remain. For
        // example, sizes 10, 10 and 20 give one bucket of two, so candidateTotal is 2.
        var sizeBuckets = files
            .Where(static file => file.Item.SizeBytes > 0)
            .GroupBy(static file => file.Item.SizeBytes)
            .Where(static group => group.Count() > 1)
            .ToArray();
        var candidateTotal = sizeBuckets.Sum(static group => group.Count());
        var sampled = 0;
        var matchedSets = new List<List<FileSnapshot>>();

        foreach (var bucket in sizeBuckets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Sample hashes are compared only within one size bucket.
            var samples = new Dictionary<string, List<FileSnapshot>>(StringComparer.Ordinal);
            foreach (var candidate in bucket)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var sample = await TryGetSampleHashAsync(candidate, cancellationToken).ConfigureAwait(false);
                sampled++;
                progress?.Report(
                    new StorageScanProgress(StorageScanPhase.DuplicateSamples, sampled, candidateTotal));
                if (sample is null)
                {
                    unavailable++;
                    continue;
                }

                if (!samples.TryGetValue(sample, out var matched))
                {
                    matched = [];
                    samples.Add(sample, matched);
                }

                matched.Add(candidate);
            }

            // Only sample collisions with more than one member go on to full hashing.
            matchedSets.AddRange(samples.Values.Where(static items => items.Count > 1));
        }

        var hashTotal = matchedSets.Sum(static set => set.Count);
        var hashed = 0;
        foreach (var set in matchedSets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var byHash = new Dictionary<string, List<FileSnapshot>>(StringComparer.Ordinal);
            foreach (var candidate in set)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var exactHash = await TryGetFullHashAsync(candidate, cancellationToken).ConfigureAwait(false);
                hashed++;
                progress?.Report(new StorageScanProgress(StorageScanPhase.DuplicateHashes, hashed, hashTotal));
                if (exactHash is null)
                {
                    unavailable++;
                    continue;
                }

                if (!byHash.TryGetValue(exactHash, out var matched))
                {
                    matched = [];
                    byHash.Add(exactHash, matched);
                }

                matched.Add(candidate);
            }

            foreach (var matching in byHash.Values.Where(static items => items.Count > 1))
            {
                // Files are checked again after hashing. Any file that changed is counted as
                // unavailable and dropped, and a group needs at least two files left.
                var stableMatching = matching.Where(IsStable).ToArray();
                unavailable += matching.Count - stableMatching.Length;
                if (stableMatching.Length <= 1)
                {
                    continue;
                }

                AddDuplicateGroup(groups, stableMatching.Select(static snapshot => snapshot.Item));
            }
        }

        // Groups with the most reclaimable bytes come first; ties are ordered by the first item's
        // display name.
        var sortedGroups = groups
            .OrderByDescending(static group => group.EstimatedReclaimableBytes)
            .ThenBy(static group => group.Items[0].Clip.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new DuplicateScanResult(sortedGroups, unavailable);
    }

    private static void AddDuplicateGroup(List<StorageDuplicateGroup> groups, IEnumerable<StorageItemInsight> matching)
    {
        // Newest clip first; equal creation times fall back to file path order.
        var exact = matching
            .OrderByDescending(static item => item.Clip.CreatedAt)
            .ThenBy(static item => item.Clip.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Every item shares one size because they came from one size bucket. For example, three
        // 100-byte copies give 100 × 2 = 200 reclaimable bytes.
        var reclaimable = SaturatingMultiply(exact[0].SizeBytes, exact.Length - 1);
        groups.Add(new StorageDuplicateGroup(exact, reclaimable, "Byte-for-byte identical"));
    }

    private async Task<string?> TryGetSampleHashAsync(FileSnapshot snapshot, CancellationToken cancellationToken)
    {
        // A cache hit needs matching length and ticks and a file that is still stable.
        if (TryGetCachedHashes(snapshot, out var cached))
        {
            return cached.SampleHash;
        }

        var sampleHash = await TryHashSampleAsync(snapshot, cancellationToken).ConfigureAwait(false);
        if (sampleHash is not null)
        {
            // Stores only the sample hash, with a null full hash, and replaces any entry already
            // held for the path.
            RememberHashes(snapshot, new CachedFileHashes(snapshot.Item.SizeBytes, snapshot.LastWriteUtcTicks, sampleHash, null));
        }

        return sampleHash;
    }

    private async Task<string?> TryGetFullHashAsync(FileSnapshot snapshot, CancellationToken cancellationToken)
    {
        if (TryGetCachedHashes(snapshot, out var cached) && cached.FullHash is not null)
        {
            return cached.FullHash;
        }

        var hash = await TryHashFullFileAsync(snapshot, cancellationToken).ConfigureAwait(false);
        if (hash is not null)
        {
            // CachedFileHashes needs a sample hash, so the full hash is cached only together with
            // one. If the sample cannot be read, the full hash is returned but not cached.
            var sampleHash = TryGetCachedHashes(snapshot, out cached)
                ? cached.SampleHash
                : await TryHashSampleAsync(snapshot, cancellationToken).ConfigureAwait(false);
            if (sampleHash is not null)
            {
                RememberHashes(snapshot, new CachedFileHashes(snapshot.Item.SizeBytes, snapshot.LastWriteUtcTicks, sampleHash, hash));
            }
        }

        return hash;
    }

    private static async Task<string?> TryHashSampleAsync(FileSnapshot snapshot, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = new FileStream(
                snapshot.FullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete,
                bufferSize: SampleBytes,
                FileOptions.Asynchronous | FileOptions.RandomAccess);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Prefixing the size means files of different sizes never produce the same sample
            // hash.
            hash.AppendData(BitConverter.GetBytes(snapshot.Item.SizeBytes));

            // Windows at the start, middle and end. For 102400 bytes the offsets are 0, 18432 and
            // 36864, and the windows overlap. For files of 64 KiB or less all three are 0, so
            // Distinct leaves one read of the whole file.
            var offsets = new[]
            {
                0L,
                Math.Max(0L, (snapshot.Item.SizeBytes - SampleBytes) / 2L),
                Math.Max(0L, snapshot.Item.SizeBytes - SampleBytes),
            }.Distinct().Order().ToArray();
            var buffer = GC.AllocateUninitializedArray<byte>(SampleBytes);
            foreach (var offset in offsets)
            {
                stream.Seek(offset, SeekOrigin.Begin);
                // The last window is shortened so that no read goes past the snapshot's length.
                var remaining = (int)Math.Min(SampleBytes, snapshot.Item.SizeBytes - offset);
                while (remaining > 0)
                {
                    var read = await stream.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, remaining)), cancellationToken)
                        .ConfigureAwait(false);
                    if (read == 0)
                    {
                        return null; // Size or identity changed while sampling.
                    }

                    hash.AppendData(buffer, 0, read);
                    remaining -= read;
                }
            }

            // Checked after reading, so a file that changed during hashing yields null rather than
            // a mixed hash.
            return IsStable(snapshot) ? Convert.ToHexString(hash.GetHashAndReset()) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static async Task<string?> TryHashFullFileAsync(FileSnapshot snapshot, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = new FileStream(
                snapshot.FullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete,
                bufferSize: 128 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            // Same check as the sample hash: if the file changed while it was read, the hash is
            // discarded.
            return IsStable(snapshot) ? Convert.ToHexString(hash) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private bool TryGetCachedHashes(FileSnapshot snapshot, out CachedFileHashes cached)
    {
        lock (_hashCache)
        {
            if (_hashCache.TryGetValue(snapshot.FullPath, out cached)
                && cached.Length == snapshot.Item.SizeBytes
                && cached.LastWriteUtcTicks == snapshot.LastWriteUtcTicks
                && IsStable(snapshot))
            {
                return true;
            }

            // Any miss, including a stale entry, removes the path so that outdated hashes are not
            // kept.
            _hashCache.Remove(snapshot.FullPath);
            cached = default!;
            return false;
        }
    }

    private void RememberHashes(FileSnapshot snapshot, CachedFileHashes hashes)
    {
        lock (_hashCache)
        {
            if (_hashCache.Count >= MaximumHashCacheEntries && !_hashCache.ContainsKey(snapshot.FullPath))
            {
                // Evicts only when a new path would push the count past the cap; updating an
                // existing path never evicts.
                _hashCache.Remove(_hashCache.Keys.First());
            }

            _hashCache[snapshot.FullPath] = hashes;
        }
    }

    internal static bool IsStable(FileSnapshot snapshot)
    {
        try
        {
            var info = new FileInfo(snapshot.FullPath);
            info.Refresh();
            // Stable means the file still exists with the length and last-write ticks recorded in
            // the snapshot. I/O or access errors count as unstable.
            return info.Exists
                && info.Length == snapshot.Item.SizeBytes
                && info.LastWriteTimeUtc.Ticks == snapshot.LastWriteUtcTicks;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static StorageIntelligenceOptions Normalize(StorageIntelligenceOptions? options)
    {
        // Null options become the defaults, which are then clamped like any others.
        options ??= new StorageIntelligenceOptions();
        return options with
        {
            LargestItemCount = Math.Clamp(options.LargestItemCount, 1, MaximumLargestItems),
            OldClipAge = options.OldClipAge <= TimeSpan.Zero
                ? DefaultOldClipAge
                : options.OldClipAge > MaximumOldClipAge
                    ? MaximumOldClipAge
                    : options.OldClipAge,
        };
    }

    private static DateTimeOffset GetEffectiveCreatedAt(StorageItemInsight item, DateTimeOffset scannedAt)
    {
        var createdAt = item.Clip.CreatedAt;
        // CreatedAt is used unless it is default or more than one day after the scan, in which
        // case the file's last write time is used. For example, if the scan runs at noon, a
        // CreatedAt of 06:00 the next day is still used.
        return createdAt != default && (createdAt <= scannedAt || createdAt - scannedAt <= TimeSpan.FromDays(1))
            ? createdAt
            : item.LastWriteTime;
    }

    private static long SaturatingSum(IEnumerable<long> values)
    {
        var total = 0L;
        foreach (var value in values)
        {
            // Negative values count as zero.
            var bounded = Math.Max(0L, value);
            // Checked before adding so the total stops at long.MaxValue instead of wrapping.
            if (long.MaxValue - total < bounded)
            {
                return long.MaxValue;
            }

            total += bounded;
        }

        return total;
    }

    private static long SaturatingMultiply(long value, long multiplier)
    {
        // A nonpositive size or count gives zero, which also covers a single-item group with
        // multiplier 0.
        if (value <= 0 || multiplier <= 0)
        {
            return 0;
        }

        // Dividing first detects overflow without multiplying.
        return value <= long.MaxValue / multiplier ? value * multiplier : long.MaxValue;
    }

    /// <summary>
    /// Ties a clip's size to its resolved path and the write time seen during the inventory.
    /// </summary>
    internal sealed record FileSnapshot(StorageItemInsight Item, string FullPath, long LastWriteUtcTicks);
    private sealed record CachedFileHashes(long Length, long LastWriteUtcTicks, string SampleHash, string? FullHash);
    private sealed record DuplicateScanResult(IReadOnlyList<StorageDuplicateGroup> Groups, int UnavailableFiles);
    /// <summary>
    /// Value equality of this record struct is what JoinOrRunScanAsync compares to decide whether a
    /// caller may join the running scan.
    /// </summary>
    private readonly record struct ScanKey(int LargestItemCount, TimeSpan OldClipAge, bool FindExactDuplicates);
}
