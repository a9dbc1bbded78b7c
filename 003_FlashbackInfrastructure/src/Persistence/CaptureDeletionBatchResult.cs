using System.Collections.ObjectModel;

namespace Flashback.Infrastructure.Persistence;

/// <summary>
/// The account of one batch deletion: every outcome, the ones that were reconciled (deleted or
/// already missing), the ones that were not, and the matching counts and byte totals.
/// </summary>
public sealed class CaptureDeletionBatchResult
{
    private readonly ReadOnlyCollection<CaptureDeletionOutcome> _outcomes;
    private readonly ReadOnlyCollection<CaptureDeletionOutcome> _deletedOrMissing;
    private readonly ReadOnlyCollection<CaptureDeletionOutcome> _failures;

    internal CaptureDeletionBatchResult(CaptureDeletionOutcome[] outcomes)
    {
        _outcomes               = Array.AsReadOnly(outcomes);
        // Both lists keep batch order and split on the same WasReconciled test. Every outcome
        // falls in exactly one of them, so ReconciledCount + FailureCount always equals
        // Outcomes.Count.
        _deletedOrMissing       = Array.AsReadOnly(outcomes.Where(static outcome => outcome.WasReconciled)
                                                           .ToArray());
        _failures               = Array.AsReadOnly(outcomes.Where(static outcome => !outcome.WasReconciled)
                                                          .ToArray());

        DeletedCount                   = outcomes.Count(static outcome => outcome.Kind == CaptureDeletionOutcomeKind.Deleted);
        AlreadyMissingCount = outcomes.Count(static outcome => outcome.Kind == CaptureDeletionOutcomeKind.AlreadyMissing);
        // This equals DeletedCount + AlreadyMissingCount, because WasReconciled accepts exactly
        // those two kinds.
        ReconciledCount                = _deletedOrMissing.Count;
        FailureCount                   = _failures.Count;
        DeletedBytes                   = SaturatingSum(outcomes
                                                           .Where(static outcome => outcome.Kind == CaptureDeletionOutcomeKind.Deleted)
                                                           .Select(static outcome => outcome.Item.SizeBytes));
        // This includes the planned sizes of already-missing files. It is at least DeletedBytes
        // and only reports what the plan expected, not space freed by this call. For example, one
        // deleted file of 100 bytes and one missing file of 50 bytes give DeletedBytes 100 and
        // ReconciledBytes 150.
        ReconciledBytes                = SaturatingSum(_deletedOrMissing.Select(static outcome => outcome.Item.SizeBytes));
    }

    public IReadOnlyList<CaptureDeletionOutcome> Outcomes => _outcomes;

    /// <summary>
    /// The outcomes, in batch order, whose kind is <see cref="CaptureDeletionOutcomeKind.Deleted"/>
    /// or <see cref="CaptureDeletionOutcomeKind.AlreadyMissing"/>. Empty when nothing was reconciled.
    /// </summary>
    public IReadOnlyList<CaptureDeletionOutcome> DeletedOrMissing => _deletedOrMissing;

    public IReadOnlyList<CaptureDeletionOutcome> Failures => _failures;

    public int DeletedCount { get; }

    public int AlreadyMissingCount { get; }

    public int ReconciledCount { get; }

    public int FailureCount { get; }

    /// <summary>
    /// Bytes of <see cref="CaptureDeletionOutcomeKind.Deleted"/> outcomes only -- never counts
    /// <see cref="CaptureDeletionOutcomeKind.AlreadyMissing"/> files, since their bytes were not
    /// reclaimed by this call.
    /// </summary>
    public long DeletedBytes { get; }

    public long ReconciledBytes { get; }

    /// <summary>
    /// This clamps at long.MaxValue rather than wrapping, the same rule as
    /// CaptureDeletionPlan.TotalBytes, so an overflowing total never reads as small.
    /// </summary>
    private static long SaturatingSum(IEnumerable<long> values)
    {
        long total = 0;
        foreach (long value in values)
        {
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
