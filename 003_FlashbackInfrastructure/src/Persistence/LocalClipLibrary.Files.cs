using System.IO.Enumeration;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Flashback.Core.Models;
using Flashback.Core.Services;

namespace Flashback.Infrastructure.Persistence;

public sealed partial class LocalClipLibrary : IClipLibrary, IDisposable
{
    /// <summary>
    /// One pass over the clip folder and the metadata folder: the library media, the legacy
    /// metadata beside videos, and the path and identity records by file name. A record listing
    /// that could not be taken is null, and its records are then looked up one by one.
    /// </summary>
    private sealed class FolderListing(
        IReadOnlyList<FileInfo> media,
        Dictionary<string, FileInfo> legacyMetadata,
        string pathRecordPrefix,
        Dictionary<string, ListedRecord>? pathRecords,
        string identityRecordPrefix,
        Dictionary<string, ListedRecord>? identityRecords)
    {
        public IReadOnlyList<FileInfo> Media => media;

        /// <summary>Legacy "clip.mp4.json" files by full path.</summary>
        public Dictionary<string, FileInfo> LegacyMetadata => legacyMetadata;

        /// <summary>Path-keyed records by file name in the metadata folder.</summary>
        public Dictionary<string, ListedRecord>? PathRecords => pathRecords;

        public RecordFile? FindPathRecord(string path) => Find(pathRecordPrefix, pathRecords, path);

        public RecordFile? FindIdentityRecord(string path) => Find(identityRecordPrefix, identityRecords, path);

        private static RecordFile? Find(string prefix, Dictionary<string, ListedRecord>? records, string path)
            => records is not null
               && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
               && path.IndexOfAny(['/', '\\'], prefix.Length) < 0
                ? FindListed(records, path)
                : ExistingRecord(path);
    }

    private FolderListing TakeFolderListing(string root, CancellationToken cancellationToken)
    {
        var media = new List<FileInfo>();
        var legacyMetadata = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var info in EnumerateClipFolderFiles(
                     root,
                     static (ref FileSystemEntry entry) => (FileInfo)entry.ToFileSystemInfo()))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsLibraryMediaPath(info.FullName))
                media.Add(info);
            else if (info.Name.EndsWith(".mp4.json", StringComparison.OrdinalIgnoreCase))
                legacyMetadata[info.FullName] = info;
        }

        return new FolderListing(
            media,
            legacyMetadata,
            MetadataDirectoryPrefix,
            ListMetadataRecords(MetadataDirectory, "*.json"),
            IdentityDirectoryPrefix,
            ListMetadataRecords(Path.Combine(MetadataDirectory, IdentityMetadataFolderName), "*.json"));
    }

    /// <summary>
    /// Files of the clip folder: the root, its game or month folders, and month folders inside
    /// game folders. Linked folders are not entered, and hidden working files are included.
    /// </summary>
    private static IEnumerable<T> EnumerateClipFolderFiles<T>(
        string root,
        FileSystemEnumerable<T>.FindTransform transform)
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            MaxRecursionDepth = 2,
            IgnoreInaccessible = true,
            AttributesToSkip = 0,
            ReturnSpecialDirectories = false
        };
        return new FileSystemEnumerable<T>(root, transform, options)
        {
            ShouldIncludePredicate = static (ref FileSystemEntry entry) => !entry.IsDirectory,
            ShouldRecursePredicate = static (ref FileSystemEntry entry)
                => (entry.Attributes & FileAttributes.ReparsePoint) == 0
        };
    }

    /// <summary>
    /// Record files of one metadata folder by file name; empty when the folder does not exist
    /// yet, and null when it cannot be listed.
    /// </summary>
    private static Dictionary<string, ListedRecord>? ListMetadataRecords(string directory, string pattern)
    {
        var records = new Dictionary<string, ListedRecord>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!Directory.Exists(directory))
                return records;

            foreach (var file in new DirectoryInfo(directory).EnumerateFiles(pattern, new EnumerationOptions
                     {
                         RecurseSubdirectories = false,
                         IgnoreInaccessible = false,
                         AttributesToSkip = 0
                     }))
            {
                records[file.Name] = new ListedRecord(file.Length, file.LastWriteTimeUtc);
            }

            return records;
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or SecurityException)
        {
            return null;
        }
    }

    private static RecordFile? FindListed(Dictionary<string, ListedRecord> records, string path)
        => records.TryGetValue(Path.GetFileName(path), out var record)
            ? new RecordFile(path, record.Length, record.LastWriteTimeUtc)
            : null;

    /// <summary>
    /// The app-private file for a capture: the prefix, a hash of the capture's full path (case
    /// folded, as Windows paths are) and the extension.
    /// </summary>
    private static string GetCaptureStorePath(string prefix, string clipPath, string extension)
    {
        byte[] key = Encoding.UTF8.GetBytes(Path.GetFullPath(clipPath).ToUpperInvariant());
        return prefix + Convert.ToHexStringLower(SHA256.HashData(key)) + extension;
    }

    /// <summary>Refuses any path that is not inside the capture folder.</summary>
    private static void EnsureChildPath(string root, string path)
    {
        string relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));
        if (relative == "."
            || Path.IsPathRooted(relative)
            || SplitRelativePath(relative) is not { Length: > 0 } segments
            || segments[0] == "..")
        {
            throw new InvalidOperationException("The capture is not inside the Flashback capture folder.");
        }
    }

    private static string[] SplitRelativePath(string relativePath)
        => relativePath.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The game of a video without a stored game: its game folder, else the game in a legacy
    /// file name, else none.
    /// </summary>
    private static string? InferVideoGameName(string root, string filePath)
    {
        string? folder = ClipOrganization.GetGameFolderName(root, filePath);
        if (folder is not null)
            return folder;

        var match = LegacyVideoNamePattern().Match(Path.GetFileNameWithoutExtension(filePath));
        return match.Success && !string.IsNullOrWhiteSpace(match.Groups["game"].Value)
            ? match.Groups["game"].Value.Trim()
            : null;
    }

    /// <summary>
    /// Reads a file's size, times and (on Windows) volume and file index without opening its
    /// content; null when it does not exist. With followFinalLink false, a link is read as itself.
    /// </summary>
    private static CaptureFileFingerprint? ReadCaptureFingerprint(
        string path,
        bool followFinalLink = true,
        bool useBackupSemantics = false)
    {
        if (OperatingSystem.IsWindows())
            return ReadWindowsFingerprint(path, followFinalLink, useBackupSemantics);

        var info = new FileInfo(path);
        if (followFinalLink && info.Exists && info.LinkTarget is not null)
            info = info.ResolveLinkTarget(returnFinalTarget: true) as FileInfo ?? info;
        if (!info.Exists)
            return null;

        // The file index is unknown here (0), so creation times tell files apart.
        return new CaptureFileFingerprint(
            info.Length,
            info.CreationTimeUtc.Ticks,
            info.LastWriteTimeUtc.Ticks,
            0,
            0);
    }

    /// <summary>
    /// Checks an ownership marker against a capture: the marker must name this capture and its
    /// recorded length and file identity must match the capture now. Reads are cached while the
    /// marker file is unchanged.
    /// </summary>
    private bool HasVerifiedOwnershipMarker(
        string canonicalPath,
        CaptureFileFingerprint fingerprint,
        string markerPath,
        RecordFile? marker)
    {
        try
        {
            if ((marker ?? ExistingRecord(markerPath)) is not { } markerFile)
                return false;

            int pathHash = StringComparer.OrdinalIgnoreCase.GetHashCode(canonicalPath);
            if (!_ownershipMarkers.TryGetValue(markerPath, out var cached)
                || cached.FileLength != markerFile.Length
                || cached.LastWriteUtc != markerFile.LastWriteTimeUtc
                || cached.CheckedPathHash != pathHash
                || cached.CheckedPathLength != canonicalPath.Length)
            {
                if (markerFile.Length > MaximumOwnershipMarkerBytes)
                    return false;

                var stored = JsonSerializer.Deserialize<CaptureOwnershipMarker>(
                    File.ReadAllBytes(markerPath),
                    SerializerOptions);
                if (stored is null || stored.SchemaVersion != 1 || string.IsNullOrWhiteSpace(stored.FilePath))
                    return false;

                cached = new CachedOwnershipMarker(
                    markerFile.Length,
                    markerFile.LastWriteTimeUtc,
                    pathHash,
                    canonicalPath.Length,
                    string.Equals(
                        Path.GetFullPath(stored.FilePath),
                        canonicalPath,
                        StringComparison.OrdinalIgnoreCase),
                    stored.Length,
                    stored.CreationTimeUtcTicks,
                    stored.VolumeSerialNumber,
                    stored.FileIndex);
                _ownershipMarkers[markerPath] = cached;
            }

            return cached.NamesThisCapture
                && OwnershipMarkerMatches(
                    cached.Length,
                    cached.CreationTimeUtcTicks,
                    cached.VolumeSerialNumber,
                    cached.FileIndex,
                    fingerprint);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or SecurityException
            or JsonException
            or ArgumentException
            or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// A deletion or cleanup changed what the folder holds, so the cached owned total is no
    /// longer known.
    /// </summary>
    private Task MarkLibraryChangedAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_cleanupEstimateLock)
        {
            _cleanupEstimate = null;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The path a rename stand-in was moving to or from: the path its identity record names,
    /// when that is in the same folder, has the same extension and is free. Identities exist
    /// only on Windows, so elsewhere this is null.
    /// </summary>
    private string? GetRecordedPathForStandIn(string standInPath, string directory, string extension)
    {
        if (TryGetCaptureIdentity(standInPath) is not { } identity
            || ExistingRecord(GetIdentityMetadataPath(identity)) is not { } record
            || record.Length > MaximumMetadataFileBytes)
        {
            return null;
        }

        string? recordedPath = ReadRecordFile(record.FullName).FilePath;
        if (string.IsNullOrWhiteSpace(recordedPath) || !Path.IsPathFullyQualified(recordedPath))
            return null;

        recordedPath = Path.GetFullPath(recordedPath);
        return string.Equals(Path.GetDirectoryName(recordedPath), directory, StringComparison.OrdinalIgnoreCase)
               && string.Equals(Path.GetExtension(recordedPath), extension, StringComparison.OrdinalIgnoreCase)
               && !File.Exists(recordedPath)
               && !Directory.Exists(recordedPath)
            ? recordedPath
            : null;
    }

    /// <summary>Drops a capture's path and identity records, best effort.</summary>
    private void DeleteStoredMetadata(string capturePath)
    {
        var records = new List<string> { GetMetadataPath(capturePath) };
        if (TryGetCaptureIdentity(capturePath) is { } identity)
            records.Add(GetIdentityMetadataPath(identity));

        foreach (string record in records)
        {
            _metadataFiles.TryRemove(record, out _);
            try
            {
                File.Delete(record);
            }
            catch (Exception exception) when (exception is IOException
                or UnauthorizedAccessException
                or SecurityException)
            {
                // A leftover record is harmless; the next write replaces it.
            }
        }
    }
}
