/*
 * Holds immutable audio routing data: a request pairing an exclusion with a process target and
 * root route, and a timestamped route snapshot.
 */
using System.Runtime.CompilerServices;
using NAudio.CoreAudioApi;
using Flashback.Core.Models;
using Microsoft.Win32;
using SystemDrawing = System.Drawing;

namespace Flashback.Infrastructure.Media;

internal sealed record AudioExclusionCoverageRequest(
    EditableAudioExclusion Exclusion,
    AudioProcessTarget Target,
    AudioRootRoute Route);

internal readonly record struct AudioRootRouteState(
    AudioRootRoute Route,
    DateTimeOffset ObservedAt)
{
    /// <summary>
    /// MinValue defaults make any real event time compare later.
    /// </summary>
    public DateTimeOffset LastCapturedEventAt { get; init; } = DateTimeOffset.MinValue;

    public DateTimeOffset LastElsewhereEventAt { get; init; } = DateTimeOffset.MinValue;

    /// <summary>
    /// Null by default, and settable only through an initializer or with-expression.
    /// </summary>
    public DateTimeOffset? SkipSince { get; init; } = null;

    public AudioStretchKind LastKind { get; init; } = AudioStretchKind.Idle;
}
