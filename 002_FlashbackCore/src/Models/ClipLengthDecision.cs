namespace Flashback.Core.Models;

/// <summary>Explains the clip save decision back to the UI, including the requested and actual durations.</summary>
public sealed record ClipLengthDecision(ClipLengthGesture Gesture, TimeSpan RequestedDuration, TimeSpan SaveDuration, bool WasLimitedByAvailableHistory, bool UsedSafeFallback)
{
    /// <summary>Gets whether this decision can produce a file.</summary>
    public bool CanSave => SaveDuration > TimeSpan.Zero;
}
