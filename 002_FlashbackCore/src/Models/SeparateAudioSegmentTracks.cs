namespace Flashback.Core.Models;

/// <summary>Per-segment separate audio files: a system-audio track and an
/// optional microphone track, each with its start time.</summary>
public sealed record SeparateAudioSegmentTracks(
    string SystemAudioPath,
    DateTimeOffset SystemAudioStartedAt,
    string? MicrophonePath,
    DateTimeOffset? MicrophoneStartedAt,
    AudioContinuityCounters? SystemAudioContinuity = null,
    AudioContinuityCounters? MicrophoneContinuity = null)
{
    /// <summary>Legacy optional muxed output fallback.</summary>
    public string? SystemMixAudioPath { get; init; }

    /// <summary>Path preferred for audio mixing.</summary>
    public string MixSystemAudioPath => SystemMixAudioPath ?? SystemAudioPath;

    /// <summary>
    /// Yields the system track first, then the microphone and mix files only when their paths are
    /// set; the mix file is included even when it differs from the system track.
    /// </summary>
    public IEnumerable<string> Paths
    {
        get
        {
            yield return SystemAudioPath;
            if (MicrophonePath != null) yield return MicrophonePath;
            if (SystemMixAudioPath != null) yield return SystemMixAudioPath;
        }
    }

    /// <summary>True when every audio file exists, is not clearly truncated,
    /// and mic metadata is consistent with the mic file path.</summary>
    public bool FilesAreUsable
    {
        get
        {
            // Rejects a mic path without a start time and a start time without a path; both absent
            // passes.
            if (MicrophonePath == null != !MicrophoneStartedAt.HasValue) return false;
            return Paths.All(path =>
            {
                try
                {
                    // Files of 44 bytes or less are treated as truncated; 45 bytes passes.
                    return File.Exists(path) && new FileInfo(path).Length > 44L;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    // An unreadable or malformed path counts as unusable instead of throwing.
                    return false;
                }
            });
        }
    }
}
