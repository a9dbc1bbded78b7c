using System.Reflection;

namespace Flashback.App.Services;

/// <summary>
/// Current public-release gate for the cloud surface.
/// </summary>
/// <remarks>
/// <para>
/// Holds the switch for the cloud sign-in and upload surface and the wording shown while
/// it is off.
/// </para>
/// <para>
/// <see cref="ApiOriginOverride"/> is set only when the assembly carries a
/// <c>Flashback.CloudApiOrigin</c> metadata attribute naming the staging origin; otherwise
/// it stays <c>null</c>.
/// </para>
/// </remarks>
public static class CloudReleaseGate
{
    /// <summary>True when the cloud sign-in and upload surface is available in this build.</summary>
    public const bool IsEnabled = true;

    /// <summary>The internal staging API origin accepted only through a metadata override.</summary>
    public const string StagingApiOrigin = "https://api-staging.cloud.example";

    /// <summary>The title shown while the cloud surface is disabled.</summary>
    public const string ComingSoonTitle = "Cloud sharing is coming soon";

    /// <summary>The detail shown while the cloud surface is disabled.</summary>
    public const string ComingSoonDetail =
        "Cloud sign-in, uploads, subscriptions, and share links are disabled in this public release.";

    /// <summary>
    /// Only the exact staging origin is accepted; any other value or a missing attribute leaves the
    /// override null.
    /// </summary>
    static Uri? ReadApiOriginOverride() => string.Equals(
        typeof(CloudReleaseGate).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "Flashback.CloudApiOrigin")?.Value,
        StagingApiOrigin,
        StringComparison.Ordinal)
            ? new Uri(StagingApiOrigin, UriKind.Absolute)
            : null;

    /// <summary>Called before a cloud action; with the surface enabled in this build it does nothing.</summary>
    public static void EnsureEnabled()
    {
    }

    /// <summary>The metadata-only API origin override. Primary cloud clients use this as their default base URL.</summary>
    public static Uri? ApiOriginOverride { get; } = ReadApiOriginOverride();
}
