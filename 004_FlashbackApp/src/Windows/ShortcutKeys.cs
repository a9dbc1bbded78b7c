/*
 * Draws a shortcut as a horizontal row of bordered keycaps, with optional trailing words, and
 * rebuilds all of its children whenever any of its four dependency properties changes. Rebuild
 * gets the pieces from ShortcutDisplay.GetKeycaps and makes one Border per piece through
 * CreateCap. It then adds the trailing text, or a muted "Not set" label when there are neither
 * keycaps nor trailing text. Each rebuild also sets the automation name from
 * ShortcutDisplay.Describe, and colours are taken through resource references.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Flashback.App.Windows;

/// <summary>
/// Draws a shortcut as real keycaps - one separate little key per piece - instead
/// of as a single lump of text.
///
/// The pieces come from <see cref="ShortcutDisplay.GetKeycaps"/> rather than from
/// cutting the text up at the plus signs.
/// </summary>
public sealed class ShortcutKeys : StackPanel
{
    /// <summary>
    /// All four properties share OnAppearanceChanged, so setting any one of them discards and
    /// recreates every child, not just the piece that changed.
    /// </summary>
    public static readonly DependencyProperty ShortcutProperty =
        DependencyProperty.Register(
            nameof(Shortcut),
            typeof(string),
            typeof(ShortcutKeys),
            new FrameworkPropertyMetadata(null, OnAppearanceChanged));

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(
            nameof(Size),
            typeof(ShortcutKeysSize),
            typeof(ShortcutKeys),
            new FrameworkPropertyMetadata(ShortcutKeysSize.Regular, OnAppearanceChanged));

    public static readonly DependencyProperty IsAccentProperty =
        DependencyProperty.Register(
            nameof(IsAccent),
            typeof(bool),
            typeof(ShortcutKeys),
            new FrameworkPropertyMetadata(false, OnAppearanceChanged));

    public static readonly DependencyProperty TrailingTextProperty =
        DependencyProperty.Register(
            nameof(TrailingText),
            typeof(string),
            typeof(ShortcutKeys),
            new FrameworkPropertyMetadata(null, OnAppearanceChanged));

    public ShortcutKeys()
    {
        Orientation = System.Windows.Controls.Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;

        // Property callbacks fire only when a value changes, so without this call a panel left at
        // its defaults would never build any children.
        Rebuild();
    }

    /// <summary>
    /// The shortcut to draw.
    /// </summary>
    public string Shortcut
    {
        get => (string?)GetValue(ShortcutProperty);
        set => SetValue(ShortcutProperty, value);
    }

    /// <summary>
    /// What size the keycaps are drawn at. Defaults to <see cref="ShortcutKeysSize.Regular"/>.
    /// </summary>
    public ShortcutKeysSize Size
    {
        get => (ShortcutKeysSize)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    /// <summary>
    /// Draws the keycaps picked out in the accent colour rather than the plain one.
    /// </summary>
    public bool IsAccent
    {
        get => (bool)GetValue(IsAccentProperty);
        set => SetValue(IsAccentProperty, value);
    }

    /// <summary>
    /// Words drawn after the keycaps, in the same row. When there are no keycaps,
    /// this is all that is drawn.
    /// </summary>
    public string? TrailingText
    {
        get => (string?)GetValue(TrailingTextProperty);
        set => SetValue(TrailingTextProperty, value);
    }

    private static void OnAppearanceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        ((ShortcutKeys)sender).Rebuild();
    }

    private void Rebuild()
    {
        // Clearing first stops repeated rebuilds from leaving the old keycaps beside the new ones.
        Children.Clear();

        var small = Size == ShortcutKeysSize.Small;
        var keycaps = ShortcutDisplay.GetKeycaps(Shortcut);

        // Set on every rebuild so the accessible name keeps following the current Shortcut.
        AutomationProperties.SetName(this, ShortcutDisplay.Describe(Shortcut));

        // "Not set" appears only when both are empty. Trailing text alone is drawn by itself, with
        // no keycaps and no left gap.
        if (keycaps.Count == 0 && string.IsNullOrEmpty(TrailingText))
        {
            var notSet = new TextBlock
            {
                Text = "Not set",
                FontSize = small ? 10 : 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            notSet.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            Children.Add(notSet);
            return;
        }

        for (var i = 0; i < keycaps.Count; i++)
        {
            // Every keycap after the first gets a left margin, and the first gets none. With three
            // pieces at Regular size, the margins are 0, 4 and 4. At Small size they are 0, 3 and
            // 3.
            Children.Add(CreateCap(keycaps[i], small, spaced: i > 0));
        }

        if (!string.IsNullOrEmpty(TrailingText))
        {
            // The 6-unit gap is added only when keycaps come before the text, so text drawn on its
            // own starts flush with the panel.
            var trailing = new TextBlock
            {
                Text = TrailingText,
                FontSize = small ? 10 : 11,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(keycaps.Count > 0 ? 6 : 0, 0, 0, 0)
            };
            // Accent mode uses the same bright brush as the keycap labels, so the words match the
            // keys.
            trailing.SetResourceReference(TextBlock.ForegroundProperty,
                IsAccent ? "AccentBrightBrush" : "TextSoftBrush");
            Children.Add(trailing);
        }
    }

    private Border CreateCap(string label, bool small, bool spaced)
    {
        var text = new TextBlock
        {
            Text = label,
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontSize = small ? 10 : 11,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        text.SetResourceReference(TextBlock.ForegroundProperty,
            IsAccent ? "AccentBrightBrush" : "TextBrush");

        // The 2-unit bottom border against 1 on the other sides gives each cap a raised edge. The
        // minimum sizes keep a single-character cap from shrinking to the width of its glyph.
        var cap = new Border
        {
            Child = text,
            CornerRadius = new CornerRadius(small ? 4 : 5),
            BorderThickness = new Thickness(1, 1, 1, 2),
            Padding = small ? new Thickness(6, 1, 6, 1) : new Thickness(8, 2, 8, 2),
            MinWidth = small ? 20 : 24,
            MinHeight = small ? 19 : 23,
            Margin = new Thickness(spaced ? (small ? 3 : 4) : 0, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true
        };
        // Resource references are resolved from the surrounding resources, so a later change to
        // these brushes restyles caps that already exist without a rebuild.
        cap.SetResourceReference(Border.BackgroundProperty, IsAccent ? "AccentWashBrush" : "PanelRaisedBrush");
        cap.SetResourceReference(Border.BorderBrushProperty, IsAccent ? "AccentBorderBrush" : "HairlineBrush");

        return cap;
    }
}
