using System.Collections.Specialized;
using Flashback.App.Cloud;
using Flashback.App.ViewModels;
using Flashback.App.Windows;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App;

/// <summary>
/// Automatic and voice uploads: a capture saved while playing one of the chosen games, or the
/// replay a spoken "upload that" saved, goes to the Cloud upload queue, which waits for the game
/// to end when the timing says so. They run with the services, whether or not the window is open.
/// </summary>
public partial class App
{
    /// <summary>How recent a new library entry must be to count as just saved rather than found on disk.</summary>
    private static readonly TimeSpan JustSavedWindow = TimeSpan.FromMinutes(10);

    /// <summary>Starts the queue on the library, once, as the services are created.</summary>
    private void StartCloudUploads()
    {
        _viewModel.VoiceUploadRequested += QueueVoiceUpload;
        if (!_cloud.IsFeatureAvailable)
        {
            return;
        }

        // The limit is in megabits a second; the throttle counts bytes.
        _cloud.StartUploadQueue(
            new LibraryCloudUploadClipStore(_clipLibrary),
            () => _viewModel.AutoUploadTiming == CloudAutoUploadTiming.AfterPlaying && _viewModel.CanConfigureActiveGameProfile,
            new CloudUploadThrottle(() => _viewModel.CanConfigureActiveGameProfile, _viewModel.PlayingUploadLimitMbps * 125_000L));
        _viewModel.Clips.CollectionChanged += QueueSavedCaptureForCloud;
    }

    /// <summary>
    /// A spoken upload goes up with the default visibility and its link is copied when it is done;
    /// whether it was queued, or why not, is told as a saved replay is.
    /// </summary>
    private void QueueVoiceUpload(ClipItem clip)
    {
        var (title, message) = CloudViewModel.DescribeVoiceUpload(_cloud.QueueVoiceUpload(clip, _viewModel.CloudDefaultAudience));
        if (_window is { } window)
        {
            window.ShowInAppConfirmation(title, message, ToastTone.Info);
        }
        else
        {
            ShowTrayInformation(title, message, null);
        }
    }

    private void QueueSavedCaptureForCloud(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A save inserts the one new capture at the top; loads and refreshes reset the list.
        if (e.Action != NotifyCollectionChangedAction.Add || e.NewStartingIndex != 0
            || e.NewItems is not [ClipItem clip] || !_viewModel.AutoUploadEnabled
            || !clip.IsVideo || clip.HasCloudCopy || DateTimeOffset.Now - clip.CreatedAt > JustSavedWindow
            || !_viewModel.AutoUploadGames.Any(game => game.IsChecked
                && string.Equals(game.Name, clip.GameName, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        _cloud.QueueUpload(clip, CloudUploadOrigin.Automatic, _viewModel.CloudDefaultAudience, copyLink: false);
    }
}
