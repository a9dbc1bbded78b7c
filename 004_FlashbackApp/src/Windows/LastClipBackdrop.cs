/*
 * Shows a clip as a background. A still thumbnail always fills the grid, and when playback is
 * allowed, a muted MediaElement looping the same file is layered on top and faded in once it
 * opens. On a VideoPath change, a worker thread first checks that the file exists. A player is
 * created only for a path confirmed on disk that differs from the last failed path and is not
 * disabled by FLASHBACK_REPLAY_BACKDROP_VIDEO set to 0. IsPlaybackAllowed and IsPlaybackActive
 * both feed UpdatePlayback, which plays while active, pauses while inactive, and closes the player
 * after 15 inactive seconds.
 */
#nullable enable

namespace Flashback.App.Windows;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Flashback.Infrastructure.Media;

public sealed class LastClipBackdrop : Grid
{
    internal static readonly TimeSpan InactiveCloseDelay = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Read once per process; only the exact value "0" disables video.
    /// </summary>
    private static readonly bool VideoDisabled = string.Equals(
        Environment.GetEnvironmentVariable("FLASHBACK_REPLAY_BACKDROP_VIDEO"), "0", StringComparison.Ordinal);
    private static readonly Duration FadeIn = new(TimeSpan.FromMilliseconds(280));
    private readonly VideoThumbnail _still;
    private MediaElement? _player;
    private string? _playerPath;
    /// <summary>
    /// Path whose player failed or opened without video. ShouldOpen refuses it for the rest of this
    /// control's life, even if VideoPath moves away and comes back.
    /// </summary>
    private string? _failedPath;
    /// <summary>
    /// Path that the background check found on disk. It is cleared on each VideoPath change, so no
    /// player opens before the check for the new path completes.
    /// </summary>
    private string? _existingPath;
    private bool _playing;
    /// <summary>
    /// Set when the inactivity timer closed the player. It keeps inactive updates from reopening
    /// the player until playback turns active again or the path stops qualifying.
    /// </summary>
    private bool _closedWhileInactive;
    private DispatcherTimer? _inactiveTimer;

    public LastClipBackdrop()
    {
        ClipToBounds = true;
        IsHitTestVisible = false;
        _still = new VideoThumbnail { Stretch = Stretch.UniformToFill };
        _still.SetBinding(VideoThumbnail.VideoPathProperty, new Binding(nameof(VideoPath)) { Source = this });
        _still.SetBinding(VideoThumbnail.DurationProperty, new Binding(nameof(Duration)) { Source = this });
        Children.Add(_still);
        Unloaded += (_, _) =>
        {
            StopInactiveTimer();
            ClosePlayer();
        };
    }

    public string? VideoPath
    {
        get => (string?)GetValue(VideoPathProperty);
        set => SetValue(VideoPathProperty, value);
    }

    public TimeSpan Duration
    {
        get => (TimeSpan)GetValue(DurationProperty);
        set => SetValue(DurationProperty, value);
    }

    public bool IsPlaybackAllowed
    {
        get => (bool)GetValue(IsPlaybackAllowedProperty);
        set => SetValue(IsPlaybackAllowedProperty, value);
    }

    public bool IsPlaybackActive
    {
        get => (bool)GetValue(IsPlaybackActiveProperty);
        set => SetValue(IsPlaybackActiveProperty, value);
    }

    internal bool HasPlayer => _player is not null;
    internal bool IsPlaying => _player is not null && _playing;

    internal static bool ShouldOpen(bool allowed, bool disabled, string? path, string? failedPath) =>
        allowed && !disabled && !string.IsNullOrWhiteSpace(path) &&
        !string.Equals(path, failedPath, StringComparison.OrdinalIgnoreCase);

    private void OnVideoPathChanged()
    {
        // Clearing before UpdatePlayback makes it close any player for the old path at once.
        _existingPath = null;
        UpdatePlayback();
        var path = VideoPath;
        if (string.IsNullOrWhiteSpace(path) || VideoDisabled)
        {
            return;
        }

        var dispatcher = Dispatcher;
        _ = Task.Run(() =>
        {
            if (!File.Exists(path))
            {
                return;
            }
            _ = dispatcher.BeginInvoke(() =>
            {
                // A later VideoPath change may have superseded this check, so a result for an old
                // path is dropped.
                if (string.Equals(path, VideoPath, StringComparison.OrdinalIgnoreCase))
                {
                    _existingPath = path;
                    UpdatePlayback();
                }
            });
        });
    }

    private void UpdatePlayback()
    {
        var path = VideoPath;
        // When any condition fails, the timer, the player and the inactive-close flag are all
        // reset, so a later qualifying state starts fresh.
        if (!ShouldOpen(IsPlaybackAllowed, VideoDisabled, path, _failedPath) ||
            !string.Equals(path, _existingPath, StringComparison.OrdinalIgnoreCase))
        {
            StopInactiveTimer();
            _closedWhileInactive = false;
            ClosePlayer();
            return;
        }
        if (IsPlaybackActive)
        {
            StopInactiveTimer();
            _closedWhileInactive = false;
        }
        else if (_closedWhileInactive)
        {
            return;
        }
        // A new player is opened when none exists or the current one belongs to another path.
        if (_player is null || !string.Equals(_playerPath, path, StringComparison.OrdinalIgnoreCase))
        {
            ClosePlayer();
            OpenPlayer(path!);
        }

        if (_player is null)
        {
            return;
        }

        if (IsPlaybackActive)
        {
            _player.Play();
            _playing = true;
        }
        else
        {
            _player.Pause();
            _playing = false;
            // Pausing starts the close countdown; StartInactiveTimer ignores repeat calls, so
            // repeated inactive updates do not extend the delay.
            StartInactiveTimer();
        }
    }

    private void StartInactiveTimer()
    {
        if (_inactiveTimer is not null)
        {
            return;
        }
        _inactiveTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = InactiveCloseDelay };
        _inactiveTimer.Tick += (_, _) =>
        {
            StopInactiveTimer();
            // Rechecked so that a tick firing after playback resumed leaves the player open.
            if (!IsPlaybackActive)
            {
                _closedWhileInactive = true;
                ClosePlayer();
            }
        };
        _inactiveTimer.Start();
    }

    private void StopInactiveTimer()
    {
        _inactiveTimer?.Stop();
        _inactiveTimer = null;
    }

    private void OpenPlayer(string path)
    {
        Av1PlaybackSupport.EnsureEnabled();
        // Manual LoadedBehavior lets UpdatePlayback drive Play and Pause. Starting at zero opacity
        // keeps the thumbnail visible until OnMediaOpened confirms a video stream and fades the
        // player in over 280 ms.
        var player = new MediaElement
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Close,
            IsMuted = true,
            Volume = 0,
            Stretch = Stretch.UniformToFill,
            ScrubbingEnabled = false,
            Opacity = 0,
            IsHitTestVisible = false
        };
        player.MediaOpened += OnMediaOpened;
        player.MediaEnded += OnMediaEnded;
        player.MediaFailed += OnMediaFailed;
        _player = player;
        _playerPath = path;
        Children.Add(player);
        // The source is set last, after the handlers are attached and the element is in the tree,
        // as an absolute URI built from the full path.
        player.Source = new Uri(Path.GetFullPath(path), UriKind.Absolute);
    }

    private void OnMediaOpened(object sender, RoutedEventArgs e)
    {
        // Events from a player that has since been closed or replaced are ignored.
        if (_player is null || sender != _player)
        {
            return;
        }
        // A file that opens with no video track, or with zero width, is recorded as failed so it
        // is not retried.
        if (!_player.HasVideo || _player.NaturalVideoWidth <= 0)
        {
            _failedPath = _playerPath;
            ClosePlayer();
            return;
        }
        _player.BeginAnimation(OpacityProperty, new DoubleAnimation(1, FadeIn));
    }

    private void OnMediaEnded(object sender, RoutedEventArgs e)
    {
        if (_player is null || sender != _player)
        {
            return;
        }
        // Loops by rewinding at the end; the clip resumes only while still meant to be playing, so
        // a paused player stays at the start.
        _player.Position = TimeSpan.Zero;
        if (_playing)
        {
            _player.Play();
        }
    }

    private void OnMediaFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        if (!ReferenceEquals(sender, _player))
        {
            return;
        }
        _failedPath = _playerPath;
        ClosePlayer();
    }

    private void ClosePlayer()
    {
        var player = _player;
        if (player is null)
        {
            return;
        }
        // Fields are cleared and handlers detached before Stop and Close, so events those calls
        // raise find no current player to act on.
        _player = null;
        _playerPath = null;
        _playing = false;
        player.MediaOpened -= OnMediaOpened;
        player.MediaEnded -= OnMediaEnded;
        player.MediaFailed -= OnMediaFailed;
        // Passing null removes the fade animation so it no longer holds Opacity.
        player.BeginAnimation(OpacityProperty, null);
        player.Stop();
        player.Close();
        player.Source = null;
        Children.Remove(player);
    }

    public static readonly DependencyProperty VideoPathProperty =
        DependencyProperty.Register(nameof(VideoPath), typeof(string), typeof(LastClipBackdrop),
            new PropertyMetadata(null, (d, _) => ((LastClipBackdrop)d).OnVideoPathChanged()));

    public static readonly DependencyProperty DurationProperty =
        DependencyProperty.Register(nameof(Duration), typeof(TimeSpan), typeof(LastClipBackdrop),
            new PropertyMetadata(TimeSpan.Zero));

    public static readonly DependencyProperty IsPlaybackAllowedProperty =
        DependencyProperty.Register(nameof(IsPlaybackAllowed), typeof(bool), typeof(LastClipBackdrop),
            new PropertyMetadata(false, (d, _) => ((LastClipBackdrop)d).UpdatePlayback()));

    public static readonly DependencyProperty IsPlaybackActiveProperty =
        DependencyProperty.Register(nameof(IsPlaybackActive), typeof(bool), typeof(LastClipBackdrop),
            new PropertyMetadata(false, (d, _) => ((LastClipBackdrop)d).UpdatePlayback()));
}
