/*
 * Five overlay arrangements; only the lower row has a center member.
 */
namespace Flashback.Core.Models;

public enum InputOverlayArrangement
{
    LowerLeft,
    LowerCenter,
    LowerRight,
    UpperLeft,
    UpperRight
}
