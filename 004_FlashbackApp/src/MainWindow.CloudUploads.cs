using System.Collections.Specialized;
using Flashback.App.Cloud;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App;

/// <summary>
/// Automatic uploads: a capture saved while playing one of the chosen games goes to the Cloud
/// upload queue, which waits for the game to end when the timing says so.
/// </summary>
public partial class MainWindow
{
    /// <summary>How recent a new library entry must be to count as just saved rather than found on disk.</summary>
    private static readonly TimeSpan JustSavedWindow = TimeSpan.FromMinutes(10);

    /// <summary>Starts the queue on the window's library; the Cloud page calls this as it is built.</summary>
    internal void StartCloudUploads()
    {
        if (!Cloud.IsFeatureAvailable || Cloud.UploadQueue is not null)
        {
            return;
        }

        // The limit is in megabits a second; the throttle counts bytes.
        Cloud.StartUploadQueue(
            new LibraryCloudUploadClipStore(_clipLibrary),
            () => _viewModel.AutoUploadTiming == CloudAutoUploadTiming.AfterPlaying && _viewModel.CanConfigureActiveGameProfile,
            new CloudUploadThrottle(() => _viewModel.CanConfigureActiveGameProfile, _viewModel.PlayingUploadLimitMbps * 125_000L));
        _viewModel.Clips.CollectionChanged += QueueSavedCaptureForCloud;
        _viewModel.VoiceUploadRequested += QueueVoiceUpload;
    }

    /// <summary>A spoken upload goes up with the default visibility and its link is copied when it is done.</summary>
    private void QueueVoiceUpload(ClipItem clip)
    {
        if (!_disposed)
        {
            Cloud.QueueUpload(clip, CloudUploadOrigin.Voice, _viewModel.CloudDefaultAudience, copyLink: true);
        }
    }

    private void QueueSavedCaptureForCloud(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A save inserts the one new capture at the top; loads and refreshes reset the list.
        if (e.Action != NotifyCollectionChangedAction.Add || e.NewStartingIndex != 0
            || e.NewItems is not [ClipItem clip] || _disposed || !_viewModel.AutoUploadEnabled
            || !clip.IsVideo || clip.HasCloudCopy || DateTimeOffset.Now - clip.CreatedAt > JustSavedWindow
            || !_viewModel.AutoUploadGames.Any(game => game.IsChecked
                && string.Equals(game.Name, clip.GameName, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        Cloud.QueueUpload(clip, CloudUploadOrigin.Automatic, _viewModel.CloudDefaultAudience, copyLink: false);
    }
}
