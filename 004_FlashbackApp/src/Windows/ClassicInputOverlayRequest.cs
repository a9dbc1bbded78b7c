using Flashback.Core.Models;

namespace Flashback.App.Windows;

/// <summary>
/// The settings the classic input overlay rasterizes from. A record, so the cache's staleness check
/// is structural: a field added here without reaching it reads as a cache miss instead of a stale
/// overlay.
/// </summary>
internal readonly record struct ClassicInputOverlayRequest(
    string Keys,
    InputOverlayStyle Style,
    int OpacityPercent,
    int KeyboardScalePercent,
    int MouseScalePercent,
    int KeyboardX,
    int KeyboardY,
    int MouseX,
    int MouseY,
    double AspectRatio);
