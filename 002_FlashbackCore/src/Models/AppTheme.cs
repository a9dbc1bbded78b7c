/*
 * Lists the four selectable app themes; Pulse is the zero default.
 */
namespace Flashback.Core.Models;

public enum AppTheme
{
    Pulse,
    Ember,
    Daylight,
    Galaxy
}
