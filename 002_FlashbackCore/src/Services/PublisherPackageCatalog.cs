/*
 * Builds, signs, verifies and parses a small JSON catalog that ties one application, channel and
 * version to a single update package's exact filename, SHA-256 hash and size. Signing produces a
 * detached CMS signature over the exact serialized bytes, optionally with an RFC 3161 timestamp
 * obtained through a caller-supplied exchange function. Verification checks sizes and the
 * cryptographic signature first, then the signer's code-signing usage. It then either matches a
 * pinned certificate fingerprint against the caller's clock or checks a timestamp and identity
 * chain through PublisherTrust, and only after that deserializes and validates the JSON. The
 * verified catalog is then matched field by field against an update asset by RequirePackage.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Flashback.Core.Services;

/// <summary>
/// Publisher-signed, architecture-scoped package authority. The package
/// catalog carries the exact filename/hash/size identity of one update
/// package for a given application, channel and version.
/// </summary>
public sealed record VerifiedPublisherPackageCatalog(
    PublisherPackageCatalog Catalog,
    string PublisherCertificateSha256,
    PublisherTrust Trust);

public sealed class PublisherPackageCatalog
{
    /// <summary>
    /// Create always stamps this value, and Validate rejects a catalog carrying any other value.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// A 16 KiB cap, enforced by ValidateDocumentSize before signing and before any decoding during
    /// verification.
    /// </summary>
    public const int MaximumDocumentBytes = 16 * 1024;
    /// <summary>
    /// The encoded signature is held to 128 KiB both when EncodeSignature produces it and when
    /// VerifyAndParse receives it.
    /// </summary>
    public const int MaximumSignatureBytes = 128 * 1024;
    /// <summary>
    /// Appended to the full package filename, so a package named "app.nupkg" pairs with
    /// "app.nupkg.publisher.json" and "app.nupkg.publisher.p7s".
    /// </summary>
    public const string DocumentSuffix = ".publisher.json";
    public const string SignatureSuffix = ".publisher.p7s";
    /// <summary>
    /// The code-signing extended key usage OID that RequireCodeSigningCertificate demands of every
    /// publisher certificate.
    /// </summary>
    private const string CodeSigningEku = "1.3.6.1.5.5.7.3.3";
    private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
    /// <summary>
    /// The RFC 3161 timestamp-token attribute OID; the token is stored as an unsigned attribute so
    /// that adding it leaves the signed bytes unchanged.
    /// </summary>
    private const string TimestampTokenOid = "1.2.840.113549.1.9.16.2.14";
    /// <summary>
    /// Timestamps later than the verifier's clock plus this tolerance are rejected in
    /// VerifyTimestamp.
    /// </summary>
    private static readonly TimeSpan MaximumClockSkew = SignedUpdateManifest.MaximumFutureClockSkew;

    /// <summary>
    /// Requires three numeric parts with an optional suffix after '-' or '.', so "1.2.3-beta.1"
    /// matches and "1.2" does not; \z also refuses a trailing newline.
    /// </summary>
    private static readonly Regex VersionPattern = new(
        @"^[0-9]+\.[0-9]+\.[0-9]+(?:[-.][0-9A-Za-z.-]+)?\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Only uppercase hex passes, so lowercase hashes must first go through NormalizeSha256 or be
    /// uppercased.
    /// </summary>
    private static readonly Regex HashPattern = new(
        "^[0-9A-F]{64}\\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// Case-sensitive names and disallowed unmapped members make any unknown or differently cased
    /// property throw JsonException, which VerifyAndParse turns into InvalidDataException.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true
    };

    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; }

    [JsonPropertyName("appId")]
    public string AppId { get; init; } = string.Empty;

    [JsonPropertyName("channel")]
    public string Channel { get; init; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("package")]
    public SignedUpdateFile Package { get; init; } = new();

    /// <summary>
    /// Only the hash is checked here, with colons stripped and letters uppercased; the remaining
    /// fields are validated when Serialize runs.
    /// </summary>
    public static PublisherPackageCatalog Create(
        string appId,
        string channel,
        string version,
        string packageFileName,
        string packageSha256,
        long packageSize)
        => new()
        {
            SchemaVersion = CurrentSchemaVersion,
            AppId = appId,
            Channel = channel,
            Version = version,
            Package = new SignedUpdateFile
            {
                FileName = packageFileName,
                Sha256 = NormalizeSha256(packageSha256),
                Size = packageSize
            }
        };

    public byte[] Serialize()
    {
        // Validation is fixed to app "Flashback.Desktop" and channel "win-x64", so a catalog with
        // any other identity cannot be serialized.
        Validate("Flashback.Desktop", "win-x64");
        // The signature covers these exact bytes, trailing newline included, so the stored
        // document must never be reformatted after signing.
        return Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(this, JsonOptions) + "\n");
    }

    public static byte[] SignDetached(
        ReadOnlySpan<byte> document,
        X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        ValidateDocumentSize(document);
        if (!certificate.HasPrivateKey)
            throw new CryptographicException(
                "The publisher certificate does not have an accessible private key.");
        RequireCodeSigningCertificate(certificate);
        // The certificate's validity window is checked against the local clock before any signing
        // work.
        var now = DateTimeOffset.UtcNow;
        if (now < certificate.NotBefore.ToUniversalTime()
            || now > certificate.NotAfter.ToUniversalTime())
        {
            throw new CryptographicException(
                "The publisher certificate is not currently valid.");
        }

        var content = new ContentInfo(document.ToArray());
        // Detached mode keeps the document out of the signature, so the verifier must supply
        // identical document bytes.
        var cms = new SignedCms(content, detached: true);
        // Only the leaf certificate is embedded, which verification needs because it rejects
        // signatures lacking a signer certificate.
        var signer = new CmsSigner(
            SubjectIdentifierType.IssuerAndSerialNumber,
            certificate)
        {
            DigestAlgorithm = new Oid(Sha256Oid),
            IncludeOption = X509IncludeOption.EndCertOnly
        };
        cms.ComputeSignature(signer, silent: true);

        return EncodeSignature(cms);
    }

    /// <summary>
    /// Signs with an explicitly supplied private key, embeds the intermediates, and then attaches a
    /// timestamp token from the exchange callback.
    /// </summary>
    public static byte[] SignDetachedWithTimestamp(
        ReadOnlySpan<byte> document,
        X509Certificate2 certificate,
        AsymmetricAlgorithm privateKey,
        X509Certificate2Collection intermediateCertificates,
        Func<byte[], byte[]> exchangeTimestamp)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        ArgumentNullException.ThrowIfNull(privateKey);
        ArgumentNullException.ThrowIfNull(intermediateCertificates);
        ArgumentNullException.ThrowIfNull(exchangeTimestamp);

        ValidateDocumentSize(document);
        RequireCodeSigningCertificate(certificate);
        var now = DateTimeOffset.UtcNow;
        if (now < certificate.NotBefore.ToUniversalTime()
            || now > certificate.NotAfter.ToUniversalTime())
        {
            throw new CryptographicException(
                "The publisher certificate is not currently valid.");
        }

        var cms = new SignedCms(new ContentInfo(document.ToArray()), detached: true);
        var signer = new CmsSigner(
            SubjectIdentifierType.IssuerAndSerialNumber,
            certificate,
            privateKey)
        {
            DigestAlgorithm = new Oid(Sha256Oid),
            IncludeOption = X509IncludeOption.EndCertOnly
        };
        // Certificates whose subject and issuer names are equal, meaning self-signed roots, are
        // skipped, so only intermediates travel in the signature.
        foreach (var intermediate in intermediateCertificates)
        {
            if (!string.Equals(
                    intermediate.Subject,
                    intermediate.Issuer,
                    StringComparison.Ordinal))
            {
                signer.Certificates.Add(intermediate);
            }
        }
        cms.ComputeSignature(signer, silent: true);

        // The signer just computed is the only one, so index 0 is that signer.
        var signerInfo = cms.SignerInfos[0];
        // The request hashes this signer's signature value with a fresh 16-byte nonce and asks for
        // the authority's certificates, which VerifyTimestamp later passes to
        // VerifyTimestampAuthority.
        var timestampRequest = Rfc3161TimestampRequest.CreateFromSignerInfo(
            signerInfo,
            HashAlgorithmName.SHA256,
            requestSignerCertificates: true,
            nonce: RandomNumberGenerator.GetBytes(16));
        // The callback does the transport only: it receives the encoded request and must return
        // the raw response bytes.
        var responseBytes = exchangeTimestamp(timestampRequest.Encode());
        var timestamp = timestampRequest.ProcessResponse(
            responseBytes,
            out var consumed);
        // Any bytes after the decoded response are treated as an error rather than ignored.
        if (consumed != responseBytes.Length)
            throw new CryptographicException(
                "The timestamp response contains trailing data.");

        signerInfo.AddUnsignedAttribute(new AsnEncodedData(
            new Oid(TimestampTokenOid), timestamp.AsSignedCms().Encode()));
        return EncodeSignature(cms);
    }

    /// <summary>
    /// Convenience overload that turns a list of pinned certificate fingerprints into a
    /// PublisherTrust.
    /// </summary>
    public static VerifiedPublisherPackageCatalog VerifyAndParse(
        ReadOnlySpan<byte> document,
        ReadOnlySpan<byte> signature,
        IEnumerable<string> trustedPublisherCertificateSha256,
        string expectedAppId,
        string expectedChannel,
        DateTimeOffset now)
        => VerifyAndParse(
            document,
            signature,
            PublisherTrust.ForCertificates(trustedPublisherCertificateSha256),
            expectedAppId,
            expectedChannel,
            now);

    public static VerifiedPublisherPackageCatalog VerifyAndParse(
        ReadOnlySpan<byte> document,
        ReadOnlySpan<byte> signature,
        PublisherTrust trust,
        string expectedAppId,
        string expectedChannel,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(trust);
        ValidateDocumentSize(document);
        // Empty or oversized signatures are refused before any ASN.1 decoding is attempted.
        if (signature.IsEmpty || signature.Length > MaximumSignatureBytes)
            throw new CryptographicException(
                "The publisher catalog signature has an invalid size.");
        if (trust.IsEmpty)
            throw new CryptographicException(
                "No publisher identities are embedded in this build.");

        SignedCms cms;
        SignerInfo signer;
        X509Certificate2 certificate;
        string publisherSha256;
        PublisherPackageCatalog catalog;
        try
        {
            cms = new SignedCms(
                new ContentInfo(document.ToArray()),
                detached: true);
            cms.Decode(signature.ToArray());
            // More than one signer would leave it unclear which identity authorized the catalog,
            // so anything other than one is refused.
            if (cms.SignerInfos.Count != 1)
                throw new CryptographicException(
                    "The publisher catalog must contain exactly one signer.");
            // This checks only the cryptographic signature over the document; certificate trust is
            // decided below by pinning or chain validation.
            cms.CheckSignature(verifySignatureOnly: true);
        }
        catch (CryptographicException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException)
        {
            // Argument and invalid-operation errors from decoding are wrapped so this stage
            // reports them as CryptographicException; other exception types propagate unchanged.
            throw new CryptographicException(
                "The publisher catalog signature is invalid.",
                exception);
        }

        signer = cms.SignerInfos[0];
        // The digest algorithm is checked by OID even after the signature verifies, so a signature
        // using any other digest is refused.
        if (!string.Equals(
                signer.DigestAlgorithm.Value,
                Sha256Oid,
                StringComparison.Ordinal))
        {
            throw new CryptographicException(
                "The publisher catalog signature does not use SHA-256.");
        }
        // .NET's X509 is mutable/disposable; give validation its own
        // owned copy so the original remains owned by SignedCms.
        certificate = signer.Certificate is null
            ? throw new CryptographicException(
                "The publisher catalog signature does not include its signer certificate.")
            : new X509Certificate2(signer.Certificate);
        try
        {
            // The code-signing usage check applies on both trust paths below.
            RequireCodeSigningCertificate(certificate);
            // The fingerprint is uppercased to match the convention of the pinned values it is
            // compared against.
            publisherSha256 = certificate
                .GetCertHashString(HashAlgorithmName.SHA256)
                .ToUpperInvariant();
            if (trust.PinsCertificate(publisherSha256))
            {
                // A pinned certificate is checked against the caller's current time, and failures
                // raise UpdateClockException rather than CryptographicException.
                if (now < certificate.NotBefore.ToUniversalTime()
                    || now > certificate.NotAfter.ToUniversalTime())
                {
                    throw new UpdateClockException(
                        "The package-catalog publisher certificate is not valid at this PC's current time.");
                }
            }
            else if (trust.SigningIdentities.Count > 0)
            {
                // Without a pin, the signature time comes from a verified timestamp, so a
                // certificate that has expired since signing can still pass if it was valid when
                // timestamped.
                var signatureTime = VerifyTimestamp(
                    signer,
                    certificate,
                    trust,
                    now);
                trust.VerifyIdentityChain(
                    certificate,
                    cms.Certificates,
                    signatureTime);
            }
            else
            {
                throw new CryptographicException(
                    "The package catalog was signed by an unexpected publisher certificate.");
            }

            try
            {
                // JSON is parsed only after trust is established; a literal null document becomes
                // InvalidDataException.
                catalog = JsonSerializer.Deserialize<PublisherPackageCatalog>(
                    document,
                    JsonOptions)
                    ?? throw new InvalidDataException(
                        "The publisher package catalog is empty.");
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException(
                    "The publisher package catalog is not valid JSON.",
                    exception);
            }

            // The app id and channel must equal the caller's expectations exactly, using ordinal
            // comparison.
            catalog.Validate(expectedAppId, expectedChannel);
            return new VerifiedPublisherPackageCatalog(
                catalog,
                publisherSha256,
                trust);
        }
        finally
        {
            // Disposes the copy made above on every path, success or failure.
            certificate.Dispose();
        }
    }

    private static DateTimeOffset VerifyTimestamp(
        SignerInfo signer,
        X509Certificate2 certificate,
        PublisherTrust trust,
        DateTimeOffset now)
    {
        // Values are gathered across all timestamp attributes, so two attributes holding one token
        // each are rejected just like one attribute holding two.
        var attributes = signer.UnsignedAttributes.Cast<CryptographicAttributeObject>()
            .Where(attribute => string.Equals(
                attribute.Oid.Value,
                TimestampTokenOid,
                StringComparison.Ordinal))
            .SelectMany(attribute => attribute.Values
                .Cast<AsnEncodedData>())
            .ToArray();
        if (attributes.Length != 1)
            throw new CryptographicException(
                "The publisher catalog signature must carry exactly one timestamp.");

        // The consumed count must equal the raw length, which rejects tokens followed by trailing
        // bytes.
        if (!Rfc3161TimestampToken.TryDecode(
                attributes[0].RawData,
                out var token,
                out var consumed)
            || consumed != attributes[0].RawData.Length)
            throw new CryptographicException(
                "The publisher catalog timestamp is malformed.");
        // The token must cover this signer's signature value; the returned authority certificate
        // is disposed by the using block.
        if (!token.VerifySignatureForSignerInfo(signer, out var authority)
            || authority is null)
            throw new CryptographicException(
                "The publisher catalog timestamp does not cover this signature.");

        using (authority)
        {
            var timestamp = token.TokenInfo.Timestamp;
            // With a skew of S, a token time later than now + S raises UpdateClockException.
            if (timestamp > now + MaximumClockSkew)
                throw new UpdateClockException(
                    "The publisher catalog is timestamped in the future for this PC.");
            // The timestamp must fall inside the signer certificate's validity window, inclusive
            // at both ends.
            if (timestamp < certificate.NotBefore.ToUniversalTime()
                || timestamp > certificate.NotAfter.ToUniversalTime())
                throw new CryptographicException(
                    "The publisher catalog was not timestamped while its certificate was valid.");
            // The timestamp authority is validated at the timestamp time using the certificates
            // carried inside the token.
            trust.VerifyTimestampAuthority(
                authority,
                token.AsSignedCms().Certificates,
                timestamp);
            return timestamp;
        }
    }

    private static byte[] EncodeSignature(SignedCms cms)
    {
        var signature = cms.Encode();
        // The same size limit applies to produced signatures, so a signature that verification
        // would later reject is never produced.
        if (signature.Length is <= 0 or > MaximumSignatureBytes)
            throw new CryptographicException(
                "The publisher catalog signature has an invalid size.");
        return signature;
    }

    /// <summary>
    /// All comparisons are ordinal, so the asset's hash must use the same uppercase hex as the
    /// catalog.
    /// </summary>
    public void RequirePackage(SignedUpdateAsset asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        if (!string.Equals(Version, asset.Version, StringComparison.Ordinal)
            || !string.Equals(
                Package.FileName,
                asset.FileName,
                StringComparison.Ordinal)
            || !string.Equals(
                Package.Sha256,
                asset.Sha256,
                StringComparison.Ordinal)
            || Package.Size != asset.Size)
        {
            throw new CryptographicException(
                "The publisher catalog does not authorize the exact update package: "
                + asset.FileName);
        }
    }

    public static string GetDocumentFileName(string packageFileName)
        => RequireSafePackageFileName(packageFileName) + DocumentSuffix;

    public static string GetSignatureFileName(string packageFileName)
        => RequireSafePackageFileName(packageFileName) + SignatureSuffix;

    /// <summary>
    /// Shared by Serialize, with fixed identity values, and by VerifyAndParse, with caller-supplied
    /// ones.
    /// </summary>
    private void Validate(string expectedAppId, string expectedChannel)
    {
        if (SchemaVersion != CurrentSchemaVersion
            || !string.Equals(AppId, expectedAppId, StringComparison.Ordinal)
            || !string.Equals(Channel, expectedChannel, StringComparison.Ordinal)
            || !VersionPattern.IsMatch(Version))
        {
            throw new InvalidDataException(
                "The publisher package catalog identity is invalid.");
        }
        RequireSafePackageFileName(Package.FileName);
        // The package must end in ".nupkg" in any letter case, have a size from 1 byte up to
        // exactly 2 GiB, and carry a 64-character uppercase hex hash.
        if (!Package.FileName.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase)
            || Package.Size is <= 0 or > 2L * 1024 * 1024 * 1024
            || !HashPattern.IsMatch(Package.Sha256))
        {
            throw new InvalidDataException(
                "The publisher package catalog contains invalid package metadata.");
        }
    }

    private static void ValidateDocumentSize(ReadOnlySpan<byte> document)
    {
        if (document.IsEmpty || document.Length > MaximumDocumentBytes)
            throw new InvalidDataException(
                "The publisher package catalog has an invalid size.");
    }

    /// <summary>
    /// A certificate with no enhanced key usage extension is refused outright; at least one
    /// extension must list the code-signing OID.
    /// </summary>
    private static void RequireCodeSigningCertificate(X509Certificate2 certificate)
    {
        var usageExtensions = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>()
        .ToArray();
        if (usageExtensions.Length == 0
            || !usageExtensions.SelectMany(extension => extension.EnhancedKeyUsages.Cast<Oid>())
                .Any(oid => string.Equals(
                    oid.Value,
                    CodeSigningEku,
                    StringComparison.Ordinal)))
        {
            throw new CryptographicException(
                "The publisher certificate is not valid for code signing.");
        }
    }

    private static string RequireSafePackageFileName(string value)
    {
        // A value must equal its own Path.GetFileName, so "dir/app.nupkg" fails; a colon is
        // refused on every platform as well.
        if (string.IsNullOrWhiteSpace(value)
            || !string.Equals(
                Path.GetFileName(value),
                value,
                StringComparison.Ordinal)
            || value.Contains(':', StringComparison.Ordinal))
            throw new InvalidDataException(
                "The publisher catalog contains an unsafe package filename.");
        return value;
    }

    private static string NormalizeSha256(string value)
    {
        // For example, "ab:cd:…" becomes "ABCD…", which must then be exactly 64 hex characters.
        var normalized = value
            .Replace(":", string.Empty, StringComparison.Ordinal)
            .ToUpperInvariant();
        if (!HashPattern.IsMatch(normalized))
            throw new InvalidDataException(
                "A publisher package hash or certificate fingerprint is invalid.");
        return normalized;
    }
}
