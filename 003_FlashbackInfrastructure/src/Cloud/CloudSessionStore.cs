using System.Text.Json;
using System.Security.Cryptography;

namespace Flashback.Infrastructure.Cloud;

/// <summary>
/// The cloud session, protected with <see cref="ProtectedData"/> using the current-user
/// scope, so it cannot be read from another Windows account.
/// Every failure path degrades to "no session" rather than throwing: a settings file that
/// cannot be decrypted is not an error the UI can fix, it is just a signed-out state.
/// </summary>
internal sealed class CloudSessionStore
{
    /// <summary>
    /// Changing this entropy makes every existing session undecryptable, which then reads as signed
    /// out.
    /// </summary>
    private static readonly byte[] Entropy = "Flashback.Cloud.Session.v1"u8.ToArray();
    private static readonly JsonSerializerOptions SerializerOptions =
        new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Fixed prefix compared byte for byte; only the start of the blob is checked, not its
    /// integrity.
    /// </summary>
    private static readonly byte[] DpapiBlobHeader =
    [
        0x01, 0x00, 0x00, 0x00,
        0xD0, 0x8C, 0x9D, 0xDF,
        0x01, 0x15, 0xD1, 0x11,
        0x8C, 0x7A, 0x00, 0xC0,
        0x4F, 0xC2, 0x97, 0xEB,
    ];

    private readonly ApplicationPaths paths;
    private const int ReadAttempts = 3;

    public CloudSessionStore(ApplicationPaths paths)
    {
        this.paths = paths;
    }

    public CloudSession? Load()
    {
        for (var attempt = 1; ; attempt++)
        {
            byte[] protectedBytes;
            try
            {
                if (!File.Exists(paths.CloudSessionFile))
                {
                    return null;
                }

                // A null read is treated as an empty array, which then fails the length check and
                // deletes the file.
                protectedBytes = CloudDurableFile.ReadBounded(
                    paths.CloudSessionFile,
                    16384) ?? [];
            }
            catch (IOException) when (attempt < ReadAttempts)
            {
                Thread.Sleep(50 * attempt);
                continue;
            }
            catch (Exception exception) when (exception is IOException or
                                              UnauthorizedAccessException)
            {
                return null;
            }

            return Decode(protectedBytes);
        }
    }

    private CloudSession? Decode(byte[] protectedBytes)
    {
        // Real blobs are at least 32 bytes, and anything past 16384 could not have come from
        // ReadBounded's limit, so either case is discarded.
        if (protectedBytes.Length is < 32 or > 16384)
        {
            Delete();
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
            // A Cloud Save restore physically replays opaque settings bytes. Another
            // Windows account cannot decrypt this blob, but durable restore metadata can
            // still identify the exact user whose Claim must be invalidated. Deleting the
            // blob here would erase the only local addressing evidence.
            if (!LooksLikeDpapiBlob(protectedBytes))
            {
                Delete();
            }
            return null;
        }

        try
        {
            var session = JsonSerializer.Deserialize<CloudSession>(
                bytes,
                SerializerOptions);

            // A structurally valid settings document can still contain stale or partially
            // written session JSON from an older build. Treat it as a policy-safe cold boot,
            // not as a settings restore fault that would discard every local preference.
            if (session is null ||
                string.IsNullOrEmpty(session.AccessToken) ||
                string.IsNullOrEmpty(session.RefreshToken))
            {
                Delete();
                return null;
            }

            return session;
        }
        catch (JsonException)
        {
            Delete();
            return null;
        }
        finally
        {
            // Runs after deserialization has copied the tokens out, so the decrypted JSON buffer
            // never outlives this call.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    internal static bool LooksLikeDpapiBlob(ReadOnlySpan<byte> bytes)
    {
        return bytes.StartsWith(DpapiBlobHeader);
    }

    public void Save(CloudSession session)
    {
        Directory.CreateDirectory(paths.CloudDirectory);

        // Serialized with web defaults so the same camelCase names round-trip through Decode.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(session, SerializerOptions);
        try
        {
            var protectedBytes = ProtectedData.Protect(
                bytes,
                Entropy,
                DataProtectionScope.CurrentUser);
            CloudDurableFile.Write(paths.CloudSessionFile, protectedBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public void Delete()
    {
        try
        {
            File.Delete(paths.CloudSessionFile);
        }
        catch (Exception exception) when (exception is IOException or
                                          UnauthorizedAccessException)
        {
        }
        CloudDurableFile.DeleteLeftovers(paths.CloudSessionFile);
    }
}
