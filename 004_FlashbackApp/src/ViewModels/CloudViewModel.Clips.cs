using System.Diagnostics;
using System.Globalization;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.ViewModels;

/// <summary>
/// My clips: the loaded list, and the changes made to one clip or to the selection.
/// </summary>
public sealed partial class CloudViewModel
{
    /// <summary>Takes the server's clip list; the rows follow on the next row sync.</summary>
    internal void ApplyClips(IReadOnlyList<CloudClip> clips)
    {
        ArgumentNullException.ThrowIfNull(clips);
        _clipsLoadedAt = Stopwatch.GetTimestamp();
        // An identical list keeps the collection, so bound lists are not reset by a refresh that
        // found nothing new.
        if (clips.SequenceEqual(_clips))
        {
            return;
        }

        _clips.Clear();
        foreach (var clip in clips)
        {
            _clips.Add(clip);
        }
        _clipsVersion++;
        OnPropertyChanged(nameof(Clips));
        OnPropertyChanged(nameof(HasClips));
        OnPropertyChanged(nameof(HasNoClips));
        OnPropertyChanged(nameof(ClipCountText));
        OnPropertyChanged(nameof(ProfileStatsText));
    }

    /// <summary>
    /// Reloads My clips in the background when the list has aged out, at most once per
    /// <see cref="ClipReloadMinimumInterval"/>, and never under an open dialog. Failures are logged.
    /// </summary>
    internal async Task RefreshIfStaleAsync(CancellationToken cancellationToken)
    {
        if (_disposed || !IsSignedIn || IsBusy || _isRefreshingQuietly || IsDialogOpen()
            || !IsOlderThan(_clipsLoadedAt, ClipListMaximumAge)
            || !IsOlderThan(_clipReloadAttemptAt, ClipReloadMinimumInterval))
        {
            return;
        }

        _clipReloadAttemptAt = Stopwatch.GetTimestamp();
        _isRefreshingQuietly = true;
        try
        {
            await RefreshAccountAndClipsAsync(cancellationToken);
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            ClearAccountIfSessionEnded();
            await _log.WriteAsync("WARN", "Flashback Cloud clips could not be refreshed.", exception);
        }
        finally
        {
            _isRefreshingQuietly = false;
        }
    }

    public Task RenameClipAsync(CloudClip clip, string title, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(clip);
        if (GetRenameError(title) is { } error)
        {
            throw new InvalidOperationException(error);
        }

        return RunClipActionAsync(async token =>
        {
            await _client.Value.RenameCloudClipAsync(clip.Id, title.Trim(), token);
            return true;
        }, cancellationToken);
    }

    /// <summary>Replaces the clip's tags; an empty list removes them all.</summary>
    public Task SetClipTagsAsync(CloudClip clip, IReadOnlyList<string> tags, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(clip);
        ArgumentNullException.ThrowIfNull(tags);
        if (!SupportsClipTags)
        {
            throw new InvalidOperationException("Tags aren't available on Flashback Cloud yet. Nothing was changed.");
        }

        return RunClipActionAsync(
            token => _client.Value.UpdateClipAsync(clip.Id, tags: tags, cancellationToken: token),
            cancellationToken);
    }

    /// <summary>Changes who can see one clip; <paramref name="newLink"/> also turns its old link off.</summary>
    public Task ChangeAudienceAsync(
        CloudClip clip,
        CloudClipAudience audience,
        bool newLink = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(clip);
        if (AudienceLockReason(clip) is { } locked)
        {
            throw new InvalidOperationException(locked);
        }

        return RunClipActionAsync(
            token => _client.Value.UpdateClipAsync(clip.Id, audience: audience, newLink: newLink, cancellationToken: token),
            cancellationToken);
    }

    /// <summary>Makes the clip "Anyone with the link" and returns its link, or null when none came back.</summary>
    public async Task<string?> CreateLinkAsync(CloudClip clip, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(clip);
        if (AudienceLockReason(clip) is { } locked)
        {
            throw new InvalidOperationException(locked);
        }

        var update = await RunClipActionAsync(
            token => _client.Value.UpdateClipAsync(clip.Id, audience: CloudClipAudience.Unlisted, cancellationToken: token),
            cancellationToken);
        return string.IsNullOrWhiteSpace(update.ShareUrl) ? null : update.ShareUrl;
    }

    /// <summary>Turns the clip's current link off for good and returns the new one, or null when the clip isn't shared by link.</summary>
    public async Task<string?> GetNewLinkAsync(CloudClip clip, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(clip);
        var update = await RunClipActionAsync(
            token => _client.Value.UpdateClipAsync(clip.Id, newLink: true, cancellationToken: token),
            cancellationToken);
        return string.IsNullOrWhiteSpace(update.ShareUrl) ? null : update.ShareUrl;
    }

    public Task DeleteClipAsync(CloudClip clip, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(clip);
        return RunClipActionAsync(async token =>
        {
            await _client.Value.DeleteCloudClipAsync(clip.Id, token);
            _selectedClipIds.Remove(clip.Id);
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Deletes the clips one by one. A clip that fails is listed and the rest go on; a session
    /// that ends stops the run, and what was left counts as failed.
    /// </summary>
    public Task<CloudBulkDeleteResult> DeleteClipsAsync(IReadOnlyList<CloudClip> clips, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(clips);
        var targets = clips.DistinctBy(clip => clip.Id, StringComparer.Ordinal).ToList();
        if (targets.Count == 0)
        {
            throw new InvalidOperationException("Choose at least one clip.");
        }

        return RunClipActionAsync(async token =>
        {
            var deleted = 0;
            var failed = new List<CloudBulkDeleteFailure>();
            foreach (var clip in targets)
            {
                if (!_client.Value.HasStoredSession)
                {
                    failed.Add(new(clip.Title, "Your Cloud session ended before this clip was deleted."));
                    continue;
                }

                try
                {
                    await _client.Value.DeleteCloudClipAsync(clip.Id, token);
                    deleted++;
                }
                catch (Exception exception) when (IsExpectedFailure(exception) && exception is not TaskCanceledException)
                {
                    failed.Add(new(clip.Title, FriendlyMessage(exception, "It couldn't be deleted. Try again.")));
                }
            }

            return new CloudBulkDeleteResult(deleted, failed);
        }, cancellationToken, clearSelection: true);
    }

    /// <summary>"3 clips deleted from Cloud.", followed by each clip that wasn't and why.</summary>
    public static string DescribeBulkDelete(CloudBulkDeleteResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var deleted = result.Deleted == 1
            ? "1 clip deleted from Cloud."
            : result.Deleted.ToString("N0", CultureInfo.CurrentCulture) + " clips deleted from Cloud.";
        if (result.Failed.Count == 0)
        {
            return deleted;
        }

        var lines = result.Failed.Select(failure => $"“{failure.Title}”: {failure.Message}");
        return (result.Deleted == 0 ? "No clips were deleted." : deleted)
            + Environment.NewLine + string.Join(Environment.NewLine, lines);
    }
}
