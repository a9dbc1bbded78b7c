/*
 * Holds one planned audio piece, either a fragment file or silence, with a mutable start offset
 * and length.
 */
namespace Flashback.Infrastructure.Media;

/// <summary>Intermediate fragment or silence entry used while selecting matching audio ranges.</summary>
internal sealed class SeparateAudioPlanEntry
{
    public SeparateAudioPlanEntry(string path, int segmentIndex, bool isSilence)
    {
        Path = path;
        SegmentIndex = segmentIndex;
        IsSilence = isSilence;
    }

    public string Path { get; }

    public int SegmentIndex { get; }

    public bool IsSilence { get; }

    public TimeSpan Inpoint { get; set; }

    public TimeSpan Duration { get; set; }

    /// <summary>
    /// Inpoint 2 s with Duration 3 s gives 5 s; the value is recomputed on each read.
    /// </summary>
    public TimeSpan Outpoint => Inpoint + Duration;
}
