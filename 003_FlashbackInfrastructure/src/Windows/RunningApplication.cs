namespace Flashback.Infrastructure.Windows;

/// <summary>
/// A program a game profile can name: its process name (without ".exe") and the profile name
/// suggested for it.
/// </summary>
public sealed record RunningApplication(string ProcessName, string SuggestedName)
{
    /// <summary>
    /// The picker shows the suggested name with the program it belongs to.
    /// </summary>
    public override string ToString() =>
        string.Equals(SuggestedName, ProcessName, StringComparison.OrdinalIgnoreCase)
            ? ProcessName + ".exe"
            : $"{SuggestedName} ({ProcessName}.exe)";
}
