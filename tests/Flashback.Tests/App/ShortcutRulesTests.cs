/*
 * Stored shortcut text is normalized by case, spacing and key aliases: "Control" becomes "Ctrl",
 * "PgDn" becomes "PageDown", and "Add" becomes "NumPlus". Modifiers are put in order, with Ctrl
 * before Shift and Alt before Win. Text that fails to normalize is refused, and two spellings of
 * the same keys compare equal.
 */
using Flashback.App.Windows;

namespace Flashback.Tests.App;

/// <summary>How stored shortcuts are read, which keys may stand alone, and when two shortcuts are the same.</summary>
public sealed class ShortcutRulesTests
{
    [Theory]
    [InlineData("ctrl + shift + f10", "Ctrl+Shift+F10")]
    [InlineData("Shift+Control+a", "Ctrl+Shift+A")]
    [InlineData("Win+Alt+PgDn", "Alt+Win+PageDown")]
    [InlineData("F9", "F9")]
    [InlineData("Add", "NumPlus")]
    public void StoredShortcutsAreNormalized(string stored, string expected)
    {
        Assert.True(GlobalHotkeyService.TryNormalize(stored, out var normalized));
        Assert.Equal(expected, normalized);
    }

    /// <summary>
    /// Refused: a typing key or Space alone, modifiers with no main key, two main keys, an unknown
    /// key name, and empty text.
    /// </summary>
    [Theory]
    [InlineData("A")]
    [InlineData("Space")]
    [InlineData("Ctrl+Shift")]
    [InlineData("Ctrl+F9+F10")]
    [InlineData("Ctrl+Banana")]
    [InlineData("")]
    public void TypingKeysAloneAndUnknownKeysAreRefused(string stored)
    {
        Assert.False(GlobalHotkeyService.TryNormalize(stored, out _));
    }

    [Fact]
    public void TheSameKeysInAnotherSpellingAreOneShortcut()
    {
        Assert.True(ShortcutCapture.IsSameShortcut("Ctrl+Shift+F10", "shift+ctrl+f10"));
        Assert.False(ShortcutCapture.IsSameShortcut("Ctrl+Shift+F10", "Ctrl+F10"));
        // PgUp on its own counts as taking the page key from other apps; a Ctrl+F10 combination
        // does not.
        Assert.True(GlobalHotkeyService.TakesPageKeyFromOtherApps("PgUp"));
        Assert.False(GlobalHotkeyService.TakesPageKeyFromOtherApps("Ctrl+F10"));
    }
}
