/*
 * Tests update manifest verification end to end with a throwaway P-256 key. Sign builds a JSON
 * manifest, signs its UTF-8 bytes and returns the document, the signature and the public key.
 * Verify passes these to VerifyAndParse along with the expected app id, channel, publisher trust
 * and a fixed clock. An accepted manifest is then queried with RequireAsset, which is expected to
 * refuse an asset whose hash differs.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Flashback.Core.Services;

namespace Flashback.Tests.Core;

public class SignedUpdateManifestTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Sixty-four hex characters, the length of a SHA-256 digest written in hex.
    /// </summary>
    private static readonly string Publisher = new('A', 64);

    private static (byte[] Document, byte[] Signature, byte[] Key) Sign(string publisher = "")
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The key id written into the document is derived from the same SubjectPublicKeyInfo bytes
        // that Sign returns for the verifier, so the two agree.
        var spki = key.ExportSubjectPublicKeyInfo();
        static object File(string name) => new { size = 10, fileName = name, sha256 = new string('B', 64) };
        // The dates straddle Now: generated one day before it and expiring 30 days after. A check
        // at Now plus 60 days therefore falls past expiry.
        var document = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 2,
            appId = "Flashback",
            channel = "win",
            version = "1.4.0",
            generatedAtUtc = Now.AddDays(-1),
            expiresAtUtc = Now.AddDays(30),
            signingKeyId = SignedUpdateManifest.GetSigningKeyId(spki),
            publisherCertificateSha256 = publisher,
            feed = File("releases.win.json"),
            installer = File("Flashback-Setup-1.4.0.exe"),
            assets = new[] { new { size = 10, fileName = "Flashback-1.4.0-full.nupkg", sha256 = new string('C', 64), packageId = "Flashback", version = "1.4.0", type = "Full" } }
        });
        // IEEE P1363 format is the fixed-length r followed by s (64 bytes for P-256) rather than a
        // DER sequence.
        var signature = key.SignData(document, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return (document, signature, spki);
    }

    private static SignedUpdateManifest Verify(byte[] document, byte[] signature, byte[] key, PublisherTrust trust) =>
        SignedUpdateManifest.VerifyAndParse(document, signature, [key], "Flashback", "win", trust, Now);

    [Fact]
    public void ValidManifestFromATrustedPublisherIsAcceptedAndTamperingIsRefused()
    {
        var (document, signature, key) = Sign(Publisher);
        // The trusted fingerprint is given in lowercase while the document holds uppercase, so the
        // comparison is expected to ignore hex case.
        var trust = PublisherTrust.ForCertificates([Publisher.ToLowerInvariant()]);

        var manifest = Verify(document, signature, key, trust);
        Assert.Equal("1.4.0", manifest.Version);
        Assert.Equal("Flashback-1.4.0-full.nupkg", manifest.RequireAsset("Flashback", "1.4.0", "Full", "Flashback-1.4.0-full.nupkg", new string('C', 64), 10).FileName);

        // Swapping the version text changes the signed bytes, so the untouched signature no longer
        // verifies.
        var tampered = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(document).Replace("1.4.0", "9.9.9"));
        Assert.Throws<CryptographicException>(() => Verify(tampered, signature, key, trust));
        // An asset that matches in every field except its SHA-256 is still refused.
        Assert.Throws<CryptographicException>(() => manifest.RequireAsset("Flashback", "1.4.0", "Full", "Flashback-1.4.0-full.nupkg", new string('D', 64), 10));
    }

    [Fact]
    public void UntrustedPublisherAndExpiredManifestAreRefused()
    {
        var (document, signature, key) = Sign(Publisher);

        // The signature is valid in both calls; refusal comes only from the publisher fingerprint
        // not being trusted.
        Assert.Throws<CryptographicException>(() => Verify(document, signature, key, PublisherTrust.ForCertificates([new string('E', 64)])));
        Assert.Throws<CryptographicException>(() => Verify(document, signature, key, PublisherTrust.None));
        // Expiry raises its own exception type rather than CryptographicException, so a wrong
        // clock can be told apart from a bad manifest.
        Assert.Throws<UpdateClockException>(() =>
            SignedUpdateManifest.VerifyAndParse(document, signature, [key], "Flashback", "win", PublisherTrust.ForCertificates([Publisher]), Now.AddDays(60)));
    }
}
