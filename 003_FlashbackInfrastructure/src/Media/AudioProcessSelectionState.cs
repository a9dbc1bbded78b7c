namespace Flashback.Infrastructure.Media;

/// <summary>Resolution state of the audio process selection, owned by the session coordinator.</summary>
internal enum AudioProcessSelectionState
{
    /// <summary>No process is selected; the user must choose a specific video window.</summary>
    None,
    /// <summary>A single captured process is selected; the engine binds the loopback client to its exact process identifier.</summary>
    Target,
    /// <summary>Two or more captured processes resolve to the same executable image path; the user must disambiguate.</summary>
    Ambiguous
}
