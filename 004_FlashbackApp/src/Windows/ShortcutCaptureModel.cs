using System;
using System.Windows.Input;

namespace Flashback.App.Windows;

/// <summary>
/// The outcome of taking one keystroke: the committed value, the tone to show it
/// in, and a sentence to explain it when the sentence cannot simply be the value.
/// </summary>
public readonly record struct ShortcutCaptureResult(
    HotkeyCaptureOutcome Outcome,
    string Shortcut,
    string Message,
    ShortcutMessageTone Tone)
{
    public bool Accepted => Outcome == HotkeyCaptureOutcome.Accepted;
}

/// <summary>
/// The pure rules of taking a shortcut from the keyboard, with no controls and no
/// window: how a keystroke becomes a shortcut, what to say about it, and what to
/// say when nothing is being recorded.
///
/// They are pure so that they can be exercised without assembling a window.
/// </summary>
public static class ShortcutCapture
{
    /// <summary>
    /// The note that sits beside a shortcut while it is being recorded.
    /// </summary>
    public const string ListeningHint =
        "Hold Ctrl, Alt, Shift or Win and press a key. F1 to F24, number pad keys, Page Up and Page Down also work on their own.";

    /// <summary>
    /// Judges the keystroke a press just produced - whatever
    /// <see cref="GlobalHotkeyService.EvaluateCapture"/> made of it - against the
    /// other shortcut already taken, and returns what to commit together with what to say.
    ///
    /// <paramref name="isAvailable"/> asks whether the shortcut is free elsewhere.
    /// Null means it isn't asked at all.
    /// </summary>
    public static ShortcutCaptureResult Evaluate(
        Key key,
        ModifierKeys modifiers,
        string? otherShortcut,
        string otherName,
        Func<string, bool>? isAvailable)
    {
        // Canceled, NeedsModifier and Unsupported return straight from the switch; every other
        // outcome falls through to the clash and availability checks with a shortcut filled in.
        var outcome = GlobalHotkeyService.EvaluateCapture(key, modifiers, out var shortcut);

        switch (outcome)
        {
            case HotkeyCaptureOutcome.Canceled:
                // Nothing went wrong and nothing was chosen.
                return new ShortcutCaptureResult(outcome, string.Empty, string.Empty, ShortcutMessageTone.Hint);

            case HotkeyCaptureOutcome.NeedsModifier:
                // The key is re-created with no modifiers only to name it in the warning; if that
                // fails the message falls back to "That key".
                var bareKey = GlobalHotkeyService.TryCreateShortcut(key, ModifierKeys.None, out var bareShortcut)
                    ? ShortcutDisplay.Format(bareShortcut)
                    : "That key";
                return new ShortcutCaptureResult(
                    outcome,
                    string.Empty,
                    $"{bareKey} is used for typing, so add Ctrl, Alt or Win to it.",
                    ShortcutMessageTone.Warning);

            case HotkeyCaptureOutcome.Unsupported:
                return new ShortcutCaptureResult(
                    outcome,
                    string.Empty,
                    "That key can't be used for a shortcut. Try another one.",
                    ShortcutMessageTone.Warning);
        }

        // The other shortcut is normalized before an ordinal comparison, so a different modifier
        // order or key-name case still counts as a clash; an unparseable other shortcut never
        // clashes.
        if (!string.IsNullOrWhiteSpace(otherShortcut)
            && GlobalHotkeyService.TryNormalize(otherShortcut, out var otherNormalized)
            && string.Equals(otherNormalized, shortcut, StringComparison.Ordinal))
        {
            // InUse and Reserved still carry the shortcut, so the caller can show what was pressed
            // alongside the problem.
            return new ShortcutCaptureResult(
                HotkeyCaptureOutcome.InUse,
                shortcut,
                $"{ShortcutDisplay.Format(shortcut)} is already your {otherName} shortcut. Press a different combination.",
                ShortcutMessageTone.Problem);
        }

        // The clash with the other shortcut is checked first, so it wins over being taken
        // elsewhere, and the possibly costly availability check is skipped for it.
        if (isAvailable is not null && !isAvailable(shortcut))
        {
            return new ShortcutCaptureResult(
                HotkeyCaptureOutcome.Reserved,
                shortcut,
                $"{ShortcutDisplay.Format(shortcut)} is taken by Windows or another app. Press a different combination.",
                ShortcutMessageTone.Problem);
        }

        return new ShortcutCaptureResult(outcome, shortcut, string.Empty, ShortcutMessageTone.Pending);
    }

    /// <summary>
    /// What to say about a shortcut that is not being recorded - either nothing has
    /// been chosen yet, or the chosen one differs from the one in use, which keeps
    /// working until the change is applied.
    ///
    /// <paramref name="activeIsRefused"/> says the shortcut in use could not be
    /// taken; the note then explains that, or, when a different one has been
    /// chosen, only asks for it to be applied.
    /// </summary>
    public static (string Text, ShortcutMessageTone Tone) DescribeIdle(
        string shortcut,
        string activeShortcut,
        string idleHint,
        bool activeIsRefused = false)
    {
        // The chosen shortcut "holds" only when something is active and the two differ after
        // normalizing; an empty active shortcut never holds.
        var holds = !string.IsNullOrWhiteSpace(activeShortcut)
            && !string.Equals(Normalize(shortcut), Normalize(activeShortcut), StringComparison.Ordinal);

        // When the active shortcut is refused, a pending change only asks to be applied; the
        // page-key note below is never added in this branch.
        if (activeIsRefused)
        {
            return holds
                ? (
                    "Choose Apply changes to start using " + ShortcutDisplay.Format(shortcut) + ".",
                    ShortcutMessageTone.Pending)
                : (
                    ShortcutDisplay.Format(activeShortcut)
                        + " is taken by Windows or another app, so it is off. It comes back on when that app lets go, or click to choose another.",
                    ShortcutMessageTone.Problem);
        }

        var text = holds
            ? $"Choose Apply changes to start using {ShortcutDisplay.Format(shortcut)}. {ShortcutDisplay.Format(activeShortcut)} works until then."
            : idleHint;
        var tone = holds ? ShortcutMessageTone.Pending : ShortcutMessageTone.Hint;

        // The page-key note overrides the tone to Warning; TrimStart drops the leading space when
        // the text before it is empty.
        return GlobalHotkeyService.TakesPageKeyFromOtherApps(shortcut)
            ? ((text + " " + DescribePageKeyNote(shortcut)).TrimStart(), ShortcutMessageTone.Warning)
            : (text, tone);
    }

    /// <summary>
    /// The line appended when the shortcut uses a key that other apps then no
    /// longer receive.
    /// </summary>
    public static string DescribePageKeyNote(string shortcut) =>
        ShortcutDisplay.Format(shortcut) + " won't reach other apps while Flashback is running.";

    /// <summary>
    /// Whether two shortcuts name the same key, whatever order they list their
    /// modifiers in and whatever case their key names take.
    /// </summary>
    public static bool IsSameShortcut(string first, string second)
    {
        return string.Equals(Normalize(first), Normalize(second), StringComparison.Ordinal);
    }

    /// <summary>
    /// The modifiers being held right now, between plus signs, or an empty string
    /// for none.
    /// </summary>
    public static string DescribeHeldModifiers(ModifierKeys modifiers)
    {
        // FormatModifiers joins with " + "; replacing that with "+" gives a compact form such as
        // "Ctrl+Shift".
        return GlobalHotkeyService.FormatModifiers(modifiers).Replace(" + ", "+", StringComparison.Ordinal);
    }

    /// <summary>
    /// The modifier a key stands for when it is itself a modifier key. None for
    /// everything else.
    /// </summary>
    internal static ModifierKeys ModifierOf(Key key) => key switch
    {
        Key.LeftCtrl or Key.RightCtrl => ModifierKeys.Control,
        Key.LeftAlt or Key.RightAlt => ModifierKeys.Alt,
        Key.LeftShift or Key.RightShift => ModifierKeys.Shift,
        Key.LWin or Key.RWin => ModifierKeys.Windows,
        _ => ModifierKeys.None
    };

    private static string Normalize(string shortcut)
    {
        if (string.IsNullOrWhiteSpace(shortcut))
        {
            return string.Empty;
        }

        // A shortcut that won't normalize is compared by its trimmed text, so two identical
        // unparseable strings still match each other.
        return GlobalHotkeyService.TryNormalize(shortcut, out var normalized) ? normalized : shortcut.Trim();
    }
}
