/*
 * Stores one resumable cloud upload as a JSON checkpoint file and reads it back. The record
 * carries the hashes, per-part digests and progress of an upload. The store writes and reads it
 * under a lock, and refuses any record whose temporary files would fall outside the cache
 * directory. On every load and save it applies an in-memory table of source-file renames.
 * RelocateSource adds to that table and rewrites the file; Delete clears the table and removes the
 * file along with its leftovers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Flashback.Core;

namespace Flashback.Infrastructure.Cloud;

internal sealed record CloudUploadCheckpoint(
    string IdempotencyKey,
    string Title,
    string SourcePath,
    string VideoPath,
    bool VideoIsTemporary,
    string PosterPath,
    long VideoSizeBytes,
    long PosterSizeBytes,
    string VideoSha256,
    string PosterSha256,
    string VideoMd5Base64,
    string PosterMd5Base64,
    IReadOnlyDictionary<int, string> PartMd5Base64,
    int PartDigestBytes,
    long DurationMs,
    int Width,
    int Height,
    double FramesPerSecond,
    string VideoCodec,
    string AudioCodec,
    string? UploadId = null,
    string? ClipId = null,
    bool PosterUploaded = false,
    IReadOnlyDictionary<int, string>? UploadedParts = null,
    DateTimeOffset UpdatedAt = default,
    CloudClipGame? Game = null,
    string MediaType = "video",
    string? MimeType = null,
    string? AccountId = null,
    string? Audience = null,
    IReadOnlyList<string>? Tags = null,
    string? Origin = null,
    DateTimeOffset StartedAt = default)
{
    /// <summary>
    /// The match is exact and ordinal, so "Image" is not an image, and IsSafeForCleanup then
    /// rejects the record because it is not "video" either.
    /// </summary>
    [JsonIgnore]
    public bool IsImage => string.Equals(MediaType, "image", StringComparison.Ordinal);

    /// <summary>
    /// Each stored part with the Content-MD5 its bytes had, so a resume reuses a part only when the
    /// new plan signs the same bytes.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<(int PartNumber, string? ContentMd5, string ETag)> CompletedParts =>
        (UploadedParts ?? new Dictionary<int, string>()).Select(part =>
            (part.Key, PartMd5Base64?.GetValueOrDefault(part.Key), part.Value));
}

internal sealed partial class CloudUploadCheckpointStore(ApplicationPaths paths)
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive property matching when
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    /// <summary>
    /// RelocateSource holds this lock while calling Load and Save, which enter it again on the same
    /// thread; the recursive Lock type allows this.
    /// </summary>
    private readonly System.Threading.Lock _gate = new();

    // Tracks file moves that happen while an upload is queued. Mutated only under _gate.
    private readonly Dictionary<string, string> _renames = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A missing file or directory means nothing is pending; any other IO or access error counts as
    /// pending, so a file that exists but can't be opened still shows up and can be discarded.
    /// </summary>
    public bool HasPendingState
    {
        get
        {
            try
            {
                File.GetAttributes(paths.CloudQueueFile);
                return true;
            }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
            {
                return false;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return true;
            }
        }
    }

    /// <summary>
    /// 4 MiB cap given to ReadBounded; a null result from it is treated as no checkpoint.
    /// </summary>
    private const int MaximumQueueFileBytes = 4 * 1024 * 1024;

    /// <summary>
    /// The stored upload, or null when there is none or it can't be read. An unreadable file is left
    /// in place: <see cref="HasPendingState"/> still reports it, so the user can discard it.
    /// </summary>
    public CloudUploadCheckpoint? Load()
    {
        try
        {
            byte[]? bytes = CloudDurableFile.ReadBounded(paths.CloudQueueFile, MaximumQueueFileBytes);
            var checkpoint = bytes is null
                ? null
                : JsonSerializer.Deserialize<CloudUploadCheckpoint>(bytes, SerializerOptions);
            // A record whose cleanup could touch files outside the cache is not trusted.
            if (checkpoint is null || !IsSafeForCleanup(checkpoint))
            {
                return null;
            }

            // The rename table is read under the lock because RelocateSource may be changing it on
            // another thread.
            using (_gate.EnterScope())
            {
                return WithRenames(checkpoint);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Save(CloudUploadCheckpoint checkpoint)
    {
        // The check runs before any disk write, so a rejected record never replaces the stored
        // one.
        if (!IsSafeForCleanup(checkpoint))
        {
            throw new InvalidOperationException("Cloud upload temporary files must stay inside Flashback's private cache.");
        }

        Directory.CreateDirectory(paths.CloudDirectory);
        using (_gate.EnterScope())
        {
            // Renames are applied before writing, so a moved source is saved under its new path,
            // and UpdatedAt is stamped on every save.
            CloudDurableFile.Write(paths.CloudQueueFile, JsonSerializer.SerializeToUtf8Bytes(
                WithRenames(checkpoint) with { UpdatedAt = DateTimeOffset.UtcNow },
                SerializerOptions));
        }
    }

    // Keep pointing every stored path that referenced the old name at the new one.
    public void RelocateSource(string oldPath, string newPath)
    {
        // Full paths let relative and absolute spellings of the same file compare equal.
        var oldFull = Path.GetFullPath(oldPath);
        var newFull = Path.GetFullPath(newPath);
        using (_gate.EnterScope())
        {
            var checkpoint = Load();
            // This does nothing when there is no checkpoint, the source is empty, or the stored
            // source is a different file.
            if (checkpoint?.SourcePath is not { Length: > 0 } source
                || !string.Equals(Path.GetFullPath(source), oldFull, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Chained moves are collapsed: if A→B is recorded and B now moves to C, A is repointed
            // to C. The matches are copied first so the dictionary isn't changed while it is being
            // enumerated.
            foreach (var rename in _renames.Where(rename =>
                string.Equals(rename.Value, oldFull, StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                _renames[rename.Key] = newFull;
            }

            _renames[oldFull] = newFull;
            // Save runs WithRenames, so the newly added oldFull→newFull entry rewrites SourcePath
            // in the stored file.
            Save(checkpoint);
        }
    }

    /// <summary>
    /// Temporary videos live in the cache and keep their path; only the source and a non-temporary
    /// video follow moves.
    /// </summary>
    private CloudUploadCheckpoint WithRenames(CloudUploadCheckpoint checkpoint) => checkpoint with
    {
        SourcePath = Renamed(checkpoint.SourcePath),
        VideoPath = checkpoint.VideoIsTemporary ? checkpoint.VideoPath : Renamed(checkpoint.VideoPath)
    };

    private string Renamed(string path) => !string.IsNullOrEmpty(path)
        && _renames.TryGetValue(Path.GetFullPath(path), out var renamed)
            ? renamed
            : path;

    /// <summary>
    /// An image needs no poster, a PNG or JPEG MIME type, and a temporary file in the cache. A
    /// video needs its poster in the cache, and its video there too only when the video is
    /// temporary. Any other media type is rejected.
    /// </summary>
    internal bool IsSafeForCleanup(CloudUploadCheckpoint checkpoint)
    {
        if (checkpoint.IsImage)
        {
            return string.IsNullOrEmpty(checkpoint.PosterPath)
                && checkpoint.MimeType is "image/png" or "image/jpeg"
                && checkpoint.VideoIsTemporary
                && IsDirectCacheChild(checkpoint.VideoPath);
        }

        if (!string.Equals(checkpoint.MediaType, "video", StringComparison.Ordinal))
        {
            return false;
        }

        return IsDirectCacheChild(checkpoint.PosterPath)
            && (!checkpoint.VideoIsTemporary || IsDirectCacheChild(checkpoint.VideoPath));
    }

    /// <summary>
    /// Only direct children match: cache\x.jpg passes, cache\sub\x.jpg fails. The comparison
    /// ignores case, and blank paths fail.
    /// </summary>
    private bool IsDirectCacheChild(string candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        var cache = Path.TrimEndingDirectorySeparator(Path.GetFullPath(paths.CloudCacheDirectory));
        return string.Equals(Path.GetDirectoryName(Path.GetFullPath(candidate)), cache, StringComparison.OrdinalIgnoreCase);
    }

    public void Delete()
    {
        using (_gate.EnterScope())
        {
            // Renames are cleared even if the file deletion below fails.
            _renames.Clear();
        }

        try
        {
            File.Delete(paths.CloudQueueFile);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        // Leftovers are removed whether or not the main delete succeeded, because its errors are
        // swallowed above.
        CloudDurableFile.DeleteLeftovers(paths.CloudQueueFile);
    }
}
