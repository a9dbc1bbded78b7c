/*
 * Kinds of Cloud item that can be reported: clip, profile, collection.
 */
namespace Flashback.Infrastructure.Cloud;

public enum CloudReportTarget
{
    Clip,
    Profile,
    Collection
}
