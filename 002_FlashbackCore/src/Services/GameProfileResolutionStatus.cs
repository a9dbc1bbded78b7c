/*
 * Possible outcomes when resolving which game profile, if any, applies.
 */
namespace Flashback.Core.Services;

public enum GameProfileResolutionStatus
{
    GlobalSettings,
    ProfilesDisabled,
    NoDetectedGame,
    NoMatch,
    Applied,
    AmbiguousMatch,
    InvalidProfile
}
