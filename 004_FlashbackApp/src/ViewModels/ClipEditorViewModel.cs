using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.IO;
using System.Windows.Media.Imaging;
using Flashback.App.Windows;
using Flashback.Core.Models;
using Flashback.Infrastructure.Logging;
using Flashback.Infrastructure.Media;

namespace Flashback.App.ViewModels;

/// <summary>One export of the editor: the part of the clip kept and where it is written.</summary>
public sealed record EditorExportRequest(
    string SourcePath,
    string Destination,
    bool ReplaceExisting,
    TimeSpan Start,
    TimeSpan End,
    InputOverlayTrack? InputOverlay,
    IProgress<double>? Progress);

/// <summary>
/// The Editor page: one clip opened for trimming, saved as a new file or as a copy sized for a
/// Discord upload, and the montage beside it. The opened clip itself is never changed.
/// </summary>
public sealed class ClipEditorViewModel : ObservableObject, IDisposable
{
    /// <summary>The shortest part of a clip a trim keeps.</summary>
    internal const double MinimumTrimSeconds = 0.1;

    private readonly EditorOpenServices _services;
    private readonly Func<string, string, Exception?, Task>? _log;
    private CancellationTokenSource? _loadCancellation;
    private CancellationTokenSource? _exportCancellation;
    private string? _sourcePath;
    private string? _playbackPath;
    private double _playbackOffsetSeconds;
    private double _durationSeconds;
    private double _startSeconds;
    private double _endSeconds;
    private double _currentSeconds;
    private bool _hasAudio;
    private bool _isLoading;
    private bool _isTrimExporting;
    private bool _isDragOver;
    private bool _isMontageMode;
    private bool _isPlaybackUnavailable;
    private int _exportProgressPercent;
    private string _statusText = "Open a clip to trim it.";
    private object? _previewImage;
    private object? _storyboard;
    private InputOverlayTrack? _inputOverlay;
    private bool _includeInputOverlay;
    private (string Path, double Start, double End)? _savedTrim;
    private string? _lastExportPath;
    private TimeSpan? _lastExportDuration;
    private InputOverlayTrack? _lastExportOverlayTrack;
    private string _lastCompressionSummary = string.Empty;
    private DiscordUploadTarget _selectedDiscordTarget = DiscordUploadTarget.All[0];
    private DiscordCompressionCodecOption _selectedDiscordCodec = DiscordCompressionCodecOption.All[0];

    public ClipEditorViewModel(AppLog log)
        : this(new EditorOpenServices(), MontageServices.CreateDefault(log), log.WriteAsync)
    {
    }

    internal ClipEditorViewModel(
        EditorOpenServices services,
        MontageServices montageServices,
        Func<string, string, Exception?, Task>? log = null)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _log = log;
        Montage = new MontageViewModel(montageServices);
        Montage.PropertyChanged += OnMontagePropertyChanged;
    }

    public MontageViewModel Montage { get; }

    /// <summary>True while the page shows the montage instead of the single clip.</summary>
    public bool IsMontageMode
    {
        get => _isMontageMode;
        set => SetProperty(ref _isMontageMode, value);
    }

    /// <summary>The opened clip; null until one is opened.</summary>
    public string? SourcePath
    {
        get => _sourcePath;
        private set
        {
            if (SetProperty(ref _sourcePath, value))
            {
                OnPropertyChanged(nameof(HasClip));
                OnPropertyChanged(nameof(ClipName));
                NotifyCommandState();
            }
        }
    }

    public bool HasClip => _sourcePath is not null;

    public string ClipName => _sourcePath is null ? string.Empty : Path.GetFileNameWithoutExtension(_sourcePath);

    /// <summary>The file the preview plays: the clip, or its playable copy.</summary>
    public string? PlaybackPath
    {
        get => _playbackPath;
        private set => SetProperty(ref _playbackPath, value);
    }

    /// <summary>Where the clip's zero lies on the preview player's clock.</summary>
    public double PlaybackOffsetSeconds
    {
        get => _playbackOffsetSeconds;
        private set => SetProperty(ref _playbackOffsetSeconds, value);
    }

    public double DurationSeconds
    {
        get => _durationSeconds;
        private set => SetProperty(ref _durationSeconds, value);
    }

    public double StartSeconds
    {
        get => _startSeconds;
        set
        {
            var clamped = Math.Clamp(Finite(value), 0, Math.Max(0, _endSeconds - MinimumTrimSeconds));
            if (SetProperty(ref _startSeconds, clamped))
            {
                NotifyTrimState();
            }
        }
    }

    public double EndSeconds
    {
        get => _endSeconds;
        set
        {
            var clamped = Math.Clamp(Finite(value), Math.Min(_durationSeconds, _startSeconds + MinimumTrimSeconds), _durationSeconds);
            if (SetProperty(ref _endSeconds, clamped))
            {
                NotifyTrimState();
            }
        }
    }

    /// <summary>Where the preview stands, anywhere in the clip.</summary>
    public double CurrentSeconds
    {
        get => _currentSeconds;
        set
        {
            if (SetProperty(ref _currentSeconds, Math.Clamp(Finite(value), 0, _durationSeconds)))
            {
                OnPropertyChanged(nameof(CurrentTimeText));
            }
        }
    }

    public double SelectionSeconds => Math.Max(0, _endSeconds - _startSeconds);

    public string SelectionLengthText => HasClip ? FormatTime(SelectionSeconds) + " selected" : string.Empty;

    public string CurrentTimeText => FormatTime(_currentSeconds);

    public string DurationText => FormatTime(_durationSeconds);

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetProperty(ref _isLoading, value))
            {
                NotifyCommandState();
            }
        }
    }

    /// <summary>True while the opened clip is being saved, trimmed or sized for Discord.</summary>
    public bool IsTrimExporting
    {
        get => _isTrimExporting;
        private set
        {
            if (SetProperty(ref _isTrimExporting, value))
            {
                Montage.IsBlocked = value;
                OnPropertyChanged(nameof(IsExporting));
                NotifyCommandState();
            }
        }
    }

    /// <summary>True while any editor export runs, the montage's included.</summary>
    public bool IsExporting => _isTrimExporting || Montage.IsExporting;

    public bool IsDragOver
    {
        get => _isDragOver;
        set => SetProperty(ref _isDragOver, value);
    }

    public int ExportProgressPercent
    {
        get => _exportProgressPercent;
        private set => SetProperty(ref _exportProgressPercent, Math.Clamp(value, 0, 100));
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>The clip's first frame (an image source), shown until the player draws its own.</summary>
    public object? PreviewImage
    {
        get => _previewImage;
        private set => SetProperty(ref _previewImage, value);
    }

    /// <summary>A strip of stills across the clip (an image source), shown behind the trim handles.</summary>
    public object? Storyboard
    {
        get => _storyboard;
        private set => SetProperty(ref _storyboard, value);
    }

    public bool HasInputOverlay => _inputOverlay is not null;

    /// <summary>Whether the recorded keys and clicks are drawn into the saved copies.</summary>
    public bool IncludeInputOverlay
    {
        get => _includeInputOverlay;
        set => SetProperty(ref _includeInputOverlay, value && _inputOverlay is not null);
    }

    public bool CanChangeSource => !_isLoading && !_isTrimExporting;

    public bool CanPreview => HasClip && !_isLoading && !_isPlaybackUnavailable;

    public bool CanSave => HasClip && !_isLoading && !_isTrimExporting && !Montage.IsExporting
        && SelectionSeconds >= MinimumTrimSeconds;

    public bool CanCompress => CanSave && FitsDiscordTarget;

    public bool CanCancelExport => _isTrimExporting;

    /// <summary>A trim that differs from the whole clip and was not saved since it was made.</summary>
    public bool HasUnsavedTrim => HasClip
        && (_startSeconds > 0.0005 || _endSeconds < _durationSeconds - 0.0005)
        && _savedTrim != (_sourcePath!, _startSeconds, _endSeconds);

    public IReadOnlyList<DiscordUploadTarget> DiscordTargets => DiscordUploadTarget.All;

    public DiscordUploadTarget SelectedDiscordTarget
    {
        get => _selectedDiscordTarget;
        set
        {
            if (value is not null && SetProperty(ref _selectedDiscordTarget, value))
            {
                NotifyDiscordState();
            }
        }
    }

    public IReadOnlyList<DiscordCompressionCodecOption> DiscordCodecs => DiscordCompressionCodecOption.All;

    public DiscordCompressionCodecOption SelectedDiscordCodec
    {
        get => _selectedDiscordCodec;
        set
        {
            if (value is not null)
            {
                SetProperty(ref _selectedDiscordCodec, value);
            }
        }
    }

    /// <summary>
    /// Whether the selection can be sized under the chosen limit: a clip longer than the limit
    /// holds at the lowest quality Flashback encodes at has to be trimmed first.
    /// </summary>
    public bool FitsDiscordTarget => HasClip && SelectionSeconds <= LongestDiscordSeconds;

    public double LongestDiscordSeconds => _selectedDiscordTarget.GetLongestFittingSeconds(_hasAudio);

    public string DiscordFitText => !HasClip
        ? string.Empty
        : FitsDiscordTarget
            ? $"The selection fits {_selectedDiscordTarget.DisplayName}."
            : $"{_selectedDiscordTarget.Name} takes up to {FormatTime(LongestDiscordSeconds)}. Trim {FormatTime(SelectionSeconds - LongestDiscordSeconds)} more to fit.";

    public string? LastExportPath
    {
        get => _lastExportPath;
        private set
        {
            if (SetProperty(ref _lastExportPath, value))
            {
                OnPropertyChanged(nameof(HasLastExport));
            }
        }
    }

    public bool HasLastExport => _lastExportPath is not null;

    /// <summary>The length of the last copy saved.</summary>
    public TimeSpan? LastExportDuration => _lastExportDuration;

    /// <summary>
    /// The recorded input of the last copy saved, moved to its own time, when the copy was saved
    /// without drawing it in; null when it was drawn in or there was none.
    /// </summary>
    public InputOverlayTrack? LastExportOverlayTrack => _lastExportOverlayTrack;

    /// <summary>Size, frame and codec of the last Discord copy, such as "19.2 MB · 1280×720 · 60 FPS · H.264".</summary>
    public string LastCompressionSummary
    {
        get => _lastCompressionSummary;
        private set => SetProperty(ref _lastCompressionSummary, value);
    }

    public static bool IsSupportedVideo(string? path) => MontageViewModel.IsSupportedVideo(path);

    /// <summary>The first of the paths that names an existing file, or null.</summary>
    public static string? FirstExistingVideoPath(params string?[] paths)
        => paths.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path));

    /// <summary>Minutes, seconds and tenths, such as "1:05.3"; hours are added from an hour up.</summary>
    public static string FormatTime(double seconds)
    {
        var tenths = (long)Math.Round(Math.Max(0, double.IsFinite(seconds) ? seconds : 0) * 10, MidpointRounding.AwayFromZero);
        var time = TimeSpan.FromSeconds(tenths / 10.0);
        var fraction = (tenths % 10).ToString(CultureInfo.InvariantCulture);
        return time.TotalHours >= 1
            ? string.Create(CultureInfo.InvariantCulture, $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}.{fraction}")
            : string.Create(CultureInfo.InvariantCulture, $"{time.Minutes}:{time.Seconds:00}.{fraction}");
    }

    /// <summary>
    /// Opens a clip. The clip shown before stays open until the new one has been read, so a clip
    /// that can't be opened leaves the editor as it was.
    /// </summary>
    public async Task LoadAsync(string path, InputOverlayTrack? inputOverlay = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (_isLoading || _isTrimExporting)
        {
            throw new InvalidOperationException("Wait for the editor to finish before opening another clip.");
        }

        var fullPath = Path.GetFullPath(path);
        if (!IsSupportedVideo(fullPath))
        {
            throw new NotSupportedException("The editor opens MP4, M4V, MOV, MKV and WebM videos.");
        }

        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("The clip was moved or deleted.", fullPath);
        }

        var ffmpegPath = _services.FindFfmpeg() ?? throw new FileNotFoundException("Flashback's video tools are missing. Reinstall Flashback and try again.");
        var cancellation = new CancellationTokenSource();
        Interlocked.Exchange(ref _loadCancellation, cancellation)?.Cancel();
        IsLoading = true;
        StatusText = "Opening " + Path.GetFileName(fullPath) + "…";
        try
        {
            var inspection = await _services.InspectAsync(ffmpegPath, fullPath, cancellation.Token);
            var playback = await _services.PrepareAsync(ffmpegPath, inspection, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            if (inspection.Duration.TotalSeconds < MinimumTrimSeconds)
            {
                throw new InvalidOperationException("The clip is too short to trim.");
            }

            _hasAudio = inspection.HasAudio;
            _inputOverlay = inputOverlay is { IsUsable: true } ? inputOverlay.Normalize(inspection.Duration) : null;
            _includeInputOverlay = _inputOverlay is not null;
            _savedTrim = null;
            _isPlaybackUnavailable = false;
            DurationSeconds = inspection.Duration.TotalSeconds;
            _startSeconds = 0;
            _endSeconds = DurationSeconds;
            _currentSeconds = 0;
            PlaybackPath = playback.Path;
            PlaybackOffsetSeconds = playback.OffsetSeconds;
            PreviewImage = null;
            Storyboard = null;
            ClearLastExport();
            SourcePath = fullPath;
            OnPropertyChanged(nameof(StartSeconds));
            OnPropertyChanged(nameof(EndSeconds));
            OnPropertyChanged(nameof(CurrentSeconds));
            OnPropertyChanged(nameof(HasInputOverlay));
            OnPropertyChanged(nameof(IncludeInputOverlay));
            OnPropertyChanged(nameof(DurationText));
            NotifyTrimState();
            StatusText = "Drag the handles to choose the part to keep.";
            await LoadStoryboardAsync(ffmpegPath, fullPath, inspection.Duration, cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            StatusText = HasClip ? "That clip couldn't be opened. " + ClipName + " is still open." : "That clip couldn't be opened.";
            throw;
        }
        finally
        {
            Interlocked.CompareExchange(ref _loadCancellation, null, cancellation);
            cancellation.Dispose();
            IsLoading = false;
        }
    }

    /// <summary>
    /// Saves the selection as a new clip at <paramref name="outputPath"/>, then hands the path
    /// written to <paramref name="saved"/> (which adds it to the Library). Returns that path.
    /// </summary>
    public Task<string> ExportAsync(string outputPath, bool replaceExisting, Func<string, Task>? saved = null)
        => RunExportAsync(outputPath, replaceExisting, "Saving the trimmed clip…", saved,
            async (ffmpegPath, request, token) =>
            {
                var written = await _services.ExportAsync(ffmpegPath, request, token);
                return (written, "Saved " + Path.GetFileName(written) + ".");
            });

    /// <summary>
    /// Saves the selection as a copy that fits the chosen Discord upload limit, then hands the
    /// path written to <paramref name="saved"/>. Returns that path.
    /// </summary>
    public Task<string> CompressForDiscordAsync(string outputPath, bool replaceExisting, Func<string, Task>? saved = null)
    {
        if (HasClip && !FitsDiscordTarget)
        {
            throw new InvalidOperationException(DiscordFitText);
        }

        var target = _selectedDiscordTarget;
        var codec = _selectedDiscordCodec.Id;
        return RunExportAsync(outputPath, replaceExisting, $"Making a {target.SizeLabel} copy for Discord…", saved,
            async (ffmpegPath, request, token) =>
            {
                var result = await _services.CompressForDiscordAsync(ffmpegPath, request, target, codec, token);
                LastCompressionSummary = DescribeCompression(result);
                return (result.OutputPath, $"Saved {Path.GetFileName(result.OutputPath)} · {LastCompressionSummary}.");
            });
    }

    public void CancelExport()
    {
        try
        {
            Volatile.Read(ref _exportCancellation)?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>Closes the clip. Nothing is closed while it is being saved.</summary>
    public void Clear()
    {
        if (_isTrimExporting)
        {
            return;
        }

        Interlocked.Exchange(ref _loadCancellation, null)?.Cancel();
        _inputOverlay = null;
        _includeInputOverlay = false;
        _savedTrim = null;
        _hasAudio = false;
        _isPlaybackUnavailable = false;
        SourcePath = null;
        PlaybackPath = null;
        PlaybackOffsetSeconds = 0;
        DurationSeconds = 0;
        _startSeconds = _endSeconds = _currentSeconds = 0;
        PreviewImage = null;
        Storyboard = null;
        ClearLastExport();
        ExportProgressPercent = 0;
        StatusText = "Open a clip to trim it.";
        OnPropertyChanged(nameof(StartSeconds));
        OnPropertyChanged(nameof(EndSeconds));
        OnPropertyChanged(nameof(CurrentSeconds));
        OnPropertyChanged(nameof(HasInputOverlay));
        OnPropertyChanged(nameof(IncludeInputOverlay));
        NotifyTrimState();
    }

    /// <summary>Forgets the last saved copy when it has been moved or deleted.</summary>
    public void RefreshLastExport()
    {
        if (_lastExportPath is not null && !File.Exists(_lastExportPath))
        {
            ClearLastExport();
        }
    }

    /// <summary>Follows a rename of the last saved copy.</summary>
    public void RelocateLastExport(string oldPath, string newPath)
    {
        if (LibraryClipPickerViewModel.PathsMatch(_lastExportPath, oldPath))
        {
            LastExportPath = Path.GetFullPath(newPath);
        }
    }

    /// <summary>Follows a rename of the opened clip, keeping its trim.</summary>
    public void RelocateSource(string oldPath, string newPath)
    {
        if (!LibraryClipPickerViewModel.PathsMatch(_sourcePath, oldPath))
        {
            return;
        }

        var fullPath = Path.GetFullPath(newPath);
        if (LibraryClipPickerViewModel.PathsMatch(_playbackPath, oldPath))
        {
            PlaybackPath = fullPath;
        }

        if (_savedTrim is { } saved)
        {
            _savedTrim = saved with { Path = fullPath };
        }

        SourcePath = fullPath;
    }

    public void ReportStatus(string message) => StatusText = message;

    public void ReportPlaybackAvailable()
    {
        if (_isPlaybackUnavailable)
        {
            _isPlaybackUnavailable = false;
            NotifyCommandState();
        }
    }

    /// <summary>The preview player could not open the clip; it can still be trimmed and saved.</summary>
    public void ReportPlaybackUnavailable(string? reason)
    {
        _isPlaybackUnavailable = true;
        StatusText = "The preview can't play this clip" + (string.IsNullOrWhiteSpace(reason) ? "." : ": " + reason.Trim())
            + " You can still trim and save it.";
        NotifyCommandState();
    }

    /// <summary>A suggested name beside the clip, which Save As may overwrite.</summary>
    public string SuggestOutputPath(string directory) => Suggest(directory, " trim");

    public string SuggestDiscordOutputPath(string directory) => Suggest(directory, " Discord");

    /// <summary>The suggested name, numbered so it takes no existing file's place.</summary>
    public string CreateSuggestedOutputPath(string directory) => CreateFree(SuggestOutputPath(directory));

    public string CreateSuggestedDiscordOutputPath(string directory) => CreateFree(SuggestDiscordOutputPath(directory));

    public void Dispose()
    {
        Interlocked.Exchange(ref _loadCancellation, null)?.Cancel();
        CancelExport();
        Montage.PropertyChanged -= OnMontagePropertyChanged;
        Montage.Dispose();
    }

    internal static string DescribeCompression(DiscordCompressionResult result)
    {
        var size = DiscordUploadTarget.FormatSize(result.SizeBytes);
        return result.CopiedWithoutReencoding
            ? size + " · copied as it was"
            : string.Create(CultureInfo.InvariantCulture,
                $"{size} · {result.Width}×{result.Height} · {result.FramesPerSecond:0.##} FPS · {result.CodecName}");
    }

    private async Task<string> RunExportAsync(
        string outputPath,
        bool replaceExisting,
        string progressText,
        Func<string, Task>? saved,
        Func<string, EditorExportRequest, CancellationToken, Task<(string Path, string Status)>> export)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        if (!CanSave)
        {
            throw new InvalidOperationException(HasClip ? "Wait for the editor to finish first." : "Open a clip first.");
        }

        var ffmpegPath = _services.FindFfmpeg() ?? throw new FileNotFoundException("Flashback's video tools are missing. Reinstall Flashback and try again.");
        var source = _sourcePath!;
        var start = TimeSpan.FromSeconds(_startSeconds);
        var end = TimeSpan.FromSeconds(_endSeconds);
        var overlay = _includeInputOverlay ? _inputOverlay : null;
        var cancellation = new CancellationTokenSource();
        Interlocked.Exchange(ref _exportCancellation, cancellation)?.Cancel();
        ExportProgressPercent = 0;
        StatusText = progressText;
        IsTrimExporting = true;
        var progress = new Progress<double>(value => ExportProgressPercent = (int)Math.Round(Math.Clamp(value, 0, 1) * 100));
        try
        {
            var request = new EditorExportRequest(source, Path.GetFullPath(outputPath), replaceExisting, start, end, overlay, progress);
            var (written, status) = await export(ffmpegPath, request, cancellation.Token);
            _savedTrim = (source, start.TotalSeconds, end.TotalSeconds);
            _lastExportDuration = end - start;
            // A track drawn into the copy is part of its picture now; one left out stays editable.
            _lastExportOverlayTrack = overlay is null && _inputOverlay is not null ? ShiftOverlay(_inputOverlay, start, end) : null;
            LastExportPath = written;
            ExportProgressPercent = 100;
            StatusText = status;
            OnPropertyChanged(nameof(HasUnsavedTrim));
            await LogAsync("INFO", $"Saved an edited copy of a clip ({(end - start).TotalSeconds:0.#} seconds).");
            if (saved is not null)
            {
                await saved(written);
            }

            return written;
        }
        catch (OperationCanceledException)
        {
            StatusText = "Saving stopped. Nothing was written and your clip is untouched.";
            throw;
        }
        catch (Exception exception)
        {
            StatusText = "The copy couldn't be saved. Your clip is untouched.";
            await LogAsync("WARN", "An editor export failed.", exception);
            throw;
        }
        finally
        {
            Interlocked.CompareExchange(ref _exportCancellation, null, cancellation);
            cancellation.Dispose();
            IsTrimExporting = false;
        }
    }

    /// <summary>The track of the part kept: cues move to the copy's own time, and those outside it are dropped.</summary>
    internal static InputOverlayTrack ShiftOverlay(InputOverlayTrack track, TimeSpan start, TimeSpan end)
    {
        var offset = (int)Math.Round(start.TotalMilliseconds);
        var shifted = track with
        {
            Events = (track.Events ?? [])
                .Select(cue => cue with { Milliseconds = cue.Milliseconds - offset })
                .ToArray(),
        };
        return shifted.Normalize(end - start);
    }

    private async Task LoadStoryboardAsync(string ffmpegPath, string path, TimeSpan duration, CancellationToken cancellationToken)
    {
        try
        {
            var bytes = await _services.ExtractStoryboardAsync(ffmpegPath, path, duration, cancellationToken);
            if (bytes is not null && LibraryClipPickerViewModel.PathsMatch(_sourcePath, path))
            {
                ShowStoryboard(bytes);
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or TimeoutException
            or NotSupportedException or UnauthorizedAccessException)
        {
            // The stills only decorate the timeline; the clip opens without them.
            await LogAsync("WARN", "The editor could not read stills of a clip.", exception);
        }
    }

    /// <summary>Image types are only loaded here, so the editor's rules run where WPF doesn't.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowStoryboard(byte[] bytes)
    {
        if (VideoThumbnail.DecodeThumbnail(bytes) is not { } strip)
        {
            return;
        }

        Storyboard = strip;
        // The strip holds ten stills side by side; the first is the clip's opening frame.
        var firstFrame = new CroppedBitmap(strip, new System.Windows.Int32Rect(0, 0, Math.Max(1, strip.PixelWidth / 10), strip.PixelHeight));
        firstFrame.Freeze();
        PreviewImage = firstFrame;
    }

    private void ClearLastExport()
    {
        _lastExportDuration = null;
        _lastExportOverlayTrack = null;
        LastCompressionSummary = string.Empty;
        LastExportPath = null;
    }

    private string Suggest(string directory, string suffix)
    {
        var source = _sourcePath ?? throw new InvalidOperationException("Open a clip first.");
        var name = ExportDestination.FitFileName(Path.GetFileNameWithoutExtension(source), suffix + ".mp4");
        return string.IsNullOrEmpty(directory) ? name : Path.Combine(directory, name);
    }

    private static string CreateFree(string suggested)
    {
        var directory = Path.GetDirectoryName(suggested) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(suggested);
        var candidate = suggested;
        for (var number = 2; File.Exists(candidate) && number < 1000; number++)
        {
            candidate = Path.Combine(directory, ExportDestination.FitFileName(stem, string.Create(CultureInfo.InvariantCulture, $" ({number}).mp4")));
        }

        return candidate;
    }

    private void OnMontagePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MontageViewModel.IsExporting))
        {
            OnPropertyChanged(nameof(IsExporting));
            NotifyCommandState();
        }
    }

    private void NotifyTrimState()
    {
        OnPropertyChanged(nameof(SelectionSeconds));
        OnPropertyChanged(nameof(SelectionLengthText));
        OnPropertyChanged(nameof(HasUnsavedTrim));
        NotifyDiscordState();
        NotifyCommandState();
    }

    private void NotifyDiscordState()
    {
        OnPropertyChanged(nameof(FitsDiscordTarget));
        OnPropertyChanged(nameof(LongestDiscordSeconds));
        OnPropertyChanged(nameof(DiscordFitText));
        OnPropertyChanged(nameof(CanCompress));
    }

    private void NotifyCommandState()
    {
        OnPropertyChanged(nameof(CanChangeSource));
        OnPropertyChanged(nameof(CanPreview));
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(CanCompress));
        OnPropertyChanged(nameof(CanCancelExport));
    }

    private Task LogAsync(string level, string message, Exception? exception = null)
        => _log?.Invoke(level, message, exception) ?? Task.CompletedTask;

    private static double Finite(double value) => double.IsFinite(value) ? value : 0;
}
