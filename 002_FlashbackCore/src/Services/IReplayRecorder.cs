using Flashback.Core.Models;

namespace Flashback.Core.Services;

public interface IReplayRecorder : IAsyncDisposable
{
    RecorderStatusSnapshot Status { get; }

    /// <summary>
    /// Each raise carries a full snapshot of the status, not a change.
    /// </summary>
    event EventHandler<RecorderStatusSnapshot>? StatusChanged;
    /// <summary>
    /// Raised for a saved clip; a screenshot is reported through ScreenshotSaved instead.
    /// </summary>
    event EventHandler<ClipItem>? ClipSaved;
    event EventHandler<ClipItem>? ScreenshotSaved;

    /// <summary>
    /// Takes the settings the recording starts with; they can later be updated by the TryApply
    /// methods when an implementation supports it.
    /// </summary>
    Task StartAsync(RecordingSettings settings, CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
    Task<ReplaySaveResult> SaveReplayAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes its own settings, so a screenshot can be saved separately from the recording's
    /// settings.
    /// </summary>
    Task<ScreenshotSaveResult> SaveScreenshotAsync(RecordingSettings settings, CancellationToken cancellationToken = default);

    /// Log file names to list in a support report. Default: none.
    Task<IReadOnlyList<string>> DescribeForSupportAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

    /// Capture the live segment state for a save the keybind hands to save-state ownership.
    /// The fast path reads the LIVE segment (and unlike the slow delivered route it marks the
    /// save as having completed), so a new recording must not start while that save is still
    /// writing. Dispose once the save has finished. Default: no ticket (mocks, legacy path).
    ReplaySaveTicket? MarkSaveRequested() => null;

    /// Overload for callers that captured <see cref="MarkSaveRequested"/> up front (the
    /// keybind/HTTP path handing the hold to [RecordingStateService]); the ticket is consumed by this call.
    async Task<ReplaySaveResult> SaveReplayAsync(
        ClipLengthRequest request,
        ReplaySaveTicket ticket,
        CancellationToken cancellationToken = default)
    {
        // The ticket is disposed when the save finishes or throws, so save tracking never outlives
        // this call.
        using (ticket)
        {
            // This calls the overload without a ticket; an implementation that overrides it alone
            // still gets the ticket disposed here.
            return await SaveReplayAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }

    /// Re-reads the input-overlay settings for the *next* captured capture→callback (the
    /// native overlay reads them per capture, so no capture restart is needed). Returns whether
    /// the live value was applied. Default: not applicable (mocks / snapshot-policy engines —
    /// the caller falls back to the existing "change applies to new recordings" copy).
    Task<bool> TryApplyInputOverlaySettingsAsync(RecordingSettings settings, CancellationToken cancellationToken = default)
        => Task.FromResult(false);

    /// Returns whether the settings were applied to the running recording. Default: not applicable.
    Task<bool> TryApplyLiveSettingsAsync(RecordingSettings settings, CancellationToken cancellationToken = default)
        => Task.FromResult(false);

    /// Default: no hold.
    IDisposable? HoldStorageChoice(RecordingSettings settings) => null;

    /// Shared by the keybind and the HTTP save route so a resolved bind's length is used.
    Task<ReplaySaveResult> SaveReplayAsync(
        ClipLengthRequest request,
        CancellationToken cancellationToken = default)
        => SaveReplayAsync(cancellationToken);
}

/// The service's state-ownership identity for one save (pin selection of the segment that
/// can no longer grow, the registration handle). Disposing it ends save-lifecycle tracking,
/// so dispose only after the save's side effects have finished.
public class ReplaySaveTicket(DateTimeOffset requestedAt) : IDisposable
{
    /// <summary>
    /// When the pin instant was captured. Orders concurrent saves: a hotkey save after this
    /// one must not wait for a segment it started closing before that instant, so waits for
    /// a close before <see cref="RequestedAt"/> resolve to "nothing closing".
    /// </summary>
    public DateTimeOffset RequestedAt { get; } = requestedAt;

    /// <summary>
    /// Resolves once the segment this save pinned to has closed (finalized) — after which the
    /// live recording may safely start writing its own successor segment. Resolves to false
    /// when the ticket stopped tracking first (<see cref="Dispose"/>), for example when the
    /// pinned segment was salvaged rather than finalized.
    /// </summary>
    public virtual Task<bool> SegmentClosed => Task.FromResult(true);

    /// <summary>
    /// Standard dispose pattern: subclasses release their tracking in Dispose(bool), and
    /// finalization is skipped once this has run.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The base ticket holds nothing, so disposing it does no work.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }
}
