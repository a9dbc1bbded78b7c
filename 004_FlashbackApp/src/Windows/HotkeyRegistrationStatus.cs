/*
 * Shortcut registration result: success, invalid shortcut, or unavailable.
 */
namespace Flashback.App.Windows;

public enum HotkeyRegistrationStatus
{
    Success,
    InvalidShortcut,
    Unavailable
}
