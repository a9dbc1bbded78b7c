using System.Text;
using System.Security.Cryptography;

namespace Flashback.Infrastructure.Cloud;

/// <summary>
/// The refresh token of a forced logout that must be relayed to the server when possible.
/// The current-user DPAPI blob is evidence of local possession, not server revocation;
/// the file stays present until the exact token has been successfully revoked.
/// </summary>
internal sealed class CloudRevocationStore
{
    /// <summary>
    /// The entropy is bound into the blob, so changing this string leaves any saved pending
    /// revocation unreadable.
    /// </summary>
    private static readonly byte[] Entropy = "Flashback.Cloud.PendingRevocation.v1"u8.ToArray();
    private readonly ApplicationPaths paths;

    public CloudRevocationStore(ApplicationPaths paths)
    {
        this.paths = paths;
    }

    public void Save(string refreshToken)
    {
        Directory.CreateDirectory(paths.CloudDirectory);
        var bytes = Encoding.UTF8.GetBytes(refreshToken);
        try
        {
            var protectedBytes = ProtectedData.Protect(
                bytes,
                Entropy,
                DataProtectionScope.CurrentUser);
            CloudDurableFile.Write(paths.CloudPendingRevocationFile, protectedBytes);
        }
        finally
        {
            // The plaintext token is wiped in every case, including when Protect or the write
            // throws.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// The sealed refresh token still to revoke, or null when none is pending or it can't be read
    /// here. An unreadable file is kept: only a revocation removes it.
    /// </summary>
    public string? Load()
    {
        byte[]? protectedBytes;
        try
        {
            if (!File.Exists(paths.CloudPendingRevocationFile))
            {
                return null;
            }

            protectedBytes = CloudDurableFile.ReadBounded(paths.CloudPendingRevocationFile, 16384);
        }
        catch (Exception exception) when (exception is IOException or
                                          UnauthorizedAccessException)
        {
            return null;
        }

        if (protectedBytes is null)
        {
            return null;
        }

        byte[] bytes;
        try
        {
            bytes = ProtectedData.Unprotect(
                protectedBytes,
                Entropy,
                DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            return null;
        }

        try
        {
            var refreshToken = Encoding.UTF8.GetString(bytes);
            return refreshToken.Length == 0 ? null : refreshToken;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Called only after the exact token has been revoked or the server has established
    /// that the session is invalid. File presence never infers either fact by itself.
    /// </summary>
    public void Delete()
    {
        // A locked or inaccessible file is left in place silently; the caller cannot tell the
        // delete did not happen.
        try
        {
            File.Delete(paths.CloudPendingRevocationFile);
        }
        catch (Exception exception) when (exception is IOException or
                                          UnauthorizedAccessException)
        {
        }
        // Runs even when the delete failed, so leftover files from an interrupted durable write
        // are still cleaned up.
        CloudDurableFile.DeleteLeftovers(paths.CloudPendingRevocationFile);
    }
}
