/*
 * Declares a record pairing an activity flag with a physical device id, plus an
 * InvalidOperationException subtype for display identity failures.
 */
namespace Flashback.Infrastructure.Media;

internal readonly record struct ScreenRecorderPhysicalDisplayCandidate(
    bool IsActive,
    string PhysicalDeviceId);

internal sealed class ScreenRecorderDisplayIdentityException : InvalidOperationException
{
    public ScreenRecorderDisplayIdentityException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying failure as InnerException, so catchers of this type still see its
    /// cause.
    /// </summary>
    public ScreenRecorderDisplayIdentityException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
