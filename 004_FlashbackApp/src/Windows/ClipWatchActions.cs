/*
 * Bundles the clip link, copy, download and visibility callbacks; only OpenWebLink is required.
 */
using System.Threading.Tasks;

namespace Flashback.App.Windows;

public sealed record ClipWatchActions(
    Func<string, bool> OpenWebLink,
    Func<string, Task>? CopyLink = null,
    Func<string, Task>? Download = null,
    Func<string, Task<bool>>? ChangeVisibility = null);
