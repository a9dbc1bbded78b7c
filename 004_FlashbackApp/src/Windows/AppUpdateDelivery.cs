namespace Flashback.App.Windows;

/// <summary>How an update reaches this install.</summary>
public enum AppUpdateDelivery
{
    /// <summary>
    /// The update arrives as an update package.
    /// </summary>
    Package,
    InstallerRepair
}
