/*
 * Sources of a clip length: tap, double tap, or explicit duration.
 */
namespace Flashback.Core.Models;

public enum ClipLengthGesture
{
    Tap,
    DoubleTap,
    ExplicitDuration
}
