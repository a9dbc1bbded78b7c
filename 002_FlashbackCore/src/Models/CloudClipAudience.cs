/*
 * Visibility levels for a cloud clip, from Private (zero) to Public.
 */
namespace Flashback.Core.Models;

public enum CloudClipAudience
{
    Private,
    Friends,
    Unlisted,
    Public
}
