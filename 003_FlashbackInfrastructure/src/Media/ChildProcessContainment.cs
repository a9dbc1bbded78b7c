using System.Diagnostics;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Keeps short-lived child processes, such as the AV1 check, from outliving Flashback: they join
/// one job that lasts as long as this process, and on Windows dies with it.
/// </summary>
internal static class ChildProcessContainment
{
    private static readonly Lazy<CaptureWorkerJob?> Job = new(() =>
    {
        try
        {
            return CaptureWorkerJob.Create();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    });

    /// <summary>Best effort: a child that cannot join is left running on its own.</summary>
    public static void Contain(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        try
        {
            Job.Value?.Assign(process);
        }
        catch (InvalidOperationException)
        {
        }
    }
}
