/*
 * Pairs a mouse-button Id with its bounds and corner radius.
 */
namespace Flashback.Core.Models;

public sealed record InputOverlayMouseButtonPlacement(string Id, InputOverlayRect Bounds, double CornerRadius);
