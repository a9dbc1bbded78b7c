/*
 * Search scope: SearchAsync sends Friends as "friends", anything else "mine".
 */
namespace Flashback.Infrastructure.Cloud;

public enum CloudSearchScope
{
    Mine,
    Friends
}
