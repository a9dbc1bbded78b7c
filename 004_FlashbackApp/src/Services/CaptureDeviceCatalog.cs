using Flashback.Core.Models;
using Flashback.Core.Services;
using NAudio.CoreAudioApi;
using FormsScreen = System.Windows.Forms.Screen;

namespace Flashback.App.Services;

/// <summary>
/// The displays, microphones and audio outputs Windows has now, read through Windows Forms' screen
/// list and NAudio's MMDeviceEnumerator. The catalog for voice commands lists microphones alone and
/// marks the default communications microphone as the default one.
/// </summary>
public sealed class CaptureDeviceCatalog : ICaptureDeviceCatalog
{
    private readonly bool _voiceOnly;

    /// <param name="voiceOnly">True for the voice commands' catalog.</param>
    public CaptureDeviceCatalog(bool voiceOnly = false)
    {
        _voiceOnly = voiceOnly;
    }

    public IReadOnlyList<CaptureDeviceInfo> GetDisplays() =>
        _voiceOnly
            ? []
            : FormsScreen.AllScreens
                .Select(screen => new CaptureDeviceInfo(
                    screen.DeviceName,
                    $"{screen.Bounds.Width} × {screen.Bounds.Height}",
                    IsDefault: screen.Primary))
                .ToArray();

    public IReadOnlyList<CaptureDeviceInfo> GetMicrophones() =>
        ListEndpoints(DataFlow.Capture, _voiceOnly ? Role.Communications : Role.Console);

    public IReadOnlyList<CaptureDeviceInfo> GetAudioOutputs() =>
        _voiceOnly ? [] : ListEndpoints(DataFlow.Render, Role.Console);

    /// <summary>
    /// The active endpoints of one direction; empty when Windows' audio service can't be asked.
    /// </summary>
    private static IReadOnlyList<CaptureDeviceInfo> ListEndpoints(DataFlow flow, Role defaultRole)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            string? defaultId = null;
            if (enumerator.HasDefaultAudioEndpoint(flow, defaultRole))
            {
                using var defaultDevice = enumerator.GetDefaultAudioEndpoint(flow, defaultRole);
                defaultId = defaultDevice.ID;
            }

            var devices = new List<CaptureDeviceInfo>();
            foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
            {
                using (device)
                {
                    devices.Add(new CaptureDeviceInfo(
                        device.ID,
                        device.FriendlyName,
                        IsDefault: string.Equals(device.ID, defaultId, StringComparison.OrdinalIgnoreCase)));
                }
            }

            return devices;
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException
                                              or InvalidCastException or UnauthorizedAccessException
                                              or PlatformNotSupportedException)
        {
            return [];
        }
    }
}
