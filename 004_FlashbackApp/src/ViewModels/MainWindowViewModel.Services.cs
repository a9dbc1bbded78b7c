using System.Globalization;
using System.Security;
using Flashback.App.Windows;
using Flashback.Core.Models;

namespace Flashback.App.ViewModels;

// The window's view model and the services behind it: the capture folder monitor, voice commands,
// the device lists, the encoder check, and the setting texts those services feed.
public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// A monitor of the configured capture folder, whose changes reconcile the library.
    /// </summary>
    private LibraryFolderMonitor CreateLibraryFolderMonitor()
    {
        var monitor = new LibraryFolderMonitor(OnLibraryFolderChanged);
        try
        {
            monitor.Bind(GetActiveClipDirectory(_settings));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException
                                          or IOException or UnauthorizedAccessException or SecurityException)
        {
            // A folder that can't be watched now is bound again when the library is next asked
            // to reconcile.
        }

        return monitor;
    }

    /// <summary>
    /// Runs scheduled reconciliations one after another until no newer one was asked for: waits
    /// for the pending immediate update, rebinds a failed folder watcher when recovery asked for it,
    /// then reads the library again.
    /// </summary>
    private async Task ReconcileLibraryWorkerAsync(long workerGeneration, CancellationToken cancellationToken)
    {
        while (true)
        {
            long scheduleVersion;
            Task immediateUpdate;
            long? rebindGeneration;
            lock (_libraryReconciliationLock)
            {
                if (_disposed || cancellationToken.IsCancellationRequested
                    || workerGeneration != _libraryReconciliationWorkerGeneration)
                {
                    _libraryReconciliationWorkerRunning = false;
                    return;
                }

                scheduleVersion = _libraryReconciliationScheduleVersion;
                immediateUpdate = _pendingLibraryImmediateUpdate ?? Task.CompletedTask;
                _pendingLibraryImmediateUpdate = null;
                rebindGeneration = _pendingLibraryMonitorRebindGeneration;
                _pendingLibraryMonitorRebindGeneration = null;
            }

            try
            {
                // A failed immediate update is covered by the full read below.
                await immediateUpdate.ConfigureAwait(true);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
            }

            if (rebindGeneration is { } generation)
            {
                _libraryFolderMonitor?.Rebind(generation);
            }

            try
            {
                await RefreshClipsQuietlyAsync(cancellationToken).ConfigureAwait(true);
            }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException
                                              or IOException or UnauthorizedAccessException)
            {
            }

            lock (_libraryReconciliationLock)
            {
                if (_disposed || scheduleVersion == _libraryReconciliationScheduleVersion)
                {
                    _libraryReconciliationWorkerRunning = false;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// A spoken command saves a replay or a screenshot on the interface thread, as the buttons do.
    /// Saying upload saves the replay, which the App then hands to the Cloud upload queue.
    /// </summary>
    private void OnVoiceClipRequested(VoiceCommand command)
    {
        if (_disposed)
        {
            return;
        }

        _ = RunOnInterfaceThreadAsync(() =>
        {
            if (_disposed || !_settings.VoiceCommandsEnabled)
            {
                return;
            }

            if (command == VoiceCommand.TakeScreenshot)
            {
                _ = SaveScreenshotAsync();
            }
            else if (command == VoiceCommand.UploadReplay && VoiceUploadEnabled)
            {
                _ = SaveReplayForVoiceUploadAsync();
            }
            else
            {
                _ = SaveReplayAsync();
            }
        });
    }

    private void ApplyVoiceCommandStatus(VoiceCommandStatusSnapshot snapshot)
    {
        if (_disposed)
        {
            return;
        }

        _voiceCommandStatus = snapshot;
        OnPropertyChanged(nameof(VoiceCommandStatusText));
        OnPropertyChanged(nameof(VoiceCommandStatusDetail));
        OnPropertyChanged(nameof(VoiceCommandStatusState));
    }

    /// <summary>
    /// Lists the devices once the window is up rather than while it is being built.
    /// </summary>
    private async Task RefreshAudioDevicesAsync()
    {
        await Task.Yield();
        if (!_disposed)
        {
            RefreshAudioDevices();
        }
    }

    /// <summary>
    /// Hands the voice service the saved settings, so it opens the chosen microphone when voice
    /// commands are on.
    /// </summary>
    private async Task RefreshVoiceMicrophonesAsync()
    {
        await Task.Yield();
        if (_disposed)
        {
            return;
        }

        try
        {
            await _voiceCommandService.ApplySettingsAsync(_settings);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            RuntimeLog.Warning(RuntimeLog.Composition, $"Voice controls could not start. {exception.Message}");
        }
    }

    /// <summary>
    /// The encoder check waits for the window to be built, then runs in the background.
    /// </summary>
    private async Task ComputeDeferredRecorderCodecCapabilitiesAsync()
    {
        await Task.Yield();
        await LoadCodecCapabilitiesAsync();
    }

    /// <summary>
    /// The picker's replay lengths within the allowed range, each once, shortest first.
    /// </summary>
    internal static IReadOnlyList<int> NormalizeClipDurations(IReadOnlyList<int> durations) =>
        durations
            .Where(seconds => seconds is >= RecordingSettings.MinimumClipSeconds
                and <= ClipDurationOptionPolicy.MaximumClipDurationSeconds)
            .Distinct()
            .Order()
            .ToArray();

    internal static string FormatResolution(OutputResolution resolution) => resolution switch
    {
        OutputResolution.Source => "Native",
        OutputResolution.Hd720 => "720p",
        OutputResolution.FullHd1080 => "1080p",
        OutputResolution.QuadHd1440 => "1440p",
        OutputResolution.UltraHd2160 => "4K",
        _ => resolution.ToString()
    };

    internal static string DescribeResolution(OutputResolution resolution) =>
        resolution == OutputResolution.Source ? "Native · same as the display" : FormatResolution(resolution);

    private IReadOnlyList<SettingOption<ClipSoundPreset>> BuildClipSoundOptions() =>
    [
        new(ClipSoundPreset.None, ClipSoundPreset.None.DisplayName()),
        new(ClipSoundPreset.Soft, ClipSoundPreset.Soft.DisplayName()),
        new(ClipSoundPreset.Pulse, ClipSoundPreset.Pulse.DisplayName()),
        new(
            ClipSoundPreset.Custom,
            string.IsNullOrWhiteSpace(CustomClipSoundPath)
                ? ClipSoundPreset.Custom.DisplayName()
                : "Custom file: " + Path.GetFileName(CustomClipSoundPath))
    ];

    /// <summary>
    /// The colour without its opacity, as #RRGGBB.
    /// </summary>
    internal static string GetOpaqueWindowOutlineColor(string color) =>
        color.Length == 9 ? "#" + color[3..] : color;

    internal static int GetWindowOutlineOpacityPercent(string color) =>
        color.Length == 9 && byte.TryParse(color.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var alpha)
            ? (int)Math.Round(alpha * 100d / 255d)
            : 100;

    /// <summary>
    /// The chosen colour with the current opacity kept.
    /// </summary>
    internal static string WithWindowOutlineColorChoice(string current, string choice) =>
        WithWindowOutlineOpacity(GetOpaqueWindowOutlineColor(choice), GetWindowOutlineOpacityPercent(current));

    /// <summary>
    /// The colour with its opacity set, never below MinimumWindowOutlineOpacityPercent.
    /// </summary>
    internal static string WithWindowOutlineOpacity(string current, int percent)
    {
        var alpha = (int)Math.Round(Math.Clamp(percent, MinimumWindowOutlineOpacityPercent, 100) * 255d / 100d);
        return "#" + alpha.ToString("X2", CultureInfo.InvariantCulture) + GetOpaqueWindowOutlineColor(current)[1..].ToUpperInvariant();
    }

    /// <summary>
    /// The colour the outline is drawn in, as #AARRGGBB.
    /// </summary>
    internal static string GetWindowOutlineDisplayColor(string color) =>
        color.Length == 9 ? color : WithWindowOutlineOpacity(color, 100);

    /// <summary>
    /// A colour picked outside the offered ones joins the list, so the picker can show it.
    /// </summary>
    private void EnsureWindowOutlineColorOption(string opaqueColor)
    {
        if (WindowOutlineColors is { } colors
            && !colors.Any(option => string.Equals(option.Value, opaqueColor, StringComparison.OrdinalIgnoreCase)))
        {
            colors.Add(new SettingOption<string>(opaqueColor, "Custom"));
        }
    }
}
