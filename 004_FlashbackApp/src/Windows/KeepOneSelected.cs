/*
 * Attached property that keeps a Selector from being left with nothing selected. Setting IsEnabled
 * on a Selector subscribes to its SelectionChanged. Any change that empties the selection is
 * undone by reselecting the first removed item, if the list still holds it. Targets that are not
 * Selectors ignore the flag.
 */
#nullable enable

namespace Flashback.App.Windows;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

public static class KeepOneSelected
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled", typeof(bool), typeof(KeepOneSelected),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject element) =>
        (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject element, bool value) =>
        element.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is not Selector selector)
        {
            return;
        }

        // Detach first so re-enabling does not subscribe twice.
        selector.SelectionChanged -= OnSelectionChanged;

        if ((bool)args.NewValue)
        {
            selector.SelectionChanged += OnSelectionChanged;
        }
    }

    private static void OnSelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        // SelectionChanged bubbles, so events raised by nested selectors inside item templates
        // also reach this handler; only the selector's own event is acted on.
        if (sender is not Selector selector || !ReferenceEquals(args.OriginalSource, selector))
        {
            return;
        }

        // Empty selection is a state this flag exists to prevent; restore
        // the removed item while it is still in the list.
        if (selector.SelectedIndex >= 0 || args.RemovedItems.Count == 0)
        {
            return;
        }

        // When several items were removed, only the first is restored. The Contains check keeps an
        // item that was removed from the list itself from being selected again.
        var candidate = args.RemovedItems[0];
        if (selector.Items.Contains(candidate))
        {
            selector.SelectedItem = candidate;
        }
    }
}
