/*
 * Compression outcome for one upload; the zero default is FullQuality, not Ask.
 */
namespace Flashback.Core.Models;

public enum CloudUploadCompressionDecision
{
    FullQuality,
    Compress,
    Ask
}
