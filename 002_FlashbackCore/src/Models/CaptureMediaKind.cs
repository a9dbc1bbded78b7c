/*
 * Tells video captures apart from screenshots; Video is value zero.
 */
namespace Flashback.Core.Models;

public enum CaptureMediaKind
{
    Video,
    Screenshot
}
