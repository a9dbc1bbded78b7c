/*
 * Names a preset pairing an id, label and description with clip and screenshot templates.
 */
namespace Flashback.Core.Models;

public sealed record ClipNamingPreset(
    string Id,
    string Label,
    string Description,
    string ClipTemplate,
    string ScreenshotTemplate);
