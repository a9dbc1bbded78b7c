/*
 * Finds which running process trees play sound for each audio exclusion, and on request classifies
 * the process behind one session. An observation goes through every active render endpoint and
 * reads its active sessions. It maps each session's process by executable name to the first
 * covering exclusion in the list, walks up the parent table to the tree's root, and groups
 * endpoint ids per root. Roots are identified by id plus start time, so a reused process id is not
 * taken for the same process. Every device, session and collection is handed to
 * NAudioCoreAudioCleanup in a finally block.
 */
using System.Diagnostics;
using Flashback.Core.Models;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Finds the process trees behind the audio sessions of the apps an exclusion names, and where
/// they play. A tree is named by its root: the highest ancestor that is still the same app.
/// </summary>
internal static class AudioProcessLocator
{
    /// <summary>Executable names (without extension) of the apps each exclusion covers.</summary>
    private static readonly IReadOnlyDictionary<EditableAudioExclusion, string[]> ExecutableNames =
        new Dictionary<EditableAudioExclusion, string[]>
        {
            [EditableAudioExclusion.Discord] = ["discord", "discordptb", "discordcanary"],
            [EditableAudioExclusion.Spotify] = ["spotify"],
            [EditableAudioExclusion.Browser] = ["chrome", "msedge", "firefox", "brave", "opera", "vivaldi"],
        };

    /// <summary>
    /// The same process: equal ids, and start times that agree wherever both are known.
    /// </summary>
    public static bool IsSameProcess(AudioProcessTarget first, AudioProcessTarget second) =>
        first.ProcessId == second.ProcessId
        && (first.StartedAtUtcTicks is not { } firstStart
            || second.StartedAtUtcTicks is not { } secondStart
            || firstStart == secondStart);

    /// <summary>Whether two selections name the same state and the same process trees.</summary>
    public static bool Matches(AudioProcessSelection baseline, AudioProcessSelection current) =>
        baseline.State == current.State
        && baseline.Targets.Count == current.Targets.Count
        && baseline.Targets.All(target => current.Targets.Any(other => IsSameProcess(target, other)));

    /// <summary>
    /// Reads every active playback endpoint's sessions once. A failure is returned in the
    /// observation, with nothing selected, rather than thrown.
    /// </summary>
    public static AudioExclusionObservation GetCurrentObservation(IReadOnlyList<EditableAudioExclusion> exclusions)
    {
        ArgumentNullException.ThrowIfNull(exclusions);
        // One empty root table is built per requested exclusion, keyed by root process id, so
        // every exclusion appears in the result even when nothing of it plays.
        var roots = exclusions.ToDictionary(exclusion => exclusion, _ => new Dictionary<int, (AudioProcessTarget? Target, HashSet<string> Endpoints)>());
        try
        {
            // The parent table is read once and shared by all root walks, so every root in one
            // observation comes from the same snapshot.
            var parents = ProcessFamily.ReadParents();
            using var enumerator = new MMDeviceEnumerator();
            string defaultEndpointId;
            // Only the default endpoint's id is kept; the device itself is released straight away.
            var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            try
            {
                defaultEndpointId = defaultDevice.ID;
            }
            finally
            {
                NAudioCoreAudioCleanup.DisposeDevice(defaultDevice);
            }

            var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            try
            {
                for (var deviceIndex = 0; deviceIndex < devices.Count; deviceIndex++)
                {
                    var device = devices[deviceIndex];
                    try
                    {
                        ObserveEndpoint(device, exclusions, parents, roots);
                    }
                    finally
                    {
                        NAudioCoreAudioCleanup.DisposeDevice(device);
                    }
                }
            }
            finally
            {
                NAudioCoreAudioCleanup.ReleaseDeviceCollection(devices);
            }

            // The selection per exclusion comes from its roots' targets. The endpoint set merges
            // all of those roots' endpoint ids, ignoring case, and ActiveRoots lists each root id
            // with its target and endpoints.
            return new AudioExclusionObservation(
                roots.ToDictionary(pair => pair.Key, pair => SelectionOf(pair.Value.Values.Select(root => root.Target))),
                roots.ToDictionary(pair => pair.Key, pair => (IReadOnlySet<string>)pair.Value.Values
                    .SelectMany(root => root.Endpoints).ToHashSet(StringComparer.OrdinalIgnoreCase)),
                defaultEndpointId,
                ActiveRoots: roots.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<AudioActiveRoot>)pair.Value
                    .Select(root => new AudioActiveRoot(root.Key, root.Value.Target!, root.Value.Endpoints))
                    .ToArray()));
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            // Any failure except running out of memory discards whatever was gathered and returns
            // empty maps, an empty default endpoint id and the exception, so callers never act on
            // a partial result.
            return new AudioExclusionObservation(
                new Dictionary<EditableAudioExclusion, AudioProcessSelection>(),
                new Dictionary<EditableAudioExclusion, IReadOnlySet<string>>(),
                string.Empty,
                failure);
        }
    }

    /// <summary>
    /// The exclusions the process behind an audio session falls under, each with its tree.
    /// </summary>
    /// <exception cref="AudioSessionProcessExitedException">The process has already ended.</exception>
    public static IReadOnlyList<AudioSessionProcessMatch> ClassifyAudioSessionProcess(
        int processId,
        IReadOnlyList<EditableAudioExclusion> exclusions)
    {
        ArgumentNullException.ThrowIfNull(exclusions);
        // A name that cannot be read means the process is gone, which is reported as an exception
        // rather than as no match.
        var name = ReadProcessName(processId) ?? throw new AudioSessionProcessExitedException(processId);
        // Only the first exclusion in list order that covers the name is returned, even when a
        // later one covers it too.
        var exclusion = exclusions.FirstOrDefault(candidate => Covers(candidate, name));
        if (exclusion == EditableAudioExclusion.None)
        {
            return [];
        }

        // Unlike an observation, this reads a fresh parent table for the single walk.
        var root = FindRoot(processId, exclusion, ProcessFamily.ReadParents());
        var target = ReadTarget(root);
        // A root whose start time cannot be read makes the match Ambiguous rather than selecting a
        // process that might be the wrong one.
        return [new AudioSessionProcessMatch(exclusion, target is null
            ? new AudioProcessSelection(AudioProcessSelectionState.Ambiguous, null, null)
            : AudioProcessSelection.Selected([target]))];
    }

    private static void ObserveEndpoint(
        MMDevice device,
        IReadOnlyList<EditableAudioExclusion> exclusions,
        IReadOnlyDictionary<int, int> parents,
        Dictionary<EditableAudioExclusion, Dictionary<int, (AudioProcessTarget? Target, HashSet<string> Endpoints)>> roots)
    {
        var endpointId = device.ID;
        var manager = device.AudioSessionManager;
        SessionCollection? sessions = null;
        try
        {
            sessions = manager.Sessions;
            for (var index = 0; index < sessions.Count; index++)
            {
                var session = sessions[index];
                try
                {
                    var processId = (int)session.GetProcessID;
                    // Sessions with no owning process id, or that are not currently active, are
                    // skipped.
                    if (processId <= 0 || session.State != AudioSessionState.AudioSessionStateActive) continue;
                    var name = ReadProcessName(processId);
                    var exclusion = name is null ? EditableAudioExclusion.None : exclusions.FirstOrDefault(candidate => Covers(candidate, name));
                    if (exclusion == EditableAudioExclusion.None) continue;
                    var root = FindRoot(processId, exclusion, parents);
                    var trees = roots[exclusion];
                    // Each root is read once per observation; later sessions of the same tree, on
                    // this or another endpoint, only add their endpoint id. Example: two chrome
                    // processes under one chrome root, playing on speakers and a headset, give one
                    // entry with two endpoint ids.
                    if (!trees.TryGetValue(root, out var tree))
                    {
                        tree = (ReadTarget(root), new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                        trees[root] = tree;
                    }

                    tree.Endpoints.Add(endpointId);
                }
                finally
                {
                    // Each session control is released even when a step above throws or skips to
                    // the next session.
                    NAudioCoreAudioCleanup.DisposeSessionControl(session);
                }
            }
        }
        finally
        {
            NAudioCoreAudioCleanup.DisposeSessionManager(manager, sessions);
        }
    }

    /// <summary>
    /// Nothing found is the None selection; a tree that could not be identified makes the whole
    /// selection ambiguous, since its audio could be neither subtracted nor ruled out.
    /// </summary>
    private static AudioProcessSelection SelectionOf(IEnumerable<AudioProcessTarget?> targets)
    {
        var list = targets.ToList();
        // One unidentifiable root makes the whole exclusion Ambiguous, even when its other roots
        // were identified.
        return list.Any(target => target is null)
            ? new AudioProcessSelection(AudioProcessSelectionState.Ambiguous, null, null)
            : AudioProcessSelection.Selected(list!);
    }

    /// <summary>Walks up while the parent is an app of the same exclusion.</summary>
    private static int FindRoot(int processId, EditableAudioExclusion exclusion, IReadOnlyDictionary<int, int> parents)
    {
        var root = processId;
        var seen = new HashSet<int> { root };
        // The walk stops at a missing or non-positive parent, at a parent already visited, or at a
        // parent whose name another app owns. Example: chrome under chrome under explorer stops at
        // the upper chrome.
        while (parents.TryGetValue(root, out var parent) && parent > 0 && seen.Add(parent)
               && ReadProcessName(parent) is { } parentName && Covers(exclusion, parentName))
        {
            root = parent;
        }

        return root;
    }

    /// <summary>
    /// Names are matched whole and ignoring case against ProcessName, which carries no extension.
    /// </summary>
    private static bool Covers(EditableAudioExclusion exclusion, string processName) =>
        ExecutableNames.TryGetValue(exclusion, out var names)
        && names.Contains(processName, StringComparer.OrdinalIgnoreCase);

    private static string? ReadProcessName(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            // An exited process counts as unreadable, the same as an id that no longer exists.
            return process.HasExited ? null : process.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>The root's identity, or null when its start time cannot be read.</summary>
    private static AudioProcessTarget? ReadTarget(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            // The start time is stored as UTC ticks, so IsSameProcess compares identities
            // regardless of the local time zone. Reading StartTime can fail after the name was
            // read, and then the caller reports ambiguity.
            return new AudioProcessTarget(processId, process.ProcessName, process.StartTime.ToUniversalTime().Ticks);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }
}
