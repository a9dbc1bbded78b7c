namespace Flashback.Infrastructure.Persistence;

public sealed partial class LocalClipLibrary
{
    /// <summary>
    /// Deletes the capture of a reviewed single-capture plan. A capture that changed since the
    /// review, is locked or is denied stays, and the failure is thrown as <see cref="DeleteAsync(Core.Models.ClipItem, CancellationToken)"/> throws it.
    /// </summary>
    public async Task DeleteAsync(CaptureDeletionPlan plan, CancellationToken cancellationToken = default)
    {
        var result = await DeleteManyAsync(plan, cancellationToken).ConfigureAwait(false);
        foreach (var outcome in result.Outcomes)
        {
            ThrowUnlessRemoved(outcome);
        }
    }

    /// <summary>Turns a deletion that left the capture in place into the exception callers handle.</summary>
    private static void ThrowUnlessRemoved(CaptureDeletionOutcome outcome)
    {
        string message = outcome.ErrorMessage ?? "The capture could not be deleted.";
        switch (outcome.Kind)
        {
            case CaptureDeletionOutcomeKind.Deleted or CaptureDeletionOutcomeKind.AlreadyMissing:
                return;
            case CaptureDeletionOutcomeKind.ChangedSinceConfirmation:
                throw new InvalidOperationException("The capture changed while it was being deleted. Refresh the library and try again.");
            case CaptureDeletionOutcomeKind.AccessDenied:
                throw new UnauthorizedAccessException(message);
            default:
                throw new IOException(message);
        }
    }
}
