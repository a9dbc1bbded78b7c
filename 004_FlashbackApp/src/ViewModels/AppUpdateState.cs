namespace Flashback.App.ViewModels;

/// <summary>
/// The stages of checking for, downloading, and installing an update.
/// </summary>
public enum AppUpdateState
{
    /// <summary>
    /// Before any check has run.
    /// </summary>
    ReadyToCheck,
    Checking,
    UpToDate,
    Available,
    Downloading,
    ReadyToInstall,
    /// <summary>
    /// Shown for installs that aren't package-managed.
    /// </summary>
    Portable,
    Error,
    /// <summary>
    /// The check was postponed rather than run.
    /// </summary>
    CheckDeferred
}
