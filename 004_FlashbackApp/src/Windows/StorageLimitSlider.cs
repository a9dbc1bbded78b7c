using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;

namespace Flashback.App.Windows;

/// <summary>
/// A storage-limit slider that speaks the text Flashback gives it in <see cref="ValueText"/>
/// - "19.4 GB", for example - rather than the raw position of the slider.
/// </summary>
public sealed class StorageLimitSlider : Slider
{
    /// <summary>
    /// What this slider's automation peer says for <see cref="IValueProvider.Value"/> instead
    /// of the position the track marks. Empty by default.
    /// </summary>
    public static readonly DependencyProperty ValueTextProperty = DependencyProperty.Register(
        nameof(ValueText), typeof(string), typeof(StorageLimitSlider),
        new PropertyMetadata(string.Empty, OnValueTextChanged));

    public StorageLimitSlider()
    {
        // Takes the ordinary Slider style, which a derived type would not pick up on its own.
        SetResourceReference(StyleProperty, typeof(Slider));
    }

    /// <summary>
    /// The text a screen reader speaks for this slider, instead of what
    /// <see cref="System.Windows.Controls.Primitives.RangeBase.Value"/> alone would have it speak.
    /// </summary>
    public string ValueText
    {
        get => (string)GetValue(ValueTextProperty);
        set => SetValue(ValueTextProperty, value);
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new StorageLimitSliderAutomationPeer(this);
    }

    /// <summary>
    /// Passes a change to <see cref="ValueText"/> on as a change of
    /// <see cref="IValueProvider.Value"/>, so a screen reader hears the new text.
    /// </summary>
    private static void OnValueTextChanged(DependencyObject owner, DependencyPropertyChangedEventArgs e)
    {
        // Skips finding the peer when no client listens, which keeps ordinary text changes cheap.
        if (!AutomationPeer.ListenerExists(AutomationEvents.PropertyChanged))
        {
            return;
        }

        // FromElement returns only a peer already created, so before any client has asked for one
        // no event is raised.
        if (UIElementAutomationPeer.FromElement((StorageLimitSlider)owner) is StorageLimitSliderAutomationPeer peer)
        {
            peer.RaisePropertyChangedEvent(
                ValuePatternIdentifiers.ValueProperty,
                e.OldValue as string ?? string.Empty,
                e.NewValue as string ?? string.Empty);
        }
    }

    /// <summary>
    /// Answers <see cref="PatternInterface.Value"/> itself, with the owner's
    /// <see cref="ValueText"/> as the value.
    /// </summary>
    private sealed class StorageLimitSliderAutomationPeer(StorageLimitSlider owner) : SliderAutomationPeer(owner), IValueProvider
    {
        public override object? GetPattern(PatternInterface patternInterface)
        {
            if (patternInterface != PatternInterface.Value)
            {
                return base.GetPattern(patternInterface);
            }

            // The peer itself answers Value, replacing the range-value answer the base peer would
            // give, so clients read ValueText.
            return this;
        }

        /// <summary>
        /// Read-only, so clients change the limit through the range pattern or the slider, never
        /// through text.
        /// </summary>
        bool IValueProvider.IsReadOnly => true;

        string IValueProvider.Value => ((StorageLimitSlider)Owner).ValueText;

        /// <summary>
        /// Matches IsReadOnly: a text value like "19.4 GB" cannot be turned back into a position
        /// here.
        /// </summary>
        void IValueProvider.SetValue(string value) =>
            throw new InvalidOperationException("The storage limit is set by moving the slider.");
    }
}
