namespace Flashback.App.Windows;

/// <summary>How the prior Flashback was handled during update/install.</summary>
internal enum LegacyCleanupResult
{
    /// <summary>
    /// No prior install was found.
    /// </summary>
    NothingToDo,
    Replaced,
    Incomplete,
    /// <summary>
    /// The prior install was only partly removed.
    /// </summary>
    Refused
}
