/*
 * Immutable record of a detected game or application, with optional process identity and
 * recognition flags set through init properties.
 */
namespace Flashback.Core.Models;

public sealed record GameContext(
    string Name,
    string FolderName,
    string ProcessName,
    DateTimeOffset DetectedAt)
{
    public int? ProcessId { get; init; }
    public long? ProcessStartedAtUtcTicks { get; init; }
    public bool IsProfiledApplication { get; init; }
    public bool IsRecognizedByFolderOnly { get; init; }
    public bool IsTitledSharedHostGame { get; init; }
    public string? RecognizedName { get; init; }

    /// <summary>
    /// Fallback context whose process name is always "desktop" and whose process id and start ticks
    /// stay null.
    /// </summary>
    public static GameContext Desktop(DateTimeOffset now, string name = "Desktop", string folderName = "Desktop") =>
        new(name, folderName, "desktop", now);
}
