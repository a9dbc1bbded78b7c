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
    Browser = 1 << 2,
    /// <summary>Flashback's own audio, migrated from the legacy "exclude this app" choice.</summary>
    CurrentProcessTree = 1 << 3,
    /// <summary>User-chosen processes, migrated from the legacy "exclude a custom process" choice.</summary>
    CustomProcesses = 1 << 4
}
