namespace Flashback.Core.Models;

/// <summary>
/// The single system-audio exception of schema 20 settings, replaced by EditableAudioExclusion.
/// </summary>
[Obsolete("Schema 20 only; use EditableAudioExclusion.")]
public enum AudioExceptionType
{
    None,
    ExcludeDiscord,
    ExcludeThisApp,
    ExcludeCustomProcess
}
