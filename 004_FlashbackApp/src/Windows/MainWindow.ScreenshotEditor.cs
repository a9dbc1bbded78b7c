/*
 * Holds the result of a screenshot crop as an immutable record.
 */
using System.Windows;

namespace Flashback.App.Windows;

/// <summary>
/// Positional record, so equality compares all four values.
/// </summary>
internal sealed record ScreenshotCropResult(
    string SavedPath,
    bool ReplacedOriginal,
    int PixelWidth,
    int PixelHeight);
