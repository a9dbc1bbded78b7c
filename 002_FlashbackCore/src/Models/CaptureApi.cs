/*
 * Picks the capture backend: Windows Graphics Capture or Desktop Duplication.
 */
namespace Flashback.Core.Models;

public enum CaptureApi
{
    WindowsGraphicsCapture,
    DesktopDuplication
}
