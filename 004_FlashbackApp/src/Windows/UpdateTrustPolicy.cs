/*
 * Builds the updater's trust policy from key/value metadata embedded in an assembly, checking
 * every value up front so that a malformed build fails as soon as the policy is loaded.
 * FromAssembly gathers the AssemblyMetadataAttribute pairs and hands them to FromMetadata, which
 * parses two boolean switches, the verification keys, the certificate fingerprints and the signing
 * identities. The private constructor then applies the consistency rules shared by every factory,
 * including the CreateRequired overloads, which build an always-required policy from values the
 * caller supplies. List values may be separated by ';' or '|'.
 */
using System.Reflection;
using System.Security.Cryptography;
using Flashback.Core.Services;

namespace Flashback.App.Windows;

// Immutable updater trust material embedded in the assembly. A build may contain zero, one, or more
// ECDSA P-256 public keys, which allows verification-key rotation.
internal sealed class UpdateTrustPolicy
{
    private const string RequiredMetadataName = "Flashback.RequireTrustedUpdates";
    private const string RequirePublisherMetadataName = "Flashback.RequirePublisherSignature";
    private const string PublicKeysMetadataName = "Flashback.UpdateManifestPublicKeys";
    private const string PublisherCertificatesMetadataName = "Flashback.PublisherCertificateSha256";
    private const string PublisherIdentitiesMetadataName = "Flashback.PublisherSigningIdentities";

    private UpdateTrustPolicy(
        bool isRequired,
        bool requirePublisherSignature,
        IReadOnlyList<ReadOnlyMemory<byte>> manifestPublicKeys,
        PublisherTrust publisherTrust)
    {
        // Publisher enforcement is only meaningful on top of signed manifests, so it may not be
        // switched on alone.
        if (requirePublisherSignature && !isRequired)
        {
            throw new InvalidOperationException("Publisher-signature enforcement cannot be enabled without signed update manifests.");
        }
        if (isRequired && manifestPublicKeys.Count == 0)
        {
            throw new InvalidOperationException("Trusted updates require at least one embedded manifest verification key.");
        }
        // Enforcement must be on exactly when publisher trust is non-empty, so enforcement with no
        // identities throws, and so do identities embedded while enforcement is off.
        if (requirePublisherSignature == publisherTrust.IsEmpty)
        {
            throw new InvalidOperationException("The publisher-signature policy and embedded publisher identities are inconsistent.");
        }

        IsRequired = isRequired;
        RequirePublisherSignature = requirePublisherSignature;
        ManifestPublicKeys = manifestPublicKeys;
        PublisherTrust = publisherTrust;
    }

    public bool IsRequired { get; }

    public bool RequirePublisherSignature { get; }

    // Decoded and validated once, when the policy is built.
    public IReadOnlyList<ReadOnlyMemory<byte>> ManifestPublicKeys { get; }

    public PublisherTrust PublisherTrust { get; }

    public static UpdateTrustPolicy FromAssembly(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        // Attributes with a null value are dropped, so such a key reads as absent. Two attributes
        // with the same key make ToDictionary throw.
        var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(static attribute => attribute.Value is not null)
            .ToDictionary(static attribute => attribute.Key, static attribute => attribute.Value!, StringComparer.Ordinal);
        return FromMetadata(metadata);
    }

    internal static UpdateTrustPolicy FromMetadata(IReadOnlyDictionary<string, string> metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        // A missing switch means false. A value bool.TryParse rejects, such as "1" or "yes",
        // throws instead of silently meaning false.
        var isRequired = ParseBooleanMetadata(metadata, RequiredMetadataName);
        var requirePublisherSignature = ParseBooleanMetadata(metadata, RequirePublisherMetadataName);
        var publicKeys = ParsePublicKeys(
            metadata.GetValueOrDefault(PublicKeysMetadataName));
        var fingerprints = ParseFingerprints(
            metadata.GetValueOrDefault(PublisherCertificatesMetadataName));
        var signingIdentities = ParseSigningIdentities(
            metadata.GetValueOrDefault(PublisherIdentitiesMetadataName) ?? string.Empty);
        return new UpdateTrustPolicy(
            isRequired,
            requirePublisherSignature,
            publicKeys,
            new PublisherTrust(fingerprints, signingIdentities));
    }

    internal static UpdateTrustPolicy CreateRequired(
        IEnumerable<ReadOnlyMemory<byte>> manifestPublicKeys,
        IEnumerable<string> publisherCertificateSha256,
        bool requirePublisherSignature = true)
    {
        // Joining with ';' sends caller-supplied fingerprints through the same splitting,
        // normalization and length check as embedded metadata. This overload trusts no signing
        // identities.
        var fingerprints = ParseFingerprints(string.Join(';', publisherCertificateSha256));
        return CreateRequired(
            manifestPublicKeys,
            new PublisherTrust(fingerprints, Array.Empty<string>()),
            requirePublisherSignature);
    }

    internal static UpdateTrustPolicy CreateRequired(
        IEnumerable<ReadOnlyMemory<byte>> manifestPublicKeys,
        PublisherTrust publisherTrust,
        bool requirePublisherSignature = true)
    {
        // ToArray takes a fixed list of the keys, so later changes to the caller's sequence do not
        // reach the policy.
        return new UpdateTrustPolicy(
            isRequired: true,
            requirePublisherSignature,
            manifestPublicKeys.ToArray(),
            publisherTrust);
    }

    private static bool ParseBooleanMetadata(IReadOnlyDictionary<string, string> metadata, string name)
    {
        if (!metadata.TryGetValue(name, out var raw))
        {
            return false;
        }
        if (!bool.TryParse(raw, out var value))
        {
            throw new InvalidOperationException("The embedded update policy value is invalid: " + name);
        }
        return value;
    }

    private static List<ReadOnlyMemory<byte>> ParsePublicKeys(string? value)
    {
        // An absent or empty value yields zero keys. The constructor rejects that only when
        // trusted updates are required.
        var segments = Split(value);
        var result = new List<ReadOnlyMemory<byte>>(segments.Length);
        foreach (var segment in segments)
        {
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(segment);
            }
            catch (FormatException ex)
            {
                throw new InvalidOperationException("An embedded update verification key is invalid.", ex);
            }
            // Pin the production algorithm so a mislabeled RSA/P-384 key or trailing bytes cannot
            // merely fail every update check on an affected user's machine.
            try
            {
                using var key = ECDsa.Create();
                // Importing a non-EC key throws CryptographicException. Comparing bytesRead with
                // the input length rejects DER followed by extra bytes, and KeySize rejects other
                // curves such as P-384.
                key.ImportSubjectPublicKeyInfo(bytes, out var bytesRead);
                if (bytesRead != bytes.Length || key.KeySize != 256)
                {
                    // Thrown so that the size and trailing-byte failures reach the same wrapping
                    // catch as import failures.
                    throw new CryptographicException();
                }
            }
            catch (CryptographicException ex)
            {
                throw new InvalidOperationException(
                    "An embedded update verification key is not an ECDSA P-256 key.",
                    ex);
            }
            // Only the validated DER bytes are kept; the ECDsa instance is disposed at the end of
            // the using block.
            result.Add(bytes);
        }
        return result;
    }

    private static string[] ParseFingerprints(string? value)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var fingerprint in Split(value))
        {
            // Colons are removed and letters uppercased, so "ab:cd:…" and "ABCD…" become one
            // entry. 64 hex characters is the 32-byte SHA-256 length.
            var normalized = fingerprint.Replace(":", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
            if (normalized.Length != 64 || normalized.Any(static character => !Uri.IsHexDigit(character)))
            {
                throw new InvalidOperationException("An embedded publisher certificate fingerprint is invalid.");
            }

            set.Add(normalized);
        }

        // The HashSet removes duplicates, and the resulting order is not guaranteed to follow the
        // input order.
        return [.. set];
    }

    private static string[] ParseSigningIdentities(string value)
    {
        // This reuses the persisted-trust normalizer, so build-time and runtime cannot normalize the
        // same identity differently.
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in Split(value))
        {
            try
            {
                // Identities that normalize to the same string collapse into one entry, and any
                // normalizer rejection becomes the same policy-load failure as the other fields.
                set.Add(PublisherTrust.NormalizeSigningIdentity(entry));
            }
            catch (InvalidDataException ex)
            {
                throw new InvalidOperationException("An embedded publisher signing identity is invalid.", ex);
            }
        }

        return [.. set];
    }

    private static string[] Split(string? value)
    {
        // Entries are trimmed and empty ones dropped, so " a ; ;b| c" yields "a", "b" and "c", and
        // null or whitespace yields an empty array.
        return (value ?? string.Empty).Split(
            [';', '|'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
