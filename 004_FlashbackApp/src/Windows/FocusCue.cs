using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Flashback.App.Windows;

/// <summary>
/// Shows a focus cue only when keyboard focus was moved from the keyboard, so a click never leaves a ring behind. The focused element is marked IsVisible, and it and every ancestor are marked IsWithin.
/// </summary>
public static class FocusCue
{
    //  Two flags rather than one, because a container and a control inside it are ringed by different predicates but ringed together       

    private static readonly DependencyPropertyKey IsVisiblePropertyKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "IsVisible",
            typeof(bool),
            typeof(FocusCue),
            new FrameworkPropertyMetadata(
                false));

    /// <summary>
    /// Read-only attached property: only this class holds the key, so styles and triggers can read
    /// IsVisible but never set it.
    /// </summary>
    public static readonly DependencyProperty IsVisibleProperty = IsVisiblePropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey IsWithinPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "IsWithin",
            typeof(bool),
            typeof(FocusCue),
            new FrameworkPropertyMetadata(
                false,
                OnIsWithinChanged));

    /// <summary>
    /// True on the focused element and on every ancestor found by Parent, so a container can ring
    /// itself when anything inside it has keyboard focus.
    /// </summary>
    public static readonly DependencyProperty IsWithinProperty = IsWithinPropertyKey.DependencyProperty;
    
    /// <summary>
    /// Every element currently marked IsWithin, so the previous path can be cleared before a new one is marked. Bounded by the depth of the tree and cleared in bulk, so it can't grow past that
    /// </summary>
    private static readonly List<WeakReference<DependencyObject>> Within = [];

    /// <summary>
    /// Raised whenever an element's IsWithin value changes
    /// </summary>
    internal static event Action<UIElement, bool>? WithinChanged;

    /// <summary>
    /// Class handlers rather than instance handlers, so every element is covered without opting in
    /// </summary>
    static FocusCue()
    {
        // handledEventsToo, because a control that marks the focus event handled would otherwise
        // never update its cue.
        EventManager.RegisterClassHandler(
            typeof(UIElement),
            Keyboard.GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(OnGotKeyboardFocus),
            handledEventsToo: true);
        
        EventManager.RegisterClassHandler(
            typeof(UIElement),
            Keyboard.LostKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(OnLostKeyboardFocus),
            handledEventsToo: true);
        
        // Preview rather than bubbling MouseDown, so the cue is hidden before a control handles
        // the press and stops it.
        EventManager.RegisterClassHandler(
            typeof(UIElement),
            Mouse.PreviewMouseDownEvent,
            new MouseButtonEventHandler(OnPreviewMouseDown),
            handledEventsToo: true);
    }

    /// <summary>
    /// Calling this runs the static constructor, which registers the class handlers
    /// </summary>
    public static void EnsureRegistered()
    {
    }

    public static bool GetIsVisible(DependencyObject element) =>
        (bool)element.GetValue(IsVisibleProperty);

    public static bool GetIsWithin(DependencyObject element) =>
        (bool)element.GetValue(IsWithinProperty);

    /// <summary>
    /// Forwards every change of IsWithin on an element to <see cref="WithinChanged"/>.
    /// </summary>
    private static void OnIsWithinChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is UIElement surface)
        {
            WithinChanged?.Invoke(
                surface,
                (bool)args.NewValue);
        }
    }

    private static void SetShown(UIElement element, bool shown)
    {
        // The previous path is always cleared first, even when the cue is being hidden, so at most
        // one focus path is marked at a time.
        ClearWithin();
        
        //  Cleared rather than set to false, so the default applies again           

        if (!shown)
        {
            element.ClearValue(IsVisiblePropertyKey);
            return;
        }

        // IsVisible is set only on the focused element itself; ancestors get IsWithin alone.
        element.SetValue(IsVisiblePropertyKey, true);

        
        //  The element itself and every ancestor        

        for (DependencyObject? ancestor = element;
             ancestor != null;
             ancestor = Parent(ancestor))
        {
            // Setting IsWithin raises OnIsWithinChanged, so WithinChanged fires once per ancestor
            // that changes, innermost first.
            ancestor.SetValue(IsWithinPropertyKey, true);

            // Weak references, so a marked element removed from the tree before the next clear can
            // still be collected.
            Within.Add(new WeakReference<DependencyObject>(ancestor));
        }
    }

    private static void ClearWithin()
    {
        foreach (WeakReference<DependencyObject> entry in Within)
        {
            if (entry.TryGetTarget(out DependencyObject? element))
            {
                // A target that was already collected is skipped; its value went with it.
                element.ClearValue(IsWithinPropertyKey);
            }
        }

        Within.Clear();
    }

    /// <summary>
    /// The visual tree where there is one, so that anything that happens to be laid out between a control and its border (a ScrollViewer, a ContentPresenter) is still visual and still counted
    /// </summary>
    private static DependencyObject? Parent(DependencyObject element)
    {
        // Visual3D counts too, so focus inside a 3D viewport still walks up to the window.
        bool hasVisualTreeParent =
            element is Visual or Visual3D;

        // An element outside the visual tree, or a visual at a root with no visual parent, falls
        // back to the logical parent.
        return !hasVisualTreeParent
            ? LogicalTreeHelper.GetParent(element)
            : VisualTreeHelper.GetParent(element)
              ?? LogicalTreeHelper.GetParent(element);
    }

    /// <summary>
    /// Only focus moved by the keyboard shows the cue
    /// </summary>
    internal static bool ComesFromKeyboard(InputDevice device) =>
        device is KeyboardDevice;

    /// <summary>
    /// Reacts only on the element that actually received focus, so no control needs a base class or an opt-in.
    /// </summary>
    private static void OnGotKeyboardFocus(
        object sender,
        KeyboardFocusChangedEventArgs args)
    {
        // Focus events route through every ancestor; only the element that actually received focus
        // acts, or the path would be marked once per ancestor.
        if (sender is not UIElement surface || 
            surface != args.NewFocus)
        {
            return;
        }

        // A focus change caused by the mouse still passes through SetShown, which clears any cue
        // left from earlier keyboard focus.
        SetShown(
            surface,
            ComesFromKeyboard(InputManager.Current.MostRecentInputDevice));
    }

    private static void OnLostKeyboardFocus(
        object sender,
        KeyboardFocusChangedEventArgs args)
    {
        // Compared with OldFocus so that an ancestor the event bubbles through does not clear the
        // path that was just marked.
        if (sender is UIElement surface && 
            surface == args.OldFocus)
        {
            SetShown(surface, false);
        }
    }

    /// <summary>
    /// A mouse press on the focused element hides the cue.
    /// </summary>
    private static void OnPreviewMouseDown(
        object sender,
        MouseButtonEventArgs args)
    {
        // Only the element that holds keyboard focus acts, so a press anywhere else leaves the cue
        // alone.
        if (sender is UIElement { IsKeyboardFocused: true } surface)
        {
            SetShown(surface, false);
        }
    }
}
