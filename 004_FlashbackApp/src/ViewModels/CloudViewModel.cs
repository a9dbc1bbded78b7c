/*
 * Backs the cloud page. It holds the account and policy state, the full list of cloud clips, and
 * the filter, sort, grouping and view state that decide which clip rows are shown. It also handles
 * clip selection, link copying, opening clips on the web and downloading clips to disk. Every
 * filter or grouping setter that changes a value calls RebuildClipRows, so the shown rows follow
 * the current query. The cloud client comes lazily from a host lease, and the constructor
 * subscribes to the host's transfer-state event. Downloads run one clip at a time, and generation
 * and item counters make progress updates from an older download or clip get ignored.
 */
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.Globalization;
using Flashback.App.Cloud;
using Flashback.App.Services;
using Flashback.Core.Models;
using Flashback.Infrastructure;
using Flashback.Infrastructure.Cloud;
using Flashback.Infrastructure.Logging;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Interop;

namespace Flashback.App.ViewModels;

public sealed partial class CloudViewModel : ObservableObject, IDisposable
{
    internal const string UnreachableMessage = "Flashback Cloud can't be reached. Check your connection and try again.";
    internal const string ScreenshotUploadsUnavailableMessage = "Screenshot sharing isn't available on Flashback Cloud yet. Your screenshot was not changed.";
    internal const string BackgroundUploadText = "An automatic upload is running. It finishes in the background.";
    internal const string UploadingStatusText = "Uploading now. Your original stays on this PC.";
    internal const string IdleStatusText = "Cloud is ready. Nothing uploads until you choose a clip.";
    internal const int BulkAudienceBatchSize = 50;
    internal const int DefaultMaximumPins = 6;
    public const string NoMatchingClipsText = "No shared clips match. Try a title, a game or #tag.";
    public const string AccountActionsHeldText = "Sign out and Delete Cloud account are available when the upload finishes.";
    internal const string OwnerPlanText = "The owner account is never billed.";
    public const string CloudUnreachableAvailabilityText = "CLOUD UNAVAILABLE - COULD NOT CHECK";
    public const string ReservedInfoText = "Space held for uploads in progress, so two uploads can't both claim the last gigabyte. It's released when an upload finishes, is cancelled, or after 6 hours at most.";
    public const string QueueInfoText = "Clips waiting to upload from this PC, one at a time. If Flashback closes mid-upload, the upload pauses at a checkpoint and continues next time, or waits here for you to resume or discard it. Your original file is never changed.";
    /// <summary>
    /// _clips is the full list from the cloud; _clipRows and _clipGroupItems are what the current
    /// query and grouping leave on screen.
    /// </summary>
    private readonly ObservableCollection<CloudClip> _clips = new();
    private readonly BulkObservableCollection<CloudClipRow> _clipRows = new();
    private readonly ObservableCollection<CloudClipGroup> _clipGroups = new();
    private readonly BulkObservableCollection<object> _clipGroupItems = new();
    /// <summary>
    /// Selection is kept by clip id with ordinal comparison, so ids that differ only in letter case
    /// count as different clips.
    /// </summary>
    private readonly HashSet<string> _selectedClipIds = new(StringComparer.Ordinal);
    /// <summary>
    /// This is readonly and set to true here, so the checks on it in this class always pass.
    /// </summary>
    private readonly bool _isFeatureAvailable = true;
    private readonly ApplicationPaths _paths;
    private readonly CloudClientLease _lease;
    private readonly CloudClientHost _host;
    private readonly Lazy<FlashbackCloudClient> _client;
    private readonly AppLog _log;
    private CloudSocialViewModel? _social;
    private Func<System.Threading.Tasks.Task<bool>>? _confirmTerms;
    private long _rowsVersion = -1;
    private CloudClipRowAbilities _rowAbilities;
    private long _clipsVersion;
    private string _clipFilterText = string.Empty;
    private string _clipGameFilter = string.Empty;
    private string _clipAudienceFilter = string.Empty;
    private CloudClipTypeFilter _clipTypeFilter;
    private CloudClipDateFilter _clipDateFilter;
    private CloudClipSort _clipSort;
    private bool _isClipGridView = true;
    /// <summary>
    /// The single default entry has an empty value, meaning no game filter, which matches an empty
    /// _clipGameFilter.
    /// </summary>
    private IReadOnlyList<CloudClipChoice> _gameChoices = [new(string.Empty, "All games")];
    private IReadOnlyList<CloudClipChoice> _audienceChoices = [new(string.Empty, "Any visibility", IconGlyph: "\uE890")];
    private readonly ObservableCollection<CloudClipActiveFilter> _activeFilters = [];
    private Func<Flashback.Infrastructure.Cloud.CloudClip, CloudLocalCopy?>? _localClipResolver;
    private Dictionary<string, (Flashback.Infrastructure.Cloud.CloudClip Clip, string Path, Flashback.Infrastructure.Cloud.CloudClip? Source)> _localGameClips =
        new(StringComparer.Ordinal);
    private string? _exportedFilePath;
    private bool _groupByGame;
    private bool _isBlockedListOpen;
    private CancellationTokenSource? _operationCancellation;
    private CancellationTokenSource? _signInCancellation;
    private CancellationTokenSource? _billingWatch;
    private CloudPolicy? _policy;
    private CloudAccount? _account;
    private long _policyLoadedAt;
    private long _accountRefreshedAt;
    private long _accountGeneration;
    private long _clipsLoadedAt;
    private long _clipReloadAttemptAt;
    private bool _clipPosterRefused;
    private bool _initialized;
    private bool _isActionBusy;
    private bool _isUploadBusy;
    private bool _isSigningIn;
    private bool _isRefreshingQuietly;
    private bool _isTransferring;
    private bool _hasPendingUpload;
    private string? _pendingUploadAccountId;
    private double _progressPercent;
    private Flashback.Core.Models.ClipItem? _uploadingClip;
    private string? _uploadingTitle;
    private string _progressText = "Nothing is uploading.";
    private string _statusText = "Cloud is off until you open this page.";
    private string? _lastError;
    private bool _showingBackgroundUpload;
    private bool _isDownloading;
    private double _downloadPercent;
    private string _downloadText = string.Empty;
    private string _downloadStatusText = string.Empty;
    /// <summary>
    /// _downloadGeneration changes once per DownloadClipsAsync call and _downloadItem once per
    /// clip, so late progress reports can be matched against the download and clip that are
    /// current.
    /// </summary>
    private long _downloadGeneration;
    private long _downloadItem;
    private CancellationTokenSource? _downloadCancellation;
    /// <summary>
    /// Window in which a second poster open of the same clip is treated as a repeat and not opened
    /// again.
    /// </summary>
    internal const long PosterRepeatMilliseconds = 1_500;
    public const string LinkCopiedText = "Link copied";
    public const string RenameEmptyText = "Enter a name for the clip.";
    private string? _lastPosterOpenId;
    private long _lastPosterOpenAt;
    private string? _selectionAnchorId;
    private bool _disposed;

    /// <summary>
    /// A settable delay; CopyLinkAsync awaits it to time how long the copied mark stays on a row.
    /// </summary>
    internal Func<TimeSpan, System.Threading.Tasks.Task> Delay { get; set; } =
        delay => System.Threading.Tasks.Task.Delay(delay);

    /// <summary>
    /// The default reports whether a modal dialog is running on this thread.
    /// </summary>
    internal Func<bool> IsDialogOpen { get; set; } =
        () => ComponentDispatcher.IsThreadModal;

    /// <summary>
    /// Environment.TickCount64 is a monotonic millisecond count, so the poster repeat window isn't
    /// affected by changes to the wall clock.
    /// </summary>
    internal Func<long> Milliseconds { get; set; } = () => Environment.TickCount64;

    /// <summary>
    /// Acquires a host from CloudClientHost for these paths and API origin and passes the resulting
    /// lease to the main constructor.
    /// </summary>
    public CloudViewModel(ApplicationPaths paths, AppLog log, Uri? apiOrigin = null)
        : this(CloudClientHost.Acquire(paths, apiOrigin), paths, log)
    {
    }

    /// <summary>
    /// Builds a detached host whose client sends its HTTP requests through the supplied handler.
    /// </summary>
    internal CloudViewModel(ApplicationPaths paths, AppLog log, Uri? apiOrigin, HttpMessageHandler handler)
        : this(CloudClientHost.CreateDetached(() => new FlashbackCloudClient(paths, apiOrigin, handler)), paths, log)
    {
    }

    internal CloudViewModel(CloudClientLease lease, ApplicationPaths paths, AppLog log)
    {
        _paths = paths;
        _log = log;
        _lease = lease;
        _host = lease.Host;
        // ExecutionAndPublication reads the client from the host once, on first use, even when
        // several threads reach it at the same time.
        _client = new(() => _host.Client, LazyThreadSafetyMode.ExecutionAndPublication);
        // After this line the host's transfer-state event holds a reference to this instance.
        _host.TransferStateChanged += OnHostTransferStateChanged;
        if (_isFeatureAvailable)
        {
            CloudFeatureState.Load(paths);
        }
    }

    public IReadOnlyList<CloudClip> Clips => _clips;

    /// <summary>
    /// The social view model is created on first access and then reused.
    /// </summary>
    public CloudSocialViewModel Social => _social ??= CreateSocial();

    public Func<Task<bool>>? ConfirmTermsAsync
    {
        get => _confirmTerms;
        set
        {
            _confirmTerms = value;
            // If Social hasn't been created yet, only the field is stored here.
            _social?.ConfirmTermsAsync = value;
        }
    }

    public void SetSocialPageOpen(bool open)
    {
        if (!_isFeatureAvailable || _disposed)
        {
            return;
        }
        // Opening the page forces Social to be created. Closing it only touches an instance that
        // already exists, so closing never creates one.
        if (open)
        {
            Social.IsPageOpen = true;
        }
        else
        {
            _social?.IsPageOpen = false;
        }
    }

    public IReadOnlyList<CloudClipRow> ClipRows => _clipRows;
    public IReadOnlyList<CloudClipGroup> ClipGroups => _clipGroups;
    public IReadOnlyList<object> ClipGroupItems => _clipGroupItems;

    public bool GroupByGame
    {
        get => _groupByGame;
        set
        {
            // SetProperty returns false when the value is unchanged, so the rows are rebuilt only
            // on a real change.
            if (!SetProperty(ref _groupByGame, value))
            {
                return;
            }
            RebuildClipRows();
        }
    }

    public string ClipFilterText
    {
        get => _clipFilterText;
        set
        {
            // Null is stored as empty, so HasClipFilter and the query never see a null text.
            if (!SetProperty(ref _clipFilterText, value ?? string.Empty))
            {
                return;
            }
            OnPropertyChanged(nameof(HasClipFilter));
            RebuildClipRows();
        }
    }

    public bool HasClipFilter => !string.IsNullOrWhiteSpace(_clipFilterText);

    public bool IsBlockedListOpen
    {
        get => _isBlockedListOpen;
        set => SetProperty(ref _isBlockedListOpen, value);
    }
    /// <summary>
    /// The flat and grouped list flags exclude each other through _groupByGame, and both need at
    /// least one row left after filtering.
    /// </summary>
    public bool ShowsFlatClipList => HasClips && !_groupByGame && _clipRows.Count > 0;
    public bool IsClipGridView
    {
        get => _isClipGridView;
        set
        {
            if (!SetProperty(ref _isClipGridView, value))
            {
                return;
            }
            // These derived properties all read _isClipGridView, so each one is notified when it
            // flips.
            OnPropertyChanged(nameof(IsClipRowView));
            OnPropertyChanged(nameof(IsClipGridSelected));
            OnPropertyChanged(nameof(ShowsClipRowList));
            OnPropertyChanged(nameof(ShowsClipGrid));
        }
    }

    /// <summary>
    /// This and IsClipRowView act as a radio pair. Setting either one to false does nothing, so
    /// only the option being checked changes the view.
    /// </summary>
    public bool IsClipGridSelected
    {
        get => _isClipGridView;
        set
        {
            if (value)
            {
                IsClipGridView = true;
            }
        }
    }

    public bool IsClipRowView
    {
        get => !_isClipGridView;
        set
        {
            if (value)
            {
                IsClipGridView = false;
            }
        }
    }

    public bool ShowsClipRowList => ShowsFlatClipList && !_isClipGridView;
    public bool ShowsClipGrid => ShowsFlatClipList && _isClipGridView;
    public bool ShowsGroupedClipList => HasClips && _groupByGame && _clipRows.Count > 0;
    /// <summary>
    /// True when clips exist but the current filters leave no rows.
    /// </summary>
    public bool HasNoMatchingClips => HasClips && _clipRows.Count == 0;

    public string ClipGameFilter
    {
        get => _clipGameFilter;
        // Null is stored as empty, which means any game.
        set => SetQueryValue(ref _clipGameFilter, value ?? string.Empty);
    }

    public string ClipAudienceFilter
    {
        get => _clipAudienceFilter;
        set => SetQueryValue(ref _clipAudienceFilter, value ?? string.Empty);
    }

    public CloudClipTypeFilter ClipTypeFilter
    {
        get => _clipTypeFilter;
        set => SetQueryValue(ref _clipTypeFilter, value);
    }

    public CloudClipDateFilter ClipDateFilter
    {
        get => _clipDateFilter;
        set => SetQueryValue(ref _clipDateFilter, value);
    }

    public CloudClipSort ClipSort
    {
        get => _clipSort;
        set => SetQueryValue(ref _clipSort, value);
    }

    public IReadOnlyList<CloudClipChoice> ClipGameChoices => _gameChoices;
    public IReadOnlyList<CloudClipChoice> ClipAudienceChoices => _audienceChoices;
    public IReadOnlyList<CloudClipChoice> ClipTypeChoices => CloudClipQuery.TypeChoices;
    public IReadOnlyList<CloudClipChoice> ClipDateChoices => CloudClipQuery.DateChoices;
    public IReadOnlyList<CloudClipChoice> ClipSortChoices => CloudClipQuery.SortChoices;
    /// <summary>
    /// Shows the time of the next daily reset in local time, in the current culture's short time
    /// format.
    /// </summary>
    public string DailyResetLocalText => NextDailyReset(DateTimeOffset.UtcNow)
        .ToLocalTime()
        .ToString("t", CultureInfo.CurrentCulture);
    public IReadOnlyList<CloudClipActiveFilter> ActiveClipFilters => _activeFilters;
    public bool HasActiveClipFilters => _activeFilters.Count > 0;
    /// <summary>
    /// With 3 of 10 clips shown this reads "3 of 10". With everything shown it reads "1 clip", or
    /// for example "1,200 clips" in an en-US culture. It is empty when there are no clips.
    /// </summary>
    public string ClipResultText =>
        !HasClips
            ? string.Empty
            : _clipRows.Count != _clips.Count
                ? _clipRows.Count.ToString("N0", CultureInfo.CurrentCulture) +
                    " of " + _clips.Count.ToString("N0", CultureInfo.CurrentCulture)
                : _clips.Count == 1
                    ? "1 clip"
                    : _clips.Count.ToString("N0", CultureInfo.CurrentCulture) + " clips";

    /// <summary>
    /// An empty game filter becomes null, and an audience value that CloudAudience.TryParse
    /// rejects, including empty, also becomes null, so neither one narrows the query.
    /// </summary>
    public CloudClipQuery CurrentClipQuery =>
        new(
            _clipFilterText,
            _clipGameFilter.Length == 0 ? null : _clipGameFilter,
            CloudAudience.TryParse(_clipAudienceFilter, out CloudClipAudience audience) ? audience : null,
            _clipTypeFilter,
            _clipDateFilter,
            _clipSort);

    /// <summary>
    /// Each case goes through the property setter, so each removal notifies and rebuilds on its
    /// own. An unknown kind is ignored, and sort is never reset here.
    /// </summary>
    public void RemoveClipFilter(string kind)
    {
        switch (kind)
        {
            case "text":
                ClipFilterText = string.Empty;
                break;
            case "game":
                ClipGameFilter = string.Empty;
                break;
            case "audience":
                ClipAudienceFilter = string.Empty;
                break;
            case "type":
                ClipTypeFilter = CloudClipTypeFilter.All;
                break;
            case "date":
                ClipDateFilter = CloudClipDateFilter.AnyTime;
                break;
        }
    }

    /// <summary>
    /// The fields are written directly so the rows are rebuilt only once instead of once per
    /// filter. The sort order is left as it is.
    /// </summary>
    public void ClearClipFilters()
    {
        _clipFilterText = string.Empty;
        _clipGameFilter = string.Empty;
        _clipAudienceFilter = string.Empty;
        _clipTypeFilter = CloudClipTypeFilter.All;
        _clipDateFilter = CloudClipDateFilter.AnyTime;
        OnPropertyChanged(nameof(ClipFilterText));
        OnPropertyChanged(nameof(HasClipFilter));
        OnPropertyChanged(nameof(ClipGameFilter));
        OnPropertyChanged(nameof(ClipAudienceFilter));
        OnPropertyChanged(nameof(ClipTypeFilter));
        OnPropertyChanged(nameof(ClipDateFilter));
        RebuildClipRows();
    }

    /// <summary>
    /// Only rows with CanSelect are touched. SetSelected runs on every such row, but the
    /// selection-changed notice is raised only if at least one id was newly added.
    /// </summary>
    public void SelectAllShownClips()
    {
        if (!SupportsAudienceControls)
        {
            return;
        }
        bool changed = false;
        foreach (CloudClipRow row in _clipRows.Where(row => row.CanSelect))
        {
            changed |= _selectedClipIds.Add(row.Id);
            row.SetSelected(true);
        }
        if (changed)
        {
            RaiseSelectionChanged();
        }
    }

    /// <summary>
    /// Offered only while something is already selected and at least one selectable shown row
    /// isn't.
    /// </summary>
    public bool CanSelectAllShown =>
        HasSelectedClips && _clipRows.Any(row => row.CanSelect && !row.IsSelected);

    public string SelectAllShownText =>
        "Select all " +
        _clipRows.Count(row => row.CanSelect).ToString("N0", CultureInfo.CurrentCulture) +
        " shown";

    public Func<Flashback.Infrastructure.Cloud.CloudClip, CloudLocalCopy?>? LocalClipResolver
    {
        get => _localClipResolver;
        set
        {
            // Rows are rebuilt on every assignment, even when the same resolver is assigned again.
            _localClipResolver = value;
            RebuildClipRows();
        }
    }

    public Action<string>? CopyText { get; set; }
    public Func<string, bool>? OpenWebLink { get; set; }

    public async Task<bool> CopyLinkAsync(CloudClipRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Returns false without copying when the clip has no share URL or the row doesn't offer
        // copying a link.
        if (row.Clip.ShareUrl is not { Length: > 0 } url || !row.ShowsCopyLink)
        {
            return false;
        }
        CopyText?.Invoke(url);
        // The mark returned here is handed back to ClearLinkCopied in the finally block, so the
        // copied state is cleared even if the delay throws.
        int mark = row.MarkLinkCopied();
        try
        {
            await Delay(LinkCopiedFor);
        }
        finally
        {
            row.ClearLinkCopied(mark);
        }
        return true;
    }

    /// <summary>
    /// Returns true for a repeat as well, so the caller treats it as handled. Example: an open at
    /// 10,000 ms followed by one at 11,200 ms on the same row is skipped, since 1,200 &lt; 1,500;
    /// an open at 11,600 ms goes through.
    /// </summary>
    public bool OpenClipFromPoster(CloudClipRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (!row.OpensOnWeb)
        {
            return false;
        }
        long now = Milliseconds();
        if (string.Equals(_lastPosterOpenId, row.Id, StringComparison.Ordinal) &&
            now - _lastPosterOpenAt < PosterRepeatMilliseconds)
        {
            return true;
        }
        if (!OpenClip(row))
        {
            return false;
        }
        // The time is recorded only after a successful open, so a failed open doesn't block the
        // next try.
        _lastPosterOpenId = row.Id;
        _lastPosterOpenAt = now;
        return true;
    }

    public CloudClip? FindClip(string clipId) =>
        _clips.FirstOrDefault(clip => string.Equals(clip.Id, clipId, StringComparison.Ordinal));

    public string? AudienceLockReason(CloudClip clip)
    {
        ArgumentNullException.ThrowIfNull(clip);
        return CloudClipRow.AudienceLockReason(clip, SupportsAudienceControls);
    }

    public bool OpenClip(CloudClipRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Returns false when the row can't open or no OpenWebLink handler is set.
        return row.CanOpen && (OpenWebLink?.Invoke(row.Clip.PageUrl) ?? false);
    }

    /// <summary>
    /// Null or whitespace-only input gives RenameEmptyText. Any other value is trimmed and then
    /// checked by CloudUploadTitle's validation.
    /// </summary>
    public static string? GetRenameError(string? value)
    {
        string trimmed = (value ?? string.Empty).Trim();
        return trimmed.Length == 0 ? RenameEmptyText : CloudUploadTitle.GetValidationError(trimmed);
    }
    public string? ExportedFilePath
    {
        get => _exportedFilePath;
        private set
        {
            // The export flag and text depend on this path, so they are notified with it.
            if (!SetProperty(ref _exportedFilePath, value))
            {
                return;
            }
            OnPropertyChanged(nameof(HasExportResult));
            OnPropertyChanged(nameof(ExportResultText));
        }
    }
    public bool IsDownloading
    {
        get => _isDownloading;
        private set
        {
            if (!SetProperty(ref _isDownloading, value))
            {
                return;
            }
            // CanDownloadClips depends on this flag, so it is notified whenever the flag changes.
            OnPropertyChanged(nameof(CanDownloadClips));
        }
    }

    public string DownloadText
    {
        get => _downloadText;
        private set => SetProperty(ref _downloadText, value);
    }

    public string DownloadStatusText
    {
        get => _downloadStatusText;
        private set => SetProperty(ref _downloadStatusText, value);
    }

    public double DownloadPercent
    {
        get => _downloadPercent;
        private set => SetProperty(ref _downloadPercent, value);
    }

    public bool CanDownloadClips => IsSignedIn && !_isDownloading;

    /// <summary>
    /// Downloads the given clips in order and returns how many were saved, the per-clip failures,
    /// whether it was cancelled and the last saved path. It throws for an empty list, when signed
    /// out, or while another download is running.
    /// </summary>
    public async Task<CloudDownloadResult> DownloadClipsAsync(
        IReadOnlyList<CloudClipDownload> downloads,
        CancellationToken cancellationToken = default)
    {
        CloudReleaseGate.EnsureEnabled();
        ArgumentNullException.ThrowIfNull(downloads);
        if (downloads.Count == 0)
        {
            throw new InvalidOperationException("Choose at least one clip to download.");
        }
        if (!IsSignedIn)
        {
            throw new InvalidOperationException("Sign in to Flashback Cloud to download your clips.");
        }
        if (_isDownloading)
        {
            throw new InvalidOperationException(
                "A download is already running. Wait for it to finish or stop it first.");
        }
        using CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _downloadCancellation = cancellation;
        long generation = ++_downloadGeneration;
        IsDownloading = true;
        int saved = 0;
        string? lastPath = null;
        var failed = new List<CloudBulkDeleteFailure>();
        try
        {
            for (int index = 0; index < downloads.Count; index++)
            {
                CloudClipDownload download = downloads[index];
                // A single clip shows no count; otherwise the text reads for example "2 of 5".
                string count = downloads.Count == 1
                    ? string.Empty
                    : $"{index + 1} of {downloads.Count}";
                DownloadPercent = 0;
                DownloadText = "Downloading “" + download.Clip.Title + "”";
                DownloadStatusText = count;
                long expected = download.Clip.SizeBytes;
                long item = ++_downloadItem;
                Progress<long> progress = new(bytes =>
                {
                    // Progress reports can arrive after the next clip or a new download has
                    // started, so reports for an older generation or item, or after downloading
                    // ends, are dropped. A size of zero or less is skipped to avoid dividing by
                    // it.
                    if (generation != _downloadGeneration ||
                        item != _downloadItem ||
                        !_isDownloading ||
                        expected <= 0)
                    {
                        return;
                    }
                    // Example: 25,000,000 of 100,000,000 bytes gives 25, shown as "2 of 5 · 25%".
                    DownloadPercent = Math.Clamp(bytes * 100.0 / expected, 0, 100);
                    string percent = Math.Floor(DownloadPercent)
                        .ToString("0", CultureInfo.CurrentCulture) + "%";
                    DownloadStatusText = count.Length == 0 ? percent : count + " · " + percent;
                });
                try
                {
                    await _client.Value.DownloadClipAsync(
                        download.Clip.Id,
                        download.Path,
                        expected,
                        progress,
                        download.Overwrite,
                        cancellation.Token);
                    saved++;
                    lastPath = download.Path;
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    return new CloudDownloadResult(saved, failed, true, lastPath);
                }
                // Surface a single file a cloud or disk problem blocked and
                // move on, so one bad clip doesn't strand a whole batch. A
                // dead session still stops the batch, and a programming
                // error is never reported as something the cloud refused.
                catch (Exception exception) when (IsExpectedFailure(exception))
                {
                    failed.Add(new(download.Clip.Title, DownloadFailureMessage(exception)));
                    // When the failure ended the session the account is cleared, and the loop
                    // stops because later clips would fail the same way.
                    ClearAccountIfSessionEnded();
                    if (!IsSignedIn)
                    {
                        break;
                    }
                }
            }
            return new(saved, failed, false, lastPath);
        }
        finally
        {
            // These run on success, cancellation and exceptions alike, so the page never stays
            // stuck in the downloading state.
            _downloadCancellation = null;
            IsDownloading = false;
            DownloadPercent = 0;
            DownloadText = string.Empty;
            DownloadStatusText = string.Empty;
        }
    }

    public void CancelDownload() => _downloadCancellation?.Cancel();

    /// <summary>
    /// Turns a download exception into the text shown for that clip. The two IOException HResult
    /// values get the not-enough-space message, and an InvalidDataException with a non-blank
    /// message is shown as it is.
    /// </summary>
    internal static string DownloadFailureMessage(Exception exception) => exception switch
    {
        UnauthorizedAccessException =>
            "Windows didn't let Flashback save in that folder. Choose another folder and try again.",
        IOException { HResult: unchecked((int)0x80070070) or unchecked((int)0x80070027) } =>
            "There isn't enough space on that drive. Free some space or choose another drive.",
        InvalidDataException when !string.IsNullOrWhiteSpace(exception.Message) =>
            exception.Message,
        FlashbackCloudClient.CloudRequestException { StatusCode: HttpStatusCode.NotFound } =>
            "This clip isn't on Flashback Cloud anymore.",
        _ => FriendlyMessage(exception, "The clip couldn't be downloaded. Try again."),
    };

    public bool HasExportResult => !string.IsNullOrEmpty(_exportedFilePath);
    public string ExportResultText =>
        _exportedFilePath is { Length: > 0 } path
            ? "Saved to " + System.IO.Path.GetFileName(path)
            : string.Empty;
    /// <summary>
    /// CallerMemberName gives the calling property's name, so the change notice names the right
    /// property and rows are rebuilt only on a real change.
    /// </summary>
    private void SetQueryValue<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (!SetProperty(ref field, value, name))
        {
            return;
        }
        RebuildClipRows();
    }

    /// <summary>
    /// Both feature checks are false when signed out or when no policy has been loaded.
    /// </summary>
    public bool SupportsAudienceControls => IsSignedIn && (_policy?.Supports("clip-audience") ?? false);
    public bool SupportsClipTags => IsSignedIn && (_policy?.Supports("clip-tags") ?? false);
    public bool IsSocialServer => _policy?.Social is not null;

    public bool CanSearchFriends =>
        IsSignedIn &&
        _policy?.AllowsSocial() == true &&
        _account?.Legal?.Current != false;

    /// <summary>
    /// Counts only ids whose clip is still in _clips, so ids kept for clips that are no longer
    /// listed aren't counted.
    /// </summary>
    public int SelectedClipCount => _clips.Count(clip => _selectedClipIds.Contains(clip.Id));
    public bool HasSelectedClips => SupportsAudienceControls && SelectedClipCount > 0;
    public string SelectedClipsText => SelectedClipCount == 1 ? "1 clip selected" : $"{SelectedClipCount:N0} clips selected";
    /// <summary>
    /// Returns a new list each time, in the order of _clips.
    /// </summary>
    public IReadOnlyList<CloudClip> SelectedClips => [.. _clips.Where(clip => _selectedClipIds.Contains(clip.Id))];

    public CloudModerationNotice? CurrentNotice =>
        IsSignedIn && _account?.Notices is { Count: > 0 } notices ? notices[0] : null;
    public bool HasNotice => CurrentNotice is not null;
    public string NoticeText =>
        CurrentNotice is { } notice
            ? CloudModerationNotices.Describe(notice.Action)
            : string.Empty;
}
