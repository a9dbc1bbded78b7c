/*
 * Library sort orders by date, size, name or resolution; NewestFirst is zero.
 */
namespace Flashback.Core.Models;

public enum LibrarySortOrder
{
    NewestFirst,
    OldestFirst,
    LargestFirst,
    SmallestFirst,
    NameAscending,
    HighestResolution
}
