#nullable enable

namespace Flashback.App.Windows;

using System.IO;
using System.Runtime;
using System.Threading;

// The shell dominates the first-open budget, and most of that is first-use
// JIT: the staged head renders roughly twenty view-owned controls. The
// runtime records which of the app's methods run while the shell opens and
// compiles that list in the background of the next launch. PGO data is a
// hint by contract; a process that ignores it simply opens at today's speed.
internal static class InterfaceStartupProfile
{
    internal const string FileName = "interface.jitprofile";

    private static int _started;

    // Idempotent: the shell constructor calls this once per process.
    internal static void Start(string dataRoot)
    {
        // Exchange makes a second or concurrent call a no-op, so the runtime profile is started at
        // most once per process.
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        Record(dataRoot);
    }

    // Separate from Start so a benchmark can prepare the profile a measured launch reads
    // without opening a window; each benchmark run is its own process.
    internal static void Record(string dataRoot)
    {
        try
        {
            Directory.CreateDirectory(dataRoot);
            // The root must be set before StartProfile; the same file seeds background compilation
            // on the next launch and is rewritten by it.
            ProfileOptimization.SetProfileRoot(dataRoot);
            ProfileOptimization.StartProfile(FileName);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unwritable data root only forfeits this optimisation.
        }
    }
}
