using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text.Json;
using Flashback.Core.Models;
using Flashback.Core.Services;

namespace Flashback.Infrastructure.Persistence;

/// <summary>
/// The library of captures in the clip folder: videos and screenshots, with their metadata
/// records and ownership markers kept in the app's metadata folder.
/// </summary>
public sealed partial class LocalClipLibrary : IClipLibrary, IDisposable
{
    private const string IdentityMetadataFolderName = "Identity";
    private const string OwnershipMarkerExtension = ".owner";
    private const int MaximumMetadataFileBytes = 8 * 1024 * 1024;
    private const int MaximumOwnershipMarkerBytes = 64 * 1024;
    private const int MaximumCachedCaptureIdentities = 4096;
    private const int MaximumFolderInspectionEntries = 10_000;
    private static readonly TimeSpan MetadataCacheSettleTime = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan CleanupEstimateLifetime = TimeSpan.FromMinutes(10);

    /// <summary>The capture types the library lists: replays and screenshots.</summary>
    private static readonly HashSet<string>.AlternateLookup<ReadOnlySpan<char>> SupportedExtensionLookup =
        new HashSet<string>([".mp4", ".png"], StringComparer.OrdinalIgnoreCase)
            .GetAlternateLookup<ReadOnlySpan<char>>();

    /// <summary>Media of other kinds, which mark a folder as shared with other apps.</summary>
    private static readonly HashSet<string> OtherMediaExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mkv", ".mov", ".avi", ".webm", ".wmv", ".flv", ".m4v", ".ts", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"
    };

    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = false };

    private readonly ApplicationPaths acv;
    private readonly Func<string?> acw;
    private readonly string MetadataDirectory;
    private readonly string MetadataDirectoryPrefix;
    private readonly string IdentityDirectoryPrefix;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SemaphoreSlim _storageCleanupGate = new(1, 1);
    private readonly ConcurrentDictionary<string, CachedMetadataFile> _metadataFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, CachedOwnershipMarker> _ownershipMarkers = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, CachedCaptureIdentity> _captureIdentities = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, (long Length, long LastWriteTicks)> _identityMirrors = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConditionalWeakTable<InputOverlayTrack, NormalizedInputOverlay> _normalizedStoredOverlays = new();
    private readonly Dictionary<string, HashSet<AutomaticCleanupProtectionLease>> _automaticCleanupProtections = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _automaticCleanupProtectionLock = new();
    private readonly object _cleanupEstimateLock = new();
    private CleanupEstimate? _cleanupEstimate;
    private bool _cleanupScanActive;
    private bool _markerWrittenDuringCleanupScan;

    /// <param name="paths">The app's folders; metadata lives in its ClipMetadataDirectory.</param>
    /// <param name="clipDirectoryProvider">
    /// The configured capture folder, read on every operation; null or blank means the default.
    /// </param>
    public LocalClipLibrary(ApplicationPaths paths, Func<string?>? clipDirectoryProvider = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        acv = paths;
        acw = clipDirectoryProvider ?? (() => null);
        MetadataDirectory = paths.ClipMetadataDirectory;
        MetadataDirectoryPrefix = Path.TrimEndingDirectorySeparator(MetadataDirectory) + Path.DirectorySeparatorChar;
        IdentityDirectoryPrefix = Path.Combine(MetadataDirectory, IdentityMetadataFolderName) + Path.DirectorySeparatorChar;
    }

    /// <summary>Raised after a capture and its metadata were renamed.</summary>
    public event EventHandler<CaptureRenamedEventArgs>? CaptureRenamed;

    /// <summary>The outcome of the last storage limit pass, or null before the first one.</summary>
    public StorageCleanupSummary? LastStorageCleanup { get; private set; }

    public async Task<IReadOnlyList<ClipItem>> GetClipsAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string? configuredRoot = acw();
            string root = GetRoot(configuredRoot);
            // Like the cleanup snapshot, only the default folder is created on demand; a missing
            // custom folder fails instead of showing an empty library.
            if (!Directory.Exists(root) && string.IsNullOrWhiteSpace(configuredRoot))
                Directory.CreateDirectory(root);
            EnsureDirectoryReadable(root);

            var listing = TakeFolderListing(root, cancellationToken);
            ParseUncachedRecords(listing, cancellationToken);
            var seenMetadataPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var clips = new List<ClipItem>(listing.Media.Count);
            foreach (var info in listing.Media)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var reading = await ReadMediaWithOwnershipAsync(
                            root,
                            info.FullName,
                            seenMetadataPaths,
                            cancellationToken,
                            info,
                            listing)
                        .ConfigureAwait(false);
                    clips.Add(reading.Clip);
                }
                catch (Exception ex) when (ex is FileNotFoundException
                    or DirectoryNotFoundException
                    or IOException
                    or UnauthorizedAccessException
                    or SecurityException)
                {
                    // A capture removed or locked while the folder was read is left out.
                }
            }

            ForgetUnseenMetadataFiles(seenMetadataPaths);
            return clips
                .OrderByDescending(clip => clip.CreatedAt)
                .ThenBy(clip => clip.FilePath, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<ClipItem?> FindAsync(string id, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        var clips = await GetClipsAsync(cancellationToken).ConfigureAwait(false);
        return clips.FirstOrDefault(clip => string.Equals(clip.Id, id, StringComparison.Ordinal));
    }

    public async Task<long> GetTotalSizeAsync(CancellationToken cancellationToken = default)
        => SaturatingSum((await GetClipsAsync(cancellationToken).ConfigureAwait(false)).Select(clip => clip.SizeBytes));

    /// <summary>
    /// Deletes one capture with its metadata. A capture that changed, is locked or is denied
    /// throws (InvalidOperationException, IOException, UnauthorizedAccessException) and stays.
    /// </summary>
    public async Task DeleteAsync(ClipItem clip, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(clip);
        CaptureDeletionOutcome outcome;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var plan = PlanCaptureDeletion(
                clip,
                deleteCaptureState: null,
                deleteSidecars: true,
                allowUnverifiedAmbiguousMetadataDeletion: true,
                out _);
            outcome = ApplyCaptureDeletionPlan(plan);
        }
        finally
        {
            _gate.Release();
        }

        await MarkLibraryChangedAsync(cancellationToken).ConfigureAwait(false);
        ThrowUnlessRemoved(outcome);
    }

    public Task EnforceStorageLimitAsync(long limitBytes, CancellationToken cancellationToken = default)
        => EnforceStorageLimitAsync(limitBytes, string.Empty, cancellationToken);

    /// <summary>
    /// Removes Flashback's own captures, oldest first, until they fit under the limit (0 means
    /// unlimited). The newest capture, tagged or renamed captures, protected captures and the
    /// capture at <paramref name="protectedPath"/> stay. The result is in LastStorageCleanup.
    /// </summary>
    public async Task EnforceStorageLimitAsync(
        long limitBytes,
        string protectedPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(limitBytes);
        if (limitBytes == 0)
            return;

        using var protection = string.IsNullOrWhiteSpace(protectedPath)
            ? null
            : ProtectFromAutomaticCleanup(protectedPath);
        await _storageCleanupGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A fresh estimate that fits means no capture can be due: the last summary stands,
            // with the captures saved since then counted in.
            if (CanSkipCleanupScan(limitBytes) && LastStorageCleanup is { } last && last.LimitBytes == limitBytes)
            {
                lock (_cleanupEstimateLock)
                {
                    if (_cleanupEstimate is { } estimate)
                        LastStorageCleanup = last with { FlashbackBytes = estimate.OwnedBytes, RemovedCount = 0, LimitReached = false };
                }

                return;
            }

            lock (_cleanupEstimateLock)
            {
                _cleanupScanActive = true;
                _markerWrittenDuringCleanupScan = false;
            }

            try
            {
                LastStorageCleanup = await EnforceStorageLimitPassAsync(limitBytes, cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                lock (_cleanupEstimateLock)
                {
                    _cleanupScanActive = false;
                    // A marker written during the pass is missing from its total.
                    if (_markerWrittenDuringCleanupScan)
                        _cleanupEstimate = null;
                    _markerWrittenDuringCleanupScan = false;
                }
            }
        }
        finally
        {
            _storageCleanupGate.Release();
        }
    }

    private async Task<StorageCleanupSummary> EnforceStorageLimitPassAsync(
        long limitBytes,
        CancellationToken cancellationToken)
    {
        string root = GetRoot();
        long startedAt = Stopwatch.GetTimestamp();
        var snapshot = await GetAutomaticCleanupSnapshotAsync(cancellationToken).ConfigureAwait(false);
        var owned = snapshot.Where(item => item.IsOwnedByFlashback).ToArray();
        var others = snapshot.Where(item => !item.IsOwnedByFlashback).ToArray();
        long ownedBytes = SaturatingSum(owned.Select(item => item.SizeBytes));
        var removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in AutomaticCleanupCandidates(owned))
        {
            if (ownedBytes <= limitBytes)
                break;

            cancellationToken.ThrowIfCancellationRequested();
            var outcome = await TryDeleteAutomaticallyAsync(candidate.DeletionTarget!, cancellationToken)
                .ConfigureAwait(false);
            if (outcome is AutomaticCleanupDeletionOutcome.Deleted or AutomaticCleanupDeletionOutcome.AlreadyMissing)
            {
                ownedBytes = Math.Max(0, ownedBytes - candidate.SizeBytes);
                removed.Add(candidate.Clip.FilePath);
            }
        }

        if (removed.Count > 0)
            await MarkLibraryChangedAsync(cancellationToken).ConfigureAwait(false);

        var remaining = owned.Where(item => !removed.Contains(item.Clip.FilePath)).ToArray();
        var kept = remaining.Where(item => item.Clip.IsKeptByUser).ToArray();
        lock (_cleanupEstimateLock)
        {
            _cleanupEstimate = new CleanupEstimate(
                root,
                limitBytes,
                ownedBytes,
                startedAt,
                remaining
                    .Select(item => Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(item.Clip.FilePath) ?? root))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase));
        }

        return new StorageCleanupSummary(
            limitBytes,
            ownedBytes,
            SaturatingSum(others.Select(item => item.SizeBytes)),
            others.Length,
            removed.Count,
            ownedBytes > limitBytes,
            kept.Length,
            SaturatingSum(kept.Select(item => item.SizeBytes)));
    }

    /// <summary>A read-only preview of what a storage limit pass would remove.</summary>
    public Task<StorageCleanupPreview> PreviewStorageLimitAsync(
        long limitBytes,
        string? clipDirectory,
        CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limitBytes);
        // The folder is resolved now, so a later settings change cannot preview another folder.
        return PreviewAutomaticCleanupAsync(clipDirectory ?? acw() ?? string.Empty, limitBytes, cancellationToken);
    }

    /// <summary>
    /// Keeps automatic cleanup away from a capture until the returned lease is disposed; the
    /// lease follows the capture through a rename.
    /// </summary>
    public IDisposable ProtectFromAutomaticCleanup(string capturePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(capturePath);
        string canonicalPath = Path.GetFullPath(capturePath);
        var lease = new AutomaticCleanupProtectionLease(this, canonicalPath);
        lock (_automaticCleanupProtectionLock)
        {
            if (!_automaticCleanupProtections.TryGetValue(canonicalPath, out var leases))
            {
                leases = [];
                _automaticCleanupProtections.Add(canonicalPath, leases);
            }

            leases.Add(lease);
        }

        return lease;
    }

    /// <summary>
    /// Plans the deletion of the given captures for review. Captures that are already gone are
    /// left out, so an empty plan means there is nothing left to delete.
    /// </summary>
    public Task<CaptureDeletionPlan> CreateDeletionPlanAsync(
        IEnumerable<ClipItem> captures,
        CancellationToken cancellationToken = default)
        => CreateDeletionPlanCoreAsync(captures, skipMissing: true, cancellationToken);

    /// <summary>Plans the deletion of one capture; the plan always holds exactly that target.</summary>
    public Task<CaptureDeletionPlan> CreateDeletionPlanAsync(
        ClipItem capture,
        CancellationToken cancellationToken = default)
        => CreateDeletionPlanCoreAsync([capture], skipMissing: false, cancellationToken);

    private async Task<CaptureDeletionPlan> CreateDeletionPlanCoreAsync(
        IEnumerable<ClipItem> captures,
        bool skipMissing,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(captures);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string root = GetRoot();
            var targets = new List<CaptureDeletionPlanItem>();
            var planned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var capture in captures)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var target = PlanCaptureDeletion(
                    capture,
                    deleteCaptureState: null,
                    deleteSidecars: true,
                    allowUnverifiedAmbiguousMetadataDeletion: true,
                    out _);
                if (!planned.Add(target.FilePath)
                    || (skipMissing && target.Fingerprint is null && target.PlanningFailure is null))
                {
                    continue;
                }

                targets.Add(target);
            }

            return new CaptureDeletionPlan(root, targets.ToArray(), RecycleBin?.CanRecycle(root) == true);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Deletes exactly the reviewed targets. A target whose file changed since the plan, or that
    /// could not be planned, stays and is reported in the result.
    /// </summary>
    public async Task<CaptureDeletionBatchResult> DeleteManyAsync(
        CaptureDeletionPlan plan,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        CaptureDeletionOutcome[] outcomes;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!string.Equals(plan.RootPath, GetRoot(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The capture folder changed after the captures were reviewed.");

            outcomes = new CaptureDeletionOutcome[plan.Count];
            for (int index = 0; index < plan.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                outcomes[index] = ApplyCaptureDeletionPlan(plan.Targets[index], plan.MovesToRecycleBin);
            }
        }
        finally
        {
            _gate.Release();
        }

        await MarkLibraryChangedAsync(CancellationToken.None).ConfigureAwait(false);
        return new CaptureDeletionBatchResult(outcomes);
    }

    /// <summary>
    /// Why a new name cannot be used for the capture at <paramref name="path"/>, or null when it
    /// can. With <paramref name="fileExists"/>, a name taken by another file is refused too.
    /// </summary>
    public static string? GetRenameValidationError(string value, string path, Func<string, bool>? fileExists = null)
    {
        string extension = Path.GetExtension(path);
        string name = (value ?? string.Empty).Trim();
        if (!string.IsNullOrEmpty(extension) && name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            name = name[..^extension.Length].TrimEnd();

        if (name.Length == 0)
            return "Enter a name.";
        if (name.Length > ClipNaming.MaximumNameLength)
            return $"Use a name of {ClipNaming.MaximumNameLength} characters or fewer.";
        if (name.Any(ClipNaming.IsInvalidFileNameCharacter))
            return "A name can't contain < > : \" / \\ | ? * or control characters.";
        // Names starting with a dot are hidden from the library, and Windows drops a trailing dot.
        if (name.StartsWith('.') || name.EndsWith('.'))
            return "A name can't start or end with a dot.";
        if (ClipNaming.IsReservedDeviceName(name))
            return "That name is reserved by Windows.";

        if (fileExists is not null && Path.GetDirectoryName(path) is { Length: > 0 } directory)
        {
            string target = Path.Combine(directory, name + extension);
            if (!string.Equals(target, path, StringComparison.OrdinalIgnoreCase) && fileExists(target))
                return $"A capture named \"{name}\" already exists in this folder.";
        }

        return null;
    }

    public void Dispose()
    {
        _gate.Dispose();
        _storageCleanupGate.Dispose();
    }

    private readonly partial record struct RecordFile(string FullName, long Length, DateTime LastWriteTimeUtc);

    private readonly record struct ListedRecord(long Length, DateTime LastWriteTimeUtc);

    private sealed partial record CleanupEstimate
    {
        /// <summary>CleanupEstimateLifetime in Stopwatch ticks.</summary>
        internal long LifetimeTimestamps => (long)(CleanupEstimateLifetime.TotalSeconds * Stopwatch.Frequency);
    }
}
