/*
 * Picks a list item template by each item's runtime type, handling cloud clip groups and rows, and
 * falls back to the default selector for any other item.
 */
using System.Windows;
using System.Windows.Controls;
using Flashback.App.ViewModels;

namespace Flashback.App.Windows;

/// <summary>
/// Headers use HeaderTemplate; cloud clip rows use RowTemplate.
/// </summary>
public sealed class ClipGroupItemTemplateSelector : DataTemplateSelector
{
    public DataTemplate? HeaderTemplate { get; set; }
    public DataTemplate? RowTemplate { get; set; }

    public override DataTemplate? SelectTemplate(object item, System.Windows.DependencyObject container)
    {
        return item switch
        {
            CloudClipGroup => HeaderTemplate,
            CloudClipRow => RowTemplate,
            _ => base.SelectTemplate(item, container)
        };
    }
}
