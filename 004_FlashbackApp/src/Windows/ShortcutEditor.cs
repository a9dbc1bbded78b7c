/*
 * Records a keyboard shortcut in a WPF control. Clicking the capture box, or calling
 * StartRecording, starts recording and moves keyboard focus to that box. While recording, key
 * events are unwrapped by ResolveKey. A pressed or released modifier only updates the live
 * preview. Any other key goes to Consider, which has ShortcutCapture.Evaluate commit it, refuse it
 * with a message, or cancel. Most property changes and every recording transition call
 * UpdateState, which rebuilds the visuals, the message and the automation text from IsRecording,
 * the live keys and the stored problem message.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Flashback.App.Windows
{
    public partial class ShortcutEditor : UserControl
    {
        /// <summary>
        /// Binds two-way by default, so a shortcut written by Consider or by Reset flows back to
        /// the bound source.
        /// </summary>
        public static readonly DependencyProperty ShortcutProperty =
            DependencyProperty.Register(
                nameof(Shortcut),
                typeof(string),
                typeof(ShortcutEditor),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnStateChanged));

        /// <summary>
        /// Used only when not recording, as an input to ShortcutCapture.DescribeIdle.
        /// </summary>
        public static readonly DependencyProperty ActiveShortcutProperty =
            DependencyProperty.Register(
                nameof(ActiveShortcut),
                typeof(string),
                typeof(ShortcutEditor),
                new FrameworkPropertyMetadata(
                    null,
                    OnStateChanged));

        /// <summary>
        /// Like ActiveShortcut, this is read only by DescribeIdle to build the idle message.
        /// </summary>
        public static readonly DependencyProperty IsActiveShortcutRefusedProperty =
            DependencyProperty.Register(
                nameof(IsActiveShortcutRefused),
                typeof(bool),
                typeof(ShortcutEditor),
                new FrameworkPropertyMetadata(
                    false,
                    OnStateChanged));

        /// <summary>
        /// When this is null, empty or whitespace, UpdateState disables Reset and OnResetClick
        /// leaves Shortcut unchanged.
        /// </summary>
        public static readonly DependencyProperty DefaultShortcutProperty =
            DependencyProperty.Register(
                nameof(DefaultShortcut),
                typeof(string),
                typeof(ShortcutEditor),
                new FrameworkPropertyMetadata(
                    null,
                    OnStateChanged));

        /// <summary>
        /// Has no change callback, so a new value is not shown at once; it is read only when
        /// Consider evaluates a key.
        /// </summary>
        public static readonly DependencyProperty ConflictShortcutProperty =
            DependencyProperty.Register(
                nameof(ConflictShortcut),
                typeof(string),
                typeof(ShortcutEditor),
                new FrameworkPropertyMetadata());

        /// <summary>
        /// Passed to Evaluate together with ConflictShortcut, and likewise has no change callback.
        /// </summary>
        public static readonly DependencyProperty ConflictNameProperty =
            DependencyProperty.Register(
                nameof(ConflictName),
                typeof(string),
                typeof(ShortcutEditor),
                new FrameworkPropertyMetadata("other"));

        /// <summary>
        /// Prefixes the capture box's automation name and appears lowercased in the Reset button's
        /// automation name.
        /// </summary>
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register(
                nameof(Label),
                typeof(string),
                typeof(ShortcutEditor),
                new FrameworkPropertyMetadata("Shortcut", OnStateChanged));

        /// <summary>
        /// Passed to DescribeIdle as the idle message text.
        /// </summary>
        public static readonly DependencyProperty IdleHintProperty =
            DependencyProperty.Register(
                nameof(IdleHint),
                typeof(string),
                typeof(ShortcutEditor),
                new FrameworkPropertyMetadata("Click to change.", OnStateChanged));

        /// <summary>
        /// Characters placed in MessageGlyph by ShowMessage for the Pending, Warning and Problem
        /// tones.
        /// </summary>
        private static readonly string InfoGlyph = char.ConvertFromUtf32(0xE946);
        private static readonly string WarningGlyph = char.ConvertFromUtf32(0xE7BA);
        private static readonly string ErrorGlyph = char.ConvertFromUtf32(0xE783);

        /// <summary>
        /// Shown after the live keys as their trailing text whenever no problem message is set.
        /// </summary>
        private const string HeldSuffix = "…";

        /// <summary>
        /// Not null exactly while the recording-dot animation runs; UpdatePulse creates it and
        /// clears it.
        /// </summary>
        private Storyboard? _pulse;
        /// <summary>
        /// Set only by a refused evaluation in Consider. StartRecording, StopRecording and every
        /// modifier change clear it, so an error lasts until the next key activity.
        /// </summary>
        private string? _problemMessage;
        /// <summary>
        /// Read only together with a non-null _problemMessage; once the message is cleared, the old
        /// value left here is ignored.
        /// </summary>
        private ShortcutMessageTone _problemTone;

        public ShortcutEditor()
        {
            InitializeComponent();
            // Property callbacks that ran before InitializeComponent returned early, so the first
            // full render happens here.
            UpdateState();
        }

        public event EventHandler? RecordingStarted;

        public event EventHandler? RecordingEnded;

        public string? Shortcut
        {
            get => (string?)GetValue(ShortcutProperty);
            set => SetValue(ShortcutProperty, value);
        }

        public string? ActiveShortcut
        {
            get => (string?)GetValue(ActiveShortcutProperty);
            set => SetValue(ActiveShortcutProperty, value);
        }

        public bool IsActiveShortcutRefused
        {
            get => (bool)GetValue(IsActiveShortcutRefusedProperty);
            set => SetValue(IsActiveShortcutRefusedProperty, value);
        }

        public string? DefaultShortcut
        {
            get => (string?)GetValue(DefaultShortcutProperty);
            set => SetValue(DefaultShortcutProperty, value);
        }

        public string? ConflictShortcut
        {
            get => (string?)GetValue(ConflictShortcutProperty);
            set => SetValue(ConflictShortcutProperty, value);
        }

        public string ConflictName
        {
            get => (string)GetValue(ConflictNameProperty);
            set => SetValue(ConflictNameProperty, value);
        }

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public string IdleHint
        {
            get => (string)GetValue(IdleHintProperty);
            set => SetValue(IdleHintProperty, value);
        }

        // Probes whether a keyboard combination can be used.
        public Func<string, bool>? IsShortcutAvailable { get; set; }

        public bool IsRecording { get; private set; }

        internal string Message => MessageText.Text;

        internal ShortcutMessageTone MessageTone { get; private set; }

        public void StartRecording()
        {
            // Ignored when already recording, so RecordingStarted fires once per session; a
            // disabled control never starts.
            if (IsRecording || !IsEnabled)
            {
                return;
            }

            IsRecording = true;
            _problemMessage = null;
            LiveKeys.Shortcut = null;
            UpdateState();
            CaptureBox.Focus();
            // Keyboard focus must be on CaptureBox for its preview key handlers to receive keys;
            // losing it later ends recording.
            Keyboard.Focus(CaptureBox);
            RecordingStarted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Ends recording without writing Shortcut.
        /// </summary>
        public void CancelRecording() => StopRecording();

        private static void OnStateChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((ShortcutEditor)sender).UpdateState();
        }

        private void OnCaptureBoxClick(object sender, RoutedEventArgs e)
        {
            // A second click abandons the recording instead of committing it.
            if (IsRecording)
            {
                StopRecording();
            }
            else
            {
                StartRecording();
            }
        }

        private void OnCaptureBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!IsRecording)
            {
                return;
            }

            // Every key is marked handled while recording, repeats included, so nothing else
            // reacts to keys meant for the shortcut.
            e.Handled = true;
            // A held key repeats; only its first press is evaluated.
            if (e.IsRepeat)
            {
                return;
            }

            var key = ResolveKey(e.Key, e.SystemKey, e.ImeProcessedKey, e.DeadCharProcessedKey);
            if (GlobalHotkeyService.IsModifierKey(key))
            {
                // Holding only a modifier is a stage, not a combination, so keep showing how far the user has got.
                ShowHeldModifiers(Keyboard.Modifiers | ShortcutCapture.ModifierOf(key));
            }
            else
            {
                // Evaluates a non-modifier key with whatever modifiers are held, for example
                // Ctrl+Shift held plus K.
                Consider(key, Keyboard.Modifiers);
            }
        }

        /// <summary>Unwraps the key a key event reports through a WPF wrapper key.</summary>
        /// <remarks>
        /// With Alt held, WPF reports the key as System; input method editors report theirs through ImeProcessed
        /// and dead keys through DeadCharProcessed.
        /// </remarks>
        internal static Key ResolveKey(Key key, Key systemKey, Key imeProcessedKey, Key deadCharProcessedKey)
        {
            // Example: Alt+F arrives as Key.System with SystemKey F and resolves to F.
            // ImeProcessed with a None inner key falls through and is returned as is.
            return key switch
            {
                Key.System => systemKey,
                Key.ImeProcessed when imeProcessedKey != Key.None => imeProcessedKey,
                Key.DeadCharProcessed when deadCharProcessedKey != Key.None => deadCharProcessedKey,
                _ => key
            };
        }

        private void OnCaptureBoxPreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (!IsRecording)
            {
                return;
            }

            e.Handled = true;
            var key = ResolveKey(e.Key, e.SystemKey, e.ImeProcessedKey, e.DeadCharProcessedKey);
            // Print Screen is also evaluated on release. If its key-down was already accepted,
            // recording has stopped and this handler returns early.
            if (key == Key.PrintScreen)
            {
                Consider(key, Keyboard.Modifiers);
            }
            else if (GlobalHotkeyService.IsModifierKey(key))
            {
                // Removes the released modifier from the preview. With Ctrl and Shift held,
                // releasing Shift leaves Ctrl shown; releasing all of them yields None, which
                // clears the live keys.
                ShowHeldModifiers(Keyboard.Modifiers & ~ShortcutCapture.ModifierOf(key));
            }
        }

        private void OnCaptureBoxLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Losing focus abandons the recording without committing it.
            if (IsRecording)
            {
                StopRecording();
            }
        }

        private void OnResetClick(object sender, RoutedEventArgs e)
        {
            // Recording is abandoned rather than committed: the user may have gone there deliberately
            // to cancel a shortcut they do not want.
            StopRecording();
            // With no usable default, recording still stops and Shortcut stays as it was.
            if (!string.IsNullOrWhiteSpace(DefaultShortcut))
            {
                Shortcut = DefaultShortcut;
            }
        }

        internal void Consider(Key key, ModifierKeys modifiers)
        {
            var result = ShortcutCapture.Evaluate(
                key,
                modifiers,
                ConflictShortcut,
                ConflictName,
                IsShortcutAvailable);

            // Whether a key cancels is decided by ShortcutCapture; the help text tells users that
            // Escape does.
            if (result.Outcome == HotkeyCaptureOutcome.Canceled)
            {
                StopRecording();
                return;
            }

            // A refused combination keeps recording going. Its message and tone are stored, and
            // the live keys show the refused combination when Evaluate returns one.
            if (!result.Accepted)
            {
                _problemMessage = result.Message;
                _problemTone = result.Tone;
                LiveKeys.Shortcut = result.Shortcut.Length > 0 ? result.Shortcut : null;
                UpdateState();
                return;
            }

            // Set before stopping, so RecordingEnded handlers already see the new shortcut.
            Shortcut = result.Shortcut;
            StopRecording();
        }

        internal void ShowHeldModifiers(ModifierKeys modifiers)
        {
            _problemMessage = null;
            // Shows held modifiers as text from DescribeHeldModifiers; a newly held modifier also
            // replaces any earlier error.
            LiveKeys.Shortcut = modifiers == ModifierKeys.None ? null : ShortcutCapture.DescribeHeldModifiers(modifiers);
            UpdateState();
        }

        private void StopRecording()
        {
            // Safe to call repeatedly; RecordingEnded fires only on an actual change from
            // recording to idle.
            if (!IsRecording)
            {
                return;
            }

            IsRecording = false;
            _problemMessage = null;
            LiveKeys.Shortcut = null;
            UpdateState();
            RecordingEnded?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateState()
        {
            if (CaptureBox is null)
            {
                // The dependency properties are applied before the content has loaded.
                return;
            }

            // Recording shows the prompt, the live keys or the recording text, and the cancel
            // hint. Idle shows the current keys and the edit glyph.
            CurrentKeys.Shortcut = Shortcut;
            var hasLiveKeys = !string.IsNullOrEmpty(LiveKeys.Shortcut);
            CurrentKeys.Visibility = IsRecording ? Visibility.Collapsed : Visibility.Visible;
            RecordingPrompt.Visibility = IsRecording ? Visibility.Visible : Visibility.Collapsed;
            RecordingText.Visibility = hasLiveKeys ? Visibility.Collapsed : Visibility.Visible;
            LiveKeysHost.Visibility = hasLiveKeys ? Visibility.Visible : Visibility.Collapsed;
            LiveKeys.TrailingText = _problemMessage is null ? HeldSuffix : null;
            EditGlyph.Visibility = IsRecording ? Visibility.Collapsed : Visibility.Visible;
            CancelHint.Visibility = IsRecording ? Visibility.Visible : Visibility.Collapsed;
            // "Problem" only while recording with a stored message of Problem tone, "Recording"
            // for any other recording state, and null when idle.
            CaptureBox.Tag = IsRecording
                ? _problemTone == ShortcutMessageTone.Problem && _problemMessage != null
                    ? "Problem"
                    : "Recording"
                : null;

            UpdatePulse();

            // Counts as default when no default is set, so Reset is disabled whenever it would do
            // nothing.
            var isDefault = string.IsNullOrWhiteSpace(DefaultShortcut)
                || ShortcutCapture.IsSameShortcut(Shortcut, DefaultShortcut);
            ResetButton.IsEnabled = !isDefault;
            var defaultText = ShortcutDisplay.Format(DefaultShortcut);
            ResetButton.ToolTip = isDefault ? defaultText + " is the default" : $"Reset to {defaultText}";
            AutomationProperties.SetName(
                ResetButton,
                $"Reset {Label.ToLowerInvariant()} to {ShortcutDisplay.Describe(DefaultShortcut)}");

            // Recording with no problem shows fixed instructions as a Hint, recording after a
            // refusal shows the stored message, and idle defers to DescribeIdle.
            var (message, tone) = IsRecording
                ? _problemMessage is null
                    ? ("Hold Ctrl, Alt, Shift or Win and press a key. F1 to F24, number pad keys, Page Up and Page Down also work on their own.", ShortcutMessageTone.Hint)
                    : (_problemMessage, _problemTone)
                : ShortcutCapture.DescribeIdle(Shortcut, ActiveShortcut, IdleHint, IsActiveShortcutRefused);
            ShowMessage(message, tone);
            AutomationProperties.SetName(
                CaptureBox,
                IsRecording ? $"{Label}: listening for a new shortcut" : $"{Label}: {ShortcutDisplay.Describe(Shortcut)}");
            AutomationProperties.SetHelpText(
                CaptureBox,
                IsRecording ? "Press the new key or combination. Escape cancels." : "Press Enter or click, then press the new key or combination.");
            // Repeats the visible message as the capture box's item status for assistive
            // technology.
            AutomationProperties.SetItemStatus(CaptureBox, message);
        }

        private void ShowMessage(string message, ShortcutMessageTone tone)
        {
            MessageText.Text = message;
            MessageTone = tone;

            // Hint and any other tone get no glyph and a muted brush.
            var (glyph, resourceKey) = tone switch
            {
                ShortcutMessageTone.Pending => (InfoGlyph, "AccentBrightBrush"),
                ShortcutMessageTone.Warning => (WarningGlyph, "AmberBrush"),
                ShortcutMessageTone.Problem => (ErrorGlyph, "DangerBrush"),
                _ => (string.Empty, "TextMutedBrush")
            };

            MessageGlyph.Text = glyph;
            MessageGlyph.Visibility = glyph.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            // A resource reference follows later changes to the named brush, unlike a brush
            // assigned once.
            MessageGlyph.SetResourceReference(TextBlock.ForegroundProperty, resourceKey);
            MessageText.SetResourceReference(TextBlock.ForegroundProperty, tone == ShortcutMessageTone.Hint ? "TextMutedBrush" : "TextSoftBrush");
        }

        private void UpdatePulse()
        {
            // UpdatePulse runs on every UpdateState, so this check builds the animation only once
            // per recording session.
            if (IsRecording && _pulse is null)
            {
                // Fades from 1.0 to 0.25 over 650 ms and back, so one cycle lasts 1.3 s and
                // repeats until stopped.
                var animation = new DoubleAnimation(1.0, 0.25, TimeSpan.FromMilliseconds(650))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever
                };
                Storyboard.SetTarget(animation, RecordingDot);
                Storyboard.SetTargetProperty(animation, new PropertyPath(OpacityProperty));

                _pulse = new Storyboard();
                _pulse.Children.Add(animation);
                // Begun as controllable with this control as owner, so Stop(this) can end it
                // later.
                _pulse.Begin(this, isControllable: true);
            }
            else if (!IsRecording && _pulse != null)
            {
                _pulse.Stop(this);
                // Clearing it lets the next recording build a fresh storyboard.
                _pulse = null;
            }
        }
    }
}
