namespace Flashback.App.Windows;

using System.Collections.Generic;

/// <summary>The file work separated from the takeover: existence, sizing, folder moves, and the final
/// path a directory resolves to.</summary>
internal interface ITakeoverFileSystem
{
    bool FileExists(string path);

    bool DirectoryExists(string path);

    /// <summary>
    /// Lets callers spot links and junctions before they move or delete a folder.
    /// </summary>
    bool IsReparsePoint(string path);

    /// <summary>
    /// Resolves links and junctions to the real folder path.
    /// </summary>
    string ResolveFinalPath(string directory);

    string ReadAllText(string path);

    IEnumerable<string> EnumerateDirectories(string parent, string searchPattern);

    /// <summary>
    /// Moves a whole folder to its destination.
    /// </summary>
    void MoveDirectory(string source, string destination);

    void DeleteDirectory(string path);

    /// <summary>
    /// Total size of the folder's contents, in bytes.
    /// </summary>
    long GetDirectorySize(string path);
}
