/*
 * Kinds of overlay key: keyboard key, mouse, or space bar.
 */
namespace Flashback.Core.Models;

public enum InputOverlayKeyKind
{
    Key,
    Mouse,
    SpaceBar
}
