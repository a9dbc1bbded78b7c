using Flashback.Core.Models;

namespace Flashback.App.ViewModels;

/// <summary>How the Library lays its captures out when the settings name no view yet.</summary>
internal static class LibraryViewModeDisplay
{
    /// <summary>The compact list for a person who asked for a compact Library, else the comfortable one.</summary>
    public static LibraryViewMode FromSettings(bool compact) => compact ? LibraryViewMode.Compact : LibraryViewMode.Comfortable;
}
