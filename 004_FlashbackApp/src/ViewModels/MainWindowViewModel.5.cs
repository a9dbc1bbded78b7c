/*
 * Keeps the observable clip list in step with the clip library and handles the settings, folder
 * and support actions of the main window. A refresh reads a library snapshot under a lock and
 * merges it into the list on the interface thread. Rename, tag and cloud-copy writes patch single
 * entries and bump a mutation counter, and a refresh whose read overlapped such a write discards
 * its snapshot and retries. The file also covers deletes, custom clip sound import and cleanup,
 * restoring default settings, and gathering a redacted support diagnostics report.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Flashback.App.Windows;
using Flashback.Core.Models;
using Flashback.Infrastructure.Logging;
using Flashback.Infrastructure.Media;
using Flashback.Infrastructure.Windows;
using Velopack;

namespace Flashback.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Makes at most two attempts to read and apply a snapshot. Each attempt records the mutation
    /// version before reading, and the interface-thread step applies the snapshot only if that
    /// version is unchanged. If both attempts lose that race, a background reconciliation is queued
    /// instead.
    /// </summary>
    private async Task RefreshClipsAsync(bool showLoadingState, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Either the caller's token or the reconciliation shutdown token cancels the lock wait and
        // the library read.
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _libraryReconciliationShutdown.Token);
        var effectiveCancellationToken = linkedCancellation.Token;
        await _libraryRefreshLock.WaitAsync(effectiveCancellationToken);
        try
        {
            // Checked again after the lock is acquired, because disposal can happen while this
            // call waits for an earlier refresh.
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Captured so that a cancelled refresh which showed Loading can put back the state,
            // summary and error text it replaced.
            var previousState = LibraryState;
            var previousSummary = LibrarySummary;
            var previousErrorDetail = LibraryErrorDetail;
            if (showLoadingState)
            {
                await RunOnInterfaceThreadAsync(() => SetLibraryState(LibraryLoadState.Loading));
            }

            for (var attempt = 0; attempt < 2; attempt++)
            {
                IReadOnlyList<ClipItem> clips;
                // Read before the library call, so any write that finishes during the read makes
                // the later comparison fail.
                var expectedMutationVersion = Interlocked.Read(ref _libraryMutationVersion);
                try
                {
                    clips = await _clipLibrary.GetClipsAsync(effectiveCancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation restores the previous state only when this call switched to
                    // Loading, then rethrows so the caller still sees the cancellation.
                    if (!_disposed && showLoadingState)
                    {
                        await RunOnInterfaceThreadAsync(() => SetLibraryResult(previousState, previousSummary, previousErrorDetail));
                    }

                    throw;
                }
                catch (Exception exception)
                {
                    // Any other read failure is shown as the library error state and then
                    // rethrown.
                    if (!_disposed)
                    {
                        await RunOnInterfaceThreadAsync(() => SetLibraryFailure(exception));
                    }

                    throw;
                }

                if (_disposed)
                {
                    return;
                }

                var applied = false;
                IReadOnlyList<string> removedVideoPaths = [];
                await RunOnInterfaceThreadAsync(() =>
                {
                    // A changed version means a rename, tag or cloud-copy write landed after this
                    // snapshot was requested. The snapshot may not contain it, so nothing is
                    // applied and the loop tries again.
                    if (_disposed || Interlocked.Read(ref _libraryMutationVersion) != expectedMutationVersion)
                    {
                        return;
                    }

                    // Video paths that cannot be canonicalized become null and are dropped by
                    // OfType, so they never count as present.
                    var nextVideoPaths = clips
                        .Where(clip => clip.IsVideo)
                        .Select(clip => TryGetCanonicalPath(clip.FilePath, out var canonicalPath) ? canonicalPath : null)
                        .OfType<string>()
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // Worked out before ReconcileClipSnapshot changes Clips. The shown FilePath is
                    // kept rather than the canonical form, for the removal notice and thumbnail
                    // release.
                    removedVideoPaths = Clips
                        .Where(clip => clip.IsVideo
                            && TryGetCanonicalPath(clip.FilePath, out var canonicalPath)
                            && !nextVideoPaths.Contains(canonicalPath))
                        .Select(clip => clip.FilePath)
                        .ToArray();
                    var clipsChanged = ReconcileClipSnapshot(clips);

                    // A refresh that shows Loading, or follows a failure, rebuilds the summary and
                    // filters even when no clip changed.
                    if (clipsChanged || LibraryState is LibraryLoadState.Loading or LibraryLoadState.Error)
                    {
                        UpdateLibrarySummary();
                        RefreshGameFilters();
                    }

                    applied = true;
                    NotifyLibraryVideoPathsRemoved(removedVideoPaths);
                });

                if (applied)
                {
                    // Thumbnail release runs after leaving the interface thread and only for a
                    // snapshot that was actually applied.
                    await ReleaseRemovedVideoThumbnailsAsync(removedVideoPaths).ConfigureAwait(false);
                    return;
                }

                // Between attempts, cancellation is checked so a cancelled refresh does not read
                // the library a second time.
                effectiveCancellationToken.ThrowIfCancellationRequested();
            }

            // A rename or deletion completed after the last retry observed a
            // changed library. Reconcile the queued mutation instead of leaving
            // the old managed snapshot visible until the next manual Refresh.
            if (!_disposed)
            {
                ScheduleLibraryReconciliation(Task.CompletedTask, null, false);
            }
        }
        finally
        {
            // Released in finally, so a throwing or cancelled attempt does not block later
            // refreshes.
            _libraryRefreshLock.Release();
        }
    }

    /// <summary>
    /// Handler exceptions are logged as a warning and not rethrown, so a failing subscriber cannot
    /// abort the refresh that called it. The log task is not awaited.
    /// </summary>
    private void NotifyLibraryVideoPathsRemoved(IReadOnlyList<string> removedVideoPaths)
    {
        if (_disposed || removedVideoPaths.Count == 0 || LibraryVideoPathsRemoved is null)
        {
            return;
        }

        try
        {
            LibraryVideoPathsRemoved(removedVideoPaths);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _ = WriteLogAsync("WARN", "The interface could not reconcile an editor source removed outside Flashback.", exception);
        }
    }

    /// <summary>
    /// Changes Clips so it matches the snapshot while keeping unchanged entries in place, and
    /// returns whether anything changed. Unreadable or duplicate canonical paths on either side
    /// force a full reset. So do no overlap at all and matched clips whose relative order changed.
    /// Otherwise missing clips are removed, then new ones inserted and changed ones replaced.
    /// Example: Clips [A,B,C] and snapshot [A,C,D] matches A and C in order, removes B to give
    /// [A,C], keeps A and C, and inserts D at index 2.
    /// </summary>
    private bool ReconcileClipSnapshot(IReadOnlyList<ClipItem> snapshot)
    {
        if (Clips.Count == 0)
        {
            if (snapshot.Count == 0)
            {
                return false;
            }

            foreach (var clip in snapshot)
            {
                Clips.Add(clip);
            }

            return true;
        }

        if (snapshot.Count == 0)
        {
            Clips.Clear();
            return true;
        }

        // Maps each current canonical path to its index. A duplicate path makes the index map
        // ambiguous, so the list is rebuilt instead.
        var currentPaths = new string[Clips.Count];
        var currentIndexes = new Dictionary<string, int>(Clips.Count, StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < Clips.Count; index++)
        {
            if (!TryGetCanonicalPath(Clips[index].FilePath, out var canonicalPath) || !currentIndexes.TryAdd(canonicalPath, index))
            {
                ResetClipSnapshot(snapshot);
                return true;
            }

            currentPaths[index] = canonicalPath;
        }

        var snapshotPaths = new string[snapshot.Count];
        var snapshotIndexes = new Dictionary<string, int>(snapshot.Count, StringComparer.OrdinalIgnoreCase);
        // Starts true only when the counts match, then turns false at the first index whose path
        // or values differ.
        var identical = Clips.Count == snapshot.Count;
        var matching = 0;
        var previousCurrentIndex = -1;
        var currentOrderPreserved = true;
        for (var index = 0; index < snapshot.Count; index++)
        {
            if (!TryGetCanonicalPath(snapshot[index].FilePath, out var canonicalPath)
                || !snapshotIndexes.TryAdd(canonicalPath, index))
            {
                ResetClipSnapshot(snapshot);
                return true;
            }

            snapshotPaths[index] = canonicalPath;
            if (identical
                && (!string.Equals(currentPaths[index], canonicalPath, StringComparison.OrdinalIgnoreCase)
                    || !ClipValuesEqual(Clips[index], snapshot[index])))
            {
                identical = false;
            }

            if (currentIndexes.TryGetValue(canonicalPath, out var currentIndex))
            {
                matching++;
                // A matched clip found at or before the previous match's position means the order
                // changed. Removals and inserts alone cannot fix that, so the list is reset.
                if (currentIndex <= previousCurrentIndex)
                {
                    currentOrderPreserved = false;
                }

                previousCurrentIndex = currentIndex;
            }
        }

        if (identical)
        {
            return false;
        }

        if (matching == 0 || !currentOrderPreserved)
        {
            ResetClipSnapshot(snapshot);
            return true;
        }

        var removalCount = Clips.Count - matching;
        // When this returns true, the kept clips are gathered in their current order and handed to
        // _clips.Reset in one call rather than removed one at a time.
        if (ShouldResetFilteredCollection(Clips.Count, matching, removalCount))
        {
            var preserved = new List<ClipItem>(matching);
            for (var index = 0; index < Clips.Count; index++)
            {
                if (snapshotIndexes.ContainsKey(currentPaths[index]))
                {
                    preserved.Add(Clips[index]);
                }
            }

            _clips.Reset(preserved);
        }
        else
        {
            // Removal walks backwards so the indexes of entries not yet visited stay valid.
            for (var index = Clips.Count - 1; index >= 0; index--)
            {
                if (!snapshotIndexes.ContainsKey(currentPaths[index]))
                {
                    Clips.RemoveAt(index);
                }
            }
        }

        // Clips now holds only matched clips, already in snapshot order. Each snapshot position is
        // therefore either that clip, replaced only if its values differ, or a new clip inserted
        // there.
        for (var index = 0; index < snapshot.Count; index++)
        {
            if (index < Clips.Count
                && TryGetCanonicalPath(Clips[index].FilePath, out var currentPath)
                && string.Equals(currentPath, snapshotPaths[index], StringComparison.OrdinalIgnoreCase))
            {
                // Replace record values by path so duration, size, and creation
                // changes do not renumber the unchanged preview entries.
                if (!ClipValuesEqual(Clips[index], snapshot[index]))
                {
                    Clips[index] = snapshot[index];
                }
            }
            else
            {
                Clips.Insert(index, snapshot[index]);
            }
        }

        return true;
    }

    /// <summary>
    /// Compares the record fields one by one, with ordinal text comparison. CreatedAt must match
    /// exactly, offset included. A null Tags list counts as equal to an empty one.
    /// </summary>
    internal static bool ClipValuesEqual(ClipItem first, ClipItem second)
    {
        return string.Equals(first.Id, second.Id, StringComparison.Ordinal)
            && first.CreatedAt.EqualsExact(second.CreatedAt)
            && first.Duration == second.Duration
            && first.SizeBytes == second.SizeBytes
            && string.Equals(first.DisplayName, second.DisplayName, StringComparison.Ordinal)
            && string.Equals(first.GameName, second.GameName, StringComparison.Ordinal)
            && first.MediaKind == second.MediaKind
            && InputOverlayTracksEqual(first.InputOverlay, second.InputOverlay)
            && EqualityComparer<CaptureHealthCache?>.Default.Equals(first.CaptureHealth, second.CaptureHealth)
            && (first.Tags ?? []).SequenceEqual(second.Tags ?? [], StringComparer.Ordinal)
            && EqualityComparer<CloudCopyInfo?>.Default.Equals(first.CloudCopy, second.CloudCopy);
    }

    /// <summary>
    /// Two nulls or the same instance are equal, while one null is not. Otherwise every overlay
    /// setting must match, and the event arrays are compared element by element, with null Events
    /// treated as empty.
    /// </summary>
    private static bool InputOverlayTracksEqual(InputOverlayTrack? first, InputOverlayTrack? second)
    {
        if (ReferenceEquals(first, second))
        {
            return true;
        }

        if (first is null || second is null)
        {
            return false;
        }

        return first.SchemaVersion == second.SchemaVersion
            && string.Equals(first.Keys, second.Keys, StringComparison.Ordinal)
            && first.Style == second.Style
            && first.OpacityPercent == second.OpacityPercent
            && first.KeyboardScalePercent == second.KeyboardScalePercent
            && first.MouseScalePercent == second.MouseScalePercent
            && first.KeyboardX == second.KeyboardX
            && first.KeyboardY == second.KeyboardY
            && first.MouseX == second.MouseX
            && first.MouseY == second.MouseY
            && first.DurationMilliseconds == second.DurationMilliseconds
            && first.Layout == second.Layout
            && string.Equals(first.PressedColor, second.PressedColor, StringComparison.Ordinal)
            && first.ShowClicksPerSecond == second.ShowClicksPerSecond
            && (first.Events ?? []).AsSpan().SequenceEqual((second.Events ?? []).AsSpan());
    }

    /// <summary>
    /// Used whenever an in-place merge is not possible; it always leaves Clips in exactly the
    /// snapshot's order.
    /// </summary>
    private void ResetClipSnapshot(IReadOnlyList<ClipItem> snapshot)
    {
        Clips.Clear();
        foreach (var clip in snapshot)
        {
            Clips.Add(clip);
        }
    }

    /// <summary>
    /// The clip leaves the list only after the library delete succeeds. A failed delete throws
    /// before ApplyDeletedClips runs.
    /// </summary>
    public async Task DeleteClipAsync(ClipItem clip)
    {
        await _clipLibrary.DeleteAsync(clip);
        ApplyDeletedClips([clip.FilePath]);
    }

    /// <summary>
    /// Paths that cannot be canonicalized are skipped, and if none remain nothing happens. A call
    /// from another thread is marshalled synchronously onto the dispatcher. Without an application
    /// dispatcher, the change runs on the calling thread.
    /// </summary>
    public void ApplyDeletedClips(IReadOnlyCollection<string> deletedPaths)
    {
        ArgumentNullException.ThrowIfNull(deletedPaths);
        if (_disposed || deletedPaths.Count == 0)
        {
            return;
        }

        var canonicalPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in deletedPaths)
        {
            if (TryGetCanonicalPath(path, out var canonicalPath))
            {
                canonicalPaths.Add(canonicalPath);
            }
        }

        if (canonicalPaths.Count == 0)
        {
            return;
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => ApplyDeletedClipsCore(canonicalPaths));
            return;
        }

        ApplyDeletedClipsCore(canonicalPaths);
    }

    public async Task<ClipItem> RenameClipAsync(ClipItem clip, string displayName)
    {
        var renamed = await _clipLibrary.RenameAsync(clip, displayName);
        // Incremented before the patch, so a refresh whose snapshot predates this write will skip
        // applying it.
        Interlocked.Increment(ref _libraryMutationVersion);
        var applied = false;
        await RunOnInterfaceThreadAsync(() => applied = TryApplyRenamedClip(clip, renamed));
        if (!applied)
        {
            // A refresh raced with this metadata write.
            await RefreshClipsAsync();
        }

        return renamed;
    }

    /// <summary>
    /// Looks for the original instance by reference first, then by canonical path, and replaces it
    /// with the updated record. Tag and cloud-copy updates use it too. It returns false when the
    /// clip is no longer listed, which sends callers to a full refresh.
    /// </summary>
    private bool TryApplyRenamedClip(ClipItem clip, ClipItem renamed)
    {
        var index = -1;
        for (var candidateIndex = 0; candidateIndex < Clips.Count; candidateIndex++)
        {
            if (ReferenceEquals(Clips[candidateIndex], clip))
            {
                index = candidateIndex;
                break;
            }
        }

        // The path fallback covers a refresh that replaced the instance with a new record for the
        // same file.
        if (index < 0 && TryGetCanonicalPath(clip.FilePath, out var canonicalPath))
        {
            for (var candidateIndex = 0; candidateIndex < Clips.Count; candidateIndex++)
            {
                if (TryGetCanonicalPath(Clips[candidateIndex].FilePath, out var candidatePath)
                    && string.Equals(candidatePath, canonicalPath, StringComparison.OrdinalIgnoreCase))
                {
                    index = candidateIndex;
                    break;
                }
            }
        }

        if (index < 0)
        {
            return false;
        }

        Clips[index] = renamed;
        UpdateLibrarySummary();
        RefreshGameFilters();
        ApplyClipFilter();
        return true;
    }

    /// <summary>
    /// Follows the same pattern as RenameClipAsync: write, bump the version, patch in place, and
    /// refresh if the clip could not be found.
    /// </summary>
    public async Task<ClipItem> SetClipTagsAsync(ClipItem clip, IReadOnlyList<string> tags)
    {
        var updated = await _clipLibrary.SetTagsAsync(clip, tags);
        Interlocked.Increment(ref _libraryMutationVersion);
        var applied = false;
        await RunOnInterfaceThreadAsync(() => applied = TryApplyRenamedClip(clip, updated));
        if (!applied)
        {
            await RefreshClipsAsync();
        }

        return updated;
    }

    /// <summary>
    /// Uses the same write, bump and patch sequence for cloud-copy details, falling back to a full
    /// refresh.
    /// </summary>
    public async Task<ClipItem> SetClipCloudCopyAsync(ClipItem clip, CloudCopyInfo copy)
    {
        var updated = await _clipLibrary.SetCloudCopyAsync(clip, copy);
        Interlocked.Increment(ref _libraryMutationVersion);
        var applied = false;
        await RunOnInterfaceThreadAsync(() => applied = TryApplyRenamedClip(clip, updated));
        if (!applied)
        {
            await RefreshClipsAsync();
        }

        return updated;
    }

    public void PreviewSound()
    {
        PlaySound(FeedbackCue.Saved, force: true);
    }

    /// <summary>
    /// The imported file gets a managed path, which becomes the current custom sound and switches
    /// the preset to Custom.
    /// </summary>
    public async Task ImportCustomClipSoundAsync(string sourcePath)
    {
        var managedPath = await _customClipSoundService.ImportAsync(sourcePath);
        CustomClipSoundPath = managedPath;
        ClipSoundPreset = ClipSoundPreset.Custom;
        // Remove the file replaced by this import. The unsaved original remains
        // in the saved settings until save or discard, which lets Apply delete it.
        await RemoveUnusedCustomClipSoundsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Both the saved and the current custom sound paths are passed as still in use. Any cleanup
    /// failure other than out-of-memory is swallowed, so it never fails an import.
    /// </summary>
    private async Task RemoveUnusedCustomClipSoundsAsync()
    {
        try
        {
            await _customClipSoundService.DeleteUnusedAsync([_settings.CustomClipSoundPath, CustomClipSoundPath])
                .ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }
    }

    /// <summary>
    /// Falls back from Custom to None so the Custom preset is not left selected without a file.
    /// </summary>
    public void RemoveCustomClipSound()
    {
        CustomClipSoundPath = null;
        if (ClipSoundPreset == ClipSoundPreset.Custom)
        {
            ClipSoundPreset = ClipSoundPreset.None;
        }
    }

    /// <summary>
    /// Resets the editable view model properties to a fresh RecordingSettings without saving them.
    /// Device selections become empty strings. A few backing fields are set directly, with their
    /// change notices raised by hand. HasUnsavedChanges is recomputed at the end against the saved
    /// settings.
    /// </summary>
    public void RestoreDefaults()
    {
        _audioChoicesClearedWithDesktopAudio = null;
        var defaults = new RecordingSettings
        {
            // The capture state in this toolbar belongs to the live recorder,
            // not to the user's startup default. Preserve it during defaults.
            ReplayBufferEnabled = IsRecording
        };
        SelectedPreset = defaults.Preset;
        ClipDurationSeconds = defaults.ClipDurationSeconds;
        CaptureApi = defaults.CaptureApi;
        VideoCodecPreference = defaults.VideoCodecPreference;
        CaptureSystemAudio = defaults.CaptureSystemAudio;
        CaptureMicrophone = defaults.CaptureMicrophone;
        SeparateAudioTracks = defaults.SeparateAudioTracks;
        _reduceMicrophoneNoise = defaults.ReduceMicrophoneNoise;
        _microphoneNoiseReductionStrength = defaults.MicrophoneNoiseReductionStrength;
        NotifyMicrophoneNoiseReductionChanged();
        AudioExclusion = defaults.AudioExclusion;
        // Defaults go through the same migration and normalization against the default clip
        // duration as loaded settings.
        _smartClipLengths = SmartClipLengthSettings.Migrate(defaults.SmartClipLengths, defaults.ClipDurationSeconds);
        _smartClipLengths = NormalizeSmartClipLengths(_smartClipLengths, defaults.ClipDurationSeconds);
        OnPropertyChanged(nameof(SmartClipDurationOptions));
        OnPropertyChanged(nameof(CanEnableSmartClipLengths));
        OnPropertyChanged(nameof(SmartClipLengthsEnabled));
        OnPropertyChanged(nameof(SmartDoubleTapDurationSeconds));
        OnPropertyChanged(nameof(SmartClipLengthSummary));
        RefreshActiveGameProfileEditor();
        VoiceCommandsEnabled = defaults.VoiceCommandsEnabled;
        VoiceCommandSensitivity = defaults.VoiceCommandSensitivity;
        CaptureCursor = defaults.CaptureCursor;
        EnableSounds = defaults.EnableSounds;
        SoundVolumePercent = defaults.SoundVolumePercent;
        SystemAudioVolumePercent = defaults.SystemAudioVolumePercent;
        MicrophoneVolumePercent = defaults.MicrophoneVolumePercent;
        ClipSoundPreset = defaults.ClipSoundPreset;
        CustomClipSoundPath = defaults.CustomClipSoundPath;
        SelectedTheme = defaults.Theme;
        WindowOutlineEnabled = defaults.WindowOutlineEnabled;
        WindowOutlineColor = defaults.WindowOutlineColor;
        StartWithWindows = defaults.StartWithWindows;
        StartMinimized = defaults.StartMinimized;
        MinimizeToTrayOnClose = defaults.MinimizeToTrayOnClose;
        GhostModeEnabled = defaults.GhostModeEnabled;
        DiscordRichPresenceEnabled = defaults.DiscordRichPresenceEnabled;
        AnonymousUserCountEnabled = defaults.AnonymousUserCountEnabled;
        AutoInstallUpdates = defaults.AutoInstallUpdates;
        InputOverlayEnabled = defaults.InputOverlayEnabled;
        InputOverlayPosition = defaults.InputOverlayPosition;
        InputOverlayScalePercent = defaults.InputOverlayScalePercent;
        InputOverlayMouseScalePercent = defaults.InputOverlayMouseScalePercent;
        InputOverlayPreset = defaults.InputOverlayPreset;
        ApplyInputOverlayPlacement("lower-left");
        InputOverlayStyle = defaults.InputOverlayStyle;
        InputOverlayOpacityPercent = defaults.InputOverlayOpacityPercent;
        InputOverlayPressedColor = defaults.InputOverlayPressedColor;
        InputOverlayShowClicksPerSecond = defaults.InputOverlayShowClicksPerSecond;
        GameRecognitionEnabled = defaults.GameRecognitionEnabled;
        SortClipsIntoGameFolders = defaults.SortClipsIntoGameFolders;
        SortClipsIntoMonthFolders = defaults.SortClipsIntoMonthFolders;
        DesktopName = defaults.DesktopName;
        DesktopFolderName = defaults.DesktopFolderName;
        ClipFileNameTemplate = defaults.ClipFileNameTemplate;
        ScreenshotFileNameTemplate = defaults.ScreenshotFileNameTemplate;
        GameNamingRules = defaults.GameNamingRules;
        ResetNamingPresetChoice();
        SaveHotkey = defaults.SaveHotkey;
        ScreenshotHotkey = defaults.ScreenshotHotkey;
        SelectedDisplayDeviceName = string.Empty;
        SelectedMicrophoneDeviceId = string.Empty;
        SelectedAudioOutputDeviceId = string.Empty;
        SelectedVoiceMicrophoneDeviceId = string.Empty;

        // The flag is true only while the cloud settings are assigned, and finally clears it even
        // if a setter throws.
        _restoringDefaults = true;
        try
        {
            var cloudDefaults = CloudSharingSettings.Migrate(defaults.CloudSharing);
            CloudDefaultAudience = cloudDefaults.DefaultAudience;
            AutoUploadEnabled = cloudDefaults.AutoUploadEnabled;
            AutoUploadTiming = cloudDefaults.AutoUploadTiming;
            UploadCompression = cloudDefaults.UploadCompression;
            VoiceUploadEnabled = cloudDefaults.VoiceUploadEnabled;
            PlayingUploadLimitMbps = cloudDefaults.PlayingUploadLimitMbps;
            // The existing list instance is cleared and refilled rather than replaced, before the
            // options and summaries are refreshed.
            _autoUploadGameNames.Clear();
            _autoUploadGameNames.AddRange(cloudDefaults.AutoUploadGames);
            RefreshAutoUploadGameOptions();
            OnPropertyChanged(nameof(AutoUploadGamesSummary));
            RaiseCloudUploadSummary();
        }
        finally
        {
            _restoringDefaults = false;
        }

        // Evaluated after every assignment, so the flag reflects the full set of restored values.
        HasUnsavedChanges = HasPendingSettingsChanges();
    }

    public static bool OpenClip(ClipItem clip)
    {
        return OpenPath(clip.FilePath);
    }

    public static bool RevealClip(ClipItem clip)
    {
        return FileExplorerLauncher.TryRevealFile(clip.FilePath);
    }

    /// <summary>
    /// Falls back to the default clip directory when no clip directory is set.
    /// </summary>
    public bool OpenClipDirectory()
    {
        return OpenDirectory(ClipDirectory ?? _paths.DefaultClipDirectory);
    }

    public bool OpenDataDirectory()
    {
        return OpenDirectory(_paths.LocalDataRoot);
    }

    /// <summary>
    /// Tests may supply crash records without overwriting the real crash
    /// directory. The default reader is supplied by the App composition root.
    /// </summary>
    internal Func<IReadOnlyList<string>>? ReadCrashRecords { get; set; }

    /// <summary>
    /// The redaction context, log directory and recorder description are gathered on the calling
    /// thread. Crash records are read inside the Task.Run lambda, so they are read on the worker
    /// along with the collector. The GC flag is true for server GC or sustained low-latency mode.
    /// </summary>
    internal async Task<SupportDiagnosticsReport> CreateSupportDiagnosticsAsync(string appVersion)
    {
        // Only this token-free value snapshot leaves the UI thread. All crash
        // and diagnostic file reads remain on the dedicated worker below.
        var context = CreateDiagnosticRedactionContext();
        var logDirectory = _paths.LogDirectory;
        var recorder = await DescribeRecorderForSupportAsync();

        return await Task.Run(() => SupportDiagnosticsCollector.Capture(
            _paths,
            appVersion,
            ".NET " + Environment.Version,
            ReadCrashRecordsForSupport(),
            recorder,
            GCSettings.IsServerGC || GCSettings.LatencyMode is GCLatencyMode.SustainedLowLatency,
            context,
            logDirectory));
    }

    /// <summary>
    /// Any failure, apart from out-of-memory, becomes a single line naming the exception type, so
    /// the report is still produced.
    /// </summary>
    private IReadOnlyList<string> ReadCrashRecordsForSupport()
    {
        try
        {
            return ReadCrashRecords!();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return ["Could not be read: " + exception.GetType().Name];
        }
    }

    /// <summary>
    /// Runs without cancellation and applies the same one-line fallback, so a failing recorder
    /// cannot block the report.
    /// </summary>
    private async Task<IReadOnlyList<string>> DescribeRecorderForSupportAsync()
    {
        try
        {
            return await _recorder.DescribeForSupportAsync(CancellationToken.None);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return ["Could not be read: " + exception.GetType().Name];
        }
    }

    /// <summary>
    /// Adds the names that diagnostics should redact to the base context for the current user.
    /// These are the live clip directory, which can differ from the saved one, and file and display
    /// names from the 2000 newest clips. Game names come from clips, folders, profiles, naming
    /// rules, the active game and the known game list. Device names include those of endpoints not
    /// currently listed.
    /// </summary>
    internal DiagnosticRedactionContext CreateDiagnosticRedactionContext()
    {
        var baseContext = DiagnosticRedactionContext.ForCurrentUser(_paths, _settings.ClipDirectory);
        // The library is bounded and read-only on the STA thread. Extracting
        // the most recent clip names adds no file I/O; clip paths are already
        // first-class redaction input rather than incidental arbitrary substrings.
        var clips = Clips.OrderByDescending(clip => clip.CreatedAt).Take(2000).ToArray();
        // Naming rules add names only when validation reports no problems; otherwise they
        // contribute nothing.
        var names = Flashback.Core.Models.ClipNaming.ValidateGameNamingRules(_settings.GameNamingRules).Count == 0
            ? Flashback.Core.Models.ClipNaming.ParseGameNamingRules(_settings.GameNamingRules).Values
                .SelectMany(rule => new[] { rule.DisplayName, rule.FolderName })
            : [];
        return baseContext with
        {
            ClipDirectories = [.. baseContext.ClipDirectories, ClipDirectory ?? string.Empty],
            ClipNames = [.. clips.SelectMany(clip => new[] { Path.GetFileNameWithoutExtension(clip.FilePath), clip.DisplayName })],
            GameNames =
            [
                .. clips.Select(clip => clip.GameName ?? string.Empty),
                .. clips.Select(clip => ClipOrganization.GetGameFolderNameFromDirectory(Path.GetDirectoryName(clip.FilePath)) ?? string.Empty),
                .. _gameProfiles.Profiles.Select(profile => profile.GameName),
                .. names,
                ActiveGame,
                .. Flashback.Infrastructure.Windows.ForegroundGameDetector.KnownGameNames
            ],
            // Every endpoint Windows knows, unplugged ones too, since older logs can name them.
            DeviceNames =
            [
                .. Microphones.Concat(VoiceMicrophones).Concat(AudioOutputDevices).Where(device => !string.IsNullOrEmpty(device.Id)).Select(device => device.Name),
                .. AudioEndpointNames.GetAll()
            ]
        };
    }

    /// <summary>
    /// Dispose runs first, then the recorder and the voice command service are disposed one after
    /// the other.
    /// </summary>
    public async Task ShutdownAsync()
    {
        Dispose();
        await _recorder.DisposeAsync();
        await _voiceCommandService.DisposeAsync();
    }
}
