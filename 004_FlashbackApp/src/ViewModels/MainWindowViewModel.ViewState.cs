/*
 * Immutable records for naming preset choices, naming preview rows and montage resolution options.
 */
namespace Flashback.App.ViewModels;

public sealed record NamingPresetChoice(string Id, string Label, string Description);

public sealed record NamingPreviewRow(string Label, string Folder, string FileName);

public sealed record MontageResolutionOption(string Label, int Width, int Height)
{
    /// <summary>
    /// A 0×0 size marks the first-clip option.
    /// </summary>
    public bool MatchesFirstClip => Width == 0 && Height == 0;

    public override string ToString() => Label;
}
