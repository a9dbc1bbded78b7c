namespace Flashback.Core.Models;

public static class ClipSoundPresetNames
{
    /// <summary>
    /// The name the sound pickers show for a preset.
    /// </summary>
    public static string DisplayName(this ClipSoundPreset preset) => preset switch
    {
        ClipSoundPreset.None => "No sound",
        ClipSoundPreset.Soft => "Quiet click",
        ClipSoundPreset.Pulse => "Flashback pop",
        ClipSoundPreset.Custom => "Custom file",
        _ => preset.ToString()
    };
}
