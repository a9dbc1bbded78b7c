using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Flashback.Core.Services;

namespace Flashback.App.ViewModels;

public sealed partial class MontageViewModel
{
    /// <summary>The most clips one montage joins.</summary>
    public const int MaxClips = MontageLimits.MaximumInputs;

    /// <summary>
    /// Prepares what the selected clip's preview needs: the file its player opens (a playable copy
    /// for clips Windows can't play) and the strip of stills behind its trim. Each is read once per
    /// clip; a failure leaves the preview on the clip's own file and is only logged.
    /// </summary>
    private async Task LoadSelectionDetailsAsync(MontageClipViewModel clip)
    {
        using var pendingDetails = _asyncWork.TryRegister();
        if (pendingDetails is null || clip.IsDisposed || clip.IsUnreadable)
        {
            return;
        }

        try
        {
            if (!clip.HasPreparedPlayback && _services.PreparePlaybackAsync is { } preparePlayback)
            {
                var media = await preparePlayback(clip.FilePath, _lifetime.Token);
                if (media is not null && !clip.IsDisposed && !_disposed)
                {
                    clip.SetPlayback(media.Path, media.OffsetSeconds);
                    if (ReferenceEquals(SelectedClip, clip))
                    {
                        OnPropertyChanged(nameof(SelectedPlaybackPath));
                    }
                }
            }

            if (clip.HasDuration)
            {
                await LoadStoryboardAsync(clip);
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException
            or TimeoutException or ArgumentException or NotSupportedException or JsonException or System.ComponentModel.Win32Exception)
        {
            await LogAsync("WARN", "A montage clip's preview could not be prepared.", exception);
        }
    }

    /// <summary>
    /// Reads the clip's strip of stills once. Kept apart, like the image types it names, so the
    /// montage's rules run where WPF doesn't.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Task LoadStoryboardAsync(MontageClipViewModel clip)
        => _services.LoadStoryboardAsync is { } load && clip.Storyboard is null ? LoadStoryboardAsync(clip, load) : Task.CompletedTask;

    private async Task LoadStoryboardAsync(MontageClipViewModel clip, Func<string, TimeSpan, CancellationToken, Task<System.Windows.Media.Imaging.BitmapSource?>> load)
    {
        var storyboard = await load(clip.FilePath, TimeSpan.FromSeconds(clip.DurationSeconds), _lifetime.Token);
        if (!clip.IsDisposed && !_disposed)
        {
            clip.Storyboard = storyboard;
        }
    }
}
