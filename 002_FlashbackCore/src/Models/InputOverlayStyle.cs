/*
 * Visual styles for the input overlay; Pulse is the zero default.
 */
namespace Flashback.Core.Models;

public enum InputOverlayStyle
{
    Pulse,
    Minimal,
    HighContrast,
    Neon,
    FullRow
}
