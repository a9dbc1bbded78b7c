/*
 * Defines enums for replay length, capture source, screenshot format, outline and overlay
 * behaviour, clip sorting and live capture motion, each member with an explicit integer.
 */
using System.Collections.Concurrent;
using Flashback;

namespace Flashback.App.Windows;

/// <summary>
/// Values match the lengths in the names in seconds, e.g. (int)TwoMinutes is 120. Custom is 0, so a
/// default-initialized ReplayDuration is Custom, not ThirtySeconds.
/// </summary>
public enum ReplayDuration
{
    ThirtySeconds = 30,
    OneMinute = 60,
    TwoMinutes = 120,
    FiveMinutes = 300,
    Custom = 0
}

public enum CaptureSourceMode
{
    PrimaryDisplay = 0,
    SelectedDisplay = 1,
    GameWindow = 2,
    Automatic = 3
}

public enum ScreenshotFormat
{
    Jpg = 0,
    Png = 1
}

public enum RecordingOutlineVisibility
{
    Always = 0,
    AutoHide = 1,
    Never = 2
}

public enum OverlayRecordingLightness
{
    Light = 0,
    Medium = 1,
    Dark = 2
}

public enum OverlayDragFormat
{
    WhileRecording = 0,
    DuringMontage = 1,
    When60Seconds = 2,
    AfterRecording = 3,
    WithClip = 4
}

public enum InputOverlayAppearanceMode
{
    AdaptiveFlow = 0,
    AlwaysOn = 1,
    AlwaysOff = 2,
    DuringCapture = 3
}

public enum ClipSortMode
{
    Newest = 0,
    Oldest = 1,
    LongestDuration = 2,
    ShortestDuration = 3,
    LargestSize = 4,
    SmallestSize = 5
}

public enum LiveCaptureCompositionMotion
{
    Continuous = 0,
    Balanced = 1,
    Stable = 2
}

public enum LiveCaptureStabilization
{
    Off = 0,
    Balanced = 1,
    Steady = 2,
    Maximum = 3
}
