using System;

namespace Flashback.Core.Models;

/// <summary>
/// Bit flags, so several sources combine, e.g. Discord | Browser is 5.
/// </summary>
[Flags]
public enum EditableAudioExclusion
{
    None = 0,
    Discord = 1 << 0,
    Spotify = 1 << 1,
    Browser = 1 << 2
}
