/*
 * Records for a prepared local video and poster: file paths, sizes, SHA-256 and MD5 digests,
 * per-part MD5s and media properties, plus encode settings and a digest set. DeleteTemporaryFiles
 * is the cleanup path.
 */
namespace Flashback.Infrastructure.Cloud;

/// <summary>Final local video/poster pair.</summary>
internal sealed record PreparedCloudMedia(
    string SourcePath,
    string VideoPath,
    bool VideoIsTemporary,
    string PosterPath,
    long VideoSizeBytes,
    long PosterSizeBytes,
    string VideoSha256,
    string PosterSha256,
    string VideoMd5Base64,
    string PosterMd5Base64,
    IReadOnlyDictionary<int, string> VideoPartMd5Base64,
    int PartDigestBytes,
    TimeSpan Duration,
    int Width,
    int Height,
    double FramesPerSecond,
    string VideoCodec,
    string AudioCodec,
    CloudCompressionOutcome Compression = CloudCompressionOutcome.NotRequested,
    long SourceSizeBytes = 0)
{
    public void DeleteTemporaryFiles()
    {
        TryDelete(this.PosterPath);
        // The poster is always deleted, but the video only when flagged temporary, so a
        // non-temporary video path survives cleanup.
        if (VideoIsTemporary)
        {
            TryDelete(this.VideoPath);
        }
    }

    /// <summary>
    /// Only IO and access errors are swallowed, so cleanup stays best-effort; any other exception
    /// still propagates.
    /// </summary>
    internal static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}

internal sealed record CloudEncodeTarget(
    int Width,
    int Height,
    double FramesPerSecond,
    long VideoBitrate,
    long PeakBitrate,
    long AudioBitrate);

/// <summary>
/// Same digest trio as PreparedCloudMedia, with part MD5s keyed by integer.
/// </summary>
internal sealed record CloudFileDigests(
    string Sha256,
    string Md5Base64,
    IReadOnlyDictionary<int, string> PartMd5Base64);
