/*
 * Result of comparing a display identity: a match, missing, or changed.
 */
namespace Flashback.Infrastructure.Media;

internal enum ScreenRecorderDisplayIdentityMatch
{
    Match,
    Missing,
    Changed
}
