/*
 * Stored compression preference for cloud uploads; the zero default is Ask.
 */
namespace Flashback.Core.Models;

public enum CloudUploadCompression
{
    Ask,
    AlwaysCompress,
    AlwaysFullQuality
}
