namespace Flashback.Core.Models;

/// <summary>
/// Captures that the recording volume became Percent at the frame where that audio frame starts.
/// </summary>
public readonly record struct CaptureVolumeChange(long Frame, int Percent);
