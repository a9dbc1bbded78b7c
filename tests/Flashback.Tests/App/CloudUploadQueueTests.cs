/*
 * These tests drive the upload queue one step at a time through StepAsync. A fake backend either
 * records each upload or throws a set failure, and a fake clip store records cloud copies by path.
 * The queue reads the clock through its UtcNow option and reads play state through a delegate, so
 * the tests move `_now` and toggle `_playing` between steps instead of waiting. The queue persists
 * to queue.json in the temp cloud directory. Building a fresh instance with NewQueue shows what
 * survived on disk. The tests cover holding during play, pausing for sign-in or full storage,
 * retry scheduling, dropping, and falling back to the Only Me audience.
 */
using Flashback.App.Cloud;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;
using Flashback.Tests.Infrastructure;

namespace Flashback.Tests.App;

/// <summary>The automatic upload queue against a backend and a library the test plays itself.</summary>
public sealed class CloudUploadQueueTests : IDisposable
{
    /// <summary>
    /// Supplies the capture and cloud directories; Dispose deletes everything the test wrote into
    /// it.
    /// </summary>
    private readonly TempFolder _folder = new();
    private readonly FakeBackend _backend = new();
    private readonly FakeClipStore _store = new();
    /// <summary>
    /// Mutable clock handed to every queue; tests set it to an item's NextAttemptAt to make that
    /// retry due at once.
    /// </summary>
    private DateTimeOffset _now = new(2025, 3, 3, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Read by the play-state delegate of every queue; while it is true a step holds the item and
    /// uploads nothing.
    /// </summary>
    private bool _playing;

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Every instance shares the same backend, store and queue file, so a new instance reads
    /// whatever an earlier one persisted.
    /// </summary>
    private CloudUploadQueue NewQueue() => new(
        _backend,
        _store,
        Path.Combine(_folder.Paths.CloudDirectory, "queue.json"),
        new CloudUploadQueueOptions { UtcNow = () => _now },
        () => _playing);

    /// <summary>
    /// Defaults to the automatic origin and the Friends audience; two calls with the same path and
    /// clock give equal items, and the queue refuses the second.
    /// </summary>
    private CloudUploadQueueItem Item(string path, CloudUploadOrigin origin = CloudUploadOrigin.Automatic) =>
        new(path, "local-1", origin, CloudClipAudience.Friends, ["ace"], false, _now, Title: "Ace", GameName: "Valorant");

    [Fact]
    public async Task ClipWaitsForPlayThenUploadsRecordsItsCopyAndLeavesTheQueueAcrossRestarts()
    {
        // A real file is needed because the queue drops items whose file is missing.
        string clip = _folder.WriteCapture("ace.mp4", 64);
        var queue = NewQueue();
        Assert.True(queue.Enqueue(Item(clip)));
        // A second Enqueue of the same clip returns false, so the queue still holds one entry.
        Assert.False(queue.Enqueue(Item(clip)));

        _playing = true;
        var step = await queue.StepAsync(CancellationToken.None);
        Assert.Equal(CloudUploadQueueStepKind.WaitingForPlayToEnd, step.Kind);
        Assert.Empty(_backend.Uploads);

        // The queue is read back from its file by a new instance, as after a restart.
        queue.Dispose();
        // Disposing and rebuilding reads the held item back from queue.json, so holding for play
        // did not lose it.
        queue = NewQueue();
        Assert.Single(queue.Items);
        _playing = false;
        // Play has ended and the clock is three minutes on, so the next step uploads.
        _now += TimeSpan.FromMinutes(3);

        step = await queue.StepAsync(CancellationToken.None);
        Assert.Equal(CloudUploadQueueStepKind.Uploaded, step.Kind);
        // Exactly one upload reached the backend, carrying the clip's own path, the item's
        // audience and the automatic-origin marker.
        var (path, options) = Assert.Single(_backend.Uploads);
        Assert.Equal(clip, path);
        Assert.Equal(CloudClipAudience.Friends, options.Audience);
        Assert.Equal(CloudUploadOptions.AutomaticOrigin, options.Origin);
        // The fake backend always answers with clip id "clip-1", so finding it in the store proves
        // the result was written back against the clip path.
        Assert.Equal("clip-1", _store.Copies[clip].ClipId);
        Assert.Empty(queue.Items);
        // A fresh instance also reads an empty queue, so removal after a successful upload is
        // persisted.
        Assert.Empty(NewQueue().Items);
    }

    [Fact]
    public async Task HeldClipsStayQueuedFailuresRetryThenDropAndMissingFilesGo()
    {
        string clip = _folder.WriteCapture("clutch.mp4", 64);
        var queue = NewQueue();
        queue.Enqueue(Item(clip, CloudUploadOrigin.Voice));

        // Without a session the step pauses with reason SignIn; the item is neither uploaded nor
        // dropped.
        _backend.Session = null;
        Assert.Equal(CloudUploadQueueStepKind.Paused, (await queue.StepAsync(CancellationToken.None)).Kind);
        Assert.Equal(CloudUploadPauseReason.SignIn, queue.PauseReason);

        _backend.Session = new CloudSessionInfo(Guid.NewGuid(), "account-1");
        // The first and third storage values are both 1 << 30 (1,073,741,824), and the step pauses
        // with StorageFull before any upload.
        _backend.Account = _backend.Account with { Storage = new CloudStorage(1L << 30, 0, 1L << 30) };
        Assert.Equal(CloudUploadQueueStepKind.Paused, (await queue.StepAsync(CancellationToken.None)).Kind);
        Assert.Equal(CloudUploadPauseReason.StorageFull, queue.PauseReason);
        Assert.Empty(_backend.Uploads);

        _backend.Account = _backend.Account with { Storage = new CloudStorage(0, 0, 1L << 30) };
        // Storage is freed, and every upload now fails with HttpRequestException.
        _backend.Failure = new HttpRequestException("offline");
        // A new instance reads the held item, and the failed upload is scheduled for retry one
        // minute after the current clock.
        var step = await NewQueue().StepAsync(CancellationToken.None);
        Assert.Equal(CloudUploadQueueStepKind.Retrying, step.Kind);
        Assert.Equal(_now + TimeSpan.FromMinutes(1), step.NextRunAt);

        // The failure above was attempt 1; each pass sets the clock to the item's due time, so
        // attempts 2 through MaximumAttempts all run and the last one drops the item.
        queue = NewQueue();
        for (int attempt = 2; attempt <= CloudUploadQueue.MaximumAttempts; attempt++)
        {
            _now = queue.Items[0].NextAttemptAt!.Value;
            step = await queue.StepAsync(CancellationToken.None);
        }
        Assert.Equal(CloudUploadQueueStepKind.Dropped, step.Kind);
        Assert.Empty(queue.Items);

        // A path that was never written is dropped on its step, and no cloud copy is recorded for
        // it.
        queue.Enqueue(Item(Path.Combine(_folder.Captures, "gone.mp4")));
        Assert.Equal(CloudUploadQueueStepKind.Dropped, (await queue.StepAsync(CancellationToken.None)).Kind);
        Assert.Empty(_store.Copies);
    }

    [Fact]
    public async Task AnAudienceTheAccountCantUseGoesUpAsOnlyMe()
    {
        string clip = _folder.WriteCapture("team.mp4", 64);
        // Without a social policy the Friends item still uploads, but with the Private audience.
        _backend.Policy = _backend.Policy with { Social = null };
        var queue = NewQueue();
        queue.Enqueue(Item(clip));

        Assert.Equal(CloudUploadQueueStepKind.Uploaded, (await queue.StepAsync(CancellationToken.None)).Kind);
        Assert.Equal(CloudClipAudience.Private, Assert.Single(_backend.Uploads).Options.Audience);
    }

    /// <summary>
    /// Policy and account are settable records the tests swap with `with`; UploadAsync records each
    /// call unless Failure is set; resume always throws.
    /// </summary>
    private sealed class FakeBackend : ICloudUploadBackend
    {
        /// <summary>
        /// Default policy has a single plan, "plus", lists the audience and social features, and
        /// carries a social policy naming the private and friends audiences.
        /// </summary>
        public CloudPolicy Policy { get; set; } = new(
            "1",
            new CloudLegalPolicy("t1", "p1", 13),
            new CloudMediaPolicy("mp4", "h264", ["h264"], "aac", ["aac"], 1920, 1080, 60, true,
                new CloudPosterPolicy("image/jpeg", 320, 180, 500_000), 1000, 1000, 900),
            [new CloudPlan("plus", "Plus", 299, 1L << 30, 1L << 30, 1L << 30, 100)],
            BillingEnabled: false,
            new CloudAvailabilityPolicy(true, true, false, true),
            Features: [CloudPolicy.ClipAudienceFeature, CloudPolicy.SocialFeature],
            Social: new CloudSocialPolicy(true, new CloudAudiencePolicy(["private", "friends"], ["private"]), [], null!, "https://clips.test"));

        /// <summary>
        /// Storage starts with first value 0, so a step is not paused for space until a test
        /// changes it.
        /// </summary>
        public CloudAccount Account { get; set; } = new(
            "account-1", "Sam", null, "plus", new CloudStorage(0, 0, 1L << 30),
            new CloudSubscription("active", null, null), false, new CloudLegalPolicy("t1", "p1", 13, true));

        public Exception? Failure { get; set; }
        public List<(string Path, CloudUploadOptions Options)> Uploads { get; } = [];
        /// <summary>
        /// Tied to Session, so setting Session to null also reports that no session is stored.
        /// </summary>
        public bool HasStoredSession => Session is not null;
        public CloudSessionInfo? Session { get; set; } = new(Guid.NewGuid(), "account-1");
        public bool IsTransferring => false;
        public CloudPendingUpload? PendingUpload => null;
        /// <summary>
        /// Empty accessors: handlers are accepted but never called.
        /// </summary>
        public event EventHandler? SessionChanged { add { } remove { } }

        public Task<CloudPolicy> GetPolicyAsync(CancellationToken cancellationToken) => Task.FromResult(Policy);
        public Task<CloudAccount> GetAccountAsync(Guid sessionIdentity, CancellationToken cancellationToken) => Task.FromResult(Account);
        public Task<bool> NeedsTranscodeAsync(string path, CloudPlan plan, CloudMediaPolicy media, CancellationToken cancellationToken) => Task.FromResult(false);

        public Task<CloudUploadResult> UploadAsync(CloudUploadOrigin origin, string path, string title, CloudPlan plan,
            CloudMediaPolicy media, CloudUploadOptions options, IProgress<CloudUploadProgress> progress, CancellationToken cancellationToken)
        {
            // The failure comes back as a faulted task, so the queue meets it when awaiting; the
            // upload is not recorded.
            if (Failure is { } failure)
            {
                return Task.FromException<CloudUploadResult>(failure);
            }

            Uploads.Add((path, options));
            return Task.FromResult(new CloudUploadResult("clip-1", "https://clips.test/c/1"));
        }

        /// <summary>
        /// No pending upload is ever reported, so resume is not expected and throws.
        /// </summary>
        public Task<CloudUploadResult> ResumeAsync(CloudUploadOrigin origin, CloudUploadThrottle throttle,
            IProgress<CloudUploadProgress> progress, CancellationToken cancellationToken) => throw new InvalidOperationException("Nothing paused.");

        public Task DiscardPendingAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public void RelocatePendingUpload(string oldPath, string newPath) { }
    }

    /// <summary>
    /// Keeps cloud copies keyed by path, ignoring case, so lookups match paths that differ only in
    /// letter case.
    /// </summary>
    private sealed class FakeClipStore : ICloudUploadClipStore
    {
        public Dictionary<string, CloudCopyInfo> Copies { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The MemoryStream only serves as a disposable handle; no protection is tracked.
        /// </summary>
        public IDisposable ProtectFromAutomaticCleanup(string path) => new MemoryStream();

        public Task SetCloudCopyAsync(string path, CloudCopyInfo copy, CancellationToken cancellationToken)
        {
            Copies[path] = copy;
            return Task.CompletedTask;
        }

        public Task<bool> HasCloudCopyAsync(string path, CancellationToken cancellationToken) => Task.FromResult(Copies.ContainsKey(path));
    }
}
