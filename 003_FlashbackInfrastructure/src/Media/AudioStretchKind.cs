/*
 * Kinds of audio stretch handling: Idle, Subtract, Skip, or Unsafe.
 */
namespace Flashback.Infrastructure.Media;

internal enum AudioStretchKind
{
    Idle,
    Subtract,
    Skip,
    Unsafe
}
