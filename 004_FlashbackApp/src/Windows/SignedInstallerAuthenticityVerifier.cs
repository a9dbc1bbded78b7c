using System.Security.Cryptography;
using Flashback.Core.Services;

namespace Flashback.App.Windows;

/// <summary>
/// Verifies the installer retained for non-critical native repair with the same signer identity used for
/// automatic updates. The open stream is passed directly to repair/release building, so the inspected file is the launched file.
/// </summary>
internal static class SignedInstallerAuthenticityVerifier
{
    /// <summary>Opens the installer and proves it matches the signature-backed manifest and pinned publisher.</summary>
    public static async Task<FileStream> OpenVerifiedAsync(
        string installerPath,
        SignedUpdateManifest manifest,
        PublisherTrust publisherTrust,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installerPath);
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(publisherTrust);
        // Without a pinned certificate hash the Authenticode check below would have nothing to
        // match, so repair is refused.
        if (String.IsNullOrWhiteSpace(manifest.PublisherCertificateSha256))
        {
            throw new CryptographicException("Installer repair requires a pinned publisher identity.");
        }

        // FileShare.Read lets others read but not write, so the bytes cannot change between
        // hashing and launch while the stream stays open.
        FileStream installer = new(
            installerPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        try
        {
            // A size mismatch is rejected before hashing a possibly large wrong file.
            if (installer.Length != manifest.Installer.Size)
            {
                throw new CryptographicException("The repair installer has an unexpected size.");
            }

            string digest = Convert.ToHexString(await SHA256.HashDataAsync(installer, cancellationToken).ConfigureAwait(false));
            // Convert.ToHexString yields upper case, so the manifest digest must be upper-case hex
            // for this ordinal match to pass.
            if (!String.Equals(digest, manifest.Installer.Sha256, StringComparison.Ordinal))
            {
                throw new CryptographicException("The repair installer does not match the signed update manifest.");
            }

            // The signature check reads the file by path, which is covered by the write lock this
            // stream holds.
            AuthenticodePublisherVerifier.Verify(installerPath, manifest.PublisherCertificateSha256, publisherTrust);
            // Hashing read to the end, so the stream is rewound before the caller reads it.
            installer.Position = 0;
            return installer;
        }
        catch
        {
            // On any failure, cancellation included, the handle is closed before rethrowing, since
            // the caller never receives it.
            await installer.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
