/*
 * Plays a cloud clip in a media element while the view model supplies its address and resume
 * position. Loaded starts a 250 ms clock, awaits Model.LoadAsync and calls ApplySource, which runs
 * again on every MediaVersion change; OnMediaOpened then sizes the timeline and seeks to
 * Model.ResumePosition. Each tick moves the timeline and, when the model asks, requests a refresh
 * with the current position. _mediaOpened is shared by the handlers: while it is false,
 * Player.Position is not read and Model.ResumePosition is passed on instead.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Flashback.App.ViewModels;

namespace Flashback.App.Windows;

/// <summary>
/// The built-in player of a Flashback Cloud clip. The view model decides what is shown and
/// when the clip's address is refreshed; this window plays it, keeps the position across a
/// refreshed address and hands links, downloads and visibility to the main window's actions.
/// </summary>
public partial class ClipWatchWindow : Window
{
    private readonly ClipWatchActions _actions;
    private readonly DispatcherTimer _clock;
    /// <summary>
    /// Starts true so a newly opened clip plays; it keeps the user's play or pause choice across
    /// source reloads.
    /// </summary>
    private bool _isPlaying = true;
    private bool _mediaOpened;
    /// <summary>
    /// Set around the clock's own write to Timeline.Value so OnTimelineValueChanged doesn't take it
    /// for a user seek.
    /// </summary>
    private bool _updatingTimeline;

    private ClipWatchWindow(Window owner, ClipWatchViewModel model, ClipWatchActions actions)
    {
        InitializeComponent();
        Owner = owner;
        Model = model;
        _actions = actions;
        DataContext = model;
        VisibilityButton.Visibility = model.IsOwnClip && actions.ChangeVisibility is not null ? Visibility.Visible : Visibility.Collapsed;
        if (actions.Download is null)
        {
            DownloadButton.Visibility = Visibility.Collapsed;
        }

        _clock = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
        _clock.Tick += OnClockTick;
        model.PropertyChanged += OnModelPropertyChanged;
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    public ClipWatchViewModel Model { get; }

    /// <summary>Opens a player for the clip beside <paramref name="owner"/> and starts loading it.</summary>
    public static ClipWatchWindow Open(Window owner, ClipWatchViewModel model, ClipWatchActions actions)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(actions);
        var window = new ClipWatchWindow(owner, model, actions);
        window.Show();
        window.Activate();
        return window;
    }

    /// <summary>
    /// ApplySource returns early until the window is loaded, so it is called here after LoadAsync
    /// to pick up a source the model already set.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _clock.Start();
        await Model.LoadAsync();
        ApplySource();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // The clock is stopped and the handler removed before the player is closed and the model
        // disposed, so no tick or property change reaches them afterwards.
        _clock.Stop();
        Model.PropertyChanged -= OnModelPropertyChanged;
        Player.Close();
        Player.Source = null;
        Model.Dispose();
    }

    private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Every new address, a refreshed one included, bumps the version.
        if (e.PropertyName == nameof(ClipWatchViewModel.MediaVersion))
        {
            ApplySource();
        }
    }

    private void ApplySource()
    {
        if (!IsLoaded)
        {
            return;
        }

        // Until the new source reports MediaOpened, the clock, retry and failure handlers fall
        // back to Model.ResumePosition.
        _mediaOpened = false;
        // An image, or a model with no address yet, leaves the player empty.
        if (Model.IsImage || Model.MediaSource is not { } source)
        {
            Player.Close();
            Player.Source = null;
            return;
        }

        // The source is only reassigned when it differs, so a call with an unchanged address just
        // plays again.
        if (Player.Source != source)
        {
            Player.Source = source;
        }

        // Opening happens on play; the resume position is applied once the player reports it.
        Player.Play();
        // Play is called even when paused so the media opens; the pause that follows keeps the
        // user's choice.
        if (!_isPlaying)
        {
            Player.Pause();
        }
    }

    private void OnMediaOpened(object sender, RoutedEventArgs e)
    {
        _mediaOpened = true;
        Model.MarkMediaOpened();
        // When the media reports no length, the timeline keeps its previous maximum and the
        // duration text is unchanged.
        if (Player.NaturalDuration.HasTimeSpan)
        {
            Timeline.Maximum = Player.NaturalDuration.TimeSpan.TotalSeconds;
            DurationText.Text = ClipEditorViewModel.FormatTime(Timeline.Maximum);
        }

        // Seeking here rather than in ApplySource applies the kept position once the media can
        // take it.
        Player.Position = Model.ResumePosition;
        UpdatePlayGlyph();
    }

    private void OnMediaEnded(object sender, RoutedEventArgs e)
    {
        // At the end the clip is rewound and left paused, so the next toggle plays it from the
        // start.
        _isPlaying = false;
        Player.Pause();
        Player.Position = TimeSpan.Zero;
        UpdatePlayGlyph();
    }

    private async void OnMediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        // A failure before MediaOpened uses the model's resume position instead of the player's.
        var position = _mediaOpened ? Player.Position : Model.ResumePosition;
        _mediaOpened = false;
        switch (await Model.RecoverFromPlaybackFailureAsync(position))
        {
            case ClipPlaybackRecovery.OpenOnWeb:
                Model.ShowCantPlay();
                break;
            case ClipPlaybackRecovery.Retry:
                // The refreshed address raised a new version, which reloads the player.
                break;
        }
    }

    private async void OnClockTick(object? sender, EventArgs e)
    {
        if (_mediaOpened)
        {
            _updatingTimeline = true;
            Timeline.Value = Player.Position.TotalSeconds;
            _updatingTimeline = false;
            CurrentTimeText.Text = ClipEditorViewModel.FormatTime(Player.Position.TotalSeconds);
        }

        // The current position, or the resume position before opening, goes with the request.
        if (Model.NeedsRefresh)
        {
            await Model.RefreshIfExpiringAsync(_mediaOpened ? Player.Position : Model.ResumePosition);
        }
    }

    private void OnTimelineValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Seeks only on user moves and only once media has opened; otherwise the slider value is
        // left alone.
        if (!_updatingTimeline && _mediaOpened)
        {
            Player.Position = TimeSpan.FromSeconds(e.NewValue);
            CurrentTimeText.Text = ClipEditorViewModel.FormatTime(e.NewValue);
        }
    }

    private void OnPlayPauseClick(object sender, RoutedEventArgs e) => TogglePlayback();

    private void OnViewerMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => TogglePlayback();

    private void TogglePlayback()
    {
        // For an image or a clip that can't play, the toggle leaves _isPlaying unchanged.
        if (!Model.CanPlay || Model.IsImage)
        {
            return;
        }

        _isPlaying = !_isPlaying;
        if (_isPlaying)
        {
            Player.Play();
        }
        else
        {
            Player.Pause();
        }

        UpdatePlayGlyph();
    }

    private void UpdatePlayGlyph() => PlayPauseGlyph.Text = _isPlaying ? "\uE769" : "\uE768";

    private async void OnRetryClick(object sender, RoutedEventArgs e)
        => await Model.ReloadAsync(_mediaOpened ? Player.Position : Model.ResumePosition);

    private async void OnCopyLinkClick(object sender, RoutedEventArgs e)
    {
        if (_actions.CopyLink is { } copyLink && Model.LinkUrl is { } link)
        {
            await copyLink(link);
        }
    }

    private void OnOpenOnWebClick(object sender, RoutedEventArgs e)
    {
        if (Model.PageUrl is { } page)
        {
            _actions.OpenWebLink(page);
        }
    }

    private async void OnDownloadClick(object sender, RoutedEventArgs e)
    {
        if (_actions.Download is { } download)
        {
            await download(Model.ClipId);
        }
    }

    private async void OnVisibilityClick(object sender, RoutedEventArgs e)
    {
        // A changed audience changes the clip's links, so its card is read again.
        if (_actions.ChangeVisibility is { } changeVisibility && await changeVisibility(Model.ClipId))
        {
            await Model.ReloadAsync(_mediaOpened ? Player.Position : Model.ResumePosition);
        }
    }

    private async void OnReactionClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string reaction })
        {
            await Model.ToggleReactionAsync(reaction);
        }
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
        else if (e.Key == Key.Space && e.OriginalSource is not ButtonBase)
        {
            TogglePlayback();
            e.Handled = true;
        }
    }
}
