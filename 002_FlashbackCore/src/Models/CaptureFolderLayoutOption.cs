/*
 * Pairs a capture folder layout value with a label and description for display.
 */
namespace Flashback.Core.Models;

public sealed record CaptureFolderLayoutOption(CaptureFolderLayout Layout, string Label, string Description);
