/*
 * Overlay presets for three game genres, plus Custom; Fps is zero.
 */
namespace Flashback.Core.Models;

public enum InputOverlayPreset
{
    Fps,
    BattleRoyale,
    Moba,
    Custom
}
