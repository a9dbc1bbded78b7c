namespace Flashback.Core.Models;

/// <summary>
/// Sound played when a clip is saved; Custom needs a chosen sound, None plays nothing.
/// </summary>
public enum ClipSoundPreset
{
    Pulse,
    Soft,
    Prism,
    Minimal,
    Custom,
    None
}
