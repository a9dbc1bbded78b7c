/*
 * Holds a publisher trust profile of pinned SHA-256 certificate fingerprints, Artifact Signing
 * profile EKU identities and pinned identity-root thumbprints, and checks signer certificates
 * against it. The constructor turns every input into canonical text in ordinal sets, so later
 * lookups are plain string matches. VerifyIdentityChain first requires the certificate's EKUs to
 * match exactly one configured identity, then builds an X509 chain at the signing time and
 * requires its root to be one of the pinned roots. VerifyTimestampAuthority builds a similar chain
 * for the timestamp signer but pins no root. A chain failure made up only of unknown or offline
 * revocation raises UpdateRevocationUnavailableException instead of a plain
 * CryptographicException.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Flashback.Core.Services;

/// <summary>
/// Describes the Authenticode chain a signed publisher must terminate at.
/// </summary>
public sealed class PublisherTrust
{
    /// <summary>
    /// The Artifact Signing profile EKU that proves Microsoft-validated identity.
    /// Private-trust Artifact Signing profiles carry a different public prefix.
    /// </summary>
    public const string ArtifactSigningPublicTrustEku = "1.3.6.1.4.1.311.97.1.0";

    /// <summary>
    /// The SHA-256 thumbprint of Microsoft's only supported Artifact Signing identity root.
    /// </summary>
    public const string MicrosoftIdentityVerificationRootSha256 =
        "5367F20C7ADE0E2BCA790915056D086B720C33C1FA2A2661ACF787E3292E1270";
    /// <summary>
    /// Every configured identity and every extracted EKU must start with this prefix; the arcs
    /// after it are checked in NormalizeSigningIdentity.
    /// </summary>
    private const string ArtifactSigningEkuPrefix = "1.3.6.1.4.1.311.97.";
    private const string CodeSigningEku = "1.3.6.1.5.5.7.3.3";
    private const string TimeStampingEku = "1.3.6.1.5.5.7.3.8";
    /// <summary>
    /// Normalized pinned leaf fingerprints; PinsCertificate and IsEmpty read this set.
    /// </summary>
    private readonly HashSet<string> _certificates;
    /// <summary>
    /// Normalized identity EKUs; RequireIdentityCertificate needs exactly one of these on a
    /// certificate.
    /// </summary>
    private readonly HashSet<string> _identities;
    /// <summary>
    /// Normalized root thumbprints that a built identity chain must end at.
    /// </summary>
    private readonly HashSet<string> _identityRoots;
    /// <summary>
    /// When not null, chains trust only these anchors instead of the system root store.
    /// </summary>
    private readonly X509Certificate2Collection? _customRoots;
    private readonly X509RevocationMode _revocationMode;

    /// <summary>An empty trust profile.</summary>
    public static PublisherTrust None { get; } = new([], []);

    /// <summary>
    /// Creates the public Artifact Signing profile. The Microsoft identity root
    /// is verified against a fixed pin.
    /// </summary>
    public PublisherTrust(IEnumerable<string> certificateSha256, IEnumerable<string> signingIdentities)
        : this(
            certificateSha256,
            signingIdentities,
            [MicrosoftIdentityVerificationRootSha256],
            customRoots: null,
            X509RevocationMode.Online)
    {
    }

    /// <summary>
    /// Lets internal callers choose other roots, a custom trust store and the revocation mode; the
    /// public constructor always passes the fixed Microsoft root and online revocation.
    /// </summary>
    internal PublisherTrust(
        IEnumerable<string> certificateSha256,
        IEnumerable<string> signingIdentities,
        IEnumerable<string> identityRootSha256,
        X509Certificate2Collection? customRoots,
        X509RevocationMode revocationMode)
    {
        ArgumentNullException.ThrowIfNull(certificateSha256);
        ArgumentNullException.ThrowIfNull(signingIdentities);
        ArgumentNullException.ThrowIfNull(identityRootSha256);

        // Normalizing throws InvalidDataException on any malformed entry, so one bad value rejects
        // the whole profile; entries differing only in colons or letter case collapse into one.
        _certificates = certificateSha256
            .Select(NormalizeSha256)
            .ToHashSet(StringComparer.Ordinal);
        _identities = signingIdentities
            .Select(NormalizeSigningIdentity)
            .ToHashSet(StringComparer.Ordinal);
        _identityRoots = identityRootSha256
            .Select(NormalizeSha256)
            .ToHashSet(StringComparer.Ordinal);
        // An identity can only be accepted once its chain root matches _identityRoots, so
        // identities with no roots could never verify. Pinned certificates alone may come with no
        // roots.
        if (_identities.Count > 0 && _identityRoots.Count == 0)
        {
            throw new ArgumentException("Signing identities require at least one trusted root.", nameof(identityRootSha256));
        }
        _customRoots = customRoots;
        _revocationMode = revocationMode;
        // Sorted with ordinal comparison so the public lists come out in the same order on every
        // run.
        CertificateSha256 = _certificates.Order(StringComparer.Ordinal).ToArray();
        SigningIdentities = _identities.Order(StringComparer.Ordinal).ToArray();
    }

    /// <summary>Normalized SHA-256 fingerprints accepted as signers.</summary>
    public IReadOnlyList<string> CertificateSha256 { get; }

    /// <summary>Normalized Artifact Signing profile EKUs accepted as signers.</summary>
    public IReadOnlyList<string> SigningIdentities { get; }

    /// <summary>
    /// Whether no verifiable signer identity is configured. This is a fail-closed
    /// default, not an opportunity to accept an arbitrary certificate.
    /// </summary>
    public bool IsEmpty => _certificates.Count == 0 && _identities.Count == 0;

    /// <summary>Creates a profile that accepts only the listed certificates.</summary>
    public static PublisherTrust ForCertificates(IEnumerable<string> certificateSha256) =>
        new(certificateSha256, []);

    /// <summary>Returns whether the certificate is directly pinned.</summary>
    public bool PinsCertificate(string certificateSha256) =>
        _certificates.Contains(NormalizeSha256(certificateSha256));

    /// <summary>Returns whether the certificate should be named even if Windows rejects its chain.</summary>
    public bool MayName(string certificateSha256) =>
        PinsCertificate(certificateSha256) || _identities.Count > 0;

    /// <summary>Canonicalizes certificate, artifact, or active-slot SHA-256 text.</summary>
    public static string NormalizeSha256(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Colons are removed anywhere and letters uppercased, so "ab:cd:…" becomes "ABCD…"; spaces
        // are not removed, so an entry containing them fails the check.
        var normalized = value.Replace(":", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        // 64 hex characters is the text length of a 32-byte SHA-256 hash.
        if (normalized.Length != 64 || !normalized.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("A publisher certificate fingerprint is invalid.");
        }
        return normalized;
    }

    /// <summary>Validates the compact canonical Artifact Signing EKU representation.</summary>
    public static string NormalizeSigningIdentity(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Only surrounding whitespace is trimmed; inner spaces make the prefix or arc checks fail.
        var normalized = value.Trim();
        if (!normalized.StartsWith(ArtifactSigningEkuPrefix, StringComparison.Ordinal))
        {
            throw new InvalidDataException("A publisher signing identity must be an Artifact Signing profile EKU.");
        }
        // For "1.3.6.1.4.1.311.97.2.5" the arcs are ["2","5"] and pass. For the public-trust EKU
        // the arcs are ["1","0"] and fail the arcs[0] == "1" test, so that EKU can never be an
        // identity. A single arc such as "…97.7" fails the two-arc minimum.
        var arcs = normalized[ArtifactSigningEkuPrefix.Length..].Split('.');
        // Each arc needs 1 to 10 ASCII digits, no leading zero unless it is "0", and must fit a
        // uint, so a ten-digit "4294967296" is rejected by TryParse.
        if (arcs.Length is < 2 or > 16 || arcs[0] == "1" ||
            arcs.Any(static arc => arc.Length is 0 or > 10 ||
                                  !arc.All(char.IsAsciiDigit) ||
                                  (arc.Length > 1 && arc[0] == '0') ||
                                  !uint.TryParse(
                                      arc,
                                      System.Globalization.NumberStyles.None,
                                      System.Globalization.CultureInfo.InvariantCulture,
                                      out _)))
        {
            throw new InvalidDataException("A publisher signing identity is not a valid certificate-profile EKU.");
        }
        return normalized;
    }

    /// <summary>
    /// Extracts Artifact Signing certificate-profile EKUs from certificate metadata.
    /// This parser is for display and Artifact Signing metadata checks only; it is
    /// never evidence that the Authenticode certificate is publicly trusted.
    /// </summary>
    public static IReadOnlyList<string> GetSigningIdentities(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        // Malformed EKUs are dropped silently and do not fail the call; the order follows hash-set
        // enumeration.
        var values = new List<string>();
        foreach (var usage in GetEnhancedKeyUsages(certificate))
        {
            if (!usage.StartsWith(ArtifactSigningEkuPrefix, StringComparison.Ordinal))
            {
                continue;
            }
            try
            {
                values.Add(NormalizeSigningIdentity(usage));
            }
            catch (InvalidDataException)
            {
            }
        }
        return values;
    }

    /// <summary>Validates the public Authenticode EKUs and returns the single configured identity.</summary>
    public string RequireIdentityCertificate(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        var ekus = GetEnhancedKeyUsages(certificate);
        // Both the code-signing EKU and the public-trust Artifact Signing EKU must be present,
        // whatever identities are configured.
        if (!ekus.Contains(CodeSigningEku) || !ekus.Contains(ArtifactSigningPublicTrustEku))
        {
            throw new CryptographicException("The publisher certificate is not a public Artifact Signing code-signing certificate.");
        }

        // Zero matches, or a certificate carrying two configured identities, both fail; the
        // extracted list has no duplicates because it comes from a set.
        var matches = GetSigningIdentities(certificate).Where(_identities.Contains).ToArray();
        if (matches.Length != 1)
        {
            throw new CryptographicException("The publisher certificate does not carry a trusted signing identity.");
        }
        return matches[0];
    }

    /// <summary>Returns whether the supplied chain root is one of the configured trust anchors.</summary>
    public bool TrustsIdentityRoot(X509Certificate2 root)
    {
        ArgumentNullException.ThrowIfNull(root);
        // The hash string is uppercased so it matches the uppercase form made by NormalizeSha256.
        return _identityRoots.Contains(root.GetCertHashString(HashAlgorithmName.SHA256).ToUpperInvariant());
    }

    internal string VerifyIdentityChain(
        X509Certificate2 certificate,
        X509Certificate2Collection extraCertificates,
        DateTimeOffset signedAt)
    {
        // Identity checks run before the chain build, so a wrong certificate fails without any
        // revocation lookups.
        var identity = RequireIdentityCertificate(certificate);
        using var chain = CreateChain(extraCertificates, signedAt, CodeSigningEku);
        // Build returns false on any chain error; a failure caused only by revocation lookups gets
        // its own exception type first.
        if (!chain.Build(certificate))
        {
            ThrowIfOnlyRevocationUnavailable(chain);
            throw new CryptographicException(
                "The publisher certificate chain is not trusted: " +
                DescribeChainStatus(chain));
        }
        var elements = chain.ChainElements;
        // After a successful build the last element is the anchor. It must also match a pin even
        // when the system store already trusts it.
        var root = elements[^1].Certificate;
        if (!TrustsIdentityRoot(root))
        {
            throw new CryptographicException("The publisher certificate does not chain to the pinned signing root.");
        }
        return identity;
    }

    internal void VerifyTimestampAuthority(
        X509Certificate2 certificate,
        X509Certificate2Collection extraCertificates,
        DateTimeOffset timestamp)
    {
        // No root pin applies here; trust comes from the system store or from the custom roots.
        if (!GetEnhancedKeyUsages(certificate).Contains(TimeStampingEku))
        {
            throw new CryptographicException("The timestamp was not issued by a timestamping authority.");
        }
        using var chain = CreateChain(extraCertificates, timestamp, TimeStampingEku);
        if (!chain.Build(certificate))
        {
            ThrowIfOnlyRevocationUnavailable(chain);
            throw new CryptographicException(
                "The timestamp authority is not trusted: " +
                DescribeChainStatus(chain));
        }
    }

    private X509Chain CreateChain(
        X509Certificate2Collection extraCertificates,
        DateTimeOffset verificationTime,
        string applicationPolicy)
    {
        var chain = new X509Chain();
        // Checking at the signing or timestamp time lets a certificate that has since expired
        // still pass if it was valid then.
        chain.ChainPolicy.VerificationTime = verificationTime.UtcDateTime;
        chain.ChainPolicy.VerificationTimeIgnored = false;
        chain.ChainPolicy.RevocationMode = _revocationMode;
        // Revocation is checked for the leaf and intermediates but not for the root.
        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
        chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(15);
        // The chain must be valid for this EKU, code signing or time stamping, as given by the
        // caller.
        chain.ChainPolicy.ApplicationPolicy.Add(new Oid(applicationPolicy));
        // Certificates carried with the signature only help find intermediates; they are not
        // trusted as anchors.
        chain.ChainPolicy.ExtraStore.AddRange(extraCertificates);
        if (_customRoots is not null)
        {
            // In custom root mode only _customRoots act as anchors and the machine root store is
            // ignored.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.AddRange(_customRoots);
        }
        return chain;
    }

    private static void ThrowIfOnlyRevocationUnavailable(X509Chain chain)
    {
        if (IsOnlyRevocationUnavailable(chain.ChainStatus.Select(static status => status.Status)))
        {
            throw new UpdateRevocationUnavailableException(
                "The certificate revocation servers could not be reached: " +
                DescribeChainStatus(chain));
        }
    }

    internal static bool IsOnlyRevocationUnavailable(IEnumerable<X509ChainStatusFlags> statuses)
    {
        // All status flags are ORed together; an empty status list leaves NoError.
        var combined = statuses.Aggregate(
            X509ChainStatusFlags.NoError,
            static (flags, next) => flags | next);
        // True only when some flag is set and every set flag is RevocationStatusUnknown or
        // OfflineRevocation. Those two together give true; adding NotTimeValid, or having no
        // flags, gives false.
        return combined is not X509ChainStatusFlags.NoError &&
               (combined & ~(X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation)) == X509ChainStatusFlags.NoError;
    }

    private static string DescribeChainStatus(X509Chain chain)
    {
        // NoError entries are skipped and repeated flag names kept once, then joined with "; ".
        var values = chain.ChainStatus
            .Where(static status => status.Status != X509ChainStatusFlags.NoError)
            .Select(static status => status.Status.ToString())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return values.Length == 0 ? "unknown chain failure" : string.Join("; ", values);
    }

    /// <summary>
    /// Collects OID values from every EKU extension on the certificate; OIDs with a null value are
    /// dropped.
    /// </summary>
    private static HashSet<string> GetEnhancedKeyUsages(X509Certificate2 certificate)
        => certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>()
            .SelectMany(static extension => extension.EnhancedKeyUsages.Cast<Oid>())
            .Select(static oid => oid.Value)
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);
}
