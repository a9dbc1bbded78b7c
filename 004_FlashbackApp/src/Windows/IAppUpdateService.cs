/*
 * Declares three update operations: checking returns a package or null, downloading reports
 * integer progress through a callback, and applying takes a silent flag.
 */
namespace Flashback.App.Windows;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Checks for, downloads, and applies app updates.
/// </summary>
public interface IAppUpdateService
{
    bool IsInstalled { get; }

    string CurrentVersion { get; }

    Task<AppUpdatePackage?> CheckForUpdatesAsync();

    Task DownloadUpdateAsync(
        Action<int> progress,
        CancellationToken cancellationToken);

    Task PrepareAndApplyUpdateAsync(
        bool silent,
        CancellationToken cancellationToken);
}
