namespace Flashback.Core.Models;

/// <summary>
/// The naming defaults new settings start from and a reset returns to.
/// </summary>
public static class NamingPatternSettings
{
    public const string DefaultDesktopName = "Desktop";
    public const string DefaultDesktopFolderName = "Desktop";
    public const string DefaultClipFilePattern = "{game} {date} {time}";
    public const string DefaultScreenshotFilePattern = "{game} screenshot {date} {time}";
}
