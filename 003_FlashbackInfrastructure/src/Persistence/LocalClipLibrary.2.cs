/*
 * Turns capture files and their JSON records into ClipItem values for a local clip library, and
 * decides whether a capture belongs to Flashback. Parsed records are cached per path together with
 * the length and last-write time they were read at. A listing pass can prefill that cache in
 * parallel through ParseUncachedRecords, and per-file reads then hit it through
 * ReadMetadataFileAsync. Callers gather every path they touched in a seen set so the ForgetUnseen
 * methods can prune stale entries afterwards. Ownership comes from a marker file's fingerprint or,
 * without a marker, from replay metadata whose recorded size equals the file length.
 */
using Flashback.Core.Models;
using Flashback.Core.Services;
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace Flashback.Infrastructure.Persistence;

public sealed partial class LocalClipLibrary : IClipLibrary, IDisposable
{
  /// <summary>
  /// Turns a corrupt, inaccessible or vanished record into null instead of an exception;
  /// cancellation is not in the filter and still propagates to the caller.
  /// </summary>
  private async Task<ClipItem?> TryReadRecordAsync(
    StoredMetadataLocation location,
    HashSet<string> seenMetadataPaths,
    CancellationToken cancellationToken)
  {
    try
    {
      return await ReadMetadataFileAsync(
        location.Path,
        location.Info,
        seenMetadataPaths,
        cancellationToken).ConfigureAwait(false);
    }
    catch (Exception exception) when (exception is
      JsonException or InvalidDataException or IOException or
      NotSupportedException or UnauthorizedAccessException or System.Security.SecurityException)
    {
      return null;
    }
  }

  /// <summary>
  /// Keeps only the clip from the reading; the replay size and the record-error flag are dropped.
  /// </summary>
  private async Task<ClipItem?> ReadMediaAsync(
    string root,
    string filePath,
    HashSet<string> seenMetadataPaths,
    CancellationToken cancellationToken)
  {
    var reading = await ReadMediaWithOwnershipAsync(
      root,
      filePath,
      seenMetadataPaths,
      cancellationToken).ConfigureAwait(false);
    return reading.Clip;
  }

  /// <summary>
  /// Serves a cached record when its length and last-write time still match the listed values,
  /// otherwise reads and normalizes the file. A null seen set, as IsOwnedCaptureAsync passes, means
  /// the read is not tracked for pruning.
  /// </summary>
  private async Task<ClipItem?> ReadMetadataFileAsync(
    string metadataPath,
    RecordFile info,
    HashSet<string>? seenMetadataPaths,
    CancellationToken cancellationToken)
  {
    var length = info.Length;
    var lastWriteUtc = info.LastWriteTimeUtc;
    // The path is marked as seen before any early return, so a later prune keeps its cache slot in
    // step with what is actually on disk.
    seenMetadataPaths?.Add(metadataPath);

    // Oversized records are reported as null without opening the file; GetRecordLength enforces
    // the same ceiling again on the open handle.
    if (length > MaximumMetadataFileBytes)
    {
      _metadataFiles.TryRemove(metadataPath, out _);
      return null;
    }

    // Both values must match: a record rewritten to a new size misses the cache even when its
    // timestamp is unchanged.
    if (_metadataFiles.TryGetValue(metadataPath, out var cached)
      && cached.Length == length
      && cached.LastWriteUtc == lastWriteUtc)
    {
      return cached.Metadata;
    }

    // The entry is dropped before the read, so a read that throws leaves no stale entry behind.
    _metadataFiles.TryRemove(metadataPath, out _);

    var item = await ReadRecordFileAsync(metadataPath, cancellationToken).ConfigureAwait(false);
    var normalized = WithNormalizedInputOverlay(item);

    // A same-timestamp content edit is tolerable if it is observed before the
    // timestamp settles. After settling we intentionally stop rereading+deserializing
    // the file on every listing; the cache is reloaded on a real size/time change.
    if (DateTime.UtcNow - lastWriteUtc >= MetadataCacheSettleTime)
    {
      // A record written more recently than the settle time is returned but not stored, so the
      // next call reads it from disk again.
      _metadataFiles[metadataPath] = new CachedMetadataFile(length, lastWriteUtc, normalized);
    }

    return normalized;
  }

  /// <summary>
  /// Prefills the cache for a whole listing; nothing is returned, and later ReadMetadataFileAsync
  /// calls profit by hitting the entries stored here.
  /// </summary>
  private void ParseUncachedRecords(
    FolderListing listing, CancellationToken cancellationToken)
  {
    var records = listing.PathRecords;
    // A listing that carries no record map has nothing to prefill.
    if (records is null)
    {
      return;
    }

    // Records over the size ceiling or already cached with a matching length and time are skipped.
    var uncached = records
      .Where(record =>
        record.Value.Length <= MaximumMetadataFileBytes && !IsCached(record.Key, record.Value))
      .ToArray();
    if (uncached.Length == 0)
    {
      return;
    }

    // Store paths are built with an empty prefix so they match the relative record keys. Records
    // whose media file is not in the listing are never parsed.
    var wanted = listing.Media.Select(media =>
      GetCaptureStorePath(string.Empty, media.FullName, ".json"))
      .ToHashSet(StringComparer.OrdinalIgnoreCase);

    // The directory prefix is added here, which gives the same key form that IsCached and
    // ReadMetadataFileAsync use.
    var files = uncached
      .Where(record => wanted.Contains(record.Key))
      .Select(record => new RecordFile(
        MetadataDirectoryPrefix + record.Key,
        record.Value.Length,
        record.Value.LastWriteTimeUtc))
      .ToArray();

    // Half the processors, clamped to between one and four. For example, 16 cores give 8 and then
    // 4, 2 cores give 1, and 1 core gives 0 and then 1. The token lets Parallel.ForEach stop with
    // OperationCanceledException.
    var options = new ParallelOptions
    {
      MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 4),
      CancellationToken = cancellationToken
    };
    Parallel.ForEach(files, options, record =>
    {
      // This follows the same settle rule as ReadMetadataFileAsync, so a file that may still be
      // changing is not cached.
      if (DateTime.UtcNow - record.LastWriteTimeUtc < MetadataCacheSettleTime)
      {
        return;
      }

      try
      {
        var parsed = WithNormalizedInputOverlay(ReadRecordFile(record.FullName));
        _metadataFiles[record.FullName] = new CachedMetadataFile(
          record.Length,
          record.LastWriteTimeUtc,
          parsed);
      }
      catch (Exception exception) when (exception is
        JsonException or IOException or NotSupportedException or
        UnauthorizedAccessException or System.Security.SecurityException)
      {
        // One corrupt record must not stop the others or fail the
        // listing; leave it uncached so the next load that reaches
        // its file retries it.
      }
    });
  }

  // One handle for the length check and the read, so a file swapped after
  // the check cannot exceed the buffer rented for it.
  private static ClipItem ReadRecordFile(string path)
  {
    // Sharing write and delete access keeps this read from blocking writers or deleters that touch
    // the record at the same time.
    using var handle = File.OpenHandle(
      path,
      FileMode.Open,
      FileAccess.Read,
      FileShare.Read | FileShare.Write | FileShare.Delete,
      FileOptions.SequentialScan,
      preallocationSize: 0);
    var length = GetRecordLength(handle);

    // The rented array may be longer than requested, so only the first length bytes are used.
    var bytes = ArrayPool<byte>.Shared.Rent(length);
    try
    {
      var read = 0;
      // The loop reads until length bytes arrive or the file ends. A file that shrank after the
      // length check stops on a zero count, and only what was read is parsed.
      while (read < length)
      {
        var count = RandomAccess.Read(handle, bytes.AsSpan(read, length - read), read);
        if (count == 0)
        {
          break;
        }
        read += count;
      }

      return ParseRecord(bytes.AsSpan(0, read));
    }
    finally
    {
      ArrayPool<byte>.Shared.Return(bytes);
    }
  }

  /// <summary>
  /// Works like ReadRecordFile but with an asynchronous handle, and it honours cancellation between
  /// reads.
  /// </summary>
  private static async Task<ClipItem> ReadRecordFileAsync(
    string path, CancellationToken cancellationToken)
  {
    var options = FileOptions.SequentialScan | FileOptions.Asynchronous;
    using var handle = File.OpenHandle(
      path,
      FileMode.Open,
      FileAccess.Read,
      FileShare.Read | FileShare.Write | FileShare.Delete,
      options,
      preallocationSize: 0);
    var length = GetRecordLength(handle);
    var bytes = ArrayPool<byte>.Shared.Rent(length);
    try
    {
      var read = 0;
      while (read < length)
      {
        var count = await RandomAccess.ReadAsync(
            handle, bytes.AsMemory(read, length - read), read, cancellationToken)
          .ConfigureAwait(false);
        if (count == 0)
        {
          break;
        }
        read += count;
      }

      return ParseRecord(bytes.AsSpan(0, read));
    }
    finally
    {
      ArrayPool<byte>.Shared.Return(bytes);
    }
  }

  // One guard for the record readers, so a swapped file
  // cannot exceed the ceiling the length checks established.
  private static int GetRecordLength(SafeFileHandle handle)
  {
    var length = RandomAccess.GetLength(handle);
    // The int cast below is only reached for lengths at or under the ceiling.
    if (length > MaximumMetadataFileBytes)
    {
      throw new IOException("The metadata record is too large to read.");
    }

    return (int)length;
  }

  /// <summary>
  /// The three-byte UTF-8 byte order mark.
  /// </summary>
  private static ReadOnlySpan<byte> Utf8ByteOrderMark => [0xEF, 0xBB, 0xBF];

  // One leading UTF-8 BOM is stripped; any further leading BOM is left
  // for the parser to reject.
  private static ClipItem ParseRecord(ReadOnlySpan<byte> utf8Json)
    => JsonSerializer.Deserialize<ClipItem>(
      utf8Json.StartsWith(Utf8ByteOrderMark) ? utf8Json[Utf8ByteOrderMark.Length..] : utf8Json)!;

  // The candidate string is assembled on the stack (or in a rented buffer for
  // long names), and the alternate lookup then probes by span: no per-lookup string.
  private bool IsCached(string name, ListedRecord record)
  {
    // The key must have the same prefix-plus-name form that ParseUncachedRecords builds. For
    // example, a 10-character prefix and a 30-character name give 40 characters on the stack.
    var prefix = MetadataDirectoryPrefix;
    var needed = prefix.Length + name.Length;
    char[]? rented = null;
    // At most 512 chars, which is 1 KB, go on the stack; longer keys use a pooled array sliced to
    // the exact length.
    Span<char> candidate = needed <= 512
      ? stackalloc char[needed]
      : (rented = ArrayPool<char>.Shared.Rent(needed)).AsSpan(0, needed);
    try
    {
      prefix.CopyTo(candidate);
      name.CopyTo(candidate[prefix.Length..]);
      return _metadataFiles.GetAlternateLookup<ReadOnlySpan<char>>()
               .TryGetValue(candidate, out var cached)
        && cached.Length == record.Length
        && cached.LastWriteUtc == record.LastWriteTimeUtc;
    }
    finally
    {
      // Only a pooled array is returned; stack memory needs no release.
      if (rented is not null)
      {
        ArrayPool<char>.Shared.Return(rented);
      }
    }
  }

  /// <summary>
  /// This must run after a pass that handed the same set to every read. Entries for present files
  /// that were never marked get dropped, and those files are reread on the next pass.
  /// </summary>
  private void ForgetUnseenMetadataFiles(HashSet<string> seenMetadataPaths)
  {
    foreach (var metadataPath in _metadataFiles.Keys)
    {
      if (!seenMetadataPaths.Contains(metadataPath))
      {
        _metadataFiles.TryRemove(metadataPath, out _);
      }
    }
  }

  /// <summary>
  /// Builds the clip for one media file together with its replay size and whether its stored
  /// records were unreadable. Listing callers pass knownInfo and listing so no extra file-system
  /// lookups are needed.
  /// </summary>
  private async Task<MediaReading> ReadMediaWithOwnershipAsync(
    string root,
    string filePath,
    HashSet<string>? seenMetadataPaths,
    CancellationToken cancellationToken,
    FileInfo? knownInfo = null,
    FolderListing? listing = null)
  {
    var info = knownInfo ?? new FileInfo(filePath);

    // Any non-.mp4 file is treated as a screenshot, and its replay size stays null. With no
    // marker, IsOwnedByFlashback then compares null with the length, which is false.
    if (!Path.GetExtension(filePath).Equals(".mp4", StringComparison.OrdinalIgnoreCase))
    {
      var (imageMetadata, hasRecordError) = await ReadStoredRecordsAsync(
        filePath,
        seenMetadataPaths,
        cancellationToken,
        info,
        listing).ConfigureAwait(false);
      // Id and title both come from the file name without extension, for example "shot.png" gives
      // "shot". Time and size come from the file itself.
      return new MediaReading(
        new ClipItem(
          Path.GetFileNameWithoutExtension(filePath),
          filePath,
          ToLocalCaptureTime(CaptureDates.FromFileTimes(
            info.CreationTimeUtc,
            info.LastWriteTimeUtc)),
          TimeSpan.Zero,
          info.Length,
          Path.GetFileNameWithoutExtension(filePath),
          string.IsNullOrWhiteSpace(imageMetadata?.GameName)
            ? InferScreenshotGameName(root, filePath)
            : imageMetadata.GameName.Trim(),
          CaptureMediaKind.Screenshot,
          Tags: ClipTags.NormalizeStored(imageMetadata?.Tags),
          CloudCopy: NormalizeCloudCopy(imageMetadata?.CloudCopy),
          RenamedByUser: imageMetadata?.RenamedByUser == true),
        ReplaySizeBytes: null,
        hasRecordError);
    }

    // A stored record located by FindStoredMetadata comes first. Otherwise the legacy path is
    // checked, in the listing when there is one or else on disk.
    var location = FindStoredMetadata(filePath, info, listing);
    string? metadataPath = null;
    RecordFile? metadataInfo = null;
    var readingLegacyMetadata = false;
    if (location is not null)
    {
      metadataPath = location.Path;
      metadataInfo = location.Info;
    }
    else
    {
      var legacyPath = GetLegacyMetadataPath(filePath);
      var legacyInfo = listing is null
        ? ExistingFile(legacyPath)
        : listing.LegacyMetadata.GetValueOrDefault(legacyPath);
      if (legacyInfo is not null)
      {
        metadataPath = legacyPath;
        metadataInfo = ToRecordFile(legacyInfo);
        readingLegacyMetadata = true;
      }
    }

    var verifiedLegacyMetadata = false;
    var recordsUnreadable = false;
    long? replaySizeBytes = null;
    ClipItem? clip = null;
    if (metadataPath is not null && metadataInfo is not null)
    {
      try
      {
        ClipItem? metadata;
        if (location is not null)
        {
          var (readMetadata, readLocation) =
            await ReadRecordOrItsCopyAsync(location, seenMetadataPaths, listing, cancellationToken)
              .ConfigureAwait(false);
          metadata = readMetadata;
          // Only a stored record that cannot be read from either itself or its copy counts as
          // unreadable; a missing or legacy record never sets this flag.
          recordsUnreadable = metadata is null;
          if (metadata is not null)
          {
            // The sync is given the location the record was actually read from, which may be the
            // copy.
            await SyncStoredRecordsAsync(
              readLocation, metadata, filePath, cancellationToken, listing).ConfigureAwait(false);
          }
        }
        else
        {
          metadata = await ReadMetadataFileAsync(
            metadataPath,
            metadataInfo.Value,
            seenMetadataPaths,
            cancellationToken).ConfigureAwait(false);
        }

        // Legacy metadata is used only once it is verified for this capture; stored records are
        // accepted as they are.
        if (metadata is not null && (!readingLegacyMetadata || IsVerifiedLegacyMetadataForCapture(metadata, filePath)))
        {
          verifiedLegacyMetadata = readingLegacyMetadata;
          // The recorded size is kept apart from SizeBytes, which is replaced by the current
          // length. A replay that has changed size since it was recorded therefore fails the
          // ownership check when it has no marker.
          replaySizeBytes = IsFlashbackReplayMetadataForCapture(metadata, filePath)
            ? metadata.SizeBytes
            : null;
          // Legacy data contributes no tags, cloud copy or renamed flag, and audio continuity is
          // kept only when it reports itself valid.
          clip = metadata with
          {
            FilePath = filePath,
            CreatedAt = ToLocalCaptureTime(metadata.CreatedAt),
            SizeBytes = info.Length,
            GameName = string.IsNullOrWhiteSpace(metadata.GameName)
              ? InferVideoGameName(root, filePath)
              : metadata.GameName,
            InputOverlay = NormalizeStoredInputOverlay(metadata.InputOverlay, metadata.Duration),
            CaptureHealth = NormalizeCaptureHealth(metadata.CaptureHealth, info),
            AudioContinuity = metadata.AudioContinuity?.IsValid == true
              ? metadata.AudioContinuity
              : null,
            Tags = readingLegacyMetadata
              ? null
              : ClipTags.NormalizeStored(metadata.Tags),
            CloudCopy = readingLegacyMetadata
              ? null
              : NormalizeCloudCopy(metadata.CloudCopy),
            RenamedByUser = !readingLegacyMetadata && metadata.RenamedByUser
          };
        }
      }
      catch (Exception exception) when (exception is
        JsonException or InvalidDataException or IOException or
        NotSupportedException or UnauthorizedAccessException or System.Security.SecurityException)
      {
      }
    }

    // With no usable record, the clip is a video with zero duration whose times and size come from
    // the file.
    clip ??= new ClipItem(
      Path.GetFileNameWithoutExtension(filePath),
      filePath,
      ToLocalCaptureTime(CaptureDates.FromFileTimes(
        info.CreationTimeUtc,
        info.LastWriteTimeUtc)),
      TimeSpan.Zero,
      info.Length,
      Path.GetFileNameWithoutExtension(filePath),
      InferVideoGameName(root, filePath),
      CaptureMediaKind.Video);

    // Only verified legacy metadata is migrated, by writing the normalized clip as a new record.
    if (verifiedLegacyMetadata)
    {
      try
      {
        await WriteMetadataFileAsync(clip, cancellationToken).ConfigureAwait(false);
      }
      catch (Exception exception) when (exception is
        IOException or UnauthorizedAccessException or System.Security.SecurityException)
      {
        // The old file and display metadata remain usable if migration fails.
      }
    }

    return new MediaReading(clip, replaySizeBytes, recordsUnreadable);
  }

  /// <summary>
  /// Without a marker, a replay size of 1000 matches a file of length 1000, while a null size never
  /// matches. With a marker present, only the marker fingerprint counts.
  /// </summary>
  private bool IsOwnedByFlashback(
    string canonicalPath,
    CaptureFileFingerprint fingerprint,
    long? replaySizeBytes,
    bool hasMarker)
  {
    if (!hasMarker)
    {
      return replaySizeBytes == fingerprint.Length;
    }

    return HasVerifiedOwnershipMarker(canonicalPath, fingerprint);
  }

  private bool HasOwnershipMarkerFile(string canonicalPath)
    => File.Exists(GetOwnershipMarkerPath(canonicalPath));

  /// <summary>
  /// The check runs on the thread pool against the canonical form of the path.
  /// </summary>
  public Task<bool> IsCapturedByFlashbackAsync(
    string capturePath, CancellationToken cancellationToken = default)
      => Task.Run(async () => await IsOwnedCaptureAsync(GetRoot(), Path.GetFullPath(capturePath), cancellationToken)
        .ConfigureAwait(false), cancellationToken);

  private async Task<bool> IsOwnedCaptureAsync(
    string root,
    string canonicalPath,
    CancellationToken cancellationToken)
  {
    try
    {
      // A capture that yields no fingerprint is not owned.
      if (ReadCaptureFingerprint(canonicalPath, followFinalLink: false)
        is not { } fingerprint)
      {
        return false;
      }

      var hasMarker = HasOwnershipMarkerFile(canonicalPath);

      // With a marker present the marker alone decides, so no replay metadata is read.
      long? replaySizeBytes = hasMarker
        ? null
        : (await ReadMediaWithOwnershipAsync(
            root,
            canonicalPath,
            null,
            cancellationToken).ConfigureAwait(false)).ReplaySizeBytes;
      return IsOwnedByFlashback(canonicalPath, fingerprint, replaySizeBytes, hasMarker);
    }
    catch (InvalidOperationException)
    {
      return false;
    }
  }

  /// <summary>
  /// A replay needs to pass the legacy verification and also have an id that matches the replay
  /// pattern.
  /// </summary>
  internal static bool IsFlashbackReplayMetadataForCapture(ClipItem metadata, string capturePath)
    => IsVerifiedLegacyMetadataForCapture(metadata, capturePath) &&
      ReplayCaptureIdPattern().IsMatch(metadata.Id);

  // Exact name and layout under the captures root: one game folder holding a
  // file whose name matches the legacy pattern for its extension and names
  // that same folder.
  internal static bool IsLegacyFlashbackCaptureName(string root, string capturePath)
  {
    string relativePath;
    try
    {
      // Paths that cannot be made full or relative count as not matching.
      relativePath = Path.GetRelativePath(
        Path.GetFullPath(root), Path.GetFullPath(capturePath));
    }
    catch (Exception exception) when (exception is
      ArgumentException or NotSupportedException or PathTooLongException)
    {
      return false;
    }

    var segments = SplitRelativePath(relativePath);
    // A path outside the root starts with "..", and one on another root comes back rooted; both
    // are rejected, as is any depth other than folder plus file.
    if (segments.Length != 2 || segments[0] is "." or ".." ||
      Path.IsPathRooted(relativePath))
    {
      return false;
    }

    var game = segments[0];
    var name = Path.GetFileNameWithoutExtension(segments[1]);
    var extension = Path.GetExtension(segments[1]);
    // Only .png and .mp4 are checked; any other extension gets Match.Empty and fails.
    var match = extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
      ? LegacyScreenshotNamePattern().Match(name)
      : extension.Equals(".mp4", StringComparison.OrdinalIgnoreCase)
      ? LegacyVideoNamePattern().Match(name)
      : Match.Empty;
    return match.Success && string.Equals(
      match.Groups["game"].Value, game, StringComparison.OrdinalIgnoreCase);
  }

  private static bool IsLibraryMediaPath(string path)
  {
    // Names starting with a dot are excluded even when their extension is supported.
    return SupportedExtensionLookup.Contains(Path.GetExtension(path.AsSpan())) &&
           !Path.GetFileName(path.AsSpan()).StartsWith('.');
  }

  private static bool IsOtherMediaPath(string path)
  {
    return OtherMediaExtensions.Contains(Path.GetExtension(path));
  }

  private string GetOwnershipMarkerPath(string clipPath)
    => GetCaptureStorePath(
      MetadataDirectoryPrefix,
      clipPath,
      OwnershipMarkerExtension);

  /// <summary>
  /// Reads the fingerprint itself and turns any I/O, permission or state failure into false.
  /// </summary>
  private bool HasVerifiedOwnershipMarker(string canonicalPath)
  {
    try
    {
      return ReadCaptureFingerprint(canonicalPath, followFinalLink: false)
        is { } fingerprint
        && HasVerifiedOwnershipMarker(canonicalPath, fingerprint);
    }
    catch (Exception exception) when (exception is
      IOException or UnauthorizedAccessException or
      System.Security.SecurityException or InvalidOperationException)
    {
      return false;
    }
  }

  private bool HasVerifiedOwnershipMarker(
    string canonicalPath, CaptureFileFingerprint fingerprint)
  {
    return HasVerifiedOwnershipMarker(
      canonicalPath, fingerprint, GetOwnershipMarkerPath(canonicalPath), null);
  }

  /// <summary>
  /// Prunes the marker cache the same way ForgetUnseenMetadataFiles prunes records.
  /// </summary>
  private void ForgetUnseenOwnershipMarkers(HashSet<string> seenMarkerPaths)
  {
    foreach (var markerPath in _ownershipMarkers.Keys)
    {
      if (!seenMarkerPaths.Contains(markerPath))
      {
        _ownershipMarkers.TryRemove(markerPath, out _);
      }
    }
  }

  // Where both sides know a file index, it and the volume serial identify the file;
  // otherwise the creation time disambiguates an equal-length file replacement.
  private static bool OwnershipMarkerMatches(
    long markerLength,
    long markerCreationTimeUtcTicks,
    uint markerVolumeSerialNumber,
    ulong markerFileIndex,
    CaptureFileFingerprint fingerprint)
  {
    // A length mismatch rejects the marker before any identity check.
    if (markerLength != fingerprint.Length)
    {
      return false;
    }

    // A zero index on either side means unknown, so creation ticks decide. For example, a marker
    // index of 0 against a fingerprint index of 42 compares creation times.
    return markerFileIndex != 0 && fingerprint.FileIndex != 0
      ? markerFileIndex == fingerprint.FileIndex
        && markerVolumeSerialNumber == fingerprint.VolumeSerialNumber
      : markerCreationTimeUtcTicks == fingerprint.CreationTimeUtcTicks;
  }

  // The marker carries the length it was written against, which is returned.
  private async Task<long> WriteOwnershipMarkerFileAsync(
    string capturePath, CancellationToken cancellationToken)
  {
    // The marker is written for the canonical path, and the fingerprint is taken from the file as
    // it stands right now.
    var canonicalPath = Path.GetFullPath(capturePath);
    if (ReadCaptureFingerprint(canonicalPath, followFinalLink: false)
      is not { } fingerprint)
    {
      throw new FileNotFoundException("The capture could not be found.", canonicalPath);
    }

    Directory.CreateDirectory(acv.ClipMetadataDirectory);
    var markerPath = GetOwnershipMarkerPath(canonicalPath);
    // The random suffix keeps concurrent writers apart and gives a name of the ".tmp-" form that
    // the record sweeps look for.
    var temporaryPath = markerPath + ".tmp-" + Guid.NewGuid().ToString("N");
    try
    {
      // CreateNew never overwrites an existing file, and WriteThrough pushes the bytes to disk
      // before the move.
      await using (var stream = new FileStream(
        temporaryPath,
        FileMode.CreateNew,
        FileAccess.Write,
        FileShare.None,
        bufferSize: 4096,
        FileOptions.WriteThrough | FileOptions.Asynchronous))
      {
        await JsonSerializer.SerializeAsync(
          stream,
          new CaptureOwnershipMarker(
            1,
            canonicalPath,
            fingerprint.Length,
            fingerprint.CreationTimeUtcTicks,
            fingerprint.VolumeSerialNumber,
            fingerprint.FileIndex),
          SerializerOptions,
          cancellationToken).ConfigureAwait(false);
      }

      // The marker is only replaced once the temporary file is fully written and closed.
      File.Move(temporaryPath, markerPath, overwrite: true);
      return fingerprint.Length;
    }
    finally
    {
      try
      {
        // After a successful move the temporary file is already gone, so this delete only cleans
        // up after a failed write.
        File.Delete(temporaryPath);
      }
      catch (Exception exception) when (exception is
        IOException or UnauthorizedAccessException)
      {
        // Leave unreferenced temporary metadata for a later sweep.
      }
    }
  }

  public int SweepAbandonedWorkingFiles(TimeSpan minimumAge)
  {
    var cutoffUtc = DateTime.UtcNow - minimumAge;
    // Per-record temporaries sit in the metadata directory and its identity
    // index, invisible to the media walk.
    SweepAbandonedRecordWrites(acv.ClipMetadataDirectory, cutoffUtc);
    SweepAbandonedRecordWrites(
      Path.Combine(acv.ClipMetadataDirectory, IdentityMetadataFolderName), cutoffUtc);

    string root;
    try
    {
      root = GetRoot();
      if (!Directory.Exists(root))
        return 0;
    }
    catch (Exception exception) when (exception is
      ArgumentException or NotSupportedException or PathTooLongException or
      IOException or UnauthorizedAccessException)
    {
      return 0;
    }

    var deleted = 0;
    try
    {
      // The walk is collected up front, so deletions and recoveries happen after enumeration has
      // finished.
      var paths = EnumerateClipFolderFiles<string>(
          root,
          static (ref System.IO.Enumeration.FileSystemEntry entry) => entry.ToFullPath())
        .OfType<string>()
        .ToArray();
      for (var pathIndex = 0; pathIndex < paths.Length; pathIndex++)
      {
        var path = paths[pathIndex];
        // Backup stand-ins may recover; all other Flashback-generated names are orphaned work.
        if (IsRenameStandInFileName(Path.GetFileName(path)))
        {
          _gate.Wait();
          try
          {
            TryRecoverRenameStandIn(path, cutoffUtc);
          }
          finally
          {
            _gate.Release();
          }

          continue;
        }

        if (!IsAbandonedWorkingFileName(Path.GetFileName(path)))
        {
          continue;
        }

        try
        {
          var info = new FileInfo(path);
          // Reparse points are never deleted, and a file is kept when either its write time or its
          // creation time is newer than the cutoff.
          if ((info.Attributes & FileAttributes.ReparsePoint) != 0 ||
            info.LastWriteTimeUtc > cutoffUtc || info.CreationTimeUtc > cutoffUtc)
          {
            continue;
          }

          info.Delete();
          deleted++;
        }
        catch (Exception exception) when (exception is
          IOException or UnauthorizedAccessException or
          System.Security.SecurityException)
        {
          // Retry after a later app start or once an active export has finished.
        }
      }
    }
    catch (Exception exception) when (exception is
      IOException or UnauthorizedAccessException or
      System.Security.SecurityException)
    {
    }

    return deleted;
  }

  // Temporaries carry a random suffix, so leftovers named this way and older
  // than the cutoff are writes which never promoted.
  private static void SweepAbandonedRecordWrites(string directory, DateTime cutoffUtc)
  {
    try
    {
      if (!Directory.Exists(directory))
        return;

      // Only the top level of the directory is searched, and a temporary file is kept while its
      // last write is newer than the cutoff.
      foreach (var temporaryFile in new DirectoryInfo(directory).EnumerateFiles("*.tmp-*"))
      {
        try
        {
          if (temporaryFile.LastWriteTimeUtc <= cutoffUtc)
            temporaryFile.Delete();
        }
        catch (Exception exception) when (exception is
          IOException or UnauthorizedAccessException or
          System.Security.SecurityException)
        {
          // Retry after a later app start or once a live writer finishes.
        }
      }
    }
    catch (Exception exception) when (exception is
      IOException or UnauthorizedAccessException or
      System.Security.SecurityException)
    {
    }
  }

  internal static bool IsAbandonedWorkingFileName(string fileName)
    => AbandonedWorkingFileNamePattern().IsMatch(fileName);

  // Rename stand-ins are recovered by the sweep rather than deleted.
  internal static bool IsRenameStandInFileName(string fileName)
    => RenameStandInFileNamePattern().IsMatch(fileName);
}
