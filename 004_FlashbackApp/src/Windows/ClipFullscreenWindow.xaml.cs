/*
 * Plays an editor clip in a maximized window and keeps the timeline slider, the time text and the
 * editor's CurrentSeconds in step with the Player element. On load the window resolves a playable
 * path and starts playback. OnMediaOpened then applies the media's real duration and seeks to the
 * initial position, and a 50 ms timer copies the player position back while playing. Positions go
 * through EditorPlaybackTimeline with an offset that applies only while the editor's playback path
 * is the file in use. A media failure retries once with the source path before an error overlay
 * replaces the player, and closing records FinalPositionSeconds and releases the player.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Flashback.App.ViewModels;
using MediaControls = System.Windows.Controls;

namespace Flashback.App.Windows;

public partial class ClipFullscreenWindow : Window
{
    private readonly ClipEditorViewModel _editor;
    private readonly DispatcherTimer _playbackTimer;
    private readonly double _initialPositionSeconds;
    private bool _isPlaying;
    private bool _isScrubbing;
    private bool _resumeAfterScrub;
    /// <summary>
    /// Set while code writes Timeline.Value, so OnTimelineValueChanged skips the work
    /// UpdatePosition is already doing.
    /// </summary>
    private bool _updatingTimeline;
    private bool _mediaOpened;
    /// <summary>
    /// Limits the fallback from the playback path to the source path to one attempt, so repeated
    /// failures end in the error overlay instead of looping.
    /// </summary>
    private bool _retriedAlternatePlaybackPath;
    private string? _activePlaybackPath;
    /// <summary>
    /// Shifts editor seconds to player time; it is zero unless the active file is the editor's
    /// PlaybackPath.
    /// </summary>
    private double _playerOffsetSeconds;

    public ClipFullscreenWindow(ClipEditorViewModel editor, double initialPositionSeconds)
    {
        ArgumentNullException.ThrowIfNull(editor);

        _editor = editor;
        // The requested start is clamped into the editor's range, for example 90 with a 60 s clip
        // becomes 60.
        _initialPositionSeconds = Math.Clamp(initialPositionSeconds, 0, editor.DurationSeconds);
        _playbackTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        _playbackTimer.Tick += OnPlaybackTick;

        InitializeComponent();
        DataContext = editor;
    }

    public double FinalPositionSeconds { get; private set; }

    internal static string? ResolvePlayablePath(string? playbackPath, string? sourcePath) =>
        ClipEditorViewModel.FirstExistingVideoPath(playbackPath, sourcePath);

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Maximized;
        Focus();
        // Attaching is queued at Loaded priority, so it runs after the current load work instead
        // of inside this handler.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, AttachPlayer);
    }

    private void AttachPlayer()
    {
        var path = ResolvePlayablePath(_editor.PlaybackPath, _editor.SourcePath);
        if (path is null)
        {
            ShowPlaybackError("The source clip was moved or deleted.");
            return;
        }

        // The 0.1 floor keeps the slider range non-empty for a zero duration; this editor duration
        // is used until the media reports its own.
        Timeline.Maximum = Math.Max(0.1, _editor.DurationSeconds);
        DurationText.Text = FormatTime(_editor.DurationSeconds);
        // No media is open yet, so only the timeline moves; OnMediaOpened seeks the player to this
        // start later.
        UpdatePosition(_initialPositionSeconds, updatePlayer: false);
        BeginPlayback(path);
    }

    private void BeginPlayback(string path)
    {
        Uri source;
        try
        {
            source = new Uri(Path.GetFullPath(path), UriKind.Absolute);
        }
        catch (Exception exception) when (exception is ArgumentException or UriFormatException or NotSupportedException)
        {
            ShowPlaybackError("Windows could not open this video.");
            return;
        }

        _activePlaybackPath = path;
        // The playback offset belongs to the playback file only, so a fallback to the source file
        // plays with no shift.
        _playerOffsetSeconds = ReferToSameFile(path, _editor.PlaybackPath)
            ? _editor.PlaybackOffsetSeconds
            : 0;
        try
        {
            Player.Source = source;
            Player.Play();
            SetPlaying(true);
        }
        catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException or ArgumentException)
        {
            ShowPlaybackError(exception.Message);
        }
    }

    private void OnMediaOpened(object sender, RoutedEventArgs e)
    {
        _mediaOpened = true;
        // The media's own length, mapped into editor seconds, replaces the editor duration when it
        // is known.
        var duration = Player.NaturalDuration.HasTimeSpan
            ? EditorPlaybackTimeline.ToEditorSeconds(Player.NaturalDuration.TimeSpan, _playerOffsetSeconds)
            : _editor.DurationSeconds;

        Timeline.Maximum = Math.Max(0.1, duration);
        DurationText.Text = FormatTime(duration);
        // The initial position is clamped again to the real duration, because the media can be
        // shorter than the editor expects.
        Player.Position = ToPlayerPosition(Math.Clamp(_initialPositionSeconds, 0, duration));
        // BeginPlayback already started playback, so this only resumes when something paused it
        // before the media opened.
        if (!_isPlaying)
        {
            Player.Play();
            SetPlaying(true);
        }
    }

    private void OnMediaEnded(object sender, RoutedEventArgs e)
    {
        // The position snaps to the timeline end, so a replay from TogglePlayback starts again
        // from 0.
        UpdatePosition(Timeline.Maximum, updatePlayer: false);
        Player.Pause();
        SetPlaying(false);
    }

    private void OnMediaFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        // Falls back to the source file only when it exists and is a different file from the one
        // that just failed.
        if (!_retriedAlternatePlaybackPath)
        {
            var sourcePath = _editor.SourcePath;
            if (sourcePath is not null
                && File.Exists(sourcePath)
                && !ReferToSameFile(sourcePath, _activePlaybackPath))
            {
                _retriedAlternatePlaybackPath = true;
                BeginPlayback(sourcePath);
                return;
            }
        }

        ShowPlaybackError(e.ErrorException?.Message ?? "Windows could not play this video.");
    }

    private void OnPlaybackTick(object? sender, EventArgs e)
    {
        // Ticks are ignored while the user drags the slider or before media opens, because the
        // player position is not meaningful then.
        if (!_isPlaying || _isScrubbing || !_mediaOpened)
        {
            return;
        }

        UpdatePosition(PlayerSeconds(), updatePlayer: false);
    }

    private void OnPlayPauseClick(object sender, RoutedEventArgs e) => TogglePlayback();

    private void TogglePlayback()
    {
        // Before the media opens there is nothing to seek, so play is only re-requested if a
        // source was ever set.
        if (!_mediaOpened)
        {
            if (Player.Source is not null)
            {
                Player.Play();
                SetPlaying(true);
            }
            return;
        }

        if (_isPlaying)
        {
            Player.Pause();
            SetPlaying(false);
            return;
        }

        // A position within 0.03 s of the end counts as finished; with Maximum 12.0 and the player
        // at 11.98, playback rewinds to 0 first.
        if (PlayerSeconds() >= Timeline.Maximum - 0.03)
        {
            UpdatePosition(0, updatePlayer: true);
        }

        Player.Play();
        SetPlaying(true);
    }

    private void OnTimelineMouseDown(object sender, MouseButtonEventArgs e)
    {
        _isScrubbing = true;
        // Remembers whether to resume, since the pause below clears _isPlaying.
        _resumeAfterScrub = _isPlaying;

        if (_isPlaying)
        {
            Player.Pause();
            SetPlaying(false);
        }
    }

    private void OnTimelineMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Commits the dragged slider value to the player now that the drag is over.
        UpdatePosition(Timeline.Value, updatePlayer: true);
        _isScrubbing = false;

        if (_resumeAfterScrub && _mediaOpened)
        {
            Player.Play();
            SetPlaying(true);
        }

        _resumeAfterScrub = false;
    }

    private void OnTimelineValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updatingTimeline)
        {
            return;
        }

        CurrentTimeText.Text = FormatTime(e.NewValue);
        _editor.CurrentSeconds = Math.Clamp(e.NewValue, 0, _editor.DurationSeconds);
        // While dragging, seeking is deferred to mouse up, so the player is not re-positioned on
        // every value change.
        if (!_isScrubbing && _mediaOpened)
        {
            Player.Position = ToPlayerPosition(Math.Clamp(e.NewValue, 0, Timeline.Maximum));
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
            // Space pressed on a focused button is left to that button's own handling.
            case Key.Space when e.OriginalSource is not MediaControls.Primitives.ButtonBase:
                TogglePlayback();
                e.Handled = true;
                break;
            case Key.Left:
                // Seeks 5 s relative to the player's actual position; it does nothing before the
                // media opens.
                SeekBy(-5);
                e.Handled = true;
                break;
            case Key.Right:
                SeekBy(5);
                e.Handled = true;
                break;
            case Key.Home:
                UpdatePosition(0, updatePlayer: true);
                e.Handled = true;
                break;
            case Key.End:
                UpdatePosition(Timeline.Maximum, updatePlayer: true);
                e.Handled = true;
                break;
        }
    }

    private void OnViewerMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2)
        {
            return;
        }

        Close();
        e.Handled = true;
    }

    private void OnExitClick(object sender, RoutedEventArgs e) => Close();

    private void SeekBy(double seconds)
    {
        if (!_mediaOpened)
        {
            return;
        }

        UpdatePosition(PlayerSeconds() + seconds, updatePlayer: true);
    }

    private void UpdatePosition(double seconds, bool updatePlayer)
    {
        // Every caller's value is clamped here, so Home, End, seeks and ticks cannot leave the
        // timeline range.
        var clamped = Math.Clamp(seconds, 0, Timeline.Maximum);
        _updatingTimeline = true;
        Timeline.Value = clamped;
        _updatingTimeline = false;

        CurrentTimeText.Text = FormatTime(clamped);
        // The editor value is clamped to the editor's duration, which can differ from
        // Timeline.Maximum after the media reports its length.
        _editor.CurrentSeconds = Math.Clamp(clamped, 0, _editor.DurationSeconds);
        FinalPositionSeconds = clamped;
        if (updatePlayer && _mediaOpened)
        {
            Player.Position = ToPlayerPosition(clamped);
        }
    }

    private TimeSpan ToPlayerPosition(double seconds) =>
        EditorPlaybackTimeline.ToPlayerPosition(seconds, _playerOffsetSeconds);

    private double PlayerSeconds() =>
        EditorPlaybackTimeline.ToEditorSeconds(Player.Position, _playerOffsetSeconds);

    private void SetPlaying(bool playing)
    {
        _isPlaying = playing;
        // Starts the position timer only while playing, so ticks stop whenever playback is paused,
        // ended or failed.
        PlayPauseGlyph.Text = playing ? "\uE769" : "\uE768";
        if (playing)
        {
            _playbackTimer.Start();
        }
        else
        {
            _playbackTimer.Stop();
        }
    }

    private void ShowPlaybackError(string detail)
    {
        SetPlaying(false);
        // Hides the player and disables play/pause, so the window can only be closed after an
        // error.
        Player.Visibility = Visibility.Hidden;
        PlayPauseButton.IsEnabled = false;
        ErrorDetail.Text = string.IsNullOrWhiteSpace(detail)
            ? "Windows could not play this video."
            : detail;
        ErrorOverlay.Visibility = Visibility.Visible;
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The player position is read only if the media opened; otherwise FinalPositionSeconds
        // keeps the last value written by UpdatePosition.
        if (_mediaOpened)
        {
            FinalPositionSeconds = Math.Clamp(PlayerSeconds(), 0, Timeline.Maximum);
            _editor.CurrentSeconds = Math.Clamp(FinalPositionSeconds, 0, _editor.DurationSeconds);
        }
        _playbackTimer.Stop();
        _playbackTimer.Tick -= OnPlaybackTick;
        // Stops the media, closes it and clears the source, so the player holds no open media
        // after the window is gone.
        Player.Stop();
        Player.Close();
        Player.Source = null;
    }

    private static bool ReferToSameFile(string? firstPath, string? secondPath)
    {
        // A blank path never matches, which gives a zero offset and allows the source retry.
        if (string.IsNullOrWhiteSpace(firstPath) || string.IsNullOrWhiteSpace(secondPath))
        {
            return false;
        }

        try
        {
            // Full paths are compared without regard to case, and a path that cannot be resolved
            // counts as a different file.
            return string.Equals(
                Path.GetFullPath(firstPath),
                Path.GetFullPath(secondPath),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    private static string FormatTime(double seconds)
        => ClipEditorViewModel.FormatTime(seconds);
}
