/*
 * Defines the audio, upload, noise reduction, export and capture quality choices as enums. Each
 * member has an explicit integer starting at zero, so reordering members does not change their
 * numbers.
 */
using System.Text.Json;
using Flashback;

namespace Flashback.App.Windows;

public enum AudioQualityMode
{
    Original = 0,
    Balanced = 1,
    Smallest = 2
}

public enum AudioCodecMode
{
    Automatic = 0,
    Aac = 1,
    OpusOrFlac = 2
}

public enum CloudUploadQuality
{
    Original = 0,
    Smaller = 1
}


public enum AutomaticSoundCaptureMode
{
    Off = 0,
    ClipsOnly = 1,
    Full = 2
}


public enum MicrophoneNoiseReductionStrength
{
    Light = 0,
    Balanced = 1,
    Strong = 2
}

public enum ExportAudioTrackMode
{
    Original = 0,
    CombinedMix = 1
}


public enum CaptureVisualQuality
{
    Optimized = 0,
    Regular = 1,
    Maximum = 2
}


public enum CaptureAudioQuality
{
    Optimized = 0,
    Regular = 1,
    Maximum = 2
}

public enum CaptureFocsweetMode
{
    Adaptive = 0,
    Fluid = 1,
    Quality = 2
}

public enum CaptureEncoderMode
{
    Automatic = 0,
    Hardware = 1
}

/// <summary>
/// Auto is 0, so a default-initialized VideoOutputPixelFormat is Auto.
/// </summary>
public enum VideoOutputPixelFormat
{
    Auto = 0,
    Nv12 = 1,
    Rgba16F = 2
}
