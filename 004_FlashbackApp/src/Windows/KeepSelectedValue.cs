/*
 * Attached property that keeps a Selector's selected value across changes to its item list. When
 * enabled, every change to Items queues Restore on the dispatcher at DataBind priority. Restore
 * reselects the item matching the SelectedValue that is still set, if the selection was lost. The
 * handler is stored in a private attached property, so that disabling or re-enabling detaches the
 * exact delegate that was attached.
 */
#nullable enable

namespace Flashback.App.Windows;

using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

public static class KeepSelectedValue
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled", typeof(bool), typeof(KeepSelectedValue),
            new PropertyMetadata(false, OnIsEnabledChanged));

    private static readonly DependencyProperty HandlerProperty =
        DependencyProperty.RegisterAttached(
            "Handler", typeof(NotifyCollectionChangedEventHandler), typeof(KeepSelectedValue));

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

        // Items implements INotifyCollectionChanged.
        INotifyCollectionChanged notifier = selector.Items;

        if (selector.GetValue(HandlerProperty) is NotifyCollectionChangedEventHandler previous)
        {
            notifier.CollectionChanged -= previous;
            selector.ClearValue(HandlerProperty);
        }

        if ((bool)args.NewValue)
        {
            // Deferred so that Restore runs after the collection change and the selection updates
            // it causes have settled; each change queues its own call.
            NotifyCollectionChangedEventHandler handler = (_, _) =>
                selector.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind,
                    new Action(() => Restore(selector)));
            selector.SetValue(HandlerProperty, handler);
            notifier.CollectionChanged += handler;
        }
    }

    internal static void Restore(Selector selector)
    {
        // Acts only when no item is selected yet SelectedValue still holds a non-null value.
        if (selector.SelectedIndex >= 0 || selector.SelectedValue is not { } wanted)
        {
            return;
        }

        var path = selector.SelectedValuePath;
        foreach (var element in (IEnumerable)selector.Items)
        {
            // With an empty SelectedValuePath, the item itself is compared. Otherwise the path is
            // read by reflection as one public property name, so a dotted path or a missing
            // property gives null and never matches.
            var value = string.IsNullOrEmpty(path)
                ? element
                : element?.GetType().GetProperty(path)?.GetValue(element);

            if (Equals(value, wanted))
            {
                // The first match wins; SetCurrentValue changes the selection without replacing a
                // binding or local value on SelectedItem.
                selector.SetCurrentValue(Selector.SelectedItemProperty, element);
                return;
            }
        }
    }
}
