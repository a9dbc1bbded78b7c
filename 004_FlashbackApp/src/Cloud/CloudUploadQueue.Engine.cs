using System.Net;
using System.Text.Json;
using Flashback.App.Windows;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.Cloud;

/// <summary>
/// The automatic and voice upload queue: clips wait here, one uploads at a time, and the queue
/// survives a restart in its own file.
/// </summary>
/// <remarks>
/// Each <see cref="StepAsync"/> looks at the first clip and either uploads it, or says how long to
/// wait and why: a game is being played, nobody is signed in, the plan has no room, a manual upload
/// owns the client... An upload that fails is tried again later, a few times, then dropped; a clip
/// whose file is gone is dropped at once. The original file is never changed.
/// </remarks>
internal sealed class CloudUploadQueue : IDisposable
{
    /// <summary>Failed tries before a clip leaves the queue.</summary>
    internal const int MaximumAttempts = 5;

    private static readonly JsonSerializerOptions FileOptions = new() { WriteIndented = true };
    private static readonly string[] ScreenshotExtensions = [".png", ".jpg", ".jpeg"];

    private readonly ICloudUploadBackend _backend;
    private readonly ICloudUploadClipStore _clips;
    private readonly string _file;
    private readonly CloudUploadQueueOptions _options;
    private readonly Func<bool> _holdForPlay;
    private readonly CloudUploadThrottle? _throttle;
    private readonly object _lock = new();
    private readonly SemaphoreSlim _wake = new(0);
    private List<CloudUploadQueueItem> _items;
    private CloudPolicy? _policy;
    private DateTimeOffset _policyReadAt;
    private (Guid Identity, CloudAccount Account)? _account;
    private DateTimeOffset _accountReadAt;
    private DateTimeOffset? _playSeenAt;
    private bool _disposed;

    /// <param name="holdForPlay">True while automatic uploads should wait, because a game is being played and the timing says to wait for it.</param>
    /// <param name="throttle">The cap on the queue's uploads while a game is in front; null sends at full speed.</param>
    public CloudUploadQueue(
        ICloudUploadBackend backend,
        ICloudUploadClipStore clips,
        string file,
        CloudUploadQueueOptions? options = null,
        Func<bool>? holdForPlay = null,
        CloudUploadThrottle? throttle = null)
    {
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        _clips = clips ?? throw new ArgumentNullException(nameof(clips));
        _file = file ?? throw new ArgumentNullException(nameof(file));
        _options = options ?? new CloudUploadQueueOptions();
        _holdForPlay = holdForPlay ?? (static () => false);
        _throttle = throttle;
        _items = Load(file);
        _backend.SessionChanged += OnSessionChanged;
    }

    /// <summary>The clips waiting, first to go first.</summary>
    public IReadOnlyList<CloudUploadQueueItem> Items
    {
        get
        {
            lock (_lock)
            {
                return [.. _items];
            }
        }
    }

    /// <summary>Why the queue is holding its first clip, or null while it isn't.</summary>
    public CloudUploadPauseReason? PauseReason { get; private set; }

    /// <summary>Raised after a clip has uploaded and its cloud copy was recorded.</summary>
    public event Action<CloudUploadQueueItem, CloudUploadResult>? Uploaded;

    /// <summary>Raised once per clip with a sentence for the person: it waits for play to end, or it is held.</summary>
    public event Action<CloudUploadQueueItem, string>? Notice;

    /// <summary>Raised whenever the queue's clips or its pause change.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Whether the drive a path lives on is there: a removable drive that is unplugged keeps its
    /// clips queued instead of dropping them as deleted.
    /// </summary>
    public static bool DriveRootExists(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return !string.IsNullOrEmpty(root) && Directory.Exists(root);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or NotSupportedException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Adds a clip at the end; false when that file is already queued.</summary>
    public bool Enqueue(CloudUploadQueueItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        lock (_lock)
        {
            if (_items.Any(queued => InstallPaths.SamePath(queued.Path, item.Path)))
            {
                return false;
            }

            _items.Add(item);
            Save();
        }

        Changed?.Invoke(this, EventArgs.Empty);
        Wake();
        return true;
    }

    /// <summary>Lets a waiting <see cref="RunAsync"/> look again now.</summary>
    public void Wake()
    {
        if (!_disposed && _wake.CurrentCount == 0)
        {
            _wake.Release();
        }
    }

    /// <summary>Steps the queue until cancelled, waiting as each step asks or until something wakes it.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && !_disposed)
        {
            var step = await StepAsync(cancellationToken);
            if (step.Kind is CloudUploadQueueStepKind.Continue or CloudUploadQueueStepKind.Uploaded or CloudUploadQueueStepKind.Dropped)
            {
                continue;
            }

            var wait = step.NextRunAt is { } until
                ? until - _options.UtcNow()
                : Timeout.InfiniteTimeSpan;
            if (wait != Timeout.InfiniteTimeSpan && wait < TimeSpan.Zero)
            {
                wait = TimeSpan.Zero;
            }

            await _wake.WaitAsync(wait, cancellationToken);
        }
    }

    /// <summary>Works on the first clip once and says what happened, or how long to wait.</summary>
    public async Task<CloudUploadQueueStep> StepAsync(CancellationToken cancellationToken)
    {
        if (!_options.ReleaseGateEnabled || _disposed)
        {
            return CloudUploadQueueStep.Idle;
        }

        CloudUploadQueueItem? item;
        lock (_lock)
        {
            item = _items.FirstOrDefault();
        }

        var now = _options.UtcNow();
        if (item is null)
        {
            SetPause(null);
            return CloudUploadQueueStep.Idle;
        }

        if (item.NextAttemptAt is { } next && next > now)
        {
            return CloudUploadQueueStep.Wait(CloudUploadQueueStepKind.Retrying, next);
        }

        if (!File.Exists(item.Path))
        {
            if (!_options.DriveAvailable(item.Path))
            {
                return CloudUploadQueueStep.Wait(CloudUploadQueueStepKind.Waiting, now + _options.PauseCheckInterval);
            }

            Remove(item);
            return new CloudUploadQueueStep(CloudUploadQueueStepKind.Dropped);
        }

        // An automatic clip waits while a game is played, then for a quiet spell after it, so
        // the upload doesn't compete with the game. A clip that already started isn't held.
        if (item.Origin == CloudUploadOrigin.Automatic && !item.Started && WaitForPlay(item, now) is { } playWait)
        {
            return playWait;
        }

        if (_backend.Session is not { } session)
        {
            return Hold(item, CloudUploadPauseReason.SignIn, now);
        }

        if (item.AccountId is { Length: > 0 } owner && !string.Equals(owner, session.AccountId, StringComparison.Ordinal))
        {
            return Hold(item, CloudUploadPauseReason.OtherAccountUpload, now);
        }

        if (_backend.IsTransferring)
        {
            SetPause(CloudUploadPauseReason.ManualUploadWaiting);
            return CloudUploadQueueStep.Wait(CloudUploadQueueStepKind.Waiting, now + _options.WatchInterval);
        }

        var pending = _backend.PendingUpload;
        if (pending is not null && !string.Equals(pending.AccountId, session.AccountId, StringComparison.Ordinal))
        {
            return Hold(item, CloudUploadPauseReason.OtherAccountUpload, now);
        }

        var resumes = pending is not null && item.Started && InstallPaths.SamePath(pending.SourcePath, item.Path);
        if (pending is not null && !resumes)
        {
            // Someone's own paused upload waits for them on the Cloud page; it isn't overtaken.
            return Hold(item, CloudUploadPauseReason.ManualUploadWaiting, now);
        }

        try
        {
            var (policy, account) = await ReadAccountAsync(session, now, cancellationToken);
            if (policy.Availability?.UploadsEnabled != true)
            {
                return Hold(item, CloudUploadPauseReason.UploadsClosed, now);
            }

            var screenshot = ScreenshotExtensions.Contains(Path.GetExtension(item.Path), StringComparer.OrdinalIgnoreCase);
            if (item.Audience is not null && !policy.Supports(CloudPolicy.ClipAudienceFeature))
            {
                return Hold(item, CloudUploadPauseReason.AudienceControlsOff, now);
            }

            if (ChooseAudience(item, policy, screenshot) is not { } chosen)
            {
                return Hold(item, CloudUploadPauseReason.AudienceUnavailable, now);
            }

            item = chosen;

            if (CloudUploadEligibility.Check(account, policy, AsClip(item, screenshot)) is { } refusal)
            {
                return Hold(item, refusal.Kind switch
                {
                    CloudUploadRefusalKind.NoPlan => CloudUploadPauseReason.NoPlan,
                    CloudUploadRefusalKind.ClipLimit => CloudUploadPauseReason.ClipLimit,
                    _ => CloudUploadPauseReason.StorageFull,
                }, now);
            }

            SetPause(null);
            return await UploadAsync(item, session, policy, account, resumes, now, cancellationToken);
        }
        catch (CloudTransfersHeldException)
        {
            // Sign-out or a plan change owns the client for a moment; the clip waits its turn.
            return CloudUploadQueueStep.Wait(CloudUploadQueueStepKind.Waiting, now + _options.WatchInterval);
        }
        catch (FlashbackCloudClient.CloudRequestException exception) when (exception.StatusCode == HttpStatusCode.TooManyRequests)
        {
            SetPause(CloudUploadPauseReason.RateLimited);
            return CloudUploadQueueStep.Wait(
                CloudUploadQueueStepKind.Paused,
                exception.RetryAfter is { } retry && retry > now ? retry : now + _options.PauseCheckInterval);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return Retry(item, now);
        }
    }

    private CloudUploadQueueStep? WaitForPlay(CloudUploadQueueItem item, DateTimeOffset now)
    {
        if (_holdForPlay())
        {
            _playSeenAt = now;
        }

        if (_playSeenAt is not { } seen || now - seen >= _options.QuietPeriod)
        {
            return null;
        }

        if (!item.TimingNoticeShown)
        {
            Replace(item, item with { TimingNoticeShown = true });
            Notice?.Invoke(item, "This clip uploads after you stop playing.");
        }

        return CloudUploadQueueStep.Wait(
            CloudUploadQueueStepKind.WaitingForPlayToEnd,
            _holdForPlay() ? now + _options.WatchInterval : seen + _options.QuietPeriod);
    }

    /// <summary>
    /// The requested audience when the policy allows it; otherwise the clip goes up as Only me
    /// and says why. Null when not even Only me is allowed.
    /// </summary>
    private CloudUploadQueueItem? ChooseAudience(CloudUploadQueueItem item, CloudPolicy policy, bool screenshot)
    {
        if (item.Audience is not { } audience || !policy.Supports(CloudPolicy.ClipAudienceFeature))
        {
            return item;
        }

        var allowed = policy.AllowedAudiences(screenshot);
        if (allowed.Contains(audience))
        {
            return item;
        }

        if (!allowed.Contains(CloudClipAudience.Private))
        {
            return null;
        }

        var onlyMe = item with
        {
            Audience = CloudClipAudience.Private,
            OnlyMe = true,
            OnlyMeReason = $"{CloudAudience.DisplayName(audience)} isn't available for this account yet, so it went up as Only me.",
        };
        Replace(item, onlyMe);
        return onlyMe;
    }

    private async Task<CloudUploadQueueStep> UploadAsync(
        CloudUploadQueueItem item,
        CloudSessionInfo session,
        CloudPolicy policy,
        CloudAccount account,
        bool resumes,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        var plan = CloudUploadEligibility.FindPlan(policy, account)!;
        var started = item with { Started = true, AccountId = session.AccountId };
        Replace(item, started);
        var progress = new Progress<CloudUploadProgress>();
        CloudUploadResult result;
        using (_clips.ProtectFromAutomaticCleanup(started.Path))
        {
            result = resumes
                ? await _backend.ResumeAsync(started.Origin, _throttle!, progress, cancellationToken)
                : await _backend.UploadAsync(
                    started.Origin,
                    started.Path,
                    started.Title ?? Path.GetFileNameWithoutExtension(started.Path),
                    CloudUploadEligibility.ConstrainPlan(plan, account),
                    policy.Media,
                    new CloudUploadOptions
                    {
                        Game = CloudClipGame.TryCreate(null, started.GameName),
                        Audience = started.Audience,
                        Tags = started.Tags,
                        Origin = started.Origin == CloudUploadOrigin.Voice
                            ? CloudUploadOptions.VoiceOrigin
                            : CloudUploadOptions.AutomaticOrigin,
                        Throttle = _throttle,
                    },
                    progress,
                    cancellationToken);
        }

        await _clips.SetCloudCopyAsync(
            started.Path,
            new CloudCopyInfo(result.CloudClipId, session.AccountId, now),
            cancellationToken);
        Remove(started);
        _account = null;
        Uploaded?.Invoke(started, result);
        return new CloudUploadQueueStep(CloudUploadQueueStepKind.Uploaded);
    }

    private CloudUploadQueueStep Retry(CloudUploadQueueItem item, DateTimeOffset now)
    {
        var attempts = item.Attempts + 1;
        if (attempts >= MaximumAttempts)
        {
            Remove(item);
            return new CloudUploadQueueStep(CloudUploadQueueStepKind.Dropped);
        }

        // 1, 2, 4 and 8 minutes between tries.
        var next = now + TimeSpan.FromMinutes(Math.Pow(2, attempts - 1));
        Replace(item, item with { Attempts = attempts, NextAttemptAt = next });
        return CloudUploadQueueStep.Wait(CloudUploadQueueStepKind.Retrying, next);
    }

    private CloudUploadQueueStep Hold(CloudUploadQueueItem item, CloudUploadPauseReason reason, DateTimeOffset now)
    {
        SetPause(reason);
        if (!item.BlockedNoticeShown)
        {
            Replace(item, item with { BlockedNoticeShown = true });
            Notice?.Invoke(item, Describe(reason));
        }

        return CloudUploadQueueStep.Wait(CloudUploadQueueStepKind.Paused, now + _options.PauseCheckInterval);
    }

    /// <summary>The sentence for why the queue holds its clips.</summary>
    internal static string Describe(CloudUploadPauseReason reason) => reason switch
    {
        CloudUploadPauseReason.SignIn => "Automatic uploads wait until you sign in to Flashback Cloud.",
        CloudUploadPauseReason.AudienceControlsOff => "Automatic uploads wait until Flashback Cloud offers visibility choices again.",
        CloudUploadPauseReason.UploadsClosed => "Flashback Cloud uploads are paused for now. Your clips wait here.",
        CloudUploadPauseReason.NoPlan => "Choose a Cloud plan to upload clips automatically.",
        CloudUploadPauseReason.StorageFull => "Your Cloud plan is full. Delete cloud clips or choose a larger plan.",
        CloudUploadPauseReason.ClipLimit => "Your Cloud plan has reached its clip limit.",
        CloudUploadPauseReason.DailyLimit => "Today's upload allowance is used up. Uploads go on tomorrow.",
        CloudUploadPauseReason.RateLimited => "Flashback Cloud asked to slow down. Uploads go on in a moment.",
        CloudUploadPauseReason.AudienceUnavailable => "Your default visibility isn't available for this account yet.",
        CloudUploadPauseReason.OtherAccountUpload => "These uploads belong to another Cloud account. Sign in to it to send them.",
        _ => "Automatic uploads wait for the upload you started on the Cloud page.",
    };

    private async Task<(CloudPolicy Policy, CloudAccount Account)> ReadAccountAsync(
        CloudSessionInfo session, DateTimeOffset now, CancellationToken cancellationToken)
    {
        if (_policy is null || now - _policyReadAt > _options.PolicyMaximumAge)
        {
            _policy = await _backend.GetPolicyAsync(cancellationToken);
            _policyReadAt = now;
        }

        if (_account is not { } cached || cached.Identity != session.Identity || now - _accountReadAt > _options.AccountMaximumAge)
        {
            _account = (session.Identity, await _backend.GetAccountAsync(session.Identity, cancellationToken));
            _accountReadAt = now;
        }

        return (_policy, _account.Value.Account);
    }

    private static ClipItem AsClip(CloudUploadQueueItem item, bool screenshot)
    {
        var size = new FileInfo(item.Path).Length;
        return new ClipItem(
            item.ClipId,
            item.Path,
            item.EnqueuedAt,
            TimeSpan.Zero,
            size,
            item.Title ?? Path.GetFileNameWithoutExtension(item.Path),
            item.GameName,
            screenshot ? CaptureMediaKind.Screenshot : CaptureMediaKind.Video);
    }

    private void SetPause(CloudUploadPauseReason? reason)
    {
        if (PauseReason == reason)
        {
            return;
        }

        PauseReason = reason;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Replace(CloudUploadQueueItem old, CloudUploadQueueItem updated)
    {
        lock (_lock)
        {
            var index = _items.FindIndex(queued => InstallPaths.SamePath(queued.Path, old.Path));
            if (index < 0)
            {
                return;
            }

            _items[index] = updated;
            Save();
        }
    }

    private void Remove(CloudUploadQueueItem item)
    {
        lock (_lock)
        {
            _items.RemoveAll(queued => InstallPaths.SamePath(queued.Path, item.Path));
            Save();
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static List<CloudUploadQueueItem> Load(string file)
    {
        try
        {
            using var stream = File.OpenRead(file);
            return JsonSerializer.Deserialize<List<CloudUploadQueueItem>>(stream, FileOptions) ?? [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing or damaged file starts an empty queue; the clips themselves are untouched.
            return [];
        }
    }

    /// <summary>Written in one step, so a crash never leaves half a queue. Called under the lock.</summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file))!);
            var temporary = _file + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(_items, FileOptions));
            File.Move(temporary, _file, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The queue in memory still holds the clips; the next change writes the file again.
        }
    }

    private void OnSessionChanged(object? sender, EventArgs e)
    {
        _account = null;
        Wake();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _backend.SessionChanged -= OnSessionChanged;
        _wake.Release();
    }
}
