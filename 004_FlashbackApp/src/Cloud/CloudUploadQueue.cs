/*
 * Immutable data for a cloud upload queue: one record per queued clip, the result of a single
 * queue step with an optional time to run next, and options for timing and drive checks, each with
 * a default.
 */
using Flashback.Core.Models;

namespace Flashback.App.Cloud;

/// <summary>
/// A new item starts with Attempts 0, no NextAttemptAt, no AccountId and every flag false unless
/// the caller sets them.
/// </summary>
sealed record CloudUploadQueueItem(
    string Path,
    string ClipId,
    CloudUploadOrigin Origin,
    CloudClipAudience? Audience,
    IReadOnlyList<string> Tags,
    bool CopyLink,
    DateTimeOffset EnqueuedAt,
    int Attempts = 0,
    DateTimeOffset? NextAttemptAt = null,
    string? Title = null,
    string? GameName = null,
    bool OnlyMe = false,
    string? OnlyMeReason = null,
    bool Started = false,
    bool TimingNoticeShown = false,
    bool BlockedNoticeShown = false,
    string? AccountId = null);

/// <summary>
/// Idle and Continue leave NextRunAt null, and only Wait sets it.
/// </summary>
sealed record CloudUploadQueueStep(
    CloudUploadQueueStepKind Kind,
    DateTimeOffset? NextRunAt = null)
{
    public static CloudUploadQueueStep Idle { get; } = new(CloudUploadQueueStepKind.Idle);
    public static CloudUploadQueueStep Continue { get; } = new(CloudUploadQueueStepKind.Continue);

    public static CloudUploadQueueStep Wait(
        CloudUploadQueueStepKind kind,
        DateTimeOffset until) => new(kind, until);
}

sealed record CloudUploadQueueOptions
{
    public bool ReleaseGateEnabled { get; init; } = true;
    /// <summary>
    /// The clock is a delegate, so an init can replace it and the queue need not read the system
    /// time.
    /// </summary>
    public Func<DateTimeOffset> UtcNow { get; init; } = static () => DateTimeOffset.UtcNow;
    public TimeSpan QuietPeriod { get; init; } = TimeSpan.FromMinutes(2);
    public TimeSpan SampleInterval { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan WatchInterval { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan PolicyMaximumAge { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan AccountMaximumAge { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan PauseCheckInterval { get; init; } = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Defaults to CloudUploadQueue.DriveRootExists, which takes a string and returns a bool.
    /// </summary>
    public Func<string, bool> DriveAvailable { get; init; } = CloudUploadQueue.DriveRootExists;
}
