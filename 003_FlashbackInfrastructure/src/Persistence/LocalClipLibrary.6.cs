/*
 * Declares the outcome enums and sequential native layouts used by automatic cleanup, and
 * implements two library operations. The cleanup preview holds the cleanup gate, snapshots the
 * root, and simulates removing owned items in the order AutomaticCleanupCandidates yields until
 * the owned total fits the limit, reporting a count and byte total without touching any file.
 * Rename holds the library gate, checks both paths against the root, moves the file and rewrites
 * metadata, and moves the file back if either step fails. Only after success does it relocate
 * cleanup protections, raise CaptureRenamed and move the sidecars.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Flashback.Core.Models;
using Flashback.Core.Services;

namespace Flashback.Infrastructure.Persistence;

public sealed partial class LocalClipLibrary : IClipLibrary, IDisposable
{
    internal enum AutomaticCleanupDeletionOutcome
    {
        Deleted,
        AlreadyMissing,
        ChangedSinceSnapshot,
        Protected
    }

    private enum PlannedFileDeletionResult
    {
        Deleted,
        AlreadyMissing,
        ChangedSinceConfirmation
    }

    private enum NativeFileInformationClass
    {
        FileDispositionInfo = 4
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeFileDispositionInformation
    {
        public byte DeleteFile;
    }

    /// <summary>
    /// Fields map onto native memory in declaration order, so reordering them breaks the mapping;
    /// 64-bit values are split into 32-bit halves, with times stored low first but size and index
    /// stored high first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeFileInformation
    {
        public uint FileAttributes;
        public uint CreationTimeLow, CreationTimeHigh;
        public uint LastAccessTimeLow, LastAccessTimeHigh;
        public uint LastWriteTimeLow, LastWriteTimeHigh;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh, FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh, FileIndexLow;
    }

    public Task<StorageCleanupPreview> PreviewAutomaticCleanupAsync(string configuredRoot, long limitBytes, CancellationToken cancellationToken)
    {
        return PreviewAsync();

        async Task<StorageCleanupPreview> PreviewAsync()
        {
            // The cleanup gate keeps this simulation from running at the same time as other
            // holders of the same semaphore.
            await _storageCleanupGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A missing root yields an empty preview; the catch below covers the root
                // disappearing between this check and the snapshot.
                if (!Directory.Exists(GetRoot(configuredRoot))) return StorageCleanupPreview.Nothing;
                IReadOnlyList<AutomaticCleanupSnapshotItem> snapshot;
                try { snapshot = await GetAutomaticCleanupSnapshotAsync(() => configuredRoot, false, cancellationToken).ConfigureAwait(false); }
                catch (DirectoryNotFoundException) { return StorageCleanupPreview.Nothing; }
                // Only owned items count toward the retained total or become candidates; other
                // files in the root are ignored.
                var owned = snapshot.Where(item => item.IsOwnedByFlashback).ToArray();
                long retained = SaturatingSum(owned.Select(item => item.SizeBytes));
                int count = 0;
                long bytes = 0;
                foreach (AutomaticCleanupSnapshotItem candidate in AutomaticCleanupCandidates(owned))
                {
                    // The limit is checked before each removal: with limit 100 and owned sizes 60,
                    // 50 and 30 with 60 first, 140 exceeds 100, removing 60 leaves 80, and the
                    // loop stops with count 1 and 60 bytes.
                    if (retained <= limitBytes) break;
                    // Clamping at zero keeps the retained total from going negative.
                    retained = Math.Max(0, retained - candidate.SizeBytes);
                    count++;
                    bytes = SaturatingSum([bytes, candidate.SizeBytes]);
                }
                return new StorageCleanupPreview(count, bytes);
            }
            finally
            {
                _storageCleanupGate.Release();
            }
        }
    }

    public async Task<ClipItem?> RenameAsync(ClipItem clip, string displayName, CancellationToken cancellationToken = default)
    {
        // This is the library gate, separate from the cleanup gate, so renames are serialized with
        // other library operations.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string root = GetRoot();
            EnsureChildPath(root, clip.FilePath);
            if (!File.Exists(clip.FilePath)) throw new FileNotFoundException("The capture could not be found. Refresh the library and try again.", clip.FilePath);

            string extension = Path.GetExtension(clip.FilePath);
            // The original extension is reattached, so a rename cannot change the file type.
            string normalizedName = NormalizeDisplayName(displayName, extension);
            string directory = Path.GetDirectoryName(clip.FilePath) ?? throw new InvalidOperationException("The capture folder could not be resolved.");
            string targetPath = Path.Combine(directory, normalizedName + extension);
            EnsureChildPath(root, targetPath);

            // An identical path and name is a no-op that returns the caller's clip without reading
            // or writing metadata.
            if (string.Equals(clip.FilePath, targetPath, StringComparison.Ordinal) && string.Equals(clip.DisplayName, normalizedName, StringComparison.Ordinal))
                return clip;
            // The case-insensitive comparison lets a case-only rename proceed, since the target
            // would otherwise be found as the same existing file.
            if (!string.Equals(clip.FilePath, targetPath, StringComparison.OrdinalIgnoreCase) && File.Exists(targetPath))
                throw new IOException($"A capture named \"{normalizedName}\" already exists in this folder.");

            cancellationToken.ThrowIfCancellationRequested();
            // Stored tags, cloud copy and the renamed flag come from disk rather than the caller's
            // clip.
            ClipItem? storedMetadata = await ReadStoredMetadataAsync(clip.FilePath, null, cancellationToken).ConfigureAwait(false);
            ClipItem normalized = clip with
            {
                Tags = ClipTags.NormalizeStored(storedMetadata?.Tags),
                CloudCopy = NormalizeCloudCopy(storedMetadata?.CloudCopy),
                RenamedByUser = storedMetadata?.RenamedByUser == true
            };

            ClipItem updated = normalized with
            {
                FilePath = targetPath,
                DisplayName = normalizedName,
                RenamedByUser = true
            };
            bool renamed = !string.Equals(clip.FilePath, targetPath, StringComparison.Ordinal);
            // The ownership marker must be checked here, while the file still sits at its old
            // path.
            bool hasOwnershipMarker = renamed && HasVerifiedOwnershipMarker(Path.GetFullPath(clip.FilePath));
            try
            {
                if (renamed)
                    MoveFilePreservingCase(clip.FilePath, targetPath);
                // Metadata is written for videos, or when social metadata or a stored game name
                // exists; screenshots keep the stored game name.
                if (updated.IsVideo || HasStoredSocialMetadata(updated) || !string.IsNullOrWhiteSpace(storedMetadata?.GameName))
                    await WriteMetadataFileAsync(updated.IsScreenshot && !string.IsNullOrWhiteSpace(storedMetadata?.GameName) ? updated with { GameName = storedMetadata!.GameName } : updated, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Rollback is attempted only when the move happened and the old path is free
                // again.
                if (renamed && File.Exists(targetPath) && !File.Exists(clip.FilePath))
                {
                    try
                    {
                        MoveFilePreservingCase(targetPath, clip.FilePath);
                        if (normalized.IsVideo)
                            await WriteMetadataFileAsync(normalized, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception rollbackException)
                    {
                        throw new IOException(
                            "The capture was renamed, but Flashback could not finish updating or restore the original name.",
                            new AggregateException(exception, rollbackException));
                    }
                }
                // After a successful rollback the original failure is rethrown unchanged.
                throw;
            }
            if (renamed)
            {
                RelocateAutomaticCleanupProtections(clip.FilePath, targetPath);
                CaptureRenamed?.Invoke(this, new CaptureRenamedEventArgs(clip.FilePath, targetPath, normalizedName));
            }

            if (renamed)
            {
                string oldMetadata = GetMetadataPath(clip.FilePath);
                string newMetadata = GetMetadataPath(targetPath);
                // A case-only rename gives a sidecar path that matches ignoring case, so the old
                // sidecar is deleted only when the paths truly differ.
                if (!string.Equals(oldMetadata, newMetadata, StringComparison.OrdinalIgnoreCase))
                    await TryDeleteSidecarAsync(oldMetadata, CancellationToken.None).ConfigureAwait(false);
                if (hasOwnershipMarker)
                {
                    string oldOwnership = GetOwnershipMarkerPath(clip.FilePath);
                    string newOwnership = GetOwnershipMarkerPath(targetPath);
                    // Failing to write the new marker is swallowed for I/O, access and security
                    // errors, so the rename still reports success.
                    try { await WriteOwnershipMarkerFileAsync(targetPath, CancellationToken.None).ConfigureAwait(false); }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException) { }
                    if (!string.Equals(oldOwnership, newOwnership, StringComparison.OrdinalIgnoreCase))
                        await TryDeleteSidecarAsync(oldOwnership, CancellationToken.None).ConfigureAwait(false);
                }
            }
            return updated;
        }
        finally
        {
            _gate.Release();
        }
    }
}
