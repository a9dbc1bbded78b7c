/*
 * Checks a signed update manifest and the update files it allows. VerifyAndParse first checks a
 * detached ECDSA P-256 signature over the raw document bytes against the trusted public keys. Only
 * then does it deserialize the JSON strictly and run Validate, which checks the schema, product
 * and channel, version, validity period against the local clock, publisher identity and the feed,
 * installer and package metadata. DecodeSignature turns base64 signature text into the raw bytes
 * that VerifyAndParse expects. After that, RequireAsset and RequireAssetIdentity let callers
 * confirm that a particular package is listed in the verified manifest.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Flashback.Core.Services;

public sealed class SignedUpdateManifest
{
    /// <summary>
    /// Validate accepts only this exact schema number; a document that omits the field deserializes
    /// to 0 and is rejected.
    /// </summary>
    public const int CurrentSchemaVersion = 2;
    /// <summary>
    /// Checked before any cryptographic work, so oversized input is refused cheaply.
    /// </summary>
    public const int MaximumDocumentBytes = 256 * 1024;
    public const int MaximumSignatureTextBytes = 4 * 1024;
    public static readonly TimeSpan MaximumFutureClockSkew = TimeSpan.FromHours(24);
    /// <summary>
    /// Three dot-separated numeric parts with an optional suffix after '-' or '.': "1.2.3-beta.1"
    /// matches, "1.2" does not; \z also rejects a trailing newline that $ would allow.
    /// </summary>
    private static readonly Regex VersionPattern = new(
        @"^[0-9]+\.[0-9]+\.[0-9]+(?:[-.][0-9A-Za-z.-]+)?\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Exactly 64 uppercase hex characters; lowercase file hashes fail ValidateFile because only
    /// publisher fingerprints pass through NormalizeSha256 first.
    /// </summary>
    private static readonly Regex HashPattern = new(
        @"^[0-9A-F]{64}\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Property names must match exactly, and any unknown property makes deserialization throw,
    /// which VerifyAndParse reports as invalid JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; }

    [JsonPropertyName("appId")]
    public string AppId { get; init; } = string.Empty;

    [JsonPropertyName("channel")]
    public string Channel { get; init; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("generatedAtUtc")]
    public DateTimeOffset GeneratedAtUtc { get; init; }

    [JsonPropertyName("expiresAtUtc")]
    public DateTimeOffset ExpiresAtUtc { get; init; }

    /// <summary>
    /// Must equal the identifier derived from whichever trusted key actually verified the
    /// signature.
    /// </summary>
    [JsonPropertyName("signingKeyId")]
    public string SigningKeyId { get; init; } = string.Empty;

    /// <summary>
    /// Whether this may be empty depends on the PublisherTrust supplied to Validate.
    /// </summary>
    [JsonPropertyName("publisherCertificateSha256")]
    public string PublisherCertificateSha256 { get; init; } = string.Empty;

    [JsonPropertyName("feed")]
    public SignedUpdateFile Feed { get; init; } = new();

    [JsonPropertyName("installer")]
    public SignedUpdateFile Installer { get; init; } = new();

    [JsonPropertyName("assets")]
    public IReadOnlyList<SignedUpdateAsset> Assets { get; init; } = [];

    /// <summary>
    /// Verifies the detached signature over the exact manifest bytes before semantic JSON parsing.
    /// Any match against the supplied ECDSA P-256 SubjectPublicKeyInfo values is trusted.
    /// </summary>
    public static SignedUpdateManifest VerifyAndParse(
        ReadOnlySpan<byte> document,
        ReadOnlySpan<byte> signature,
        IEnumerable<ReadOnlyMemory<byte>> trustedSubjectPublicKeys,
        string expectedAppId,
        string expectedChannel,
        IEnumerable<string> trustedPublisherCertificateSha256,
        DateTimeOffset now)
        => VerifyAndParse(document, signature, trustedSubjectPublicKeys,
            expectedAppId, expectedChannel, PublisherTrust.ForCertificates(trustedPublisherCertificateSha256),
            now);

    /// <summary>
    /// Works in three stages that must stay in order: size checks, finding a trusted key whose
    /// signature check passes, then strict JSON parsing and Validate; nothing from the JSON is read
    /// before the signature has been checked.
    /// </summary>
    public static SignedUpdateManifest VerifyAndParse(
        ReadOnlySpan<byte> document,
        ReadOnlySpan<byte> signature,
        IEnumerable<ReadOnlyMemory<byte>> trustedSubjectPublicKeys,
        string expectedAppId,
        string expectedChannel,
        PublisherTrust publisherTrust,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(publisherTrust);
        if (document.IsEmpty || document.Length > MaximumDocumentBytes)
        {
            throw new InvalidDataException("The signed update manifest has an invalid size.");
        }
        // An IEEE P1363 P-256 signature is r and s of 32 bytes each, so any other length cannot
        // verify.
        if (signature.Length != 64)
        {
            throw new CryptographicException("The update manifest signature has an invalid size.");
        }

        // Keys are tried in the order supplied; the first one that verifies is used.
        ReadOnlyMemory<byte>[] trustedKeys = [.. trustedSubjectPublicKeys];
        string? signingKeyId = null;
        // A key that fails to import or is not 256-bit aborts the whole call with an exception
        // rather than being skipped, even if a later key would verify.
        foreach (ReadOnlyMemory<byte> spki in trustedKeys)
        {
            using ECDsa candidate = ECDsa.Create();
            try
            {
                candidate.ImportSubjectPublicKeyInfo(spki.Span, out int bytesRead);
                // A byte count short of the buffer means trailing data after the
                // SubjectPublicKeyInfo, which is rejected along with non-P-256 keys.
                if (bytesRead != spki.Length || candidate.KeySize != 256)
                {
                    throw new CryptographicException("The update verification key must be ECDSA P-256.");
                }
                // The signature covers the exact document bytes, so any reformatting of the JSON
                // breaks verification.
                if (!candidate.VerifyData(
                        document,
                        signature,
                        HashAlgorithmName.SHA256,
                        DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                {
                    continue;
                }
            }
            catch (Exception exception) when (exception is CryptographicException
                || exception is ArgumentException
                || exception is NotSupportedException)
            {
                throw new CryptographicException("An embedded update verification key is invalid.", exception);
            }

            signingKeyId = GetSigningKeyId(spki.Span);
            break;
        }
        if (signingKeyId is null)
        {
            throw new CryptographicException("The update manifest signature is not valid.");
        }

        SignedUpdateManifest manifest;
        try
        {
            // A document that is the JSON literal null deserializes to null and is reported as
            // empty; that InvalidDataException is not caught by the JsonException handler.
            manifest = JsonSerializer.Deserialize<SignedUpdateManifest>(document, JsonOptions)
                ?? throw new InvalidDataException("The signed update manifest is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The signed update manifest is not valid JSON.", exception);
        }

        // Ties the manifest's declared key to the key that verified it, so a manifest cannot claim
        // to be signed by a different trusted key.
        if (!string.Equals(manifest.SigningKeyId, signingKeyId, StringComparison.Ordinal))
        {
            throw new CryptographicException("The update manifest signing-key identity is inconsistent.");
        }
        manifest.Validate(expectedAppId, expectedChannel, publisherTrust, now);
        return manifest;
    }

    /// <summary>
    /// Decodes ASCII base64 and trims surrounding whitespace such as a trailing newline; the
    /// decoded length is not checked here because VerifyAndParse requires exactly 64 bytes.
    /// </summary>
    public static byte[] DecodeSignature(ReadOnlySpan<byte> signatureText)
    {
        if (signatureText.IsEmpty || signatureText.Length > MaximumSignatureTextBytes)
        {
            throw new CryptographicException("The update manifest signature file has an invalid size.");
        }
        try
        {
            string base64 = Encoding.ASCII.GetString(signatureText).Trim();
            return Convert.FromBase64String(base64);
        }
        catch (FormatException exception)
        {
            throw new CryptographicException("The update manifest signature is not valid base64.", exception);
        }
    }

    /// <summary>
    /// The identifier is the first 16 bytes of the SHA-256 of the DER key, written as 32 uppercase
    /// hex characters.
    /// </summary>
    public static string GetSigningKeyId(ReadOnlySpan<byte> subjectPublicKeyInfo)
        => Convert.ToHexString(SHA256.HashData(subjectPublicKeyInfo)[..16]);

    /// <summary>
    /// Checks the identity first, then requires the hash (compared ignoring case) and the exact
    /// byte size to match.
    /// </summary>
    public SignedUpdateAsset RequireAsset(
        string packageId,
        string version,
        string type,
        string fileName,
        string sha256,
        long size)
    {
        SignedUpdateAsset asset = RequireAssetIdentity(packageId, version, type, fileName);
        if (!string.Equals(asset.Sha256, sha256, StringComparison.OrdinalIgnoreCase)
            || asset.Size != size)
        {
            throw new CryptographicException(
                $"Update package metadata is not authorized by the signed manifest: {fileName}");
        }
        return asset;
    }

    public SignedUpdateAsset RequireAssetIdentity(
        string packageId,
        string version,
        string type,
        string fileName)
    {
        // For a manifest that passed Validate, file names are unique even ignoring case, so at
        // most one asset matches and SingleOrDefault does not throw.
        SignedUpdateAsset? asset = Assets.SingleOrDefault(asset =>
            string.Equals(asset.PackageId, packageId, StringComparison.Ordinal)
            && string.Equals(asset.Version, version, StringComparison.Ordinal)
            && string.Equals(asset.Type, type, StringComparison.Ordinal)
            && string.Equals(asset.FileName, fileName, StringComparison.Ordinal));
        return asset is not null
            ? asset
            : throw new CryptographicException(
                $"Update package identity is not authorized by the signed manifest: {fileName}");
    }

    private void Validate(
        string expectedAppId,
        string expectedChannel,
        PublisherTrust publisherTrust,
        DateTimeOffset now)
    {
        if (SchemaVersion != CurrentSchemaVersion)
        {
            throw new InvalidDataException($"Unsupported update manifest schema: {SchemaVersion}");
        }
        if (!string.Equals(AppId, expectedAppId, StringComparison.Ordinal)
            || !string.Equals(Channel, expectedChannel, StringComparison.Ordinal))
        {
            throw new CryptographicException("The update manifest is for a different product or channel.");
        }
        if (!VersionPattern.IsMatch(Version))
        {
            throw new InvalidDataException("The update manifest version is invalid.");
        }
        // Both timestamps must be present, and the manifest may be valid for at most 370 days
        // after it was generated.
        if (GeneratedAtUtc == default
            || ExpiresAtUtc == default
            || ExpiresAtUtc <= GeneratedAtUtc
            || ExpiresAtUtc > GeneratedAtUtc.AddDays(370))
        {
            throw new CryptographicException("The update manifest has an invalid validity period.");
        }
        // Clock problems throw UpdateClockException instead of CryptographicException, so callers
        // can treat a wrong local clock separately from a bad signature.
        if (GeneratedAtUtc > now + MaximumFutureClockSkew)
        {
            // Verification is deliberately offline and local. A future timestamp is an
            // ordinary client-PC clock error, not evidence that a valid manifest is an attack.
            throw new UpdateClockException("The update manifest is dated in the future for this PC.");
        }
        if (ExpiresAtUtc <= now)
        {
            // Checking after signature verification distinguishes a genuinely stale mirror
            // response from tampering and gives an actionable clock/time-source diagnosis.
            throw new UpdateClockException("The update manifest has expired for this PC.");
        }
        // With no trusted publishers the manifest must not name one; otherwise it must name one
        // that the trust set accepts.
        if (publisherTrust.IsEmpty)
        {
            if (!string.IsNullOrEmpty(PublisherCertificateSha256))
            {
                throw new CryptographicException(
                    "The update manifest names a publisher, but this build does not trust that publisher identity.");
            }
        }
        else if (string.IsNullOrEmpty(PublisherCertificateSha256)
            || !publisherTrust.MayName(
                NormalizeSha256(PublisherCertificateSha256)))
        {
            throw new CryptographicException(
                "The update manifest names an untrusted publisher certificate.");
        }

        // The feed and installer names are fixed, and the installer name must carry the manifest's
        // own Version.
        ValidateFile(Feed, "release feed");
        if (!string.Equals(Feed.FileName, "releases.win.json", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The update manifest identifies an unexpected release feed.");
        }
        ValidateFile(Installer, "installer");
        if (!string.Equals(Installer.FileName, $"Flashback-Setup-{Version}.exe", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The update manifest identifies an unexpected installer.");
        }
        // At least one and at most eight package assets are allowed.
        if (Assets.Count is < 1 or > 8)
        {
            throw new InvalidDataException("The update manifest contains an invalid number of package assets.");
        }

        // Both sets ignore case, so file names or identities that differ only in case count as
        // duplicates.
        HashSet<string> fileNames = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> packageIdentities = new(StringComparer.OrdinalIgnoreCase);
        int currentFullPackages = 0;
        foreach (SignedUpdateAsset asset in Assets)
        {
            ValidateFile(asset, "update package");
            // Each asset must belong to this app, have a well-formed version, be typed Full or
            // Delta and be a .nupkg file.
            if (!string.Equals(asset.PackageId, AppId, StringComparison.Ordinal)
                || !VersionPattern.IsMatch(asset.Version)
                || asset.Type is not ("Full" or "Delta")
                || !asset.FileName.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    $"The update manifest contains invalid package metadata: {asset.FileName}");
            }
            if (!fileNames.Add(asset.FileName)
                || !packageIdentities.Add($"{asset.PackageId}|{asset.Version}|{asset.Type}"))
            {
                throw new InvalidDataException("The update manifest contains duplicate package assets.");
            }
            // Older versions and delta packages may appear, but exactly one Full package must
            // match the manifest's own Version.
            if (asset.Version == Version && asset.Type == "Full")
            {
                currentFullPackages++;
            }
        }
        if (currentFullPackages != 1)
        {
            throw new InvalidDataException(
                "The update manifest must authorize exactly one current full package.");
        }
    }

    /// <summary>
    /// The name must be bare, with no directory part and no colon; the size must be between 1 byte
    /// and 2 GiB; the hash must already be uppercase hex.
    /// </summary>
    private static void ValidateFile(SignedUpdateFile file, string label)
    {
        if (string.IsNullOrWhiteSpace(file.FileName)
            || Path.GetFileName(file.FileName) != file.FileName
            || file.FileName.Contains(':')
            || file.Size <= 0
            || file.Size > 2L * 1024 * 1024 * 1024
            || !HashPattern.IsMatch(file.Sha256))
        {
            throw new InvalidDataException($"The signed {label} metadata is invalid.");
        }
    }

    /// <summary>
    /// Removes colons and uppercases the value, so "ab:cd:…" becomes "ABCD…", then requires the
    /// same 64-hex form as file hashes.
    /// </summary>
    private static string NormalizeSha256(string value)
    {
        string normalized = value.Replace(":", string.Empty, StringComparison.Ordinal)
            .ToUpperInvariant();
        return HashPattern.IsMatch(normalized)
            ? normalized
            : throw new InvalidDataException("A publisher certificate fingerprint is invalid.");
    }
}

/// <summary>
/// Holds the size, name and SHA-256 that ValidateFile checks for the feed, the installer and every
/// asset.
/// </summary>
public class SignedUpdateFile
{
    [JsonPropertyName("size")]
    public long Size { get; init; }

    [JsonPropertyName("fileName")]
    public string FileName { get; init; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = string.Empty;
}

public sealed class SignedUpdateAsset : SignedUpdateFile
{
    [JsonPropertyName("packageId")]
    public string PackageId { get; init; } = string.Empty;

    /// <summary>
    /// This is the package's own version from the asset entry, separate from the manifest-level
    /// Version that Validate compares it with.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("type")]
    public string Type { get; init; } = string.Empty;
}
