using Flashback.Core.Models;
using Flashback.Core.Services;

namespace Flashback.App.ViewModels;

/// <summary>
/// One clip in the montage: its trim, its sound and its place in the list. The length shown
/// before FFmpeg has read the file is the Library's; the export waits for the read length.
/// </summary>
public sealed class MontageClipViewModel : ObservableObject, IDisposable
{
    private static readonly double MinimumLengthSeconds = MontageLimits.MinimumClipDuration.TotalSeconds;

    private double _durationSeconds;
    private double _startSeconds;
    private double _endSeconds;
    private double _currentSeconds;
    private bool _hasDuration;
    private bool _isProbing;
    private bool _isUnreadable;
    private bool _isMuted;
    private int _volumePercent = 100;
    private int _position;
    private int _count;
    private string _playbackPath;
    private double _playbackOffsetSeconds;
    private object? _storyboard;

    public MontageClipViewModel(ClipItem source)
    {
        Source = source ?? throw new ArgumentNullException(nameof(source));
        _playbackPath = source.FilePath;
        _durationSeconds = Math.Max(0, source.Duration.TotalSeconds);
        _endSeconds = _durationSeconds;
    }

    /// <summary>Raised when the trim moves, so the montage's length and readiness follow.</summary>
    public event EventHandler? TrimChanged;

    public ClipItem Source { get; }

    public string FilePath => Source.FilePath;

    public string DisplayName => Source.DisplayName;

    public bool IsDisposed { get; private set; }

    public double DurationSeconds => _durationSeconds;

    /// <summary>True once FFmpeg has read the clip's length.</summary>
    public bool HasDuration => _hasDuration;

    public bool IsProbing
    {
        get => _isProbing;
        set => SetProperty(ref _isProbing, value);
    }

    /// <summary>True when FFmpeg could not read the clip, which blocks the export until it is removed.</summary>
    public bool IsUnreadable => _isUnreadable;

    public double StartSeconds
    {
        get => _startSeconds;
        set
        {
            var clamped = Math.Clamp(Finite(value), 0, Math.Max(0, _endSeconds - MinimumLengthSeconds));
            if (SetProperty(ref _startSeconds, clamped))
            {
                OnTrimChanged();
            }
        }
    }

    public double EndSeconds
    {
        get => _endSeconds;
        set
        {
            var clamped = Math.Clamp(Finite(value), Math.Min(_durationSeconds, _startSeconds + MinimumLengthSeconds), _durationSeconds);
            if (SetProperty(ref _endSeconds, clamped))
            {
                OnTrimChanged();
            }
        }
    }

    /// <summary>Where the preview stands within the clip.</summary>
    public double CurrentSeconds
    {
        get => _currentSeconds;
        set => SetProperty(ref _currentSeconds, Math.Clamp(Finite(value), 0, _durationSeconds));
    }

    /// <summary>The part of the clip that goes into the montage.</summary>
    public TimeSpan IncludedDuration => TimeSpan.FromSeconds(Math.Max(0, _endSeconds - _startSeconds));

    public bool IsMuted
    {
        get => _isMuted;
        set => SetProperty(ref _isMuted, value);
    }

    /// <summary>100 keeps the clip's own volume; up to 200 boosts it.</summary>
    public int VolumePercent
    {
        get => _volumePercent;
        set => SetProperty(ref _volumePercent, Math.Clamp(value, 0, (int)(MontageLimits.MaximumVolume * 100)));
    }

    public bool CanMoveUp => _position > 1;

    public bool CanMoveDown => _position > 0 && _position < _count;

    /// <summary>The file the preview plays: the clip, or its playable copy once one is prepared.</summary>
    public string PlaybackPath => _playbackPath;

    public double PlaybackOffsetSeconds => _playbackOffsetSeconds;

    /// <summary>True once the preview's file has been chosen for this clip.</summary>
    internal bool HasPreparedPlayback { get; private set; }

    /// <summary>A strip of stills across the clip (an image source), shown behind its trim handles.</summary>
    public object? Storyboard
    {
        get => _storyboard;
        internal set => SetProperty(ref _storyboard, value);
    }

    public static string FormatTime(double seconds) => ClipEditorViewModel.FormatTime(seconds);

    /// <summary>
    /// Takes the length FFmpeg read, or null when it could not read one. An untrimmed end follows
    /// the new length; a trim that no longer fits is pulled inside it.
    /// </summary>
    public void ApplyProbedDuration(TimeSpan? duration)
    {
        IsProbing = false;
        if (duration is not { } length || length <= TimeSpan.Zero)
        {
            _isUnreadable = true;
            OnPropertyChanged(nameof(IsUnreadable));
            return;
        }

        var untrimmedEnd = !_hasDuration && _endSeconds >= _durationSeconds;
        _durationSeconds = length.TotalSeconds;
        _hasDuration = true;
        _isUnreadable = false;
        _endSeconds = untrimmedEnd ? _durationSeconds : Math.Min(_endSeconds, _durationSeconds);
        _startSeconds = Math.Clamp(_startSeconds, 0, Math.Max(0, _endSeconds - MinimumLengthSeconds));
        _currentSeconds = Math.Clamp(_currentSeconds, 0, _durationSeconds);
        OnPropertyChanged(nameof(DurationSeconds));
        OnPropertyChanged(nameof(HasDuration));
        OnPropertyChanged(nameof(IsUnreadable));
        OnPropertyChanged(nameof(StartSeconds));
        OnPropertyChanged(nameof(EndSeconds));
        OnPropertyChanged(nameof(CurrentSeconds));
        OnTrimChanged();
    }

    public void ResetTrim()
    {
        _startSeconds = 0;
        _endSeconds = _durationSeconds;
        OnPropertyChanged(nameof(StartSeconds));
        OnPropertyChanged(nameof(EndSeconds));
        OnTrimChanged();
    }

    /// <summary>Carries the sound settings over to the entry that replaces this one.</summary>
    public void CopyAudioTo(MontageClipViewModel other)
    {
        ArgumentNullException.ThrowIfNull(other);
        other.IsMuted = IsMuted;
        other.VolumePercent = VolumePercent;
    }

    /// <summary>Tells the clip it is at <paramref name="position"/> (from 1) of <paramref name="count"/>.</summary>
    public void SetListPlace(int position, int count)
    {
        if (_position == position && _count == count)
        {
            return;
        }

        _position = position;
        _count = count;
        OnPropertyChanged(nameof(CanMoveUp));
        OnPropertyChanged(nameof(CanMoveDown));
    }

    internal void SetPlayback(string path, double offsetSeconds)
    {
        HasPreparedPlayback = true;
        _playbackOffsetSeconds = offsetSeconds;
        if (SetProperty(ref _playbackPath, path, nameof(PlaybackPath)))
        {
            OnPropertyChanged(nameof(PlaybackOffsetSeconds));
        }
    }

    /// <summary>The clip as the exporter takes it; an untouched end is left open.</summary>
    public MontageInput ToInput() => new(
        FilePath,
        _startSeconds > 0 ? TimeSpan.FromSeconds(_startSeconds) : null,
        _hasDuration && _endSeconds < _durationSeconds ? TimeSpan.FromSeconds(_endSeconds) : null,
        _volumePercent / 100.0,
        _isMuted);

    public void Dispose()
    {
        IsDisposed = true;
        TrimChanged = null;
    }

    private void OnTrimChanged()
    {
        OnPropertyChanged(nameof(IncludedDuration));
        TrimChanged?.Invoke(this, EventArgs.Empty);
    }

    private static double Finite(double value) => double.IsFinite(value) ? value : 0;
}
