using System.Windows;
using Flashback.App.ViewModels;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.Windows;

/// <summary>
/// Asks who may see a cloud clip, a selection of clips or a whole game's clips, and whether the
/// current link should be turned off for a new one.
/// </summary>
public partial class AudienceDialog : Window
{
    private readonly IReadOnlyList<CloudAudienceOption> _options;

    private AudienceDialog(Window? owner, IReadOnlyList<CloudAudienceOption> options, string heading, bool hasShareLink)
    {
        InitializeComponent();
        Owner = owner;
        _options = options;
        HeadingText.Text = heading;
        OptionList.ItemsSource = options;
        NewLinkBox.Visibility = hasShareLink ? Visibility.Visible : Visibility.Collapsed;
        SaveButton.IsEnabled = options.Any(option => option.IsSelected);
    }

    /// <summary>
    /// Opens the choice over <paramref name="owner"/> and returns what was picked, or null when it
    /// was cancelled. Audiences the account or the selection can't take are shown but disabled
    /// with their reason.
    /// </summary>
    public static AudienceChoice? Show(
        Window? owner,
        CloudPolicy? policy,
        CloudAccount? account,
        bool isVideo,
        bool isScreenshot,
        CloudClipAudience? currentAudience,
        string clipTitle,
        bool hasShareLink)
    {
        var options = CloudAudienceRules.Evaluate(policy, account, isVideo, isScreenshot);
        if (currentAudience is { } current
            && options.FirstOrDefault(option => option.Audience == current) is { IsAvailable: true } selected)
        {
            selected.IsSelected = true;
        }

        var dialog = new AudienceDialog(owner, options, $"Who can see “{clipTitle}”?", hasShareLink);
        if (dialog.ShowDialog() != true
            || options.FirstOrDefault(option => option.IsSelected) is not { } chosen)
        {
            return null;
        }

        return new AudienceChoice(chosen.Audience, hasShareLink && dialog.NewLinkBox.IsChecked == true);
    }

    private void OnOptionChecked(object sender, RoutedEventArgs e) =>
        SaveButton.IsEnabled = _options.Any(option => option.IsSelected);

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (_options.Any(option => option.IsSelected))
        {
            DialogResult = true;
        }
    }
}
