namespace Flashback.Core.Models;

/// <summary>
/// Sound played when a clip is saved; Custom needs a chosen sound.
/// </summary>
public enum ClipSoundPreset
{
    Pulse,
    Soft,
    Prism,
    Minimal,
    Custom,
    /// <summary>No sound is played when a clip is saved.</summary>
    None
}
