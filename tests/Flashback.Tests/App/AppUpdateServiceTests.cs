/*
 * Checks that the update service accepts a release only when a trusted key signed its manifest and
 * the feed agrees with what that manifest vouches for. It also checks that a trust policy refuses
 * settings that contradict each other. Release builds an in-memory release from a given ECDSA key:
 * the feed, the manifest and its base64 signature. ReleaseFiles serves those bytes by file name in
 * place of the network, and ReadFeed runs the service against them with a fixed clock. Each
 * forgery changes one piece of a good release: the trusted key, the feed bytes or the package
 * hash.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Flashback.App.Windows;
using Flashback.Core.Services;

namespace Flashback.Tests.App;

public class AppUpdateServiceTests
{
    /// <summary>
    /// The clock every test reads. The manifest is generated one day before this instant and
    /// expires thirty days after it, so it is current when checked.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);

    private sealed class ReleaseFiles(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.Segments[^1], out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    /// <summary>
    /// Pins the service's idea of now to Now, so the manifest's generated and expiry times are
    /// judged the same way on every run.
    /// </summary>
    private sealed class FixedTime : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>A release: the Velopack feed and the signed manifest vouching for it.</summary>
    private static (Dictionary<string, byte[]> Files, byte[] Key) Release(ECDsa signer, string packageSha256)
    {
        // The feed lists one full package whose SHA256 is the caller's value. The manifest below
        // always gives that package 64 'C's, so any other value makes feed and manifest disagree.
        var feed = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            Assets = new[] { new { PackageId = "Flashback.Desktop", Version = "1.4.0", Type = "Full", FileName = "Flashback.Desktop-1.4.0-full.nupkg", SHA1 = "", SHA256 = packageSha256, Size = 10 } }
        }));
        // This public key is what the policy trusts and what the manifest's signing key id is
        // computed from.
        var spki = signer.ExportSubjectPublicKeyInfo();
        // The feed's size and hash are taken from the exact feed bytes above, and the signature
        // covers these exact manifest bytes.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 2,
            appId = "Flashback.Desktop",
            channel = "win",
            version = "1.4.0",
            generatedAtUtc = Now.AddDays(-1),
            expiresAtUtc = Now.AddDays(30),
            signingKeyId = SignedUpdateManifest.GetSigningKeyId(spki),
            publisherCertificateSha256 = "",
            feed = new { size = feed.Length, fileName = "releases.win.json", sha256 = Convert.ToHexString(SHA256.HashData(feed)) },
            installer = new { size = 10, fileName = "Flashback-Setup-1.4.0.exe", sha256 = new string('B', 64) },
            assets = new[] { new { size = 10, fileName = "Flashback.Desktop-1.4.0-full.nupkg", sha256 = new string('C', 64), packageId = "Flashback.Desktop", version = "1.4.0", type = "Full" } }
        });
        // IEEE P1363 is the fixed-length r-then-s form, 64 bytes for P-256, rather than DER; the
        // .sig file holds it as base64 ASCII.
        var signature = signer.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return (new()
        {
            ["update-manifest.json"] = manifest,
            ["update-manifest.json.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(signature)),
            ["releases.win.json"] = feed
        }, spki);
    }

    /// <summary>
    /// Each call uses a policy that requires a manifest signed by trustedKey but no publisher
    /// signature, and a new service built on that policy.
    /// </summary>
    private static Task<VerifiedUpdateFeed> ReadFeed(Dictionary<string, byte[]> files, byte[] trustedKey)
    {
        var policy = UpdateTrustPolicy.CreateRequired([trustedKey], PublisherTrust.None, requirePublisherSignature: false);
        using var service = new VelopackAppUpdateService(policy, Path.GetTempPath(), new Uri("https://releases.test/"), new ReleaseFiles(files), new FixedTime());
        return service.ReadVerifiedFeedAsync(CancellationToken.None);
    }

    [Fact]
    public async Task SignedFeedIsAcceptedAndEveryForgeryRefused()
    {
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // 64 'C's matches the hash the manifest names for the package, so this release is
        // consistent throughout.
        var (files, key) = Release(signer, new string('C', 64));

        var feed = await ReadFeed(files, key);
        Assert.Equal("1.4.0", feed.Manifest.Version);
        Assert.Equal("Flashback.Desktop-1.4.0-full.nupkg", Assert.Single(feed.Assets).FileName);

        // Signed by a key this build does not embed.
        await Assert.ThrowsAsync<CryptographicException>(() => ReadFeed(files, stranger.ExportSubjectPublicKeyInfo()));
        // A feed whose bytes differ from what the manifest vouches for.
        var tamperedFeed = new Dictionary<string, byte[]>(files)
        {
            ["releases.win.json"] = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(files["releases.win.json"]).Replace("1.4.0", "1.4.1"))
        };
        // Swapping 1.4.0 for 1.4.1 keeps the feed the same length, so only the SHA-256 the
        // manifest records catches the change.
        await Assert.ThrowsAsync<CryptographicException>(() => ReadFeed(tamperedFeed, key));
        // A feed listing a package the manifest does not name.
        var (otherPackage, otherKey) = Release(signer, new string('D', 64));
        // This release is correctly signed and its feed matches its manifest by hash. It is
        // refused only because the feed's package hash, 64 'D's, differs from the 64 'C's the
        // manifest names.
        await Assert.ThrowsAsync<CryptographicException>(() => ReadFeed(otherPackage, otherKey));
    }

    /// <summary>
    /// Empty metadata gives a policy that does not require trusted updates, and requiring them with
    /// a key gives one that does. Requiring them with no key throws, and so does requiring a
    /// publisher signature with PublisherTrust.None.
    /// </summary>
    [Fact]
    public void TrustPolicyMustAgreeWithItsEmbeddedIdentities()
    {
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var key = signer.ExportSubjectPublicKeyInfo();

        Assert.False(UpdateTrustPolicy.FromMetadata(new Dictionary<string, string>()).IsRequired);
        Assert.True(UpdateTrustPolicy.FromMetadata(new Dictionary<string, string>
        {
            ["Flashback.RequireTrustedUpdates"] = "true",
            ["Flashback.UpdateManifestPublicKeys"] = Convert.ToBase64String(key)
        }).IsRequired);
        Assert.Throws<InvalidOperationException>(() => UpdateTrustPolicy.FromMetadata(new Dictionary<string, string>
        {
            ["Flashback.RequireTrustedUpdates"] = "true"
        }));
        Assert.Throws<InvalidOperationException>(() => UpdateTrustPolicy.CreateRequired([key], PublisherTrust.None, requirePublisherSignature: true));
    }
}
