/*
 * Manages the JSON records kept beside capture files, and guards automatic cleanup of those
 * captures. Each record is stored twice: once under a name derived from the capture path, and once
 * under a Windows file identity built from volume serial, file index and creation ticks, so
 * metadata can follow a capture that was renamed or moved. Lookups try the path record first and
 * then the identity record. Reads and writes mirror one record into the other, using in-memory
 * identity and mirror caches that are cleared wholesale when they reach a size cap. Records are
 * written to a unique temporary file and then moved over the target. Automatic deletion runs under
 * `_gate` and rechecks tags, user renames and per-path protection leases, which are kept in a
 * dictionary guarded by a lock.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Text.Json;
using System.Text.RegularExpressions;
using Flashback.Core.Models;
using Flashback.Core.Services;

namespace Flashback.Infrastructure.Persistence;

public sealed partial class LocalClipLibrary : IClipLibrary, IDisposable
{
    internal string TryRecoverRenameStandIn(string standInPath, DateTime cutoffUtc)
    {
	try
	{
	    FileInfo standIn = new(standInPath);
	    if (!standIn.Exists
		|| (standIn.Attributes & FileAttributes.ReparsePoint) != 0
		|| standIn.LastWriteTimeUtc > cutoffUtc)
	    {
		return null;
	    }

	    string directory = standIn.DirectoryName;
	    string extension = standIn.Extension;
	    string recordedPath = GetRecordedPathForStandIn(standInPath, directory, extension);
	    if (recordedPath is null)
	    {
		string displayStem = string.Create(
		    CultureInfo.InvariantCulture,
		    $"Recovered capture {standIn.LastWriteTime:yyyy-MM-dd HH-mm-ss}");
		recordedPath = Path.Combine(directory, displayStem + extension);
		for (int suffix = 2;
		     File.Exists(recordedPath) || Directory.Exists(recordedPath);
		     suffix++)
		{
		    // Collisions try " (2)", " (3)" and so on; once the base name and " (2)" through "
		    // (9999)" all exist, recovery gives up rather than looping.
		    if (suffix > 9999)
		    {
			return null;
		    }
		    recordedPath = Path.Combine(directory, $"{displayStem} ({suffix}){extension}");
		}
	    }
	    // `File.Move` without overwrite throws `IOException` if the destination appeared after the
	    // existence check, and the catch below turns that into null.
	    File.Move(standInPath, recordedPath);
	    return recordedPath;
	}
	catch (Exception exception) when (exception is IOException
					    or UnauthorizedAccessException
					    or System.Security.SecurityException
					    or ArgumentException
					    or NotSupportedException)
	{
	    // File system, permission and malformed-path errors all mean "not recovered", never an
	    // exception to the caller.
	    return null;
	}
    }

    [GeneratedRegex(@"^\.flashback-rename-[0-9a-f]{32}\.(?:mp4|png)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex RenameStandInFileNamePattern();

    /// <summary>
    /// Accepts ids of exactly 8 digits, 6 digits, 3 digits and 32 lowercase hex digits, joined by
    /// hyphens.
    /// </summary>
    [GeneratedRegex("^[0-9]{8}-[0-9]{6}-[0-9]{3}-[0-9a-f]{32}$", RegexOptions.CultureInvariant)]
    private static partial Regex ReplayCaptureIdPattern();

    /// <summary>
    /// The lazy game group takes everything before " screenshot ", followed by a "dddd-dd-dd
    /// dd-dd-dd" stamp and an optional " (n)" with n of up to four digits.
    /// </summary>
    [GeneratedRegex("^(?<game>.+?) screenshot [0-9]{4}-[0-9]{2}-[0-9]{2} [0-9]{2}-[0-9]{2}-[0-9]{2}(?: \\([0-9]{1,4}\\))?$", RegexOptions.CultureInvariant)]
    private static partial Regex LegacyScreenshotNamePattern();

    /// <summary>
    /// After the same stamp and optional " (n)", up to four " - Trimmed" or " - Discord N MB"
    /// suffixes may follow, each with its own optional " (n)", then an optional " -
    /// dddddddd-dddddd" tail.
    /// </summary>
    [GeneratedRegex("^(?<game>.+?) [0-9]{4}-[0-9]{2}-[0-9]{2} [0-9]{2}-[0-9]{2}-[0-9]{2}(?: \\([0-9]{1,4}\\))?(?: - (?:Trimmed|Discord [0-9]{1,3} MB)(?: \\([0-9]{1,4}\\))?){0,4}(?: - [0-9]{8}-[0-9]{6})?$", RegexOptions.CultureInvariant)]
    private static partial Regex LegacyVideoNamePattern();

    /// <summary>
    /// Matches hidden working files keyed by 32 hex digits: partial or mp4 outputs (optionally
    /// "share-" and an arbitrary leading segment), system or microphone partial tracks, and crop
    /// .tmp files.
    /// </summary>
    [GeneratedRegex(@"^\.(?:(?:.+\.)?flashback-(?:share-)?[0-9a-f]{32}\.(?:partial|mp4)|flashback-[0-9a-f]{32}\.(?:system|microphone)\.partial|flashback-crop-[0-9a-f]{32}\.tmp)$", RegexOptions.CultureInvariant)]
    private static partial Regex AbandonedWorkingFileNamePattern();

    /// <summary>
    /// The local value is returned only when it denotes the same UTC instant as the input;
    /// otherwise the input is kept unchanged.
    /// </summary>
    internal static DateTimeOffset ToLocalCaptureTime(DateTimeOffset value)
    {
        DateTimeOffset local = value.ToLocalTime();
        return local.UtcTicks == value.UtcTicks ? local : value;
    }

    /// <summary>
    /// Legacy metadata counts only if its id, path and name are filled in, the path is fully
    /// qualified, `CreatedAt` is set, duration and size are non-negative, and the kind is `Video`.
    /// </summary>
    internal static bool IsVerifiedLegacyMetadataForCapture(ClipItem metadata, string capturePath)
    {
	ArgumentNullException.ThrowIfNull(metadata);
	ArgumentException.ThrowIfNullOrWhiteSpace(capturePath);
	if (string.IsNullOrWhiteSpace(metadata.Id)
	    || string.IsNullOrWhiteSpace(metadata.FilePath)
	    || string.IsNullOrWhiteSpace(metadata.DisplayName)
	    || !Path.IsPathFullyQualified(metadata.FilePath)
	    || metadata.CreatedAt == default
	    || metadata.Duration < TimeSpan.Zero
	    || metadata.SizeBytes < 0
	    || metadata.MediaKind != CaptureMediaKind.Video)
	{
	    return false;
	}

	try
	{
	    // Both paths are compared after full-path resolution and ignoring case, so
	    // "C:\Clips\a.mp4" matches "c:\clips\.\A.MP4".
	    return string.Equals(
		Path.GetFullPath(metadata.FilePath),
		Path.GetFullPath(capturePath),
		StringComparison.OrdinalIgnoreCase);
	}
	catch (Exception exception) when (exception is ArgumentException
					    or NotSupportedException
					    or PathTooLongException)
	{
	    // A path that cannot be resolved is treated as a mismatch rather than an error.
	    return false;
	}
    }

    private string GetRoot()
    {
        return GetRoot(acw());
    }

    /// <summary>
    /// A blank configured root falls back to the default clip directory; either way the result is a
    /// fully resolved path.
    /// </summary>
    private string GetRoot(string configuredRoot)
    {
        return Path.GetFullPath(string.IsNullOrWhiteSpace(configuredRoot) ? acv.DefaultClipDirectory : configuredRoot);
    }

    /// <summary>
    /// Reads at most one entry: with `IgnoreInaccessible` off, an unreadable root throws here,
    /// while an empty root passes without listing anything.
    /// </summary>
    private static void EnsureDirectoryReadable(string root)
    {
        foreach (string _ in Directory.EnumerateFileSystemEntries(root, "*", new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = false,
            ReturnSpecialDirectories = false
        }))
        {
            break;
        }
    }

    private string GetMetadataPath(string clipPath)
    {
        return GetCaptureStorePath(MetadataDirectoryPrefix, clipPath, ".json");
    }

    private string GetIdentityMetadataPath(string identity)
    {
	// Identity records are named by `IdentityDirectoryPrefix` plus the identity plus ".json".
	return IdentityDirectoryPrefix + identity + ".json";
    }

    /// <summary>
    /// Builds an uppercase hex identity: volume serial padded to at least 8 digits, file index and
    /// creation ticks to 16, joined by hyphens; a zero index or serial, or non-positive ticks,
    /// yields null.
    /// </summary>
    internal static string FormatCaptureIdentity(CaptureFileFingerprint fingerprint)
    {
	return fingerprint.FileIndex is not 0
	    && fingerprint.VolumeSerialNumber is not 0
	    && fingerprint.CreationTimeUtcTicks > 0
	    ? string.Create(
		CultureInfo.InvariantCulture,
		$"{fingerprint.VolumeSerialNumber:X8}-{fingerprint.FileIndex:X16}-{fingerprint.CreationTimeUtcTicks:X16}")
	    : null;
    }

    /// <summary>
    /// Windows only. Results are cached per canonical path and reused while length, last-write and
    /// creation ticks are unchanged, and null identities are cached too.
    /// </summary>
    private string TryGetCaptureIdentity(string capturePath, FileInfo knownInfo = null)
    {
	if (!OperatingSystem.IsWindows())
	{
	    return null;
	}

	try
	{
	    string canonicalPath = Path.GetFullPath(capturePath);
	    FileInfo file = knownInfo ?? new FileInfo(canonicalPath);
	    if (!file.Exists)
	    {
		return null;
	    }

	    long length = file.Length;
	    long lastWriteTicks = file.LastWriteTimeUtc.Ticks;
	    long creationTicks = file.CreationTimeUtc.Ticks;
	    if (_captureIdentities.TryGetValue(canonicalPath, out CachedCaptureIdentity cached)
		&& cached.Length == length
		&& cached.LastWriteTicks == lastWriteTicks
		&& cached.CreationTicks == creationTicks)
	    {
		return cached.Identity;
	    }

	    // At the cap the whole cache is dropped rather than evicting single entries.
	    if (_captureIdentities.Count >= MaximumCachedCaptureIdentities)
	    {
		_captureIdentities.Clear();
	    }

	    string identity = null;
	    // A fingerprint that `FormatCaptureIdentity` rejects still stores a null identity, so that
	    // file is not fingerprinted again until its times or length change.
	    if (ReadCaptureFingerprint(canonicalPath, useBackupSemantics: true) is { } fingerprint)
	    {
		identity = FormatCaptureIdentity(fingerprint);
	    }

	    _captureIdentities[canonicalPath] = new CachedCaptureIdentity(
		length,
		lastWriteTicks,
		creationTicks,
		identity);
	    return identity;
	}
	catch (Exception exception) when (exception is IOException
					    or UnauthorizedAccessException
					    or System.Security.SecurityException
					    or ArgumentException
					    or NotSupportedException
					    or InvalidOperationException)
	{
	    return null;
	}
    }

    /// <summary>
    /// The path record wins when present, but the identity is still computed so callers can mirror
    /// it. Otherwise the identity record is used and flagged. `listing` lets callers look up a
    /// prefetched folder listing instead of probing disk per file.
    /// </summary>
    private StoredMetadataLocation FindStoredMetadata(
	string capturePath,
	FileInfo knownInfo = null,
	FolderListing listing = null)
    {
	string pathMetadata = GetMetadataPath(capturePath);
	if ((listing is null ? ExistingRecord(pathMetadata) : listing.FindPathRecord(pathMetadata)) is { } pathRecord)
	{
	    return new StoredMetadataLocation(
		pathRecord.FullName,
		pathRecord,
		TryGetCaptureIdentity(capturePath, knownInfo),
		false);
	}

	string identity = TryGetCaptureIdentity(capturePath, knownInfo);
	if (identity is null)
	{
	    return null;
	}

	string identityMetadata = GetIdentityMetadataPath(identity);
	return (listing is null ? ExistingRecord(identityMetadata) : listing.FindIdentityRecord(identityMetadata)) is { } identityRecord
	    ? new StoredMetadataLocation(identityRecord.FullName, identityRecord, identity, true)
	    : null;
    }

    private static FileInfo ExistingFile(string path)
    {
        FileInfo file = new(path);
        return file.Exists ? file : null;
    }

    private static RecordFile? ExistingRecord(string path)
    {
	return ExistingFile(path) is { } file ? ToRecordFile(file) : null;
    }

    private static RecordFile ToRecordFile(FileInfo file)
    {
	return new RecordFile(file.FullName, file.Length, file.LastWriteTimeUtc);
    }

    /// <summary>
    /// For a record found by identity, the capture has moved: the path record is rewritten at the
    /// new path and the old path record is removed. Otherwise the path record is mirrored into the
    /// identity record.
    /// </summary>
    private async Task SyncStoredRecordsAsync(
	StoredMetadataLocation location,
	ClipItem metadata,
	string capturePath,
	CancellationToken cancellationToken,
	FolderListing listing = null)
    {
	try
	{
	    if (location.IsIdentityRecord)
	    {
		await WriteMetadataRecordAsync(GetMetadataPath(capturePath), metadata, cancellationToken)
		    .ConfigureAwait(false);
		await ForgetMovedPathRecordAsync(metadata, capturePath).ConfigureAwait(false);
		return;
	    }

	    string identity = location.Identity;
	    if (identity is null)
	    {
		return;
	    }

	    string identityPath = GetIdentityMetadataPath(identity);
	    (long, long) source = (location.Info.Length, location.Info.LastWriteTimeUtc.Ticks);
	    // A cached (length, last-write ticks) pair equal to the current path record means this
	    // mirror is already up to date.
	    if (_identityMirrors.TryGetValue(identityPath, out (long Length, long LastWriteTicks) cached)
		&& cached == source)
	    {
		return;
	    }

	    RecordFile? existingIdentity = listing is null
		? ExistingRecord(identityPath)
		: listing.FindIdentityRecord(identityPath);
	    // The identity record is written only when missing or older than the path record; for
	    // example, a path record edited after the last mirror gets copied over.
	    if (existingIdentity is not { LastWriteTimeUtc: var identityWrite } || identityWrite < location.Info.LastWriteTimeUtc)
	    {
		await WriteMetadataRecordAsync(identityPath, metadata, cancellationToken).ConfigureAwait(false);
	    }

	    if (_identityMirrors.Count >= MaximumCachedCaptureIdentities)
	    {
		_identityMirrors.Clear();
	    }

	    _identityMirrors[identityPath] = source;
	}
	catch (Exception exception) when (exception is IOException
					    or UnauthorizedAccessException
					    or System.Security.SecurityException)
	{
	    // A stale mirror is only a real-capture recovery aid; never interrupt normal library operations.
	}
    }

    /// <summary>
    /// Removes the path record left at a capture's old location, but only when the recorded path is
    /// fully qualified, differs from the current path and no file exists there any more.
    /// </summary>
    private async Task ForgetMovedPathRecordAsync(ClipItem metadata, string capturePath)
    {
	if (string.IsNullOrWhiteSpace(metadata.FilePath) || !Path.IsPathFullyQualified(metadata.FilePath))
	{
	    return;
	}

	try
	{
	    string originalPath = Path.GetFullPath(metadata.FilePath);
	    if (string.Equals(originalPath, Path.GetFullPath(capturePath), StringComparison.OrdinalIgnoreCase)
		|| File.Exists(originalPath))
	    {
		return;
	    }

	    string originalMetadata = GetMetadataPath(originalPath);
	    // The cache entry goes first so no later read can use the record being deleted;
	    // `CancellationToken.None` keeps the caller's token from stopping this cleanup.
	    _metadataFiles.TryRemove(originalMetadata, out _);
	    await TryDeleteSidecarAsync(originalMetadata, CancellationToken.None).ConfigureAwait(false);
	}
	catch (Exception exception) when (exception is ArgumentException
					    or NotSupportedException
					    or PathTooLongException)
	{
	    // A malformed stale path cannot be correlated with the selected file on disk.
	}
    }

    private static string GetLegacyMetadataPath(string clipPath)
    {
        // Legacy records sit directly beside the capture: "clip.mp4" becomes "clip.mp4.json".
        return clipPath + ".json";
    }

    /// <summary>
    /// Throws `ArgumentException` for invalid names, then trims and strips a trailing extension
    /// ignoring case: " Match.MP4 " with ".mp4" gives "Match".
    /// </summary>
    private static string NormalizeDisplayName(string displayName, string extension)
    {
        string validationError = GetRenameValidationError(displayName, extension);
        if (validationError is not null)
        {
            throw new ArgumentException(validationError, nameof(displayName));
        }

        string normalized = displayName.Trim();
        if (!string.IsNullOrEmpty(extension) && normalized.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[..^extension.Length].TrimEnd();
        }

        return normalized;
    }

    private static void MoveFilePreservingCase(string sourcePath, string destinationPath)
    {
        if (!string.Equals(sourcePath, destinationPath, StringComparison.OrdinalIgnoreCase))
        {
            File.Move(sourcePath, destinationPath);
            return;
        }

        string folder = Path.GetDirectoryName(sourcePath) ?? throw new InvalidOperationException("The capture folder could not be resolved.");
        string temporaryPath = Path.Combine(folder, $".flashback-rename-{Guid.NewGuid():N}{Path.GetExtension(sourcePath)}");
        File.Move(sourcePath, temporaryPath);
        try
        {
            File.Move(temporaryPath, destinationPath);
        }
        catch
        {
            if (File.Exists(temporaryPath) && !File.Exists(sourcePath))
            {
                File.Move(temporaryPath, sourcePath);
            }

            throw;
        }
    }

    /// <summary>
    /// The path record is written first and its failures propagate. The identity mirror is best
    /// effort: on success it records the path record's length and time, and on failure it clears
    /// the entry so the next sync retries.
    /// </summary>
    private async Task WriteMetadataFileAsync(ClipItem clip, CancellationToken cancellationToken)
    {
	string metadataPath = GetMetadataPath(clip.FilePath);
	await WriteMetadataRecordAsync(metadataPath, clip, cancellationToken).ConfigureAwait(false);

	string identity = TryGetCaptureIdentity(clip.FilePath);
	if (identity is null)
	{
	    return;
	}

	string identityPath = GetIdentityMetadataPath(identity);
	try
	{
	    await WriteMetadataRecordAsync(identityPath, clip, cancellationToken).ConfigureAwait(false);
	    FileInfo source = new(metadataPath);
	    _identityMirrors[identityPath] = (source.Length, source.LastWriteTimeUtc.Ticks);
	}
	catch (Exception exception) when (exception is IOException
					    or UnauthorizedAccessException
					    or System.Security.SecurityException)
	{
	    _identityMirrors.TryRemove(identityPath, out _);
	}
    }

    /// <summary>
    /// The identity is read from the capture on disk, so it is found only while the capture still
    /// exists; without it only the path record is deleted. Delete errors propagate.
    /// </summary>
    private async Task DeleteStoredMetadataAsync(string capturePath, CancellationToken cancellationToken)
    {
	if (TryGetCaptureIdentity(capturePath) is { } identity)
	{
	    string identityPath = GetIdentityMetadataPath(identity);
	    _metadataFiles.TryRemove(identityPath, out _);
	    await DeleteRequiredFileAsync(identityPath, cancellationToken).ConfigureAwait(false);
	}

	string pathMetadata = GetMetadataPath(capturePath);
	_metadataFiles.TryRemove(pathMetadata, out _);
	await DeleteRequiredFileAsync(pathMetadata, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// `CreateNew` on a unique temporary name with write-through, then a move with overwrite, so
    /// the target holds either the old or the complete new record.
    /// </summary>
    private async Task WriteMetadataRecordAsync(string metadataPath, ClipItem clip, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(metadataPath)!);
        _metadataFiles.TryRemove(metadataPath, out _);
        string temporaryPath = metadataPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await using (FileStream stream = new(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize: 4096, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
	    ClipItem normalized = clip with
	    {
		InputOverlay = NormalizeInputOverlay(clip.InputOverlay, clip.Duration),
		CaptureHealth = NormalizeCaptureHealth(clip.CaptureHealth, new FileInfo(clip.FilePath)),
		Tags = ClipTags.NormalizeStored(clip.Tags),
		CloudCopy = NormalizeCloudCopy(clip.CloudCopy)
	    };
	    await JsonSerializer.SerializeAsync(stream, normalized, SerializerOptions, cancellationToken)
		.ConfigureAwait(false);
            }
            File.Move(temporaryPath, metadataPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, and deleting a missing
            // file does not throw; this cleanup matters only when serialization or the move
            // failed.
            try
            {
                File.Delete(temporaryPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Null metadata or a null overlay is returned unchanged. A usable normalized track is cached
    /// under itself, so `NormalizeStoredInputOverlay` returns it as-is for the same duration.
    /// </summary>
    private ClipItem WithNormalizedInputOverlay(ClipItem metadata)
    {
	InputOverlayTrack track = metadata?.InputOverlay;
	if (track is null)
	{
	    return metadata;
	}

	InputOverlayTrack normalized = NormalizeInputOverlay(track, metadata.Duration);
	if (normalized is not null)
	{
	    _normalizedStoredOverlays.AddOrUpdate(normalized, new NormalizedInputOverlay(metadata.Duration, normalized));
	}

	return metadata with { InputOverlay = normalized };
    }

    /// <summary>
    /// Cached by track instance and valid only for the same duration; otherwise the track is
    /// normalized again and the result is stored, null results included.
    /// </summary>
    private InputOverlayTrack NormalizeStoredInputOverlay(InputOverlayTrack track, TimeSpan duration)
    {
	if (track is null)
	{
	    return null;
	}

	if (_normalizedStoredOverlays.TryGetValue(track, out NormalizedInputOverlay cached)
	    && cached.Duration == duration)
	{
	    return cached.Track;
	}

	InputOverlayTrack normalized = NormalizeInputOverlay(track, duration);
	_normalizedStoredOverlays.AddOrUpdate(track, new NormalizedInputOverlay(duration, normalized));
	return normalized;
    }

    private static InputOverlayTrack NormalizeInputOverlay(InputOverlayTrack track, TimeSpan duration)
    {
	if (track is null)
	{
	    return null;
	}

	try
	{
	    // A non-positive clip duration falls back to the track's own length, at least 1 ms: a 0 ms
	    // track normalizes against 1 ms.
	    TimeSpan effectiveDuration = duration > TimeSpan.Zero
		? duration
		: TimeSpan.FromMilliseconds(Math.Max(1, track.DurationMilliseconds));
	    InputOverlayTrack normalized = track.Normalize(effectiveDuration);
	    // Unusable tracks, and any that throw during normalization, become null, so they are never
	    // stored.
	    return normalized.IsUsable ? normalized : null;
	}
	catch (Exception exception) when (exception is ArgumentException
					       or InvalidOperationException
					       or OverflowException)
	{
	    return null;
	}
    }

    private static CaptureHealthCache NormalizeCaptureHealth(CaptureHealthCache cache, FileInfo source)
    {
	try
	{
	    // The cache is kept only if it is current for `source`; read errors drop it.
	    return cache?.IsCurrentFor(source) == true ? cache : null;
	}
	catch (Exception exception) when (exception is IOException
					      or UnauthorizedAccessException
					      or System.Security.SecurityException)
	{
	    return null;
	}
    }

    /// <summary>
    /// Runs under `_gate`. It rejects targets whose path no longer matches the clip or that lack a
    /// fingerprint, and protects captures with undecodable metadata, tags or a user rename. The
    /// sidecar plan is rebuilt now rather than taken from the snapshot.
    /// </summary>
    internal async Task<AutomaticCleanupDeletionOutcome> TryDeleteAutomaticallyAsync(
	CaptureDeletionPlanItem target,
	CancellationToken cancellationToken)
    {
	ArgumentNullException.ThrowIfNull(target);
	await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
	try
	{
	    string root = GetRoot();
	    string canonicalPath = Path.GetFullPath(target.FilePath);
	    EnsureChildPath(root, canonicalPath);
	    if (!string.Equals(
		    canonicalPath,
		    Path.GetFullPath(target.Clip.FilePath),
		    StringComparison.OrdinalIgnoreCase)
		|| target.Fingerprint is null)
	    {
		return AutomaticCleanupDeletionOutcome.ChangedSinceSnapshot;
	    }

	    (ClipItem metadata, bool decodeFailed) = await ReadStoredRecordsAsync(
		canonicalPath,
		null,
		cancellationToken).ConfigureAwait(false);
	    if (decodeFailed
		|| (metadata is not null
		    && (ClipTags.NormalizeStored(metadata.Tags) is { Count: > 0 }
			|| metadata.RenamedByUser)))
	    {
		return AutomaticCleanupDeletionOutcome.Protected;
	    }

	    CaptureDeletionPlanItem reviewedTarget = new(
		target.Clip,
		target.FilePath,
		target.Fingerprint,
		CreateDeletionSidecarPlan(canonicalPath));
	    HashSet<string> eligibleSidecarPaths = reviewedTarget.Sidecars
		.Select(static sidecar => sidecar.FilePath)
		.ToHashSet(StringComparer.OrdinalIgnoreCase);
	    return TryDeleteAutomaticallyRequiredFile(
		reviewedTarget,
		eligibleSidecarPaths,
		cancellationToken);
	}
	finally
	{
	    _gate.Release();
	}
    }

    /// <summary>
    /// The protection check and the deletion happen inside the same lock that relocates and
    /// releases leases, so no lease change can slip between them. Any result not in the switch
    /// throws.
    /// </summary>
    private AutomaticCleanupDeletionOutcome TryDeleteAutomaticallyRequiredFile(
	CaptureDeletionPlanItem target,
	HashSet<string> eligibleSidecarPaths,
	CancellationToken cancellationToken)
    {
	cancellationToken.ThrowIfCancellationRequested();

	lock (_automaticCleanupProtectionLock)
	{
	    if (IsProtectedFromAutomaticCleanup(target.FilePath))
	    {
		return AutomaticCleanupDeletionOutcome.Protected;
	    }

	    PlannedFileDeletionResult result = OperatingSystem.IsWindows()
		? DeleteReviewedFileWindows(target, eligibleSidecarPaths)
		: DeleteReviewedFileFallback(target);
	    return result switch
	    {
		PlannedFileDeletionResult.Deleted => AutomaticCleanupDeletionOutcome.Deleted,
		PlannedFileDeletionResult.AlreadyMissing => AutomaticCleanupDeletionOutcome.AlreadyMissing,
		PlannedFileDeletionResult.ChangedSinceConfirmation => AutomaticCleanupDeletionOutcome.ChangedSinceSnapshot,
		_ => throw new InvalidOperationException("The automatic cleanup result was not recognized.")
	    };
	}
    }

    private bool IsProtectedFromAutomaticCleanup(string canonicalPath)
    {
	// Called only with `_automaticCleanupProtectionLock` held; an empty lease set counts as
	// unprotected.
	return _automaticCleanupProtections.TryGetValue(canonicalPath, out HashSet<AutomaticCleanupProtectionLease> leases)
	    && leases.Count > 0;
    }

    /// <summary>
    /// Moves every lease from the old canonical path to the new one, merging into any set already
    /// there. Paths equal ignoring case, or an old path with no leases, change nothing.
    /// </summary>
    private void RelocateAutomaticCleanupProtections(string oldPath, string newPath)
    {
	string canonicalOldPath = Path.GetFullPath(oldPath);
	string canonicalNewPath = Path.GetFullPath(newPath);
	if (string.Equals(canonicalOldPath, canonicalNewPath, StringComparison.OrdinalIgnoreCase))
	{
	    return;
	}

	lock (_automaticCleanupProtectionLock)
	{
	    if (!_automaticCleanupProtections.Remove(canonicalOldPath, out HashSet<AutomaticCleanupProtectionLease> leases))
	    {
		return;
	    }

	    if (!_automaticCleanupProtections.TryGetValue(canonicalNewPath, out HashSet<AutomaticCleanupProtectionLease> destinationLeases))
	    {
		destinationLeases = [];
		_automaticCleanupProtections.Add(canonicalNewPath, destinationLeases);
	    }

	    foreach (AutomaticCleanupProtectionLease lease in leases)
	    {
		lease.Relocate(canonicalNewPath);
		destinationLeases.Add(lease);
	    }
	}
    }

    /// <summary>
    /// Removes the lease from its current path's set, and removes the set once it is empty so the
    /// path stops counting as protected.
    /// </summary>
    private void ReleaseAutomaticCleanupProtection(AutomaticCleanupProtectionLease lease)
    {
	lock (_automaticCleanupProtectionLock)
	{
	    if (!_automaticCleanupProtections.TryGetValue(lease.CanonicalPath, out HashSet<AutomaticCleanupProtectionLease> leases))
	    {
		return;
	    }

	    leases.Remove(lease);
	    if (leases.Count == 0)
	    {
		_automaticCleanupProtections.Remove(lease.CanonicalPath);
	    }
	}
    }

    private static async Task DeleteRequiredFileAsync(string path, CancellationToken cancellationToken)
    {
        // Up to four attempts; an `IOException` is retried after 75, 150 and then 225 ms, and the
        // fourth one propagates. Other exceptions propagate at once, and a missing file counts as
        // success.
        for (int attempt = 1; attempt <= 4; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                return;
            }
            catch (IOException) when (attempt < 4)
            {
                await Task.Delay(attempt * 75, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static async Task TryDeleteSidecarAsync(string path, CancellationToken cancellationToken)
    {
        // Sidecar removal never fails the caller; I/O and permission errors are swallowed after
        // the retries.
        try
        {
            await DeleteRequiredFileAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
    }

    private static CaptureDeletionOutcome CreateDeletionFailure(CaptureDeletionPlanItem target, Exception exception)
    {
        // Permission and security errors map to `AccessDenied` and everything else to `Failed`,
        // keeping the exception message; `CreatePlanningFailure` below applies the same mapping.
        return new CaptureDeletionOutcome(
            target,
            exception is UnauthorizedAccessException or System.Security.SecurityException
                ? CaptureDeletionOutcomeKind.AccessDenied
                : CaptureDeletionOutcomeKind.Failed,
            exception.Message);
    }

    private static CaptureDeletionPlanningFailure CreatePlanningFailure(Exception exception)
    {
        return new CaptureDeletionPlanningFailure(
            exception is UnauthorizedAccessException or System.Security.SecurityException
                ? CaptureDeletionOutcomeKind.AccessDenied
                : CaptureDeletionOutcomeKind.Failed,
            exception.Message);
    }
}
