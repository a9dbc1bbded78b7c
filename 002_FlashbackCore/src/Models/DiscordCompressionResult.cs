/*
 * Immutable record of a compression run: output path and size, codec, encoder, dimensions, frame
 * rate, and whether the input was copied without re-encoding.
 */
namespace Flashback.Core.Models;

public sealed record DiscordCompressionResult(
    string OutputPath,
    long SizeBytes,
    string CodecName,
    string EncoderName,
    int Width,
    int Height,
    double FramesPerSecond,
    bool CopiedWithoutReencoding);
