using Flashback.Core.Models;

namespace Flashback.App.ViewModels;

// The naming section's preview: where a replay and a screenshot saved now would go and what they
// would be called, by the templates and the folder layout as they stand in the form.
public sealed partial class MainWindowViewModel
{
    public IReadOnlyList<NamingPreviewRow> NamingPreviewRows
    {
        get
        {
            var createdAt = DateTimeOffset.Now;
            return
            [
                PreviewName("Replay", ClipFileNameTemplate, TimeSpan.FromSeconds(ClipDurationSeconds), ".mp4", createdAt),
                PreviewName("Screenshot", ScreenshotFileNameTemplate, TimeSpan.Zero, ".png", createdAt),
            ];
        }
    }

    /// <summary>A template that can't be used shows its first problem in place of a name.</summary>
    private NamingPreviewRow PreviewName(string label, string? template, TimeSpan duration, string extension, DateTimeOffset createdAt)
    {
        var folders = ClipOrganization.GetRelativeFolders(SortClipsIntoGameFolders, SortClipsIntoMonthFolders, NamingPreviewGame, createdAt);
        var problems = ClipNaming.ValidateTemplate(template ?? string.Empty, label.ToLowerInvariant());
        return new NamingPreviewRow(
            label,
            string.Join(NamingFolderSeparator, folders.Prepend(NamingPreviewRootLabel)),
            problems.Count > 0 ? problems[0] : ClipNaming.FormatFileName(template!, NamingPreviewGame, createdAt, duration) + extension);
    }
}
