/*
 * Immutable records holding one snapshot of audio exclusion state, keyed by exclusion, with the
 * default render endpoint ID and an optional failure.
 */
using Flashback.Core.Models;

namespace Flashback.Infrastructure.Media;

internal sealed record AudioExclusionObservation(
    IReadOnlyDictionary<EditableAudioExclusion, AudioProcessSelection> Selections,
    IReadOnlyDictionary<EditableAudioExclusion, IReadOnlySet<string>> ActiveRenderEndpointIds,
    string DefaultRenderEndpointId,
    Exception? Failure = null,
    IReadOnlyDictionary<EditableAudioExclusion, IReadOnlyList<AudioActiveRoot>>? ActiveRoots = null);

/// <summary>
/// Pairs a root process ID and its target with a set of endpoint IDs.
/// </summary>
internal sealed record AudioActiveRoot(
    int RootProcessId,
    AudioProcessTarget Target,
    IReadOnlySet<string> EndpointIds);
