namespace Flashback.App.Windows;

/// <summary>An update the service offers: the release, its size, and how far it has come.</summary>
public sealed record AppUpdatePackage(
    string Version,
    long SizeBytes,
    bool IsDownloaded,
    int ResumePercent = 0,
    AppUpdateDelivery Delivery = AppUpdateDelivery.Package)
{
    /// <summary>True when the signed installer replaces the package the built-in updater could not apply.</summary>
    public bool UsesInstallerRepair => Delivery == AppUpdateDelivery.InstallerRepair;
}

/// <summary>A newer release was published while the offered one was being downloaded or installed.</summary>
public sealed class UpdateSupersededException(string replacedVersion, string newerVersion)
    : Exception($"Flashback {newerVersion} replaced {replacedVersion}.")
{
    public string ReplacedVersion { get; } = replacedVersion;

    public string NewerVersion { get; } = newerVersion;
}

/// <summary>What an automatic install waits for: no game may be running.</summary>
internal sealed record UpdateEnvironment(bool GameRunning);
