using System.Collections.ObjectModel;

namespace Flashback.Infrastructure.Persistence;

/// <summary>
/// An immutable preview of a bulk capture deletion: which files would go and how much space it would
/// reclaim. It is deliberately a plain value with no behaviour, so a confirmation dialog can show the
/// user exactly what they are about to approve before <see cref="CaptureDeletionService"/> acts on it.
/// </summary>
public sealed class CaptureDeletionPlan
{
    private readonly ReadOnlyCollection<CaptureDeletionPlanItem> _targets;

    internal CaptureDeletionPlan(
        string rootPath,
        CaptureDeletionPlanItem[] targets,
        bool movesToRecycleBin = false)
    {
        RootPath            = rootPath;
        // AsReadOnly wraps the caller's array without copying it, while TotalBytes is computed
        // once here. Later edits to that array would show in Targets but not in TotalBytes.
        _targets            = Array.AsReadOnly(targets);
        TotalBytes          = SaturatingSum(targets.Select(static target => target.SizeBytes));
        MovesToRecycleBin = movesToRecycleBin;
    }

    public string RootPath { get; }

    /// <summary>
    /// Whether the targets are meant to go to the Recycle Bin rather than be deleted permanently.
    /// </summary>
    public bool MovesToRecycleBin { get; }

    public IReadOnlyList<CaptureDeletionPlanItem> Targets => _targets;

    public int Count => _targets.Count;

    /// <summary>
    /// The summed sizes of every target. <see cref="long.MaxValue"/> once the summed sizes would
    /// overflow, so a caller cannot misread a wrapped value as a small one.
    /// </summary>
    public long TotalBytes { get; }

    /// <summary>
    /// An empty sequence gives 0.
    /// </summary>
    private static long SaturatingSum(IEnumerable<long> values)
    {
        long total = 0;
        foreach (long value in values)
        {
            // Compare against the headroom left before adding, because adding first could wrap
            // past long.MaxValue. With total at long.MaxValue - 5 and a value of 10, it returns
            // long.MaxValue instead.
            long remaining = long.MaxValue - total;
            if (remaining < value)
            {
                return long.MaxValue;
            }

            total += value;
        }

        return total;
    }
}
