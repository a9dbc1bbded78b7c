using Flashback.Core.Models;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// One process tree whose audio an exclusion removes, named by its root process. The start time
/// tells a reused process id apart from the process it once named.
/// </summary>
internal sealed record AudioProcessTarget(
    int ProcessId,
    string ProcessName,
    long? StartedAtUtcTicks = null);

/// <summary>
/// The process trees one exclusion resolves to. <see cref="Target"/> is set only when exactly one
/// tree is selected; <see cref="Targets"/> is never null.
/// </summary>
internal sealed record AudioProcessSelection(
    AudioProcessSelectionState State,
    AudioProcessTarget? Target,
    IReadOnlyList<AudioProcessTarget>? SelectedTargets)
{
    public static AudioProcessSelection None { get; } = new(AudioProcessSelectionState.None, null, null);

    public IReadOnlyList<AudioProcessTarget> Targets =>
        SelectedTargets ?? (Target is null ? [] : [Target]);

    /// <summary>No targets is the None selection; one target is also the single <see cref="Target"/>.</summary>
    public static AudioProcessSelection Selected(IReadOnlyList<AudioProcessTarget> targets) =>
        targets.Count == 0
            ? None
            : new(AudioProcessSelectionState.Target, targets.Count == 1 ? targets[0] : null, [.. targets]);
}

/// <summary>An audio session's process, classified under one exclusion with the tree it belongs to.</summary>
internal sealed record AudioSessionProcessMatch(
    EditableAudioExclusion Exclusion,
    AudioProcessSelection Selection);
