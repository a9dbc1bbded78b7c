/*
 * Named recording presets plus Custom; Competitive is the zero default.
 */
namespace Flashback.Core.Models;

public enum RecordingPreset
{
    Competitive,
    Balanced,
    Quality,
    HighMotion,
    Custom
}
