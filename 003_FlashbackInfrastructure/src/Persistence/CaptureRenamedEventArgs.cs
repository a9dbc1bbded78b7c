using System;

namespace Flashback.Infrastructure.Persistence;

/// <summary>
/// Provides information about the result of a capture rename operation.
/// </summary>
/// <remarks>Use this class to access the original and new file paths and the updated display name after a capture
/// has been renamed.
/// </remarks>
public sealed class CaptureRenamedEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CaptureRenamedEventArgs"/> class 
    /// with the old path, new path, and new display name.
    /// </summary>
    /// <param name="oldPath">The original file path before renaming.</param>
    /// <param name="newPath">The new file path after renaming.</param>
    /// <param name="newDisplayName">The updated display name for the capture.</param>
    public CaptureRenamedEventArgs(string oldPath, string newPath, string newDisplayName)
    {
        // The constructor stores the three strings as given, with no null or empty check, so
        // handlers must not assume a non-empty path or name. OldPath and NewPath stay as separate
        // values, so a handler can find the capture under its former key before switching to the
        // new one.
        OldPath = oldPath;
        NewPath = newPath;
        NewDisplayName = newDisplayName;
    }

    /// <summary>
    /// Gets the file path to the old version.
    /// </summary>
    public string OldPath { get; }
    /// <summary>
    /// Gets the new file path.
    /// </summary>
    public string NewPath { get; }
    /// <summary>
    /// Gets the new display name.
    /// </summary>
    public string NewDisplayName { get; }
}
