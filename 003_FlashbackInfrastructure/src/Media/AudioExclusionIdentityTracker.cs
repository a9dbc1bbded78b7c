/*
 * Tracks whether the processes of a fixed set of excluded audio apps stay the ones chosen at
 * baseline, and whether their audio stays on the recorded playback device, and turns any doubt
 * into time spans. Periodic polls (Observe, ObserveRoutes) and session callbacks
 * (ObserveSessionMatches, ObserveSessionEvent) collect violations. MarkUnsafe opens an unsafe span
 * backdated to the last clean poll, and only a clean ObserveRoutes poll closes it through
 * MarkClean. When a poll reports active roots, each covered process root is judged stretch by
 * stretch: audio only elsewhere becomes a per-root skip span, and a captured stretch next to an
 * elsewhere stretch gets a short switch guard. Unknown roots are queued as coverage requests,
 * which the caller drains with TakeCoverageRequests and may confirm through AddCoverage, and
 * Snapshot returns copies of all state.
 */
using Flashback.Core.Models;
using NAudio.CoreAudioApi.Interfaces;

namespace Flashback.Infrastructure.Media;

internal sealed class AudioExclusionIdentityTracker
{
    /// <summary>
    /// Caps the distinct reason strings kept in _reasons; later reasons still mark their exclusion
    /// in _changed but add no text.
    /// </summary>
    private const int MaximumReasons = 4;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Mutable after construction: AddCoverage replaces an exclusion's selection with one that has
    /// an extra target.
    /// </summary>
    private readonly Dictionary<EditableAudioExclusion, AudioProcessSelection> _baselines;
    private readonly object _gate = new();
    /// <summary>
    /// Every exclusion touched by a violation or a switch guard; Snapshot reports them sorted by
    /// enum value.
    /// </summary>
    private readonly HashSet<EditableAudioExclusion> _changed = [];
    /// <summary>
    /// Closed unsafe spans plus switch guards; a span that is still open lives only in _unsafeSince
    /// until MarkClean closes it.
    /// </summary>
    private readonly List<AudioExclusionUnsafeSpan> _spans = [];
    private readonly List<string> _reasons = [];
    /// <summary>
    /// Start time of the last poll that proved clean, first set to construction time; a new unsafe
    /// span is backdated to this point.
    /// </summary>
    private DateTimeOffset _lastCleanAt;
    /// <summary>
    /// Starts at MinValue so the first clean poll is never rejected by the check in MarkClean.
    /// </summary>
    private DateTimeOffset _lastViolationAt = DateTimeOffset.MinValue;
    private DateTimeOffset? _unsafeSince;
    /// <summary>
    /// Only the first failure is kept; later failures still add reasons and mark all exclusions
    /// unsafe.
    /// </summary>
    private Exception? _firstFailure;
    // Per covered process tree: the tree's captured/elsewhere/both route whose
    // begin was seen, and wall-clock skip intervals subtracted at pack time
    internal static readonly TimeSpan UnsafeLeadGuard = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// The lead guard moves the start of an unsafe span 500 ms earlier and the trail guard moves
    /// its end 1 s later, both for backdated unsafe spans and for switch guards.
    /// </summary>
    internal static readonly TimeSpan UnsafeTrailGuard = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Keys are compared by equality here, but lookups by process go through FindCoveredRoot, which
    /// uses AudioProcessLocator.IsSameProcess.
    /// </summary>
    private readonly Dictionary<AudioProcessTarget, AudioRootRouteState> _rootRoutes = [];
    private readonly Dictionary<AudioProcessTarget, List<AudioExclusionUnsafeSpan>> _skipSpans = [];
    /// <summary>
    /// Filled while judging polls and emptied by TakeCoverageRequests.
    /// </summary>
    private readonly List<AudioExclusionCoverageRequest> _pendingCoverage = [];
    /// <summary>
    /// HashSet.Add returns false for a target seen before, so each target is offered for coverage
    /// at most once, even after it is taken.
    /// </summary>
    private readonly HashSet<AudioProcessTarget> _offeredCoverage = [];

    /// <summary>
    /// ToDictionary throws if two baselines name the same exclusion; targets shared by several
    /// exclusions are seeded once because TryAdd keeps the first entry.
    /// </summary>
    internal AudioExclusionIdentityTracker(
        IReadOnlyList<AudioExclusionSelection> baselines,
        Func<DateTimeOffset>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(baselines);
        _baselines = baselines.ToDictionary(item => item.Exclusion, item => item.Selection);
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _lastCleanAt = _clock();
        foreach (var target in _baselines.Values.SelectMany(selection => selection.Targets))
        {
            // Each root starts as Inactive, observed at construction time, so the first poll's
            // stretch runs from construction.
            _rootRoutes.TryAdd(target, new AudioRootRouteState(AudioRootRoute.Inactive, _lastCleanAt));
            _skipSpans.TryAdd(target, []);
        }
    }

    /// <summary>
    /// Returns a new array, so callers do not see later changes to the keys.
    /// </summary>
    internal EditableAudioExclusion[] Exclusions => [.. _baselines.Keys];
    internal DateTimeOffset Now => _clock();

    /// <summary>
    /// Identity-only check: it can mark unsafe but never marks clean, because only ObserveRoutes
    /// proves a whole poll clean.
    /// </summary>
    internal void Observe(IReadOnlyDictionary<EditableAudioExclusion, AudioProcessSelection> selections)
    {
        ArgumentNullException.ThrowIfNull(selections);
        lock (_gate)
        {
            var violations = new List<(EditableAudioExclusion Exclusion, string Reason)>();
            CollectIdentityViolations(selections, violations);
            MarkUnsafe(violations);
        }
    }

    internal void ObserveRoutes(
        AudioExclusionObservation observation,
        string expectedDefaultRenderEndpointId,
        bool requireDefaultEndpoint = true,
        DateTimeOffset? observationStartedAt = null)
    {
        ArgumentNullException.ThrowIfNull(observation);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedDefaultRenderEndpointId);
        // The start time is taken before the lock so MarkClean can refuse this poll when a
        // violation was recorded while the poll was running.
        var startedAt = observationStartedAt ?? _clock();
        // A failed poll marks everything unsafe and cannot close an open unsafe span.
        if (observation.Failure is not null)
        {
            RecordFailure(observation.Failure);
            return;
        }
        lock (_gate)
        {
            ObserveRoutesLocked(observation, expectedDefaultRenderEndpointId, requireDefaultEndpoint, startedAt);
        }
    }

    private void ObserveRoutesLocked(
        AudioExclusionObservation observation,
        string expectedDefaultRenderEndpointId,
        bool requireDefaultEndpoint,
        DateTimeOffset startedAt)
    {
        var violations = new List<(EditableAudioExclusion Exclusion, string Reason)>();
        // The endpoint id is compared case-insensitively; a changed default device flags every
        // exclusion, not just the ones that were playing.
        if (requireDefaultEndpoint && !string.Equals(
            observation.DefaultRenderEndpointId,
            expectedDefaultRenderEndpointId,
            StringComparison.OrdinalIgnoreCase))
        {
            violations.AddRange(_baselines.Keys.Select(exclusion =>
                (exclusion, "the default playback device changed")));
        }
        // When active roots are reported, the per-root coverage path replaces both the identity
        // comparison and the plain route check.
        if (observation.ActiveRoots is { } activeRoots)
            CollectCoverageViolations(observation, activeRoots, expectedDefaultRenderEndpointId, startedAt, violations);
        else
        {
            CollectIdentityViolations(observation.Selections, violations);
            CollectRouteViolations(observation, expectedDefaultRenderEndpointId, violations);
        }
        if (violations.Count > 0)
        {
            MarkUnsafe(violations);
            return;
        }
        // Reached only with no violations; switch guards added by JudgeRootStretch do not count as
        // violations and do not stop the clean mark.
        MarkClean(startedAt);
    }

    internal void ObserveSessionMatches(IReadOnlyList<AudioSessionProcessMatch> matches)
    {
        ArgumentNullException.ThrowIfNull(matches);
        lock (_gate)
        {
            var violations = new List<(EditableAudioExclusion Exclusion, string Reason)>();
            foreach (var match in matches)
                if (_baselines.TryGetValue(match.Exclusion, out var baseline)
                    && !IsCovered(baseline, match.Selection))
                    violations.Add((match.Exclusion, DescribeUncovered(match.Exclusion, match.Selection)));
            MarkUnsafe(violations);
        }
    }

    internal void ObserveSessionEvent(
        AudioRenderSessionEvent sessionEvent,
        IReadOnlyList<AudioSessionProcessMatch> matches,
        string expectedDefaultRenderEndpointId)
    {
        ArgumentNullException.ThrowIfNull(matches);
        // Only new sessions and sessions turning active are judged; other state changes return
        // without taking the lock.
        if (!sessionEvent.IsNewSession && sessionEvent.State != AudioSessionState.AudioSessionStateActive)
            return;
        lock (_gate)
        {
            var violations = new List<(EditableAudioExclusion Exclusion, string Reason)>();
            foreach (var match in matches)
            {
                if (!_baselines.TryGetValue(match.Exclusion, out var baseline))
                    continue;
                if (!IsCovered(baseline, match.Selection))
                    violations.Add((match.Exclusion, DescribeUncovered(match.Exclusion, match.Selection)));
                else if (sessionEvent.State == AudioSessionState.AudioSessionStateActive)
                {
                    var onCapturedEndpoint = string.Equals(
                        sessionEvent.EndpointId,
                        expectedDefaultRenderEndpointId,
                        StringComparison.OrdinalIgnoreCase);
                    if (RecordRouteEvent(match.Selection.Targets, onCapturedEndpoint))
                        violations.Add((match.Exclusion,
                            $"{GetName(match.Exclusion)} played on the recorded device and another output device at once"));
                }
            }
            MarkUnsafe(violations);
        }
    }

    /// <summary>
    /// Returns true when an event lands on the opposite side of a root's last polled route; for
    /// example, a root last polled Elsewhere that reports an event on the captured device is a
    /// violation. The lock is taken again inside callers' locks, which the language allows because
    /// Monitor locks are reentrant.
    /// </summary>
    private bool RecordRouteEvent(
        IReadOnlyList<AudioProcessTarget> targets,
        bool onCapturedEndpoint)
    {
        var now = _clock();
        var violation = false;
        lock (_gate)
        {
            foreach (var target in targets)
            {
                var root = FindCoveredRoot(target);
                if (root is null)
                    continue;
                var state = _rootRoutes[root];
                var followsOtherRoute = onCapturedEndpoint
                    ? state.Route is AudioRootRoute.Elsewhere or AudioRootRoute.Both
                    : state.Route is AudioRootRoute.Captured or AudioRootRoute.Both;
                violation |= followsOtherRoute;
                // The event time is stored so that JudgeRootStretch counts it in the next stretch
                // when it is at or after that stretch's start.
                _rootRoutes[root] = onCapturedEndpoint
                    ? state with { LastCapturedEventAt = now }
                    : state with { LastElsewhereEventAt = now };
            }
        }
        return violation;
    }

    /// <summary>
    /// Linear scan returning the first covered key that is the same process, or null when none
    /// matches.
    /// </summary>
    private AudioProcessTarget? FindCoveredRoot(AudioProcessTarget target) => _rootRoutes.Keys
        .FirstOrDefault(covered => AudioProcessLocator.IsSameProcess(covered, target));

    internal void RecordFailure(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        lock (_gate)
        {
            // The failure is stored under the lock, but MarkUnsafe takes the lock on its own
            // afterwards, so the two steps are separate critical sections.
            _firstFailure ??= failure;
        }
        // The failure message becomes part of the reason, so different messages can each take one
        // of the limited reason slots.
        MarkUnsafe(_baselines.Keys.Select(exclusion =>
            (exclusion, $"audio monitoring failed: {failure.Message}")).ToList());
    }

    internal AudioExclusionMonitorResult Snapshot()
    {
        lock (_gate)
        {
            var spans = new List<AudioExclusionUnsafeSpan>(_spans);
            // An unsafe span that is still open is reported as running to MaxValue, so the caller
            // treats everything after its start as unsafe.
            if (_unsafeSince is { } unsafeSince)
                spans.Add(new AudioExclusionUnsafeSpan(unsafeSince, DateTimeOffset.MaxValue));
            var skipped = new Dictionary<AudioProcessTarget, IReadOnlyList<AudioExclusionUnsafeSpan>>();
            foreach (var (root, closed) in _skipSpans)
            {
                var spansForRoot = new List<AudioExclusionUnsafeSpan>(closed);
                if (_rootRoutes[root].SkipSince is { } skipSince)
                    spansForRoot.Add(new AudioExclusionUnsafeSpan(skipSince, DateTimeOffset.MaxValue));
                // Roots with neither closed nor open skip spans are left out of the result.
                if (spansForRoot.Count > 0)
                    skipped[root] = spansForRoot;
            }
            return new AudioExclusionMonitorResult(
                _changed.OrderBy(exclusion => exclusion).ToArray(),
                _firstFailure,
                spans,
                _reasons.ToArray(),
                skipped);
        }
    }

    private void CollectIdentityViolations(
        IReadOnlyDictionary<EditableAudioExclusion, AudioProcessSelection> selections,
        List<(EditableAudioExclusion Exclusion, string Reason)> violations)
    {
        foreach (var (exclusion, baseline) in _baselines)
        {
            // A missing entry and an ambiguous selection both count as unidentified; only a
            // definite selection is compared with the baseline.
            if (!selections.TryGetValue(exclusion, out var current)
                || current.State == AudioProcessSelectionState.Ambiguous)
            {
                violations.Add((exclusion, $"{GetName(exclusion)} processes could not be identified safely"));
                continue;
            }
            if (!AudioProcessLocator.Matches(baseline, current))
                violations.Add((exclusion, $"{GetName(exclusion)} processes changed"));
        }
    }

    private void CollectRouteViolations(
        AudioExclusionObservation observation,
        string capturedEndpointId,
        List<(EditableAudioExclusion Exclusion, string Reason)> violations)
    {
        foreach (var (exclusion, baseline) in _baselines)
        {
            // Exclusions without a single baseline target, or with no endpoint list in this poll,
            // are skipped; an empty endpoint list raises no violation.
            if (baseline.Target is null
                || !observation.ActiveRenderEndpointIds.TryGetValue(exclusion, out var endpointIds))
            {
                continue;
            }
            var playedElsewhere = endpointIds.Any(endpointId => !string.Equals(
                endpointId,
                capturedEndpointId,
                StringComparison.OrdinalIgnoreCase));
            if (playedElsewhere)
                violations.Add((exclusion, $"{GetName(exclusion)} played on another output device"));
        }
    }

    private void CollectCoverageViolations(
        AudioExclusionObservation observation,
        IReadOnlyDictionary<EditableAudioExclusion, IReadOnlyList<AudioActiveRoot>> activeRoots,
        string capturedEndpointId,
        DateTimeOffset observationStartedAt,
        List<(EditableAudioExclusion Exclusion, string Reason)> violations)
    {
        // Takes the lock again inside ObserveRoutesLocked's lock, which is allowed because Monitor
        // locks are reentrant.
        lock (_gate)
        foreach (var (exclusion, _) in _baselines)
        {
            if (!observation.Selections.TryGetValue(exclusion, out var current)
                || current.State == AudioProcessSelectionState.Ambiguous
                || !activeRoots.TryGetValue(exclusion, out var roots))
            {
                violations.Add((exclusion, $"{GetName(exclusion)} processes could not be identified safely"));
                continue;
            }
            var routes = new Dictionary<AudioProcessTarget, AudioRootRoute>();
            foreach (var activeRoot in roots)
            {
                var route = ClassifyRoute(activeRoot.EndpointIds, capturedEndpointId);
                var covered = activeRoot.Target is null ? null : FindCoveredRoot(activeRoot.Target);
                // An active root counts only if it maps to a covered root that belongs to this
                // exclusion; a root covered for another exclusion is still a violation here.
                if (covered is null || !_baselines[exclusion].Targets.Any(target =>
                    AudioProcessLocator.IsSameProcess(target, covered)))
                {
                    violations.Add((exclusion, activeRoot.Target is null
                        ? $"a {GetName(exclusion)} process (PID {activeRoot.RootProcessId}) played audio but could not be identified"
                        : $"a new {GetName(exclusion)} process (PID {activeRoot.RootProcessId}) started playing audio"));
                    // A new root with a known target is offered once with the route it was heard
                    // on, so AddCoverage can seed its state; an unidentified root is only
                    // reported.
                    if (activeRoot.Target is not null && _offeredCoverage.Add(activeRoot.Target))
                        _pendingCoverage.Add(new AudioExclusionCoverageRequest(exclusion, activeRoot.Target, route));
                    continue;
                }
                routes[covered] = route;
            }
            // Every covered root of the exclusion is judged, and a root missing from this poll's
            // active list is judged as Inactive, so its stretch still advances.
            foreach (var target in _baselines[exclusion].Targets)
            {
                var covered = FindCoveredRoot(target);
                if (covered is not null)
                    JudgeRootStretch(exclusion, covered,
                        routes.TryGetValue(covered, out var route) ? route : AudioRootRoute.Inactive,
                        observationStartedAt, violations);
            }
        }
    }

    private static AudioRootRoute ClassifyRoute(
        IReadOnlySet<string> endpointIds,
        string capturedEndpointId)
    {
        // The set's own lookup is tried first and the case-insensitive scan second. For example,
        // {"A", "B"} with captured id "a" gives Both, {"B"} gives Elsewhere, and an empty set
        // gives Inactive.
        var capturedDevice = endpointIds.Contains(capturedEndpointId)
            || endpointIds.Any(endpointId => string.Equals(
                endpointId, capturedEndpointId, StringComparison.OrdinalIgnoreCase));
        var elsewhere = endpointIds.Any(endpointId => !string.Equals(
            endpointId, capturedEndpointId, StringComparison.OrdinalIgnoreCase));
        return capturedDevice ? elsewhere ? AudioRootRoute.Both : AudioRootRoute.Captured
            : elsewhere ? AudioRootRoute.Elsewhere : AudioRootRoute.Inactive;
    }

    // Pre-switch captured audio is subtracted at packing, but the switch boundary
    // carries a bounded replacement guard.
    private void JudgeRootStretch(
        EditableAudioExclusion exclusion,
        AudioProcessTarget root,
        AudioRootRoute route,
        DateTimeOffset observedAt,
        List<(EditableAudioExclusion Exclusion, string Reason)> violations)
    {
        // A stretch runs from the root's previous poll (state.ObservedAt) to this poll; the route
        // at either end, or an event stamped inside it, decides where audio went.
        var state = _rootRoutes[root];
        var previous = state.ObservedAt;
        var capturedInStretch = state.Route is AudioRootRoute.Captured or AudioRootRoute.Both
            || route is AudioRootRoute.Captured or AudioRootRoute.Both
            || state.LastCapturedEventAt >= previous;
        // A wrong-route event reported late but stamped inside the stretch
        var elsewhereInStretch = state.Route is AudioRootRoute.Elsewhere or AudioRootRoute.Both
            || route is AudioRootRoute.Elsewhere or AudioRootRoute.Both
            || state.LastElsewhereEventAt >= previous;
        // Captured and elsewhere together give Unsafe, captured alone gives Subtract, elsewhere
        // alone gives Skip, and neither gives Idle. A direct Elsewhere-to-Captured poll pair is
        // therefore Unsafe, because the previous route counts toward the stretch.
        var kind = capturedInStretch
            ? elsewhereInStretch ? AudioStretchKind.Unsafe : AudioStretchKind.Subtract
            : elsewhereInStretch ? AudioStretchKind.Skip : AudioStretchKind.Idle;
        var skipSince = state.SkipSince;
        switch (kind)
        {
            case AudioStretchKind.Unsafe:
                // At once or leaking across the boundary: not a clean switch
                violations.Add((exclusion, route == AudioRootRoute.Both
                    ? $"{GetName(exclusion)} played on the recorded device and another output device at once"
                    : $"{GetName(exclusion)} switched between the recorded device and another output device"));
                // The skip span ends at the start of this stretch, so audio inside the conflicting
                // stretch is not subtracted.
                CloseSkip(root, ref skipSince, previous);
                break;
            case AudioStretchKind.Subtract:
                CloseSkip(root, ref skipSince, previous);
                // A guard is added only when the stretch right before was a Skip. For example,
                // polls Elsewhere, Inactive, Captured give Skip and then Subtract, with a guard at
                // the Inactive poll; an Idle stretch between them resets LastKind and adds no
                // guard.
                if (state.LastKind == AudioStretchKind.Skip)
                    AddSwitchGuard(exclusion, previous);
                break;
            case AudioStretchKind.Skip:
                // Subtract the whole stretch, not just from the observation after
                skipSince ??= previous;
                if (state.LastKind == AudioStretchKind.Subtract)
                    AddSwitchGuard(exclusion, previous);
                break;
        }
        // Idle keeps skipSince as it was, so an open skip span stays open across silent stretches.
        _rootRoutes[root] = state with
        {
            Route = route,
            ObservedAt = observedAt,
            SkipSince = skipSince,
            LastKind = kind
        };
    }

    private void CloseSkip(AudioProcessTarget root, ref DateTimeOffset? skipSince, DateTimeOffset end)
    {
        if (skipSince is { } since)
        {
            // A closing observation can carry an end timestamp from before
            // its start; such spans are dropped, never inverted
            if (end > since)
                _skipSpans[root].Add(new AudioExclusionUnsafeSpan(since, end));
            // Cleared even when the span is dropped, so the next Skip starts a new span.
            skipSince = null;
        }
    }

    private void AddSwitchGuard(EditableAudioExclusion exclusion, DateTimeOffset at)
    {
        // For example, a switch at t = 10 s adds a span from 9.5 s to 11 s. It does not open
        // _unsafeSince or move _lastViolationAt, so later clean polls are not blocked.
        _spans.Add(new AudioExclusionUnsafeSpan(at - UnsafeLeadGuard, at + UnsafeTrailGuard));
        _changed.Add(exclusion);
        // Name the app so the touched-section message is not anonymous
        var reason = $"{GetName(exclusion)} switched between the recorded device and another output device";
        if (_reasons.Count < MaximumReasons && !_reasons.Contains(reason, StringComparer.Ordinal))
            _reasons.Add(reason);
    }

    internal IReadOnlyList<AudioExclusionCoverageRequest> TakeCoverageRequests()
    {
        lock (_gate)
        {
            // The array is a copy taken before clearing, so later offers go to the next call.
            var requests = _pendingCoverage.ToArray();
            _pendingCoverage.Clear();
            return requests;
        }
    }

    internal void AddCoverage(
        AudioExclusionCoverageRequest request,
        DateTimeOffset coveredSince)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_gate)
        {
            // Raced with a fresh start that roots were still being opened for
            if (FindCoveredRoot(request.Target) is not null)
                return;
            // The exclusion must already be a baseline key, because reading the dictionary indexer
            // throws otherwise; the new target is appended after the existing ones.
            _baselines[request.Exclusion] = AudioProcessSelection.Selected(
                [.. _baselines[request.Exclusion].Targets, request.Target]);
            // The root starts from the route it was offered with, observed at coveredSince, so its
            // first stretch is judged from that time.
            _rootRoutes[request.Target] = new AudioRootRouteState(request.Route, coveredSince);
            _skipSpans[request.Target] = [];
        }
    }

    /// <summary>
    /// A selection with no processes is covered; a target selection is covered only if it is
    /// non-empty and every process matches a baseline target; any other state, such as Ambiguous,
    /// is not covered.
    /// </summary>
    private static bool IsCovered(AudioProcessSelection baseline, AudioProcessSelection current) => current.State switch
    {
        AudioProcessSelectionState.None => true,
        AudioProcessSelectionState.Target => current.Targets.Count > 0
            && current.Targets.All(target => baseline.Targets.Any(covered => AudioProcessLocator.IsSameProcess(covered, target))),
        _ => false
    };

    private static string DescribeUncovered(
        EditableAudioExclusion exclusion,
        AudioProcessSelection selection)
    {
        // Without a single target there is no PID to report, so the message says the processes
        // could not be identified.
        if (selection.Target is not { } target)
            return $"{GetName(exclusion)} processes could not be identified safely";
        return $"a new {GetName(exclusion)} process (PID {target.ProcessId}) opened an audio session";
    }

    private void MarkUnsafe(IReadOnlyList<(EditableAudioExclusion Exclusion, string Reason)> violations)
    {
        // An empty list returns before the clock is read, so calls with no findings leave
        // _lastViolationAt and the open span alone.
        if (violations.Count == 0)
            return;
        lock (_gate)
        {
            _lastViolationAt = _clock();
            // The span is backdated because the problem may have begun any time after the last
            // clean poll. For example, last clean at 10 s gives an unsafe span from 9.5 s; a span
            // that is already open keeps its earlier start.
            _unsafeSince ??= _lastCleanAt - UnsafeLeadGuard;
            foreach (var (exclusion, reason) in violations)
            {
                _changed.Add(exclusion);
                if (_reasons.Count < MaximumReasons && !_reasons.Contains(reason, StringComparer.Ordinal))
                    _reasons.Add(reason);
            }
        }
    }

    private void MarkClean(DateTimeOffset observationStartedAt)
    {
        lock (_gate)
        {
            // An overlapping or older observation cannot prove cleanliness after a later violation.
            if (_lastViolationAt >= observationStartedAt)
                return;
            _lastCleanAt = observationStartedAt;
            if (_unsafeSince is { } unsafeSince)
            {
                // The span ends at the current time plus the trail guard, not at the poll start,
                // so the time spent polling stays inside it.
                _spans.Add(new AudioExclusionUnsafeSpan(unsafeSince, _clock() + UnsafeTrailGuard));
                _unsafeSince = null;
            }
        }
    }

    /// <summary>
    /// Known exclusions map to display names; any other value gets a generic label, so messages
    /// always name an app.
    /// </summary>
    private static string GetName(EditableAudioExclusion exclusion) => exclusion switch
    {
        EditableAudioExclusion.Discord => "Discord",
        EditableAudioExclusion.Spotify => "Spotify",
        EditableAudioExclusion.Browser => "Browser",
        _ => "Selected app"
    };
}
