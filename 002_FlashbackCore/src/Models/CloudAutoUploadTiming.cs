/*
 * When automatic cloud upload runs: after playing or right away.
 */
namespace Flashback.Core.Models;

public enum CloudAutoUploadTiming
{
    AfterPlaying,
    RightAway
}
