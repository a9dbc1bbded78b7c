/*
 * Library display density: comfortable, compact or grid; Comfortable is zero.
 */
namespace Flashback.Core.Models;

public enum LibraryViewMode
{
    Comfortable,
    Compact,
    Grid
}
