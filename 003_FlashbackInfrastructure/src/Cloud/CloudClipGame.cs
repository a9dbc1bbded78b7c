using System.Linq;
using System.Text.Json.Serialization;

namespace Flashback.Infrastructure.Cloud;

/// <summary>
/// The game a finished clip is credited to. It is serialised as a pair of fields,
/// the process and the display name.
/// </summary>
public sealed record CloudClipGame([property: JsonPropertyName("process")] string? Process,
    [property: JsonPropertyName("name")] string Name)
{
    private const int MaximumNameLength = 80;
    private const int MaximumProcessLength = 100;

    /// <summary>An unrecognised fullscreen app is left unattributed, so
    /// "Desktop" or an empty name must not be sent.</summary>
    public static CloudClipGame? TryCreate(string? processName, string? displayName)
    {
        var name = displayName?.Trim();
        // Trimming happens first, so the length limit and the "Desktop" check apply to the visible
        // text; "  desktop " is rejected too.
        if (string.IsNullOrEmpty(name) || name.Length > MaximumNameLength
            || name.Any(char.IsControl)
            || string.Equals(name, "Desktop", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The process is optional: a bad process still yields a credited name with a null process.
        return new CloudClipGame(NormalizeProcess(processName), name);
    }

    private static string? NormalizeProcess(string? processName)
    {
        var process = processName?.Trim().ToLowerInvariant();
        // A bare path or drive name is not a process the game dataset could match.
        if (string.IsNullOrEmpty(process) || process.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) >= 0
            || process.Any(char.IsControl))
        {
            return null;
        }

        // Names are lowercased before this, so "Game.EXE" already ends in ".exe" and gets no
        // second suffix.
        if (!process.EndsWith(".exe", StringComparison.Ordinal))
        {
            process += ".exe";
        }

        // The length check runs after the suffix is added, so the limit covers the full name; a
        // bare ".exe" input would otherwise survive as a process with no name.
        return process.Length <= MaximumProcessLength && process != ".exe" ? process : null;
    }
}
