/*
 * Pairs baseline and current private memory, thread and handle counts, giving memory in MiB (bytes
 * / 1024 / 1024) and each growth as current minus baseline, which is negative if the value fell.
 */
namespace Flashback.Infrastructure.Media;

public sealed record RecorderResourcePressureSnapshot(
    long BaselinePrivateMemoryBytes,
    long PrivateMemoryBytes,
    int BaselineThreads,
    int Threads,
    int BaselineHandles,
    int Handles)
{
    public double PrivateMemoryMib => PrivateMemoryBytes / 1024d / 1024d;
    public double PrivateMemoryGrowthMib => (PrivateMemoryBytes - BaselinePrivateMemoryBytes) / 1024d / 1024d;
    public int ThreadGrowth => Threads - BaselineThreads;
    public int HandleGrowth => Handles - BaselineHandles;
}
