namespace Flashback.App.ViewModels;

/// <summary>
/// What adding videos did: how many landed, plus the counts the person needs to understand anything that
/// did not.
/// </summary>
/// <param name="Added">Videos that joined the list.</param>
/// <param name="SkippedScreenshots">Screenshots, which a montage cannot use; reported rather than hidden.</param>
/// <param name="SkippedOverLimit">Videos that didn't fit under the montage's cap.</param>
/// <param name="SkippedUnsupported">Videos in a container the export couldn't be relied on to read.</param>
public sealed record MontageAddResult(
    int Added,
    int SkippedScreenshots,
    int SkippedOverLimit,
    int SkippedUnsupported)
{
    /// <summary>An empty result, for paths that end in an error notice instead.</summary>
    public static MontageAddResult None { get; } = new(0, 0, 0, 0);

    /// <summary>A plain sentence explaining the skipped counts, or null when nothing was skipped.</summary>
    public string? Note
    {
        get
        {
            // Each skip reason adds at most one sentence, so three is the most the list will ever
            // hold.
            var parts = new List<string>(3);
            if (SkippedScreenshots > 0)
            {
                // Singular and plural wording are picked apart so a count of one never reads as "1
                // screenshots".
                parts.Add(SkippedScreenshots == 1
                    ? "1 screenshot was left out because montages use videos only."
                    : $"{SkippedScreenshots} screenshots were left out because montages use videos only.");
            }

            if (SkippedOverLimit > 0)
            {
                // The cap is read from the view model when the note is built, so changing it keeps
                // the sentence right.
                parts.Add(SkippedOverLimit == 1
                    ? $"1 clip was left out because a montage can have up to {MontageViewModel.MaxClips} clips."
                    : $"{SkippedOverLimit} clips were left out because a montage can have up to {MontageViewModel.MaxClips} clips.");
            }

            if (SkippedUnsupported > 0)
            {
                parts.Add(SkippedUnsupported == 1
                    ? "1 file was left out because it isn't an MP4, M4V, MOV, MKV or WebM video."
                    : $"{SkippedUnsupported} files were left out because they aren't MP4, M4V, MOV, MKV or WebM videos.");
            }

            // Returning null rather than an empty string lets callers show a note only when
            // something was actually skipped.
            return parts.Count == 0 ? null : string.Join(" ", parts);
        }
    }
}
