namespace Flashback.Infrastructure.Persistence;

/// <summary>
/// One <see cref="CaptureDeletionPlanItem"/> after <see cref="CaptureDeletionService"/> acted on it.
/// </summary>
/// <param name="Item">The plan item this outcome is about.</param>
/// <param name="Kind">What happened to it.</param>
/// <param name="ErrorMessage">
/// The error text for an outcome that was not reconciled, if any.
/// </param>
public sealed record CaptureDeletionOutcome(
    CaptureDeletionPlanItem Item,
    CaptureDeletionOutcomeKind Kind,
    string? ErrorMessage = null)
{
    /// <summary>
    /// True only for a target that was deleted or was already missing. Exactly the gate
    /// <see cref="CaptureDeletionBatchResult.DeletedOrMissing"/> uses.
    /// </summary>
    public bool WasReconciled
        => Kind == CaptureDeletionOutcomeKind.Deleted
           || Kind == CaptureDeletionOutcomeKind.AlreadyMissing;
}
