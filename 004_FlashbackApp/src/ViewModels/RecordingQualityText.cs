namespace Flashback.App.ViewModels;

/// <summary>
/// How the recording is encoded, shown in one line with a longer tooltip.
/// </summary>
public sealed record RecordingQualityText(string Summary, string ToolTip);
