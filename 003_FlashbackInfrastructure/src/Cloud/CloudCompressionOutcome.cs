namespace Flashback.Infrastructure.Cloud;

/// <summary>Why a creation moment did or did not gain quick playback.</summary>
public enum CloudCompressionOutcome
{
    /// <summary>
    /// No quick playback was asked for.
    /// </summary>
    NotRequested,
    Compressed,
    AlreadySmall,
    NotSmaller,
    FailedUsedFullQuality
}
