using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using Flashback.App.Services;
using Flashback.Core.Models;
using Forms = System.Windows.Forms;
using Media = Flashback.Infrastructure.Media;
using WpfMessageBox = System.Windows.MessageBox;
using System.Windows.Automation;
using System.Runtime.Versioning;

namespace Flashback.App.ViewModels;

/// <summary>
/// Exposes a selectable audio source in the recording settings.
/// </summary>
public sealed class AudioDeviceOption(
    string id,
    string name,
    bool isDefault = false,
    bool isAvailable = true) : ObservableObject
{
    private string _id = id;
    private string _name = name;
    private bool _isDefault = isDefault;
    private bool _isAvailable = isAvailable;

    /// <summary>
    /// Gets the stable identifier of the audio device.
    /// </summary>
    public string Id
    {
        get => _id;
        private set => SetProperty(ref _id, value);
    }

    /// <summary>
    /// Gets the device name displayed to the user.
    /// </summary>
    public string Name
    {
        get => _name;
        private set => SetProperty(ref _name, value);
    }

    /// <summary>
    /// Gets a value indicating whether this is the operating system default endpoint.
    /// </summary>
    public bool IsDefault
    {
        get => _isDefault;
        private set => SetProperty(ref _isDefault, value);
    }

    /// <summary>
    /// Gets a value indicating whether the device is currently available.
    /// </summary>
    public bool IsAvailable
    {
        get => _isAvailable;
        private set => SetProperty(ref _isAvailable, value);
    }

    /// <inheritdoc />
    public override string ToString() => Name;

    /// <summary>
    /// Reconciles <paramref name="options"/> with the incoming device snapshot,
    /// removing missing devices, inserting new ones in order, and keeping the live instances.
    /// </summary>
    /// <param name="options">Current view model items.</param>
    /// <param name="wanted">Device snapshot to apply.</param>
    internal static void Synchronize(ObservableCollection<AudioDeviceOption> options, IEnumerable<CaptureDeviceInfo> wanted)
    {
        // Duplicate ids in the snapshot keep only their first entry, compared without case, so
        // each id maps to one row and the index walk below stays aligned.
        var desired = wanted.DistinctBy(device => device.Id, StringComparer.OrdinalIgnoreCase).ToList();
        var desiredIds = desired.Select(device => device.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Removal runs backwards so RemoveAt does not shift the indices still to be visited.
        for (var index = options.Count - 1; index >= 0; index--)
        {
            if (!desiredIds.Contains(options[index].Id))
            {
                options.RemoveAt(index);
            }
        }

        // After the pass above, every remaining option has a wanted id, so positions before index
        // already match the snapshot and only later positions need searching.
        for (var index = 0; index < desired.Count; index++)
        {
            var device = desired[index];
            // The search starts at index because earlier slots are already placed; with snapshot
            // [B, A] and options [A, B], B is found at 1 and moved to 0.
            var match = FindIndex(options, device.Id, index);
            if (match < 0)
            {
                // An id not found from index onward is new, so it is inserted at its snapshot
                // position and later rows shift down one.
                options.Insert(index, new AudioDeviceOption(device.Id, device.Name, device.IsDefault, device.IsAvailable));
                continue;
            }

            if (match != index)
            {
                // Move keeps the existing instance, so bindings and selection that refer to it
                // stay attached instead of seeing a remove and add.
                options.Move(match, index);
            }

            var live = options[index];
            // Reassigning Id picks up a change in letter case, since matching ignores case but the
            // stored value keeps the snapshot's spelling.
            live.Id = device.Id;
            live.Name = device.Name;
            live.IsDefault = device.IsDefault;
            live.IsAvailable = device.IsAvailable;
        }
    }

    /// <summary>
    /// Returns -1 when no option from start onward has the id, compared ordinally without case.
    /// </summary>
    private static int FindIndex(ObservableCollection<AudioDeviceOption> options, string id, int start)
    {
        for (var index = start; index < options.Count; index++)
        {
            if (string.Equals(options[index].Id, id, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }
}

/// <summary>
/// Groups the editor document, playback media, and clip export operations.
/// Defaults to the media pipeline; each operation can be replaced through its initializer.
/// </summary>
internal sealed class EditorOpenServices
{
    /// <summary>Gets the document inspection operation.</summary>
    public Func<string, string, CancellationToken, Task<Media.EditorClipInspection>> InspectAsync { get; init; }
        = Media.EditorPlaybackMedia.InspectAsync;

    /// <summary>Gets the playback media preparation operation.</summary>
    public Func<string, Media.EditorClipInspection, CancellationToken, Task<Media.EditorPlaybackMedia>> PrepareAsync { get; init; }
        = Media.EditorPlaybackMedia.PrepareAsync;

    /// <summary>Gets the storyboard extraction operation.</summary>
    public Func<string, string, TimeSpan, CancellationToken, Task<byte[]?>> ExtractStoryboardAsync { get; init; }
        = (ffmpegPath, path, duration, cancellationToken) => new Media.FfmpegClipExporter(ffmpegPath)
            .ExtractStoryboardAsync(path, duration, 10, cancellationToken);

    /// <summary>Gets the lookup of the video tools; null when they are missing.</summary>
    public Func<string?> FindFfmpeg { get; init; } = Media.FfmpegLocator.Find;

    /// <summary>Gets the trim export operation; it returns the path written.</summary>
    public Func<string, EditorExportRequest, CancellationToken, Task<string>> ExportAsync { get; init; }
        = (ffmpegPath, export, cancellationToken) => new Media.FfmpegClipExporter(ffmpegPath).ExportAsync(
            export.SourcePath, export.Destination, export.ReplaceExisting, export.Start, export.End,
            export.InputOverlay, export.Progress, cancellationToken);

    /// <summary>Gets the Discord-sized export operation.</summary>
    public Func<string, EditorExportRequest, DiscordUploadTarget, DiscordCompressionCodec, CancellationToken, Task<DiscordCompressionResult>> CompressForDiscordAsync { get; init; }
        = (ffmpegPath, export, target, codec, cancellationToken) => new Media.FfmpegClipExporter(ffmpegPath).CompressForDiscordAsync(
            export.SourcePath, export.Destination, export.ReplaceExisting, export.Start, export.End,
            target, codec, export.InputOverlay, export.Progress, cancellationToken);
}
