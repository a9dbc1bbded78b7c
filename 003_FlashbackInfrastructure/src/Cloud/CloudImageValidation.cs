/*
 * Records holding an image's detected type and dimensions, plus its path, size and hashes once
 * prepared for cloud upload, with cleanup of the prepared file.
 */
using System.Security.Cryptography;

namespace Flashback.Infrastructure.Cloud;

internal sealed record CloudImageFacts(string MimeType, int Width, int Height);

internal sealed record PreparedCloudImage(
    string SourcePath,
    string ImagePath,
    string MimeType,
    long SizeBytes,
    string Sha256,
    string Md5Base64,
    int Width,
    int Height)
{
    public void DeleteTemporaryFiles()
    {
        // Deletes only ImagePath and leaves SourcePath in place; I/O and permission errors are
        // swallowed so cleanup never throws them.
        try
        {
            File.Delete(ImagePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
