/*
 * Declares the state used to shield capture files from automatic cleanup: record shapes for
 * ownership markers and their cached checks, and a lease that hands itself back to the owning
 * library when disposed.
 */
using System.IO.Enumeration;
using Flashback.Core.Models;
using Flashback.Core.Services;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text.Json;

namespace Flashback.Infrastructure.Persistence;

public sealed partial class LocalClipLibrary : IClipLibrary, IDisposable
{
    #region Protected-window cleanup state
    private sealed partial record CachedMetadataFile;
    /// <summary>
    /// Keeps the marker file's length and write time beside the hash and length of the checked
    /// path, plus the capture's identity fields.
    /// </summary>
    private sealed record CachedOwnershipMarker(
        long FileLength,
        DateTime LastWriteUtc,
        int CheckedPathHash,
        int CheckedPathLength,
        bool NamesThisCapture,
        long Length,
        long CreationTimeUtcTicks,
        uint VolumeSerialNumber,
        ulong FileIndex);
    private sealed record CaptureOwnershipMarker(
        int SchemaVersion,
        string FilePath,
        long Length,
        long CreationTimeUtcTicks,
        uint VolumeSerialNumber,
        ulong FileIndex);
    private sealed class AutomaticCleanupProtectionLease(LocalClipLibrary owner, string canonicalPath) : IDisposable
    {
        private int _disposed;

        internal string CanonicalPath { get; private set; } = canonicalPath;

        internal void Relocate(string newCanonicalPath)
        {
            CanonicalPath = newCanonicalPath;
        }

        public void Dispose()
        {
            // Exchange sets the flag and returns its prior value, so only the first of repeated or
            // concurrent Dispose calls releases the protection.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                owner.ReleaseAutomaticCleanupProtection(this);
            }
        }
    }
    #endregion
}
