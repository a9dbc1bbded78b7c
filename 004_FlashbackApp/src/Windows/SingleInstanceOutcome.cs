/*
 * Three results of claiming the single instance: owned, hand off, blocked.
 */
namespace Flashback.App.Windows;

internal enum SingleInstanceOutcome
{
    Owned,
    HandOff,
    Blocked
}
