/*
 * Bundles a signed update manifest, its Velopack assets, per-package publisher catalogs and
 * publisher trust into one record.
 */
using Flashback.Core.Services;
using Velopack;

namespace Flashback.App.Windows;

internal sealed record VerifiedUpdateFeed(
    SignedUpdateManifest Manifest,
    IReadOnlyList<VelopackAsset> Assets,
    IReadOnlyDictionary<string, VerifiedPublisherPackageCatalog> PublisherCatalogs,
    PublisherTrust PublisherTrust)
{
    public VerifiedPublisherPackageCatalog? GetPublisherCatalog(string packageFileName)
    {
        // Looks up the package file name with the dictionary's own comparer and returns null when
        // it is absent.
        return PublisherCatalogs.TryGetValue(packageFileName, out var catalog)
            ? catalog
            : null;
    }
}
