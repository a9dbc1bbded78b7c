/*
 * Drives the montage editor. It keeps an ordered list of up to 20 video clips, one optional song
 * with its volume, start, fades and loop setting, overall fades and crossfade, and the output size
 * and frame rate. Adding a clip queues it for a length probe, and a single background loop reads
 * those lengths one at a time. GetBlockingReason decides whether export is allowed and what
 * ReadinessText shows. ExportAsync turns the current settings into a MontageRequest, runs the
 * exporter with progress, and then hands the result to an optional Library callback. A snapshot of
 * the exported request is kept so HasUnsavedWork can tell whether anything changed since.
 * Background work registers with _asyncWork and listens to _lifetime, which Dispose cancels.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using Flashback.Core.Models;
using Flashback.Core.Services;
using Flashback.Infrastructure.Media;

namespace Flashback.App.ViewModels;

public sealed partial class MontageViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Name of the folder under the clip root that PlanLibraryPlacement falls back to when the
    /// sources don't share one game folder.
    /// </summary>
    internal const string MontagesFolderName = "Montages";
    /// <summary>
    /// Starting song volume, in the same percent scale that MusicVolumePercent clamps to 0..200.
    /// </summary>
    internal const int DefaultMusicVolumePercent = 60;
    internal const double DefaultMusicFadeOutSeconds = 2;

    /// <summary>
    /// Compared ignoring case, so ".MP4" and ".mp4" both pass IsSupportedVideo. Anything else is
    /// counted as unsupported by AddClips.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".mkv", ".webm"
    };

    /// <summary>
    /// Backing list for Clips. Every change goes through the methods here, so list places can be
    /// renumbered and state notifications raised.
    /// </summary>
    private readonly ObservableCollection<MontageClipViewModel> _clips = [];
    private readonly MontageServices _services;
    /// <summary>
    /// Each background task (song read, probe loop, export) registers here first. A null
    /// registration makes the caller give up, and Dispose tells the tracker to stop.
    /// </summary>
    private readonly AsyncWorkTracker _asyncWork = new();
    /// <summary>
    /// Cancelled once in Dispose. Clip probes use it directly and song reads are linked to it, so
    /// closing the editor ends both.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// First-in, first-out queue of clips waiting for a length probe. RunProbeLoopAsync drains it
    /// one clip at a time.
    /// </summary>
    private readonly Queue<MontageClipViewModel> _probeQueue = [];
    /// <summary>
    /// Cancellation for the export in progress. ExportAsync swaps it in, and its finally clears the
    /// field only if it still holds that export's source.
    /// </summary>
    private CancellationTokenSource? _exportCancellation;
    private MontageClipViewModel? _selectedClip;
    private MontageResolutionOption _selectedResolution;
    private MontageFrameRateOption _selectedFrameRate;
    /// <summary>
    /// Keeps QueueProbe from starting a second loop while one is already draining the queue.
    /// </summary>
    private bool _isProbeLoopRunning;
    private bool _isExporting;
    private bool _isSaving;
    private bool _isBlocked;
    private int _exportProgressPercent;
    private string _statusTitle = "Ready when you are";
    private string _statusDetail = "Exports one MP4 into your Library. Your clips stay untouched.";
    private ClipItem? _savedClip;
    private string? _lastExportPath;
    /// <summary>
    /// Request captured at the last successful export, built with UnsavedWorkProbePath.
    /// HasUnsavedWork compares against it, so renaming the output file alone never counts as a
    /// change.
    /// </summary>
    private MontageRequest? _exportedRequest;
    private string? _musicPath;
    private TimeSpan? _musicDuration;
    private bool _isMusicLoading;
    private string? _musicError;
    private int _musicVolumePercent = DefaultMusicVolumePercent;
    private double _musicStartSeconds;
    private double _musicFadeInSeconds;
    private double _musicFadeOutSeconds = DefaultMusicFadeOutSeconds;
    private bool _loopMusic = true;
    private double _fadeInSeconds;
    private double _fadeOutSeconds;
    private MontageCrossfadeOption _selectedCrossfade;
    /// <summary>
    /// Cancellation source of the newest song read. A later read or ClearMusic cancels it, and only
    /// the read still stored here may clear IsMusicLoading.
    /// </summary>
    private CancellationTokenSource? _musicProbe;
    private bool _disposed;

    /// <summary>
    /// Margin kept off the song's end when limiting the start offset.
    /// </summary>
    private const double MinimumMusicSeconds = 0.5;
    // Stands in for the real output name when checking whether finished work changed.
    private const string UnsavedWorkProbePath = "montage.mp4";

    /// <summary>
    /// Builds the fixed option lists and selects the first entry of each as the default. The "Match
    /// first clip" size carries 0 by 0, and DescribeOutput words it through MatchesFirstClip.
    /// </summary>
    public MontageViewModel(MontageServices services)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        Resolutions =
        [
            new MontageResolutionOption("1080p", 1920, 1080),
            new MontageResolutionOption("720p", 1280, 720),
            new MontageResolutionOption("Match first clip", 0, 0)
        ];
        FrameRates =
        [
            new MontageFrameRateOption("60 FPS", 60),
            new MontageFrameRateOption("30 FPS", 30)
        ];
        Crossfades =
        [
            new MontageCrossfadeOption("Off", 0),
            new MontageCrossfadeOption("Short · 0.2 s", 0.2),
            new MontageCrossfadeOption("Medium · 0.5 s", 0.5),
            new MontageCrossfadeOption("Long · 1 s", 1.0)
        ];
        _selectedResolution = Resolutions[0];
        _selectedFrameRate = FrameRates[0];
        _selectedCrossfade = Crossfades[0];
        // Read-only wrapper over _clips, so bindings see every add, move and remove as it happens.
        Clips = new ReadOnlyObservableCollection<MontageClipViewModel>(_clips);
    }

    public IReadOnlyList<MontageCrossfadeOption> Crossfades { get; }
    public MontageCrossfadeOption SelectedCrossfade
    {
        get => _selectedCrossfade;
        set
        {
            // A null from the binding is ignored. A crossfade change alters TotalDuration through
            // PlanJoins, so export readiness and the song-fit text are refreshed.
            if (value is not null && SetProperty(ref _selectedCrossfade, value))
            {
                NotifyExportState();
                NotifyMusicState();
            }
        }
    }

    /// <summary>
    /// The montage's one song - a path, not a file that gets copied, because FFmpeg reads
    /// it once at export and moving it afterwards changes nothing about the montage.
    /// </summary>
    public string? MusicPath
    {
        get => _musicPath;
        private set
        {
            // HasMusic and MusicName are derived from the path, so they are announced whenever the
            // path changes.
            if (SetProperty(ref _musicPath, value))
            {
                OnPropertyChanged(nameof(HasMusic));
                OnPropertyChanged(nameof(MusicName));
            }
        }
    }

    public bool HasMusic => !string.IsNullOrWhiteSpace(MusicPath);
    public string MusicName => HasMusic ? Path.GetFileNameWithoutExtension(MusicPath) ?? string.Empty : string.Empty;

    public TimeSpan? MusicDuration
    {
        get => _musicDuration;
        private set
        {
            if (SetProperty(ref _musicDuration, value))
            {
                // Both the start slider's upper bound and the displayed length follow the
                // duration.
                OnPropertyChanged(nameof(MusicDurationSeconds));
                OnPropertyChanged(nameof(MusicDurationText));
            }
        }
    }

    /// <summary>
    /// The latest the song can start - a little short of its length, so at least an
    /// instant of it is left to play when the montage ends.
    /// </summary>
    public double MusicDurationSeconds => Math.Max(0, (MusicDuration?.TotalSeconds ?? 0) - MinimumMusicSeconds);

    public string MusicDurationText => MusicDuration is { } duration ? MontageClipViewModel.FormatTime(duration.TotalSeconds) : "--:--";

    public bool IsMusicLoading
    {
        get => _isMusicLoading;
        private set
        {
            if (SetProperty(ref _isMusicLoading, value))
            {
                // Export is blocked while the song is being read, and CanEditMusic depends on this
                // flag, so both are refreshed.
                NotifyExportState();
            }
        }
    }

    public string? MusicError
    {
        get => _musicError;
        private set
        {
            if (SetProperty(ref _musicError, value))
            {
                OnPropertyChanged(nameof(HasMusicError));
            }
        }
    }

    public bool HasMusicError => !string.IsNullOrWhiteSpace(MusicError);

    /// <summary>100 keeps the song's own volume; above it boosts, up to 200.</summary>
    public int MusicVolumePercent
    {
        get => _musicVolumePercent;
        set
        {
            // The stored value is the clamped one. Setting 250 stores 200, and setting 200 again
            // afterwards raises no change.
            if (SetProperty(ref _musicVolumePercent, Math.Clamp(value, 0, 200)))
            {
                OnPropertyChanged(nameof(MusicVolumeText));
            }
        }
    }

    public string MusicVolumeText => MusicVolumePercent.ToString(System.Globalization.CultureInfo.CurrentCulture) + "%";

    public double MusicStartSeconds
    {
        get => _musicStartSeconds;
        set
        {
            // Non-finite input becomes 0, then the value is clamped to 0..MusicDurationSeconds and
            // rounded to a tenth. With a 30 s song the upper bound is 29.5, so 31.27 becomes 29.5
            // and 12.34 becomes 12.3. With no song the bound is 0, so every start becomes 0.
            var clamped = Math.Round(Math.Clamp(double.IsFinite(value) ? value : 0, 0, MusicDurationSeconds), 1);
            if (SetProperty(ref _musicStartSeconds, clamped))
            {
                OnPropertyChanged(nameof(MusicStartText));
                NotifyMusicState();
            }
        }
    }

    public string MusicStartText => MontageClipViewModel.FormatTime(MusicStartSeconds);

    public double MusicFadeInSeconds
    {
        get => _musicFadeInSeconds;
        set
        {
            // ClampFade limits the value to 0..MontageLimits.MaximumFade in tenths. Only a real
            // change updates the text.
            if (SetProperty(ref _musicFadeInSeconds, ClampFade(value)))
            {
                OnPropertyChanged(nameof(MusicFadeInText));
            }
        }
    }

    public string MusicFadeInText => FormatFade(MusicFadeInSeconds);

    public double MusicFadeOutSeconds
    {
        get => _musicFadeOutSeconds;
        set
        {
            if (SetProperty(ref _musicFadeOutSeconds, ClampFade(value)))
            {
                OnPropertyChanged(nameof(MusicFadeOutText));
            }
        }
    }

    public string MusicFadeOutText => FormatFade(MusicFadeOutSeconds);

    public bool LoopMusic
    {
        get => _loopMusic;
        set
        {
            // CutMusic is the inverse of this flag, so it is announced together with it, and the
            // fit text depends on the loop choice.
            if (SetProperty(ref _loopMusic, value))
            {
                OnPropertyChanged(nameof(CutMusic));
                NotifyMusicState();
            }
        }
    }

    /// <summary>The other choice with the loop switch off: the song stops when its length ends.</summary>
    public bool CutMusic
    {
        get => !_loopMusic;
        set => LoopMusic = !value;
    }

    /// <summary>
    /// What the song does across the montage's length - the answer to "it cuts off when the
    /// clips run out", so it has to say when the song itself ran out instead.
    /// </summary>
    public string MusicFitText
    {
        get
        {
            // Nothing to say until both a song length and at least one clip exist.
            if (MusicDuration is not { } song || !HasClips)
            {
                return string.Empty;
            }

            // Worked case: a 90 s song started at 10 s leaves 80 s available. A 60 s montage cuts
            // the song at 1:00. A 100 s montage either loops the song or, with looping off, lets
            // it stop at the 80 s mark.
            var available = song.TotalSeconds - MusicStartSeconds;
            var needed = TotalDuration.TotalSeconds;
            if (available >= needed)
            {
                // The two ends are inside the same rounding step, so the song simply ends with the clips.
                return available - needed < 0.05
                    ? "The song ends with the montage."
                    : "The song is cut at " + TotalDurationText + ", where the montage ends.";
            }

            return LoopMusic
                ? "The song plays again from the start to fill " + TotalDurationText + "."
                : "The song stops at " + MontageClipViewModel.FormatTime(available) + "; the clips' own sound goes on.";
        }
    }

    public double FadeInSeconds
    {
        get => _fadeInSeconds;
        set
        {
            if (SetProperty(ref _fadeInSeconds, ClampFade(value)))
            {
                OnPropertyChanged(nameof(FadeInText));
            }
        }
    }

    public string FadeInText => FormatFade(FadeInSeconds);

    public double FadeOutSeconds
    {
        get => _fadeOutSeconds;
        set
        {
            if (SetProperty(ref _fadeOutSeconds, ClampFade(value)))
            {
                OnPropertyChanged(nameof(FadeOutText));
            }
        }
    }

    public string FadeOutText => FormatFade(FadeOutSeconds);

    /// <summary>Opens a song file and keeps its length, if FFmpeg can read it.</summary>
    public async Task<bool> SetMusicAsync(string path)
    {
        // The checks run in order: blank path throws, then closed throws, then an export in
        // progress returns false without setting an error.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsExporting)
        {
            return false;
        }

        string fullPath;
        try
        {
            // A malformed path becomes a user-facing error instead of an exception.
            fullPath = Path.GetFullPath(path);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            MusicError = "Flashback couldn't open that song.";
            return false;
        }

        // The extension check comes before any probe, so an unsupported file never reaches FFmpeg.
        if (!MontageLimits.IsSupportedMusic(fullPath))
        {
            MusicError = Path.GetFileName(fullPath) + " can't be used as music. Choose an MP3, M4A, AAC, WAV, FLAC, OGG or Opus file.";
            return false;
        }

        // The probe delegate is optional in MontageServices. Without it the error message points
        // at the missing tools.
        if (_services.ProbeMusicDurationAsync is not { } probeMusicDurationAsync)
        {
            MusicError = "Flashback's video tools are missing. Reinstall Flashback and try again.";
            return false;
        }
        // A null registration means the tracker is no longer accepting work, so the pick is
        // dropped silently.
        using var pendingProbe = _asyncWork.TryRegister();
        if (pendingProbe is null)
        {
            return false;
        }

        // Linked to _lifetime so Dispose cancels the read. The using disposes it when the method
        // ends.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Becomes the newest read and cancels the previous one, so picking song A and then song B
        // keeps only B's result.
        Interlocked.Exchange(ref _musicProbe, cancellation)?.Cancel();
        MusicError = null;
        IsMusicLoading = true;
        try
        {
            var duration = await probeMusicDurationAsync(fullPath, cancellation.Token);
            // The await may end after a newer pick, ClearMusic or Dispose has cancelled this read.
            // In that case its result is thrown away.
            if (cancellation.IsCancellationRequested || _disposed)
            {
                return false;
            }

            MusicPath = fullPath;
            MusicDuration = duration;
            // The old song's start offset may lie past the new song's length, so it is reset to 0
            // through the field and the change is announced by hand.
            _musicStartSeconds = 0;
            OnPropertyChanged(nameof(MusicStartSeconds));
            OnPropertyChanged(nameof(MusicStartText));
            NotifyMusicState();
            await LogAsync("INFO", $"Added a song to the montage ({duration.TotalSeconds:0} seconds).");
            return true;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException
            or UnauthorizedAccessException or TimeoutException or JsonException or System.ComponentModel.Win32Exception)
        {
            // A read that was superseded while it failed leaves MusicError alone, so it can't
            // overwrite the newer song's state.
            if (!cancellation.IsCancellationRequested)
            {
                // FileNotFoundException also passes the IOException filter above. Its message and
                // the message of InvalidOperationException are shown as they are, and every other
                // failure gets a generic line.
                MusicError = exception is InvalidOperationException or FileNotFoundException
                    ? exception.Message
                    : "Flashback couldn't read that song.";
                await LogAsync("WARN", "A song for the montage could not be read.", exception);
            }
            return false;
        }
        finally
        {
            // Only clears the loading flag if this read is still the newest. If A and then B were
            // picked, A's CompareExchange finds B stored and leaves the flag for B to clear.
            if (ReferenceEquals(Interlocked.CompareExchange(ref _musicProbe, null, cancellation), cancellation))
            {
                IsMusicLoading = false;
            }
        }
    }

    public void ClearMusic()
    {
        if (IsExporting)
        {
            return;
        }

        // Taking the read out of _musicProbe means its finally won't reset IsMusicLoading, so the
        // flag is reset here directly.
        Interlocked.Exchange(ref _musicProbe, null)?.Cancel();
        IsMusicLoading = false;
        MusicError = null;
        MusicPath = null;
        MusicDuration = null;
        _musicStartSeconds = 0;
        OnPropertyChanged(nameof(MusicStartSeconds));
        OnPropertyChanged(nameof(MusicStartText));
        NotifyMusicState();
    }

    private static double ClampFade(double value)
    {
        // Non-finite input becomes 0, then the value is clamped to 0..MaximumFade and rounded to
        // one decimal, so 1.26 becomes 1.3.
        return Math.Round(Math.Clamp(double.IsFinite(value) ? value : 0, 0, MontageLimits.MaximumFade.TotalSeconds), 1);
    }

    private static string FormatFade(double seconds)
    {
        // "0.0 s" would claim a fade-in that is not happening, so zero reads as off.
        return seconds <= 0 ? "Off" : seconds.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " s";
    }

    /// <summary>
    /// The fit text depends on song length, start, loop choice and total duration, so every one of
    /// those changes calls here.
    /// </summary>
    private void NotifyMusicState()
    {
        OnPropertyChanged(nameof(MusicFitText));
    }

    public ReadOnlyObservableCollection<MontageClipViewModel> Clips { get; }
    public IReadOnlyList<MontageResolutionOption> Resolutions { get; }
    public IReadOnlyList<MontageFrameRateOption> FrameRates { get; }

    public MontageClipViewModel? SelectedClip
    {
        get => _selectedClip;
        set
        {
            // A clip that isn't in the list is ignored rather than selected. Null is still
            // accepted.
            if (value is not null && !_clips.Contains(value))
            {
                return;
            }

            if (SetProperty(ref _selectedClip, value))
            {
                OnPropertyChanged(nameof(HasSelectedClip));
                OnPropertyChanged(nameof(SelectedPlaybackPath));
                NotifyListState();

                if (value is not null)
                {
                    // Details load without being awaited. The probe loop starts this again once
                    // the selected clip's length arrives.
                    _ = LoadSelectionDetailsAsync(value);
                }
            }
        }
    }

    public bool HasSelectedClip => SelectedClip is not null;
    public string? SelectedPlaybackPath => SelectedClip?.PlaybackPath;

    public MontageResolutionOption SelectedResolution
    {
        get => _selectedResolution;
        set
        {
            if (value is not null && SetProperty(ref _selectedResolution, value))
            {
                NotifyExportState();
            }
        }
    }

    public MontageFrameRateOption SelectedFrameRate
    {
        get => _selectedFrameRate;
        set
        {
            if (value is not null && SetProperty(ref _selectedFrameRate, value))
            {
                NotifyExportState();
            }
        }
    }

    public bool IsExporting
    {
        get => _isExporting;
        private set
        {
            if (SetProperty(ref _isExporting, value))
            {
                NotifyListState();
                NotifyExportState();
            }
        }
    }

    public bool IsSaving
    {
        get => _isSaving;
        private set
        {
            if (SetProperty(ref _isSaving, value))
            {
                // Entering the Library-save phase ends the window in which export can be
                // cancelled.
                OnPropertyChanged(nameof(CanCancelExport));
            }
        }
    }

    /// <summary>
    /// Exporting stays cancelable until its output is being added to the Library - at that
    /// point there is no partial result left to discard.
    /// </summary>
    public bool CanCancelExport => IsExporting && !IsSaving;

    public bool IsBlocked
    {
        get => _isBlocked;
        set
        {
            if (SetProperty(ref _isBlocked, value))
            {
                NotifyExportState();
            }
        }
    }

    public int ExportProgressPercent
    {
        get => _exportProgressPercent;
        // Progress outside 0..100 is clamped before it is stored.
        private set => SetProperty(ref _exportProgressPercent, Math.Clamp(value, 0, 100));
    }

    public string StatusTitle
    {
        get => _statusTitle;
        private set => SetProperty(ref _statusTitle, value);
    }

    public string StatusDetail
    {
        get => _statusDetail;
        private set => SetProperty(ref _statusDetail, value);
    }

    public ClipItem? SavedClip
    {
        get => _savedClip;
        private set
        {
            if (SetProperty(ref _savedClip, value))
            {
                OnPropertyChanged(nameof(HasSavedClip));
            }
        }
    }

    public bool HasSavedClip => SavedClip is not null;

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

    public bool HasLastExport => !string.IsNullOrWhiteSpace(LastExportPath);

    /// <summary>
    /// Follows a rename of the montage's file, so closing the editor doesn't treat an
    /// unchanged montage as work that was never saved.
    /// </summary>
    internal void RelocateLastExport(string oldPath, string newPath)
    {
        // Only moves the path when the renamed file is the last export, compared by full path
        // ignoring case.
        if (LastExportPath is { } exported && PathsMatch(exported, oldPath))
        {
            LastExportPath = Path.GetFullPath(newPath);
        }
    }

    /// <summary>
    /// Fewer than two clips never counts as unsaved work, and neither does an export in progress.
    /// Otherwise the current settings, built with the same placeholder path, must equal the
    /// exported snapshot.
    /// </summary>
    internal bool HasUnsavedWork => !_disposed && !IsExporting && _clips.Count >= 2
        && !IsSameMontage(BuildRequest(UnsavedWorkProbePath), _exportedRequest);

    private static bool IsSameMontage(MontageRequest current, MontageRequest? exported)
    {
        // Inputs are compared item by item first. Then current takes exported's Inputs, so the
        // record == only has to match the remaining members, such as music, fades, crossfade, size
        // and frame rate.
        return exported is not null
            && current.Inputs.SequenceEqual(exported.Inputs)
            && current with { Inputs = exported.Inputs } == exported;
    }

    public bool HasClips => _clips.Count > 0;
    public bool CanEditClips => !IsExporting;
    // The music block is swapped for a progress note while FFmpeg reads a song, so leaving
    // the file picker enabled then would open a dialog whose answer has nowhere to appear.
    public bool CanEditMusic => !IsExporting && !IsMusicLoading;
    /// <summary>
    /// The 20-clip cap is also enforced inside AddClips, which counts any overflow as full.
    /// </summary>
    public bool CanAddClips => !IsExporting && _clips.Count < 20;

    /// <summary>
    /// Each clip contributes its included (trimmed) length. PlanJoins combines them with the frame
    /// rate and the crossfade length to give the montage length.
    /// </summary>
    public TimeSpan TotalDuration => MontageLimits.PlanJoins(
        _clips.Select(clip => clip.IncludedDuration).ToArray(), SelectedFrameRate.FramesPerSecond,
        TimeSpan.FromSeconds(SelectedCrossfade.Seconds)).Duration;
    public string TotalDurationText => MontageClipViewModel.FormatTime(TotalDuration.TotalSeconds);

    /// <summary>
    /// Picks a wording by count; one clip is singular and zero shows the 20-clip cap.
    /// </summary>
    public string ClipCountText => _clips.Count switch
    {
        0 => "No clips yet · up to 20",
        1 => "1 clip · " + TotalDurationText,
        _ => $"{_clips.Count} clips · {TotalDurationText}"
    };

    public bool CanExport => GetBlockingReason() is null;
    /// <summary>
    /// Shows the first blocking reason, or the output summary when nothing blocks.
    /// </summary>
    public string ReadinessText => GetBlockingReason() ?? DescribeOutput();

    /// <summary>
    /// Unlike the other editing methods, this one throws during export instead of returning
    /// quietly.
    /// </summary>
    public MontageAddResult AddClips(IEnumerable<ClipItem> clips)
    {
        ArgumentNullException.ThrowIfNull(clips);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsExporting)
        {
            throw new InvalidOperationException("Wait for the montage to finish exporting before changing its clips.");
        }

        var added = 0;
        var screenshots = 0;
        var full = 0;
        var unsupported = 0;
        MontageClipViewModel? firstNewClip = null;
        // Each item is checked in order: null is skipped, then screenshots, then unsupported
        // extensions, then a full list. With 19 clips, adding three videos and one screenshot
        // gives 1 added, 2 full and 1 screenshot.
        foreach (var source in clips)
        {
            if (source is null)
            {
                continue;
            }

            if (source.IsScreenshot)
            {
                screenshots++;
                continue;
            }

            if (!IsSupportedVideo(source.FilePath))
            {
                unsupported++;
                continue;
            }

            if (_clips.Count >= 20)
            {
                full++;
                continue;
            }

            var clip = new MontageClipViewModel(source);
            clip.TrimChanged += OnClipTrimChanged;
            _clips.Add(clip);
            firstNewClip ??= clip;
            added++;
            QueueProbe(clip);
        }

        // Any addition makes the previous Library result stale. Selection moves to the first new
        // clip only if nothing was selected.
        if (added > 0)
        {
            SavedClip = null;
            RenumberClips();
            NotifyListState();
            NotifyExportState();
            SelectedClip ??= firstNewClip;
        }

        var result = new MontageAddResult(added, screenshots, full, unsupported);
        // When the result carries a note about skipped items, that note replaces the status. A
        // clean addition goes back to the idle wording.
        if (result.Note is { } note)
        {
            ExportProgressPercent = 0;
            StatusTitle = added > 0 ? "Some items were left out" : "Nothing was added";
            StatusDetail = note;
        }
        else if (added > 0)
        {
            ResetIdleStatus();
        }

        return result;
    }

    public MontageAddResult ReplaceClips(IEnumerable<ClipItem> clips)
    {
        ArgumentNullException.ThrowIfNull(clips);
        // Enumerate the new batch before touching the old list; validation happens again in AddClips.
        var replacement = clips.ToArray();
        // During an export Clear returns without doing anything, and AddClips then throws, so
        // nothing is replaced.
        Clear();
        return AddClips(replacement);
    }

    public bool MoveUp(MontageClipViewModel clip) => Move(clip, -1);
    public bool MoveDown(MontageClipViewModel clip) => Move(clip, 1);

    /// <summary>
    /// Moves one clip - the source of a drag, which started from cards alone and so says
    /// nothing about the selection. Anything else being selected when the release happens
    /// is left exactly as it was.
    /// </summary>
    public bool Move(int oldIndex, int newIndex)
    {
        // Out-of-range indexes, equal indexes and any export in progress all return false without
        // touching the list.
        if (IsExporting
            || oldIndex < 0 || oldIndex >= _clips.Count
            || newIndex < 0 || newIndex >= _clips.Count
            || oldIndex == newIndex)
        {
            return false;
        }

        // Move keeps the same item objects, so selection and event hooks stay intact. Only the
        // list places need renumbering.
        _clips.Move(oldIndex, newIndex);
        RenumberClips();
        NotifyListState();
        return true;
    }

    /// <summary>
    /// Maps a gap between two cards (0..count, before the card at that position) to the
    /// index the card should land on. The embedded list box inserts before the current item,
    /// so a later destination has to give ground by one once the card is gone.
    /// </summary>
    public static int MoveTargetForInsert(int oldIndex, int insertAt)
    {
        // For example, dragging card 1 to gap 4 lands it at index 3 once it has left its old
        // place. Gap 0 stays 0. Gap 2 gives 1, the card's own index, so Move reports no change.
        return insertAt <= oldIndex ? insertAt : insertAt - 1;
    }

    public bool Remove(MontageClipViewModel clip)
    {
        ArgumentNullException.ThrowIfNull(clip);
        if (IsExporting)
        {
            return false;
        }

        var index = _clips.IndexOf(clip);
        if (index < 0)
        {
            return false;
        }

        // Selection moves to the next clip, or to the previous one when the last clip is removed,
        // and to none when it was the only clip. This runs before removal so the index arithmetic
        // uses the old list.
        if (ReferenceEquals(SelectedClip, clip))
        {
            SelectedClip = _clips.Count == 1 ? null : _clips[index + 1 < _clips.Count ? index + 1 : index - 1];
        }

        _clips.RemoveAt(index);
        // The clip is unhooked before it is disposed, so a disposed clip can't trigger export
        // notifications.
        clip.TrimChanged -= OnClipTrimChanged;
        clip.Dispose();
        RenumberClips();
        NotifyListState();
        NotifyExportState();
        ResetIdleStatus();
        return true;
    }

    public void Clear()
    {
        if (IsExporting)
        {
            return;
        }

        // Selection is cleared first, so no selection points at a disposed clip.
        SelectedClip = null;
        foreach (var clip in _clips)
        {
            clip.TrimChanged -= OnClipTrimChanged;
            clip.Dispose();
        }
        _clips.Clear();
        // Queued clips are about to be disposed. The probe loop would skip them anyway, and
        // emptying the queue lets it stop.
        _probeQueue.Clear();
        ClearMusic();
        SavedClip = null;
        LastExportPath = null;
        // Without a snapshot, HasUnsavedWork treats any later montage of two or more clips as
        // unsaved.
        _exportedRequest = null;
        NotifyListState();
        NotifyExportState();
        ResetIdleStatus();
    }

    public int RemoveSources(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (IsExporting)
        {
            return 0;
        }

        var removed = 0;
        foreach (var path in paths)
        {
            // The matches are copied first because Remove changes _clips during the loop.
            foreach (var clip in _clips.Where(clip => PathsMatch(clip.FilePath, path)).ToArray())
            {
                if (Remove(clip))
                {
                    removed++;
                }
            }
        }

        return removed;
    }

    public bool UsesSource(string path) =>
        !string.IsNullOrWhiteSpace(path) && _clips.Any(clip => PathsMatch(clip.FilePath, path));

    public MontageRequest BuildRequest(string outputPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        // Each clip is turned into its export input in list order. The song block exists only when
        // a path is set, and its volume percent becomes a factor, so 60 % becomes 0.6.
        var request = new MontageRequest(
            _clips.Select(clip => clip.ToInput()).ToArray(),
            outputPath,
            SelectedResolution.Width,
            SelectedResolution.Height,
            SelectedFrameRate.FramesPerSecond)
        {
            // Built here so the editor's "did anything change" check compares the same
            // object the montage would be exported with.
            Music = HasMusic
                ? new MontageMusic(MusicPath!)
                {
                    Volume = MusicVolumePercent / 100.0,
                    Offset = TimeSpan.FromSeconds(MusicStartSeconds),
                    FadeIn = TimeSpan.FromSeconds(MusicFadeInSeconds),
                    FadeOut = TimeSpan.FromSeconds(MusicFadeOutSeconds),
                    Loop = LoopMusic
                }
                : null,
            FadeIn = TimeSpan.FromSeconds(FadeInSeconds),
            FadeOut = TimeSpan.FromSeconds(FadeOutSeconds),
            Crossfade = TimeSpan.FromSeconds(SelectedCrossfade.Seconds)
        };
        return request;
    }

    public async Task<MontageResult> ExportAsync(
        string outputPath,
        Func<MontageResult, Task<ClipItem>>? saveToLibrary = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A null registration means the view model is shutting down, which is reported as
        // disposed.
        using var pendingExport = _asyncWork.TryRegister();
        ObjectDisposedException.ThrowIf(pendingExport is null, this);
        // The same rules that drive CanExport are rechecked here, so a stale button press still
        // fails with the readable reason.
        var blockingReason = GetBlockingReason();
        if (blockingReason is not null)
        {
            throw new InvalidOperationException(blockingReason);
        }

        // The exporter factory may yield null, which is reported as missing tools.
        var exporter = _services.CreateExporter()
            ?? throw new FileNotFoundException("Flashback's video tools are missing. Reinstall Flashback and try again.");
        var request = BuildRequest(outputPath);
        // Built with the stand-in output path, so the later unsaved-work check compares the
        // edits themselves rather than file names.
        var exportedRequest = BuildRequest(UnsavedWorkProbePath);
        var exportCancellation = new CancellationTokenSource();
        // Installs this export's cancellation so CancelExport and Dispose can reach it.
        Interlocked.Exchange(ref _exportCancellation, exportCancellation)?.Cancel();
        ExportProgressPercent = 0;
        SavedClip = null;
        // Clearing the previous result up front means a failed or cancelled export doesn't keep
        // showing the old file.
        LastExportPath = null;
        IsExporting = true;
        StatusTitle = "Exporting montage";
        StatusDetail = request.Music is null
            ? $"Joining {request.Inputs.Count} clips into one MP4. Your clips stay untouched."
            : $"Joining {request.Inputs.Count} clips and mixing in {MusicName}. Your clips stay untouched.";
        // Progress<T> raises its callback on the context it was created on. A fraction of 0.456
        // becomes 46 %, and values outside 0..1 are clamped first.
        var progress = new Progress<double>(value =>
        {
            ExportProgressPercent = (int)Math.Round(Math.Clamp(value, 0, 1) * 100);
        });

        try
        {
            var result = await exporter.ExportAsync(request, progress, exportCancellation.Token);
            // The snapshot is taken only after FFmpeg succeeds, so a failed export leaves the
            // previous comparison in place.
            _exportedRequest = exportedRequest;
            LastExportPath = result.OutputPath;
            ExportProgressPercent = 100;
            // Marks the Library phase, which turns off CanCancelExport.
            IsSaving = true;
            StatusTitle = "Adding it to your Library";
            StatusDetail = Path.GetFileName(result.OutputPath);

            ClipItem? savedClip = null;
            if (saveToLibrary is not null)
            {
                // The callback is optional. Without it the file is reported as ready but nothing
                // is added to the Library.
                savedClip = await saveToLibrary(result);
            }

            SavedClip = savedClip;
            StatusTitle = "Montage saved";
            StatusDetail = savedClip is null
                ? Path.GetFileName(result.OutputPath) + " is ready. Your clips were not changed."
                : savedClip.DisplayName + " is in your Library under " + (savedClip.GameName ?? "Desktop") + ".";
            await LogAsync("INFO", $"Exported a montage of {request.Inputs.Count} clips ({result.Duration.TotalSeconds:0} seconds).");
            return result;
        }
        catch (OperationCanceledException)
        {
            StatusTitle = "Export canceled";
            StatusDetail = "No partial video was kept and your clips were not changed.";
            throw;
        }
        catch (Exception exception)
        {
            StatusTitle = "Montage could not be exported";
            // Messages from these exception types are shown directly. Any other failure gets a
            // generic line and is then logged and rethrown.
            StatusDetail = exception is InvalidOperationException or FileNotFoundException or IOException or TimeoutException
                ? exception.Message
                : "Your clips are safe. Try again.";
            await LogAsync("ERROR", "The montage could not be exported.", exception);
            throw;
        }
        finally
        {
            // Clears the field only if a newer export hasn't replaced it, then releases this
            // export's source.
            Interlocked.CompareExchange(ref _exportCancellation, null, exportCancellation);
            exportCancellation.Dispose();
            IsSaving = false;
            IsExporting = false;
        }
    }

    public void CancelExport()
    {
        // Once the result is being added to the Library there is nothing left to cancel.
        if (IsSaving)
        {
            return;
        }

        try
        {
            // The export's finally may dispose the source between this read and Cancel. That race
            // is absorbed by the catch.
            Volatile.Read(ref _exportCancellation)?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Replaces every clip whose file moved with a new view model. Its length, trim and audio
    /// details are carried over so the rename doesn't lose edits.
    /// </summary>
    public void RelocateSource(string oldPath, string newPath, ClipItem? renamed = null)
    {
        if (IsExporting)
        {
            return;
        }

        for (var index = 0; index < _clips.Count; index++)
        {
            var existing = _clips[index];
            if (!PathsMatch(existing.FilePath, oldPath))
            {
                continue;
            }

            // Renaming edits the file in place: the clip's path, identity, display name
            // and created date all change, but its trim and audio details carry over.
            var source = renamed ?? (existing.Source with { FilePath = newPath });
            var replacement = new MontageClipViewModel(source);

            // The known length is applied first, then the trim points are copied onto the
            // replacement. A clip without a length is probed again instead.
            var hasDuration = existing.HasDuration;
            if (hasDuration)
            {
                replacement.ApplyProbedDuration(TimeSpan.FromSeconds(existing.DurationSeconds));
                replacement.EndSeconds = existing.EndSeconds;
                replacement.StartSeconds = existing.StartSeconds;
            }

            existing.CopyAudioTo(replacement);
            replacement.TrimChanged += OnClipTrimChanged;
            // Selection is dropped before the swap and restored after it. The SelectedClip setter
            // only accepts clips already in the list, and reselecting loads the replacement's
            // details.
            var wasSelected = ReferenceEquals(SelectedClip, existing);
            if (wasSelected)
            {
                SelectedClip = null;
            }

            _clips[index] = replacement;
            existing.TrimChanged -= OnClipTrimChanged;
            existing.Dispose();
            if (!hasDuration)
            {
                QueueProbe(replacement);
            }

            if (wasSelected)
            {
                SelectedClip = replacement;
            }
        }

        RenumberClips();
        NotifyListState();
        NotifyExportState();
    }

    /// <summary>
    /// Completes once every registered background task has finished.
    /// </summary>
    internal Task WaitForIdleAsync() => _asyncWork.WaitForIdleAsync();

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so continuations still in flight see it and stop touching state.
        _disposed = true;
        _asyncWork.StopAndWaitForIdleAsync();
        // Cancelling the lifetime ends the probe loop and any song read. The export source is
        // cancelled separately below.
        _lifetime.Cancel();
        Interlocked.Exchange(ref _musicProbe, null)?.Cancel();
        try
        {
            Volatile.Read(ref _exportCancellation)?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        // The field is cleared directly to avoid raising change notifications while tearing down.
        _selectedClip = null;
        foreach (var clip in _clips)
        {
            clip.TrimChanged -= OnClipTrimChanged;
            clip.Dispose();
        }
        _probeQueue.Clear();
        GC.SuppressFinalize(this);
    }

    public static bool IsSupportedVideo(string? path)
    {
        // Only the extension is checked. The file itself is never opened here.
        return !string.IsNullOrWhiteSpace(path) && SupportedExtensions.Contains(Path.GetExtension(path));
    }

    /// <summary>
    /// Keeps the Library's order, drops nulls, and counts screenshots instead of passing them on.
    /// </summary>
    internal static MontageHandOffPlan PlanLibraryHandOff(IEnumerable<ClipItem> selectedInLibraryOrder)
    {
        ArgumentNullException.ThrowIfNull(selectedInLibraryOrder);

        var operands = new List<ClipItem>();
        var screenshots = 0;
        foreach (var source in selectedInLibraryOrder)
        {
            if (source is null)
            {
                continue;
            }

            if (source.IsScreenshot)
            {
                screenshots++;
            }
            else
            {
                operands.Add(source);
            }
        }

        return new MontageHandOffPlan(operands, screenshots);
    }

    internal static MontageLibraryPlacement PlanLibraryPlacement(
        string clipRoot,
        IReadOnlyList<ClipItem> sources)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clipRoot);
        ArgumentNullException.ThrowIfNull(sources);

        // The root is normalized to a full path without a trailing separator before any
        // comparison.
        var rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(clipRoot));
        var fallback = new MontageLibraryPlacement(Path.Combine(rootFull, MontagesFolderName), MontagesFolderName);
        if (sources.Count == 0)
        {
            return fallback;
        }

        var first = sources[0];
        var game = first.GameName?.Trim();
        // Every source must name the same game as the first one, ignoring case and surrounding
        // spaces. A blank game or any mismatch falls back to the Montages folder.
        if (string.IsNullOrEmpty(game)
            || sources.Any(source => !string.Equals(source.GameName?.Trim(), game, StringComparison.OrdinalIgnoreCase)))
        {
            return fallback;
        }

        string? sourceDirectory;
        try
        {
            // Only the first source's folder is used. A malformed path falls back to the Montages
            // folder.
            sourceDirectory = Path.GetDirectoryName(Path.GetFullPath(first.FilePath));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return fallback;
        }

        // The first clip's own folder is used only when it lies inside the clip root, with the
        // game as the label.
        return sourceDirectory is not null && IsInsideDirectory(sourceDirectory, rootFull)
            ? new MontageLibraryPlacement(
                Path.TrimEndingDirectorySeparator(sourceDirectory),
                game)
            : fallback;
    }

    internal static string CreateOutputPath(string directory, DateTime localTime)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        // The base name carries the local time as year-month-day and hours-minutes-seconds with
        // dashes, formatted invariantly so the name doesn't depend on culture.
        var baseName = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Montage {localTime:yyyy-MM-dd HH-mm-ss}");
        for (var suffix = 0; suffix < 1000; suffix++)
        {
            // The first attempt has no marker, and later ones add " (2)" through " (1000)", so a
            // taken name gets the next free number.
            var marker = suffix == 0 ? string.Empty : string.Create(System.Globalization.CultureInfo.InvariantCulture, $" ({suffix + 1})");
            var path = Path.Combine(directory, baseName + marker + ".mp4");
            if (!File.Exists(path))
            {
                return path;
            }
        }

        // If all 1000 names exist, a GUID without dashes makes the name unique without checking
        // disk.
        return Path.Combine(directory, $"{baseName} {Guid.NewGuid():N}.mp4");
    }

    internal static ClipItem CreateLibraryEntry(
        string outputPath,
        MontageResult result,
        string? gameName,
        DateTimeOffset createdAt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        ArgumentNullException.ThrowIfNull(result);
        // The entry's name is the output file name without extension, taken from the full path.
        var fullPath = Path.GetFullPath(outputPath);
        var name = Path.GetFileNameWithoutExtension(fullPath);
        return new ClipItem(name, fullPath, createdAt, result.Duration, result.SizeBytes, name, gameName);
    }

    private bool Move(MontageClipViewModel clip, int offset)
    {
        ArgumentNullException.ThrowIfNull(clip);
        var index = _clips.IndexOf(clip);
        // A clip not in the list returns false. Otherwise Move(int, int) applies its range and
        // export checks.
        return index >= 0 && Move(index, index + offset);
    }

    /// <summary>
    /// The checks run in a fixed order and the first match wins. A closed editor outranks an export
    /// in progress, which outranks clip count, unreadable clips, pending probes, song loading, the
    /// total-length limit and finally IsBlocked.
    /// </summary>
    private string? GetBlockingReason()
    {
        if (_disposed)
        {
            return "The montage is closed.";
        }

        if (IsExporting)
        {
            return "The montage is exporting.";
        }

        if (_clips.Count < 2)
        {
            return _clips.Count == 0 ? "Add at least two clips to make a montage." : "Add one more clip to make a montage.";
        }

        var unreadable = _clips.FirstOrDefault(clip => clip.IsUnreadable);
        if (unreadable is not null)
        {
            return $"Flashback couldn't read {unreadable.DisplayName}. Remove it to continue.";
        }

        // A clip still probing or without a length blocks export, because TotalDuration can't be
        // trusted yet.
        if (_clips.Any(clip => clip.IsProbing || !clip.HasDuration))
        {
            return "Reading clip lengths…";
        }

        if (IsMusicLoading)
        {
            return "Reading the song…";
        }

        var duration = TotalDuration;
        if (duration > MontageLimits.MaximumTotalDuration)
        {
            // The excess is the total minus the limit, so the message tells exactly how much to
            // trim.
            var excess = duration - MontageLimits.MaximumTotalDuration;
            return $"A montage can be up to {MontageLimits.MaximumTotalDuration.TotalMinutes:0} minutes. Trim or remove {MontageClipViewModel.FormatTime(excess.TotalSeconds)} to continue.";
        }

        if (IsBlocked)
        {
            return "Wait for the current editor export to finish.";
        }

        return null;
    }

    private string DescribeOutput()
    {
        // A real size shows its label. The match option is described in words.
        var resolution = SelectedResolution.MatchesFirstClip ? "the first clip's size" : SelectedResolution.Label;
        var summary = $"{_clips.Count} clips · {TotalDurationText} · {resolution} at {SelectedFrameRate.FramesPerSecond} FPS";
        return HasMusic ? summary + " · with music" : summary;
    }

    private void QueueProbe(MontageClipViewModel clip)
    {
        // The clip is marked as probing right away, so GetBlockingReason blocks export even before
        // the loop reaches it.
        clip.IsProbing = true;
        _probeQueue.Enqueue(clip);
        if (!_isProbeLoopRunning)
        {
            _ = RunProbeLoopAsync();
        }
    }

    private async Task RunProbeLoopAsync()
    {
        // If registration fails the loop doesn't start and the flag stays false, so a later
        // QueueProbe tries again.
        using var pendingProbe = _asyncWork.TryRegister();
        if (pendingProbe is null)
        {
            return;
        }
        _isProbeLoopRunning = true;
        try
        {
            while (!_disposed && _probeQueue.TryDequeue(out var clip))
            {
                // Clips removed or replaced while queued are already disposed and are skipped.
                if (clip.IsDisposed)
                {
                    continue;
                }

                TimeSpan? duration = null;
                try
                {
                    // A failed probe is logged and leaves duration null. That null is still passed
                    // to ApplyProbedDuration below.
                    duration = await _services.ProbeDurationAsync(clip.FilePath, _lifetime.Token);
                }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
                {
                    // Only the lifetime cancelling ends the loop. The remaining queue is abandoned
                    // because the editor is closing.
                    return;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or TimeoutException or ArgumentException or NotSupportedException)
                {
                    await LogAsync("WARN", "A montage clip's length could not be read.", exception);
                }

                // The await may outlast Dispose or the clip's removal, so the result is dropped in
                // that case.
                if (_disposed || clip.IsDisposed)
                {
                    continue;
                }

                clip.ApplyProbedDuration(duration);
                // Each new length may change TotalDuration and readiness.
                NotifyExportState();
                if (ReferenceEquals(SelectedClip, clip))
                {
                    _ = LoadSelectionDetailsAsync(clip);
                }
            }
        }
        finally
        {
            _isProbeLoopRunning = false;
        }
    }

    private void OnClipTrimChanged(object? sender, EventArgs e)
    {
        NotifyExportState();
    }

    private void RenumberClips()
    {
        for (var index = 0; index < _clips.Count; index++)
        {
            // List places are 1-based and sent with the total, so the first of three clips gets
            // place 1 of 3.
            _clips[index].SetListPlace(index + 1, _clips.Count);
        }
    }

    private void ResetIdleStatus()
    {
        // The export's own status must not be overwritten while it runs.
        if (IsExporting)
        {
            return;
        }

        ExportProgressPercent = 0;
        StatusTitle = "Ready when you are";
        StatusDetail = "Exports one MP4 into your Library. Your clips stay untouched.";
    }

    private void NotifyListState()
    {
        OnPropertyChanged(nameof(HasClips));
        OnPropertyChanged(nameof(CanEditClips));
        OnPropertyChanged(nameof(CanEditMusic));
        OnPropertyChanged(nameof(CanAddClips));
    }

    private void NotifyExportState()
    {
        OnPropertyChanged(nameof(TotalDuration));
        OnPropertyChanged(nameof(TotalDurationText));
        OnPropertyChanged(nameof(ClipCountText));
        OnPropertyChanged(nameof(CanExport));
        OnPropertyChanged(nameof(ReadinessText));
        OnPropertyChanged(nameof(CanCancelExport));
        // CanEditMusic depends on IsMusicLoading and IsExporting, so it is refreshed with the
        // export state.
        OnPropertyChanged(nameof(CanEditMusic));
        NotifyMusicState();
    }

    private Task LogAsync(string level, string message, Exception? exception = null)
    {
        // Logging is optional. Without a logger this returns a completed task.
        return _services.LogAsync?.Invoke(level, message, exception) ?? Task.CompletedTask;
    }

    private static bool PathsMatch(string first, string second)
    {
        // A blank second path never matches, which also covers RemoveSources being fed blank
        // entries.
        if (string.IsNullOrWhiteSpace(second))
        {
            return false;
        }

        try
        {
            // Both paths are made full and compared ignoring case. A malformed path counts as no
            // match instead of throwing.
            return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    private static bool IsInsideDirectory(string candidate, string root)
    {
        // Both paths get a trailing separator, so a root named Clips doesn't claim a sibling named
        // Clips2. A folder equal to the root counts as inside.
        return WithTrailingSeparator(candidate).StartsWith(WithTrailingSeparator(root), StringComparison.OrdinalIgnoreCase);
    }

    private static string WithTrailingSeparator(string path)
    {
        // The path is made full, and a separator is added only when one isn't already present.
        var full = Path.GetFullPath(path);
        return Path.EndsInDirectorySeparator(full) ? full : full + Path.DirectorySeparatorChar;
    }
}
