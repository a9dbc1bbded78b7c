/*
 * Previews the selected montage clip in one MontageMedia element and handles editing of the
 * montage clip list. Clip trims, scrubs and nudges change the clip view model, then reach the
 * player through QueueMontageSeek and the trim timeline through SyncMontageTimeline. Each change
 * of source is handed to _montageSourceGate. The media opened and failed handlers report back to
 * that gate with the generation they saw, so a late event for an older source does not reveal or
 * tear down the current one. The flags _montageIsPlaying, _montagePlayWhenOpened,
 * _montageMediaOpened and _montageSeekScheduled are shared by these handlers.
 * SuspendMontagePreview runs before sources or clips are removed, so the player lets go of the
 * file first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Flashback.App.ViewModels;
using Flashback.App.Windows;
using Flashback.Core.Models;
using WpfColor = System.Windows.Media.Color;
using WpfSize = System.Windows.Size;

namespace Flashback.App;

public partial class MainWindow
{
    internal static double GetMontagePreviewVolume(int volumePercent)
    {
        // Maps a 0–100 percent onto the player's 0–1 volume: 45 gives 0.45, 150 is clamped to 1
        // and -10 to 0.
        return Math.Clamp(volumePercent / 100.0, 0, 1);
    }

    private void ApplyMontageClipSound(MontageClipViewModel clip)
    {
        // Mute and volume come from the clip each time, so switching clips or starting playback
        // restores that clip's own sound settings.
        MontageMedia.IsMuted = clip.IsMuted;
        MontageMedia.Volume = GetMontagePreviewVolume(clip.VolumePercent);
    }

    private TimeSpan MontageMediaPositionFor(double clipSeconds)
    {
        // Clip seconds are shifted by the offset captured when the current source was assigned, so
        // it must stay paired with the loaded source.
        return EditorPlaybackTimeline.ToPlayerPosition(clipSeconds, _montageMediaOffsetSeconds);
    }

    private double MontageSecondsFromMedia()
    {
        return EditorPlaybackTimeline.ToEditorSeconds(MontageMedia.Position, _montageMediaOffsetSeconds);
    }

    /// <summary>
    /// Copies the selected clip's duration, trim range and current time into the timeline control;
    /// does nothing without a control or a selection.
    /// </summary>
    private void SyncMontageTimeline()
    {
        if (MontageTimeline is null || Editor.Montage.SelectedClip is not { } clip)
        {
            return;
        }

        MontageTimeline.Duration = clip.DurationSeconds;
        // The bound that keeps end at or above start is set first. Old range 10–20 to new 2–5: end
        // 5 is below start 10, so start goes first (2–20, then 2–5).
        if (clip.EndSeconds >= MontageTimeline.RangeStart)
        {
            MontageTimeline.RangeEnd = clip.EndSeconds;
            MontageTimeline.RangeStart = clip.StartSeconds;
        }
        else
        {
            MontageTimeline.RangeStart = clip.StartSeconds;
            MontageTimeline.RangeEnd = clip.EndSeconds;
        }

        // Position is written last, after the range it should fall inside is in place.
        MontageTimeline.Position = clip.CurrentSeconds;
    }
    private static string? GetDroppedVideoPath(IDataObject data)
    {
        // Only the first dropped file is taken, and its extension is not checked here.
        if (data.GetDataPresent(DataFormats.FileDrop) &&
            data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files)
        {
            return files[0];
        }

        return null;
    }

    private static string[] GetDroppedFilePaths(IDataObject data)
    {
        return data.GetDataPresent(DataFormats.FileDrop) &&
               data.GetData(DataFormats.FileDrop) is string[] files
            ? files
            : Array.Empty<string>();
    }

    private static string[] GetDroppedVideoPaths(IDataObject data)
    {
        // Keeps only paths MontageViewModel accepts as video; an empty or non-file drop yields an
        // empty array.
        return GetDroppedFilePaths(data)
            .Where(MontageViewModel.IsSupportedVideo)
            .ToArray();
    }

    private bool IsMontageSourceInUse(string path)
    {
        // A source counts as in use only while an export runs and the montage refers to it.
        return Editor.Montage.IsExporting && Editor.Montage.UsesSource(path);
    }

    private void RemoveDeletedMontageSources(IEnumerable<string> paths)
    {
        if (_disposed)
        {
            return;
        }

        // Materialised because the paths are read twice, once for the check and once for the
        // removal.
        var deletedPaths = paths.ToArray();
        if (!deletedPaths.Any(Editor.Montage.UsesSource))
        {
            return;
        }

        // The preview is closed before the sources go, so the player is not left holding a removed
        // file.
        SuspendMontagePreview();
        Editor.Montage.RemoveSources(deletedPaths);
    }
    private bool IsMontageWorkspaceVisible =>
        !_disposed && IsVisible && PageTabs?.SelectedIndex == 3 && Editor.IsMontageMode;

    private void OnEditorModeChecked(object sender, RoutedEventArgs e)
    {
        if (_disposed || EditorMedia is null || MontageMedia is null)
        {
            return;
        }

        // Switching into montage mode defers the attach to Loaded priority, so it runs after
        // higher-priority dispatcher work such as layout and render. The attach starts paused. Any
        // other mode button hands the preview back to the editor.
        if (sender == EditorMontageModeButton)
        {
            SuspendEditorPreview();
            _ = Dispatcher.BeginInvoke(
                DispatcherPriority.Loaded,
                () => AttachMontagePreview(false));
            return;
        }

        SuspendMontagePreview();
        ResumeEditorPreview();
    }

    private void OnMontageStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        switch (e.PropertyName)
        {
            case nameof(MontageViewModel.SelectedClip):
                // A new selection moves the property subscription to it, drops the old clip's
                // source and redraws the timeline. The new source is attached through the
                // SelectedPlaybackPath case.
                ObserveSelectedMontageClip();
                SuspendMontagePreview();
                SyncMontageTimeline();
                break;
            case nameof(MontageViewModel.SelectedPlaybackPath):
                // While playing, the path change does not reattach here. Otherwise a pending play
                // request carries over to the new source.
                if (!_montageIsPlaying)
                {
                    AttachMontagePreview(_montagePlayWhenOpened);
                }
                break;
            // The guard reacts only when exporting turns on; playback is paused so the preview
            // does not run during an export.
            case nameof(MontageViewModel.IsExporting) when Editor.Montage.IsExporting:
                PauseMontagePlayback();
                break;
        }
    }

    /// <summary>
    /// Only one clip is observed at a time: the handler is taken off the previous clip before being
    /// added to the new one, and a null selection leaves nothing subscribed.
    /// </summary>
    private void ObserveSelectedMontageClip()
    {
        if (_observedMontageClip is not null)
        {
            _observedMontageClip.PropertyChanged -= OnSelectedMontageClipPropertyChanged;
        }

        _observedMontageClip = Editor.Montage.SelectedClip;
        if (_observedMontageClip is not null)
        {
            _observedMontageClip.PropertyChanged += OnSelectedMontageClipPropertyChanged;
        }
    }

    private void OnSelectedMontageClipPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Range and time changes only redraw the timeline; they do not seek the player.
        if (e.PropertyName is nameof(MontageClipViewModel.StartSeconds)
                           or nameof(MontageClipViewModel.EndSeconds)
                           or nameof(MontageClipViewModel.DurationSeconds)
                           or nameof(MontageClipViewModel.CurrentSeconds))
        {
            SyncMontageTimeline();
            return;
        }

        // Sound changes reach the player only after the current source has opened; until then
        // OnMontageMediaOpened or StartMontagePlayback applies them.
        if (e.PropertyName is nameof(MontageClipViewModel.IsMuted)
                           or nameof(MontageClipViewModel.VolumePercent) &&
            _montageMediaOpened && MontageMedia is not null &&
            sender is MontageClipViewModel clip)
        {
            ApplyMontageClipSound(clip);
        }
    }
    private void AttachMontagePreview(bool play)
    {
        // Attaches the selected clip's file to the player. With play true it also starts playback,
        // at once if the file is already open or after it opens. Missing files and malformed paths
        // return silently.
        if (!IsMontageWorkspaceVisible || MontageMedia is null ||
            Editor.Montage.SelectedClip is not { } clip)
        {
            return;
        }

        // Path and offset are captured now, because the selection may change before the gate runs
        // the assignment below.
        var requestedPath = clip.PlaybackPath;
        var requestedPlaybackOffsetSeconds = clip.PlaybackOffsetSeconds;
        Uri sourceUri;
        try
        {
            if (!File.Exists(requestedPath))
            {
                return;
            }

            sourceUri = new Uri(Path.GetFullPath(requestedPath));
        }
        catch (Exception error) when (
            error is ArgumentException or UriFormatException or NotSupportedException or PathTooLongException)
        {
            return;
        }

        // If the same file is already loaded, nothing is reloaded: playback starts if it has
        // opened, or is flagged to start in OnMontageMediaOpened.
        if (MontageMedia.Source is { } current &&
            current.IsFile &&
            PathsReferToSameFile(current.LocalPath, requestedPath))
        {
            if (play && _montageMediaOpened)
            {
                StartMontagePlayback();
            }
            else if (play)
            {
                _montagePlayWhenOpened = true;
            }

            return;
        }

        // The callback re-checks the workspace and that the selected clip still has the requested
        // path, and returns false to skip a request that no longer applies.
        _montageSourceGate.Assign(() =>
        {
            if (_disposed || MontageMedia is null || !IsMontageWorkspaceVisible ||
                Editor.Montage.SelectedClip is not { } c ||
                !PathsReferToSameFile(c.PlaybackPath, requestedPath))
            {
                return false;
            }

            // The last frame of an opened source is held in MontageSwapFrame, so the view is not
            // blank while the new file opens.
            if (MontageMedia.Source is not null && _montageMediaOpened)
            {
                PlayerSwapFrame.Hold(MontageSwapFrame, MontageMedia);
            }

            PauseMontagePlayback();
            _montagePlayWhenOpened = play;
            // Play is called below only to open the file, so audio stays muted unless playback was
            // asked for; ApplyMontageClipSound restores the clip's sound later.
            MontageMedia.IsMuted = !play;
            // Cleared so that sound updates and the same-file shortcut wait until the new source
            // reports opened.
            _montageMediaOpened = false;
            _montageMediaOffsetSeconds = requestedPlaybackOffsetSeconds;
            MontageMedia.Source = sourceUri;
            try
            {
                // After this Play, OnMontageMediaOpened pauses the element unless playback was
                // requested; a throw here is ignored.
                MontageMedia.Play();
            }
            catch (Exception error) when (error is InvalidOperationException or NotSupportedException)
            {
            }

            return true;
        });
    }

    private void SuspendMontagePreview()
    {
        // Stops playback, unloads the source, tells the gate the source is closed and shows the
        // placeholder frame again. Safe to call with nothing loaded.
        PauseMontagePlayback();
        if (MontageMedia is not null && MontageMedia.Source is not null)
        {
            MontageMedia.Close();
            MontageMedia.Source = null;
        }

        _montageSourceGate.Closed();
        PlayerSwapFrame.Release(MontageSwapFrame);

        if (MontageInitialFrame is not null)
        {
            MontageInitialFrame.Visibility = Visibility.Visible;
        }
    }

    private void StartMontagePlayback()
    {
        if (MontageMedia?.Source is null ||
            Editor.Montage.SelectedClip is not { } clip)
        {
            return;
        }

        var current = MontageSecondsFromMedia();
        // Playback rewinds to the trim start when the player is before it or within 0.03 s of the
        // end. With a 2–10 s trim, 9.98 s is at or past 9.97, so play restarts at 2 s.
        if (current < clip.StartSeconds || current >= clip.EndSeconds - 0.03)
        {
            MontageMedia.Position = MontageMediaPositionFor(clip.StartSeconds);
            clip.CurrentSeconds = clip.StartSeconds;
        }

        MontageInitialFrame.Visibility = Visibility.Collapsed;
        ApplyMontageClipSound(clip);
        try
        {
            // If Play throws, the flags, timer and button stay in their paused state.
            MontageMedia.Play();
        }
        catch (Exception error) when (error is InvalidOperationException or NotSupportedException)
        {
            return;
        }

        _montageIsPlaying = true;
        // The timer drives OnMontagePlaybackTick, which follows the position and stops at the trim
        // end.
        _montagePlaybackTimer.Start();
        UpdateMontagePlaybackButton(true);
    }

    private void PauseMontagePlayback()
    {
        // The timer always stops and both flags are cleared, so this also cancels a play that was
        // waiting for the media to open.
        _montagePlaybackTimer.Stop();
        if (_montageIsPlaying && MontageMedia is not null)
        {
            try
            {
                MontageMedia.Pause();
            }
            catch (Exception error) when (error is InvalidOperationException or NotSupportedException)
            {
            }
        }

        _montageIsPlaying = false;
        _montagePlayWhenOpened = false;
        UpdateMontagePlaybackButton(false);
    }

    private void UpdateMontagePlaybackButton(bool playing)
    {
        if (MontagePlayGlyph is null || MontagePlayLabel is null)
        {
            return;
        }

        // Both the glyph and the label switch between a pause and a play form together.
        MontagePlayGlyph.Text = playing ? "\uE769" : "\uE768";
        MontagePlayLabel.Text = playing ? "Pause preview" : "Preview clip";
    }

    private void QueueMontageSeek(double seconds)
    {
        if (Editor.Montage.SelectedClip is not { } clip)
        {
            return;
        }

        // The requested time is stored on the clip at once, so the timeline follows even before
        // the player moves.
        clip.CurrentSeconds = seconds;
        if (MontageMedia?.Source is null)
        {
            // With no source loaded, the seek attaches the clip paused; OnMontageMediaOpened then
            // positions it at the stored time.
            AttachMontagePreview(false);
            return;
        }

        // Rapid seeks are coalesced: at most one Render-priority seek is queued, and it reads the
        // clip's latest CurrentSeconds when it runs, so only the last scrub position is applied.
        if (_montageSeekScheduled)
        {
            return;
        }

        _montageSeekScheduled = true;
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            _montageSeekScheduled = false;
            if (_disposed || MontageMedia?.Source is null ||
                Editor.Montage.SelectedClip is not { } current)
            {
                return;
            }

            MontageMedia.Position = MontageMediaPositionFor(current.CurrentSeconds);
            MontageInitialFrame.Visibility = Visibility.Collapsed;
        });
    }

    private void OnMontageMediaOpened(object sender, RoutedEventArgs e)
    {
        if (MontageMedia?.Source is null)
        {
            return;
        }

        // The generation is read now; the deferred calls compare it with the gate's later state.
        var openedSource = _montageSourceGate.Generation;
        // While the gate reports a pending source, this open is not treated as current. The
        // element is paused unless playing, and the gate hears of the open later without any
        // preview state changing.
        if (_montageSourceGate.HasPendingSource)
        {
            if (!_montageIsPlaying)
            {
                try
                {
                    MontageMedia.Pause();
                }
                catch (Exception error) when (error is InvalidOperationException or NotSupportedException)
                {
                }
            }

            _ = Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
            {
                if (!_disposed)
                {
                    _montageSourceGate.Opened(openedSource);
                }
            });
            return;
        }

        // From here the opened source is current: sound updates apply and the same-file shortcut
        // can start playback directly.
        _montageMediaOpened = true;
        var showsClip = Editor.Montage.SelectedClip is not null;
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (!_disposed)
            {
                // The placeholder and held frame are cleared only if no newer source was assigned
                // since this open.
                if (_montageSourceGate.Generation == openedSource)
                {
                    if (showsClip)
                    {
                        MontageInitialFrame.Visibility = Visibility.Collapsed;
                    }
                    PlayerSwapFrame.Release(MontageSwapFrame);
                }
                _montageSourceGate.Opened(openedSource);
            }
        });
        if (Editor.Montage.SelectedClip is not { } clip)
        {
            return;
        }

        // A stored time outside the trim range falls back to the trim start: with range 2–10 and
        // CurrentSeconds 12 the player opens at 2.
        var position = clip.CurrentSeconds < clip.StartSeconds ||
                       clip.CurrentSeconds > clip.EndSeconds
            ? clip.StartSeconds
            : clip.CurrentSeconds;
        clip.CurrentSeconds = position;
        MontageMedia.Position = MontageMediaPositionFor(position);

        // The play request is consumed once, so a later open of the same source does not start
        // playing again.
        if (_montagePlayWhenOpened)
        {
            _montagePlayWhenOpened = false;
            StartMontagePlayback();
            return;
        }

        try
        {
            MontageMedia.Pause();
            // Position is assigned again after Pause, leaving the paused element on the clamped
            // clip time.
            MontageMedia.Position = MontageMediaPositionFor(position);
        }
        catch (Exception error) when (error is InvalidOperationException or NotSupportedException)
        {
        }

        ApplyMontageClipSound(clip);
    }

    private void OnMontageMediaEnded(object sender, RoutedEventArgs e)
    {
        // At the file's natural end, playback stops and the player is sent back to the trim start.
        PauseMontagePlayback();
        if (Editor.Montage.SelectedClip is { } clip)
        {
            QueueMontageSeek(clip.StartSeconds);
        }
    }

    private void OnMontageMediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        if (MontageMedia?.Source is null)
        {
            return;
        }

        // A failed source must never become current; the displayed placeholder and
    // element stay untouched.
        if (_montageSourceGate.HasPendingSource)
        {
            // The failure is reported to the gate after the current dispatcher work, and only if
            // the window still exists.
            var failedSource = _montageSourceGate.Generation;
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                if (!_disposed)
                {
                    _montageSourceGate.Failed(failedSource);
                }
            });
            return;
        }

        // A failure of the current source clears the preview in much the same way as
        // SuspendMontagePreview, without Close, and logs a warning.
        PauseMontagePlayback();
        if (MontageMedia is not null)
        {
            MontageMedia.Source = null;
        }

        _montageSourceGate.Closed();
        PlayerSwapFrame.Release(MontageSwapFrame);
        MontageInitialFrame.Visibility = Visibility.Visible;
        TryWriteLogAsync("WARN",
            "Windows could not play a montage clip in the preview. It can still be exported.",
            e.ErrorException);
    }

    private void OnMontagePlaybackTick(object? sender, EventArgs e)
    {
        if (!_montageIsPlaying || MontageMedia is null || Editor.Montage.SelectedClip is not { } clip)
        {
            return;
        }

        // Each tick copies the player time to the clip, which moves the timeline through the
        // clip's property notifications.
        var current = MontageSecondsFromMedia();
        clip.CurrentSeconds = current;
        // Playback is stopped within 0.025 s of the trim end and snapped to it: with end 10, a
        // reading of 9.98 sets 10 and pauses.
        if (current >= clip.EndSeconds - 0.025)
        {
            MontageMedia.Position = MontageMediaPositionFor(clip.EndSeconds);
            clip.CurrentSeconds = clip.EndSeconds;
            PauseMontagePlayback();
        }
    }

    private void OnMontagePlayPauseClick(object sender, RoutedEventArgs e)
    {
        if (Editor.Montage.SelectedClip is null)
        {
            return;
        }

        if (_montageIsPlaying)
        {
            PauseMontagePlayback();
            return;
        }

        // Attaching with play true either starts the already-loaded file or loads it and starts
        // once opened.
        AttachMontagePreview(true);
    }

    private void OnMontageRangeChanged(object sender, TrimRangeChangedEventArgs e)
    {
        // When editing is not allowed, the control is redrawn from the clip, undoing the drag on
        // screen.
        if (Editor.Montage.SelectedClip is not { } clip || !Editor.Montage.CanEditClips)
        {
            SyncMontageTimeline();
            return;
        }

        PauseMontagePlayback();
        // One event applies one bound, and the player seeks to the bound that moved, so the user
        // sees the new edge frame.
        if (e.StartChanged)
        {
            clip.StartSeconds = e.Start;
        }
        else
        {
            clip.EndSeconds = e.End;
        }

        QueueMontageSeek(e.StartChanged ? clip.StartSeconds : clip.EndSeconds);
    }

    private void OnMontageScrubRequested(object sender, TrimScrubRequestedEventArgs e)
    {
        if (Editor.Montage.SelectedClip is null)
        {
            return;
        }

        PauseMontagePlayback();
        // Scrubbing always pauses first, so the timer does not overwrite the scrubbed time.
        QueueMontageSeek(e.Position);
    }

    private void OnMontageNudgeClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string action } ||
            Editor.Montage.SelectedClip is not { } clip ||
            !Editor.Montage.CanEditClips)
        {
            return;
        }

        // The button Tag holds a bound and a signed number of seconds, such as start:-0.1, parsed
        // with the invariant culture. Any bound other than start adjusts the end.
        var parts = action.Split(':', 2);
        if (parts.Length != 2 ||
            !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var delta))
        {
            return;
        }

        PauseMontagePlayback();
        if (string.Equals(parts[0], "start", StringComparison.Ordinal))
        {
            clip.StartSeconds += delta;
            QueueMontageSeek(clip.StartSeconds);
        }
        else
        {
            clip.EndSeconds += delta;
            QueueMontageSeek(clip.EndSeconds);
        }
    }

    private void OnMontageResetTrimClick(object sender, RoutedEventArgs e)
    {
        if (Editor.Montage.SelectedClip is not { } clip || !Editor.Montage.CanEditClips)
        {
            return;
        }

        PauseMontagePlayback();
        // After the trim is reset, the preview seeks to 0 seconds.
        clip.ResetTrim();
        QueueMontageSeek(0);
    }

    private static MontageClipViewModel? GetTaggedMontageClip(object sender)
    {
        // Row buttons carry their clip in Tag; anything else yields null.
        return sender is FrameworkElement { Tag: MontageClipViewModel clip } ? clip : null;
    }

    private void OnMontageMoveUpClick(object sender, RoutedEventArgs e)
    {
        MoveMontageClipFromRow(sender, MontageListKeyAction.MoveUp);
    }

    private void OnMontageMoveDownClick(object sender, RoutedEventArgs e)
    {
        MoveMontageClipFromRow(sender, MontageListKeyAction.MoveDown);
    }

    private void MoveMontageClipFromRow(object sender, MontageListKeyAction direction)
    {
        if (GetTaggedMontageClip(sender) is not { } clip)
        {
            return;
        }

        // Read before the move, and true only when the button had keyboard focus from keyboard
        // input, so mouse clicks never pull focus.
        var keyboardFocusWithin = sender is UIElement element &&
            element.IsKeyboardFocused &&
            InputManager.Current.MostRecentInputDevice is KeyboardDevice;
        var moved = direction == MontageListKeyAction.MoveUp
            ? Editor.Montage.MoveUp(clip)
            : Editor.Montage.MoveDown(clip);
        if (moved && keyboardFocusWithin)
        {
            // Focus follows the moved clip to whichever arrow can still act, so repeated key
            // presses keep moving it.
            FocusMontageClip(clip, ChooseMontageArrowAfterMove(direction, clip.CanMoveUp, clip.CanMoveDown));
        }
    }

    internal static MontageListKeyAction ChooseMontageArrowAfterMove(
        MontageListKeyAction pressed,
        bool canMoveUp,
        bool canMoveDown)
    {
        // Prefers the arrow just used, falling back to the other one. MoveDown that makes the clip
        // last gives MoveUp, and MoveUp that makes it first gives MoveDown. None gives MoveUp if
        // possible, and a clip that cannot move either way gives None.
        return pressed switch
        {
            MontageListKeyAction.MoveUp when canMoveUp => MontageListKeyAction.MoveUp,
            MontageListKeyAction.MoveDown when canMoveDown => MontageListKeyAction.MoveDown,
            MontageListKeyAction.MoveDown when canMoveUp => MontageListKeyAction.MoveUp,
            MontageListKeyAction.MoveDown => MontageListKeyAction.None,
            not MontageListKeyAction.MoveUp when canMoveUp => MontageListKeyAction.MoveUp,
            _ when canMoveDown => MontageListKeyAction.MoveDown,
            _ => MontageListKeyAction.None
        };
    }

    private void OnMontageRemoveClipClick(object sender, RoutedEventArgs e)
    {
        if (GetTaggedMontageClip(sender) is { } clip)
        {
            RemoveMontageClip(clip);
        }
    }

    private bool RemoveMontageClip(MontageClipViewModel clip)
    {
        if (!Editor.Montage.CanEditClips)
        {
            return false;
        }

        // The preview is suspended only when the removed clip is the one being shown.
        if (ReferenceEquals(Editor.Montage.SelectedClip, clip))
        {
            SuspendMontagePreview();
        }

        return Editor.Montage.Remove(clip);
    }

    private void OnMontageClearClick(object sender, RoutedEventArgs e)
    {
        var montage = Editor.Montage;
        if (!montage.CanEditClips || !montage.HasClips)
        {
            return;
        }

        // A montage with a single clip is cleared without asking for confirmation.
        if (montage.Clips.Count > 1 &&
            !FlashbackDialog.Show(
                this,
                "Clear the montage?",
                "Every clip, trim and song is removed from the montage.",
                "The clips themselves stay in your Library.",
                "Clear montage",
                "Cancel",
                FlashbackDialogTone.Neutral,
                false))
        {
            return;
        }

        SuspendMontagePreview();
        montage.Clear();
    }

    private async void OnMontageChooseMusicClick(object sender, RoutedEventArgs e)
    {
        var montage = Editor.Montage;
        if (_disposed || !montage.CanEditMusic)
        {
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a song for the montage",
            Filter = MontageMusicFilter,
            CheckFileExists = true,
            Multiselect = false,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)
        };
        if (FilePickers.Show(dialog, this) != true || _disposed)
        {
            return;
        }

        // A null registration means no new interface work may start, so the song is not applied;
        // the registration is released when the method ends after the await.
        using var pendingMusic = _interfaceAsyncWork.TryRegister();
        if (pendingMusic is null)
        {
            return;
        }

        await montage.SetMusicAsync(dialog.FileName);
    }

    private void OnMontageRemoveMusicClick(object sender, RoutedEventArgs e)
    {
        Editor.Montage.ClearMusic();
    }

    private void OnMontageAddClipsClick(object sender, RoutedEventArgs e)
    {
        var montage = Editor.Montage;
        if (!montage.CanAddClips)
        {
            return;
        }

        if (_captureMutation.IsUnavailable)
        {
            ShowActionError("Wait for the current capture change to finish before adding clips.");
            return;
        }

        // The picker is limited to the slots left under 20 clips, counted from the clips already
        // in the montage.
        var picker = new LibraryClipPickerViewModel(
            _viewModel.Clips,
            true,
            null,
            20 - montage.Clips.Count);
        var outcome = LibraryClipPickerWindow.Show(
            this,
            picker,
            MontageLibraryPickerTitle,
            MontageLibraryPickerMessage,
            out var chosen);
        // The picker is modal, so the window and montage state are checked again afterwards.
        if (_disposed || !montage.CanAddClips)
        {
            return;
        }

        if (outcome == LibraryClipPickerOutcome.Picked && chosen.Count > 0)
        {
            AddClipsToMontage(chosen);
        }
        else if (outcome == LibraryClipPickerOutcome.OpenFile)
        {
            BrowseFilesForMontage();
        }
    }

    private void BrowseFilesForMontage()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = MontageLibraryPickerTitle,
            Filter = "Video clips|*.mp4;*.m4v;*.mov;*.mkv;*.webm",
            CheckFileExists = true,
            Multiselect = true,
            InitialDirectory = GetClipRoot()
        };
        if (FilePickers.Show(dialog, this) == true)
        {
            AddFilesToMontage(dialog.FileNames);
        }
    }

    private void AddDroppedFilesToMontage(IDataObject data)
    {
        if (_captureMutation.IsUnavailable)
        {
            ShowActionError("Wait for the current capture change to finish before adding clips.");
            return;
        }

        // All dropped paths are passed on; ResolveMontageSource skips any that are not existing
        // files.
        AddFilesToMontage(GetDroppedFilePaths(data));
    }

    /// Resolves dropped or browsed files to clips and appends them. A file outside
    /// the library gets a synthetic clip.
    private void AddFilesToMontage(string[] paths)
    {
        if (!Editor.Montage.CanAddClips || paths.Length == 0)
        {
            return;
        }

        // Paths that do not resolve are skipped, so the result may be shorter than the input or
        // empty.
        var resolved = new List<ClipItem>(paths.Length);
        foreach (var path in paths)
        {
            var clip = ResolveMontageSource(path);
            if (clip is not null)
            {
                resolved.Add(clip);
            }
        }

        AddClipsToMontage(resolved);
    }

    private void AddClipsToMontage(IEnumerable<ClipItem> clips)
    {
        var montage = Editor.Montage;
        if (!montage.CanAddClips)
        {
            return;
        }

        montage.AddClips(clips);
        // The first clips added to an empty preview are attached paused; otherwise the current
        // preview is left alone.
        if (MontageMedia?.Source is null)
        {
            AttachMontagePreview(false);
        }
    }

    /// Returns the library clip for a path (matching however the caller spelled it),
    /// or a synthetic clip for a file that lives outside the library.
    private ClipItem? ResolveMontageSource(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // The library is matched with PathsReferToSameFile, so the same file spelled in
            // another form still finds its library entry.
            var library = _viewModel.Clips.FirstOrDefault(
                clip => PathsReferToSameFile(clip.FilePath, full));
            if (library is not null)
            {
                return library;
            }

            var info = new FileInfo(full);
            if (!info.Exists)
            {
                return null;
            }

            var root = GetClipRoot();
            string? gameName = null;
            var directory = info.DirectoryName;
            // A game name is looked up only for files under the clip root.
            if (directory is not null && IsPathInside(directory, root))
            {
                gameName = ResolveLibraryFolderGameName(root, full);
            }

            var name = Path.GetFileNameWithoutExtension(full);
            // The new clip uses the file name for both name fields and a zero duration; its
            // creation time is converted to local time.
            return new ClipItem(
                name,
                full,
                new DateTimeOffset(info.CreationTimeUtc).ToLocalTime(),
                TimeSpan.Zero,
                info.Length,
                name,
                gameName);
        }
        catch (Exception error) when (
            error is ArgumentException or NotSupportedException or PathTooLongException or
                IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Any path or file access error makes the file count as unresolved rather than
            // stopping the whole add.
            return null;
        }
    }

    #region List reordering and dragging

    private void OnMontageListPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Drag state is cleared on every press, so a press on a button or on empty space never
        // starts a drag.
        _montageDragStart = null;
        _montageDragClip = null;
        if (!Editor.Montage.CanEditClips ||
            IsInsideButton(e.OriginalSource as DependencyObject))
        {
            return;
        }

        if (ItemsControl.ContainerFromElement(MontageClipList, e.OriginalSource as DependencyObject)
                is not ListBoxItem { DataContext: MontageClipViewModel clip })
        {
            return;
        }

        // The press point is taken relative to the list so that later mouse moves can be compared
        // with it.
        _montageDragStart = e.GetPosition(MontageClipList);
        _montageDragClip = clip;
    }
    #endregion
}
