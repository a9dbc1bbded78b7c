/*
 * Reports an icon refresh as counts of shortcuts checked and updated, plus lists of other-install
 * shortcuts and failures.
 */
using System.Collections.Generic;

namespace Flashback.App.Windows
{
    internal sealed record ShortcutIconRefreshResult(
        int Checked,
        int Updated,
        IReadOnlyList<string> OtherInstallShortcuts,
        IReadOnlyList<string> Failures);
}
