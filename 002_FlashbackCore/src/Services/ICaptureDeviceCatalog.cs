/*
 * Lists the displays, microphones and audio outputs available for capture.
 */
using Flashback.Core.Models;

namespace Flashback.Core.Services;

public interface ICaptureDeviceCatalog
{
    IReadOnlyList<CaptureDeviceInfo> GetDisplays();
    IReadOnlyList<CaptureDeviceInfo> GetMicrophones();
    /// <summary>
    /// Implementations that don't override this report no audio outputs.
    /// </summary>
    IReadOnlyList<CaptureDeviceInfo> GetAudioOutputs() => [];
}
