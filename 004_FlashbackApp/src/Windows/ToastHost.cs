using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Flashback.Core.Models;

namespace Flashback.App.Windows;

/// <summary>
/// A small frosted message shown at the screen corner. These are status
/// confirmations, not alerts, so it is non-activating and non-focusable.
/// </summary>
public sealed class ToastHost : Control
{
    internal static readonly TimeSpan VisibleFor = TimeSpan.FromSeconds(2.5);

    internal static readonly TimeSpan LongestVisibleFor = TimeSpan.FromSeconds(7);

    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(ToastHost),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// The part of the message that says what can be done with it, rendered
    /// in the quieter secondary tone. The main <see cref="Message"/> is the
    /// confirmation; this is the instruction, and it is allowed to wrap.
    /// </summary>
    public static readonly DependencyProperty DetailProperty =
        DependencyProperty.Register(nameof(Detail), typeof(string), typeof(ToastHost),
            new PropertyMetadata(string.Empty));

    /// <summary>Severity of the message, shown as a quiet icon beside it.</summary>
    public static readonly DependencyProperty ToneProperty =
        DependencyProperty.Register(nameof(Tone), typeof(ToastTone), typeof(ToastHost),
            new PropertyMetadata(ToastTone.Success));

    public static readonly DependencyProperty SavedClipProperty =
        DependencyProperty.Register(nameof(SavedClip), typeof(ClipItem), typeof(ToastHost));

    /// <summary>
    /// How long a clip toast stays on screen. Editing continues for seconds
    /// after the save, so the window has to outlast the editor.
    /// </summary>
    internal static readonly TimeSpan ClipVisibleFor = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Longest a clip toast may get before its name truncates. The picture
    /// and its two buttons fit within this; without the cap the toast grows
    /// along with its fixed-width steps and pushes Edit off the clip.
    /// </summary>
    internal const double ClipMaxWidth = 560;

    private readonly DispatcherTimer _timer;
    private Button? _watchButton;
    private Button? _editButton;
    private Button? _uploadButton;
    private VideoThumbnail? _picture;
    private int _generation;

    /// <summary>
    /// Raised when the user asks to review the just-saved clip. The host does
    /// not know about history, so it hands back the clip rather than navigating
    /// itself.
    /// </summary>
    public event EventHandler<ClipItem>? WatchRequested;

    /// <summary>Raised when the user opens the just-saved clip for trim and annotation.</summary>
    public event EventHandler<ClipItem>? EditRequested;

    /// <summary>Raised when the user asks to upload the just-saved clip.</summary>
    public event EventHandler<ClipItem>? UploadRequested;

    static ToastHost()
    {
        // Overriding the metadata for the type keeps every instance out of keyboard focus and tab
        // order, so the toast never steals input from the window behind it.
        FocusableProperty.OverrideMetadata(typeof(ToastHost), new FrameworkPropertyMetadata(false));
        IsTabStopProperty.OverrideMetadata(typeof(ToastHost), new FrameworkPropertyMetadata(false));
    }

    public ToastHost()
    {
        Visibility = Visibility.Collapsed;
        IsHitTestVisible = true;
        // A polite live region lets screen readers announce the toast without interrupting the
        // user. The LiveRegionChanged event in Show triggers that announcement.
        AutomationProperties.SetLiveSetting(this, AutomationLiveSetting.Polite);

        _timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = VisibleFor,
        };
        _timer.Tick += (_, _) => Hide();

        // While the pointer is over the toast the countdown is paused. Leaving starts a fresh,
        // full interval instead of resuming the old one.
        MouseEnter += (_, _) => _timer.Stop();
        MouseLeave += (_, _) => Restart();
    }

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new ToastAutomationPeer(this);

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public string Detail
    {
        get => (string)GetValue(DetailProperty);
        set => SetValue(DetailProperty, value);
    }

    public ToastTone Tone
    {
        get => (ToastTone)GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    public ClipItem? SavedClip
    {
        get => (ClipItem?)GetValue(SavedClipProperty);
        set => SetValue(SavedClipProperty, value);
    }

    public override void OnApplyTemplate()
    {
        // The template can be applied more than once. Unhooking the old parts first stops their
        // handlers from lingering or firing twice.
        if (_watchButton != null) _watchButton.Click -= OnWatchClick;
        if (_editButton != null) _editButton.Click -= OnEditClick;
        if (_uploadButton != null) _uploadButton.Click -= OnUploadClick;

        base.OnApplyTemplate();

        _watchButton = GetTemplateChild("PART_Watch") as Button;
        _editButton = GetTemplateChild("PART_Edit") as Button;
        if (_watchButton != null) _watchButton.Click += OnWatchClick;
        if (_editButton != null) _editButton.Click += OnEditClick;
        _uploadButton = GetTemplateChild("PART_Upload") as Button;
        if (_uploadButton != null)
        {
            _uploadButton.Click += OnUploadClick;
            _uploadButton.Visibility = OffersUpload ? Visibility.Visible : Visibility.Collapsed;
        }

        _picture = GetTemplateChild("PART_Picture") as VideoThumbnail;
        // ShowClip may have run before the template existed, so the picture is filled in now.
        ShowPicture(SavedClip);
    }

    /// <summary>
    /// Shows the clip's poster and kicks off capture, or clears it. Called on
    /// template application too, because the picture is only created once the
    /// template has run and `ShowClip` can land before that.
    /// </summary>
    private void ShowPicture(ClipItem? clip)
    {
        if (_picture == null) return;
        _picture.Duration = clip?.Duration ?? TimeSpan.Zero;
        // Only video clips get a path. Other clips, and a null clip, clear the picture.
        _picture.VideoPath = clip is { IsVideo: true } ? clip.FilePath : null;
    }

    private void OnWatchClick(object? sender, RoutedEventArgs e)
    {
        // SavedClip is null after a collapse, so a late click does nothing.
        if (SavedClip is not { } clip) return;

        // Hiding before raising the event leaves the toast gone even if a handler opens another
        // window or throws.
        Hide();
        WatchRequested?.Invoke(this, clip);
    }

    private void OnEditClick(object? sender, RoutedEventArgs e)
    {
        if (SavedClip is not { } clip) return;

        Hide();
        EditRequested?.Invoke(this, clip);
    }

    internal static bool OffersUpload => true;

    private void OnUploadClick(object? sender, RoutedEventArgs e)
    {
        if (SavedClip is not { } clip) return;

        Hide();
        UploadRequested?.Invoke(this, clip);
    }

    /// <summary>
    /// Shows a save confirmation with the clip attached, so its buttons can hand
    /// the file back to whoever shelled them out.
    ///
    /// It lingers longer than a plain status toast. Annotation happens in a
    /// window that opens a moment after this one, and then takes time; at
    /// 2.5 seconds the Edit button it shows would be gone before `EditRequested`
    /// ever fired.
    /// </summary>
    public void ShowClip(string message, string detail, ClipItem clip)
    {
        // Show clears SavedClip, the picture and MaxWidth, so the clip state has to be set after
        // it and not before.
        Show(message, detail, ToastTone.Success);
        // The clip is set after Show because Show nulls it.
        SavedClip = clip;
        ShowPicture(clip);
        MaxWidth = ClipMaxWidth;

        // Never shorten a timeout that is already longer than this, though.
        if (_timer.Interval < ClipVisibleFor)
        {
            _timer.Interval = ClipVisibleFor;
        }

        Restart();
    }

    /// <summary>
    /// Shows the toast. Status toasts have no actions and vanish on their own;
    /// they are confirmation, not a notification center.
    /// </summary>
    public void Show(
        string message,
        string? detail = null,
        ToastTone tone = ToastTone.Success)
    {
        // Invalidates any fade-out still in flight, so its Completed handler does nothing.
        _generation++;
        SavedClip = null;
        ShowPicture(null);
        ClearValue(MaxWidthProperty);
        Message = message;
        Detail = detail ?? string.Empty;
        Tone = tone;
        _timer.Interval = VisibleTime(detail);
        // The accessible name joins message and detail so that one announcement carries both. With
        // a blank detail it is the message alone.
        AutomationProperties.SetName(this, string.IsNullOrWhiteSpace(detail) ? message : $"{message}. {detail}");

        // Removing any running fade first matters. An animated value overrides the local Opacity,
        // so without this a half-finished fade-out would keep the new toast dim.
        BeginAnimation(OpacityProperty, null);
        Opacity = 1;
        Visibility = Visibility.Visible;

        if (MotionPreference.IsEnabled)
        {
            BeginAnimation(
                OpacityProperty,
                new DoubleAnimation(0, 1, MotionPreference.Scaled(160))
                {
                    FillBehavior = FillBehavior.Stop,
                });
        }

        GetAutomationPeer()?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        Restart();
    }

    public void Hide()
    {
        // Stopping the timer keeps a pending tick from calling Hide again during the fade.
        _timer.Stop();
        // With motion reduced, or when already hidden, collapse at once. There is nothing to fade.
        if (!MotionPreference.IsEnabled || Visibility != Visibility.Visible)
        {
            Collapse();
            return;
        }

        // Bumping the generation marks this fade as the latest one. A Show or a later Hide bumps
        // it again, so when this animation completes late it finds a stale generation and leaves
        // the newer toast alone.
        var generation = ++_generation;
        var animation = new DoubleAnimation(1, 0, MotionPreference.Scaled(160));
        animation.Completed += (_, _) =>
        {
            // A fade that Show has overtaken must not collapse the toast or reset its opacity,
            // because the toast is visible again with new content.
            if (!IsCurrentFade(generation, _generation)) return;

            Collapse();
            BeginAnimation(OpacityProperty, null);
            Opacity = 1;
        };

        BeginAnimation(OpacityProperty, animation);
    }

    private void Collapse()
    {
        Visibility = Visibility.Collapsed;
        // Dropping the clip on collapse stops hidden buttons from handing back a stale file.
        SavedClip = null;
        ShowPicture(null);
    }

    internal static bool IsCurrentFade(int fadeGeneration, int currentGeneration) =>
        fadeGeneration == currentGeneration;

    internal static TimeSpan VisibleTime(string? detail)
    {
        var extraLength = Math.Max(0, (detail?.Length ?? 0) - 60);
        // 16 ms for each character past the first 60. For example, 120 characters gives 2.5 s + 60
        // × 16 ms = 3.46 s, and about 340 characters or more reaches the 7 s cap.
        var visibleFor = VisibleFor + TimeSpan.FromMilliseconds(extraLength * 16);
        return visibleFor < LongestVisibleFor ? visibleFor : LongestVisibleFor;
    }

    private void Restart()
    {
        _timer.Stop();
        // The timer only runs while the toast is visible, so a MouseLeave on a hidden toast cannot
        // schedule a Hide.
        if (Visibility == Visibility.Visible)
        {
            _timer.Start();
        }
    }

    private AutomationPeer? GetAutomationPeer() =>
        UIElementAutomationPeer.FromElement(this) ?? UIElementAutomationPeer.CreatePeerForElement(this);

    private sealed class ToastAutomationPeer : FrameworkElementAutomationPeer
    {
        public ToastAutomationPeer(ToastHost owner) : base(owner)
        {
        }

        protected override AutomationControlType GetAutomationControlTypeCore() =>
            AutomationControlType.Text;

        protected override string GetClassNameCore() => nameof(ToastHost);
    }
}
