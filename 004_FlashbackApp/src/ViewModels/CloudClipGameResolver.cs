using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.ViewModels;

/// <summary>
/// Which game a local clip is credited to when it is shared: the game it was saved under, or the
/// game folder it sits in. Desktop captures and montages are credited to no game.
/// </summary>
public static class CloudClipGameResolver
{
    public static CloudClipGame? Resolve(ClipItem clip, RecordingSettings settings)
    {
        var name = string.IsNullOrWhiteSpace(clip.GameName)
            ? ClipOrganization.GetGameFolderNameFromDirectory(Path.GetDirectoryName(clip.FilePath))
            : clip.GameName.Trim();
        if (string.IsNullOrWhiteSpace(name) || IsDesktopLabel(name, settings) || IsMontagesFolder(name))
        {
            return null;
        }

        // The program comes from the user's own profiles and naming rules; a game named
        // elsewhere is credited by name alone.
        var process = (settings.GameProfiles?.Profiles ?? [])
            .Where(profile => profile is not null && string.Equals(profile.GameName, name, StringComparison.OrdinalIgnoreCase))
            .SelectMany(profile => profile.ProcessNames)
            .Concat(NamingRules(settings)
                .Where(rule => string.Equals(rule.DisplayName, name, StringComparison.OrdinalIgnoreCase))
                .Select(rule => rule.ProcessName))
            .FirstOrDefault();
        return CloudClipGame.TryCreate(process, name);
    }

    /// <summary>
    /// The game names the user gave: profile names and the names of naming rules.
    /// </summary>
    public static IEnumerable<string> CustomGameNames(RecordingSettings settings) =>
        (settings.GameProfiles?.Profiles ?? [])
            .Where(profile => profile is not null)
            .Select(profile => profile.GameName)
            .Concat(NamingRules(settings).Select(rule => rule.DisplayName))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim());

    /// <summary>
    /// Whether the name is what desktop captures are saved under.
    /// </summary>
    public static bool IsDesktopLabel(string? name, RecordingSettings settings)
    {
        var trimmed = name?.Trim();
        return string.Equals(trimmed, "Desktop", StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, settings.DesktopName?.Trim(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, settings.DesktopFolderName?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsMontagesFolder(string? name) =>
        string.Equals(name?.Trim(), MontageViewModel.MontagesFolderName, StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<GameNamingRule> NamingRules(RecordingSettings settings) =>
        ClipNaming.ValidateGameNamingRules(settings.GameNamingRules).Count == 0
            ? ClipNaming.ParseGameNamingRules(settings.GameNamingRules).Values
            : [];
}
