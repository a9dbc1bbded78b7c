namespace Flashback.App.Windows;

/// <summary>
/// The outcome of registering a shortcut. Distinguishes failures that need different remediation ("the shortcut did not parse" vs. "another application already holds this shortcut"), which a bare bool conflated.
/// </summary>
public readonly record struct HotkeyRegistrationResult(
    HotkeyRegistrationStatus Status,
    string Shortcut,
    int NativeError = 0)
{
    /// <summary>
    /// Any status other than Success counts as failure; NativeError is left 0 unless a value was
    /// given.
    /// </summary>
    public bool Succeeded => Status == HotkeyRegistrationStatus.Success;
}
