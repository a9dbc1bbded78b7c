/*
 * Route states for an audio root: Inactive, Captured, Elsewhere, Both.
 */
namespace Flashback.Infrastructure.Media;

internal enum AudioRootRoute
{
    Inactive,
    Captured,
    Elsewhere,
    Both
}
