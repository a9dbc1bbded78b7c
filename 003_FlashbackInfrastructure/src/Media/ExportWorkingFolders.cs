using System.Text.RegularExpressions;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Exports may hold their encoder's output in a working folder named with 32 hexadecimal characters; the move into
/// place releases it at once. A crash between the two leaves it behind, and no other place would ever look for it.
/// Swept at startup, once old enough that no export could still be using it.
/// </summary>
internal static partial class ExportWorkingFolders
{
    /// <summary>
    /// Traversal that skips inaccessible entries, as well as everything reached through a link.
    /// </summary>
    private static readonly EnumerationOptions AllContents = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        ReturnSpecialDirectories = false,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <returns>How many folders were removed and how many bytes that held.</returns>
    internal static (int Folders, long Bytes) SweepAbandoned(string root, TimeSpan minimumAge)
    {
        // One cutoff for the whole sweep, in UTC to match the file times compared against it.
        var cutoff = DateTime.UtcNow - minimumAge;
        var deleted = 0;
        long deletedBytes = 0;

        try
        {
            if (!Directory.Exists(root))
            {
                return (0, 0);
            }

            foreach (var directory in new DirectoryInfo(root).EnumerateDirectories())
            {
                try
                {
                    // A folder whose name is not a working folder's, a link, or one created or
                    // written after the cutoff is left alone.
                    if (!WorkingFolderNamePattern().IsMatch(directory.Name)
                        || (directory.Attributes & FileAttributes.ReparsePoint) != 0
                        || Math.Max(directory.CreationTimeUtc.Ticks, directory.LastWriteTimeUtc.Ticks) > cutoff.Ticks)
                    {
                        continue;
                    }

                    // Files under links are skipped, so the deletion is counted only from this
                    // folder's own files.
                    var files = directory.EnumerateFiles("*", AllContents).ToArray();

                    // One file written recently belongs to an export that is still running — its folder is not old.
                    if (files.Any(file => Math.Max(file.CreationTimeUtc.Ticks, file.LastWriteTimeUtc.Ticks) > cutoff.Ticks))
                    {
                        continue;
                    }

                    // Bytes are summed before deletion, since the file entries cannot be read
                    // afterwards.
                    var reclaimed = files.Sum(file => file.Length);
                    // If deletion fails part-way, neither counter is raised even though some files
                    // may already be gone.
                    directory.Delete(recursive: true);
                    deleted++;
                    deletedBytes += reclaimed;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A folder that cannot be removed now is tried again on the next sweep; the others still are.
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Abandoned space is swept the next time Flashback starts.
        }

        return (deleted, deletedBytes);
    }

    /// <summary>
    /// Only the shape working folders are named in: 32 lowercase hexadecimal characters.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{32}$", RegexOptions.CultureInvariant)]
    private static partial Regex WorkingFolderNamePattern();
}
