using System.Globalization;
using System.IO.Enumeration;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace Flashback.App.Windows;

/// <summary>
/// Finds the shortcuts the user placed outside Velopack's management and repoints them at the current icon.
/// Velopack recreates only its own shortcuts and leaves a user's pin and shortcuts alone, so such a copy keeps
/// showing the icon from when it was pinned until it is repointed.
/// </summary>
internal static class ShortcutIconRefresher
{
    /// <summary>The executable a shortcut must launch to be ours to repoint.</summary>
    internal const string MainExecutableName = "Flashback.exe";

    /// <summary>The stable prefix of every published icon file name.</summary>
    internal const string IconFilePrefix = "Flashback-";

    /// <summary>The bundled packaging icon resource referenced by the build-owned Windows package metadata.</summary>
    internal const string IconResourceKey = "assets/flashback.ico";

    private const string UpdaterName = "Update.exe";
    private const string CurrentFolderName = "current";

    /// <summary>
    /// Resolves the installation root from Velopack's layout: the executable runs from the current folder,
    /// and the root beside it holds the updater. A development build outside that layout has no root.
    /// </summary>
    internal static string FindInstallRoot(string processPath, Func<string, bool> fileExists)
    {
        // Only the predicate is checked up front; a blank path is an ordinary "no root" answer,
        // not an error.
        ArgumentNullException.ThrowIfNull(fileExists);
        if (String.IsNullOrWhiteSpace(processPath))
        {
            return null;
        }

        try
        {
            // Despite its name this holds the full path of the executable, not its directory.
            string processDirectory = Path.GetFullPath(processPath);
            string fileName = Path.GetFileName(processDirectory);
            string directory = Path.GetDirectoryName(processDirectory);

            // Both checks must pass: the file must be named Flashback.exe and sit in a folder
            // named current, compared case-insensitively as Windows paths are.
            if (!String.Equals(fileName, MainExecutableName, StringComparison.OrdinalIgnoreCase) ||
                directory == null || !String.Equals(Path.GetFileName(directory), CurrentFolderName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            string parent = Path.GetDirectoryName(directory);
            // A current folder without Update.exe beside it is not a Velopack install, so a
            // development copy named the same way is passed over.
            return parent != null && fileExists(Path.Combine(parent, UpdaterName)) ? parent : null;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A malformed process path means no root rather than a crash during startup.
            return null;
        }
    }

    /// <summary>
    /// The user's shortcut and pin folders. Pins live under %APPDATA%: the taskbar one at the root of
    /// Quick Launch\User Pinned, and the Start menu pins in its Pinned subfolders.
    /// </summary>
    internal static IReadOnlyList<ShortcutFolder> GetUserShortcutFolders()
    {
        List<ShortcutFolder> folders = [];

        string startMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
        if (!String.IsNullOrEmpty(startMenu))
        {
            // The Start menu is walked recursively because program groups and the Pinned
            // subfolders sit below it.
            folders.Add(new ShortcutFolder("Start menu", startMenu, Recursive: true));
        }

        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (!String.IsNullOrEmpty(desktop))
        {
            // Only the top of the desktop is searched; shortcuts in desktop subfolders are not
            // touched.
            folders.Add(new ShortcutFolder("desktop", desktop, Recursive: false));
        }

        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (!String.IsNullOrEmpty(roaming))
        {
            folders.Add(new ShortcutFolder(
                "taskbar pins",
                Path.Combine([roaming, "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned"]),
                Recursive: true));
        }

        return folders;
    }

    /// <summary>Reads the shortcut icon resource generated from the exact packaging ICO.</summary>
    internal static byte[] ReadBundledIcon()
    {
        // The resource set is named after the assembly's compiled WPF resources, and the key must
        // match the packaging icon path exactly or the throw below fires.
        ResourceManager resources = new("Flashback.g", typeof(ShortcutIconRefresher).Assembly);
        using UnmanagedMemoryStream stream = resources.GetStream(IconResourceKey, CultureInfo.InvariantCulture) ??
            throw new InvalidOperationException("The Flashback icon is missing from the app's resources.");
        using MemoryStream icon = new();
        stream.CopyTo(icon);
        return icon.ToArray();
    }

    /// <summary>
    /// The name of the icon file published for these bytes. Carrying the content in the name means a changed
    /// icon gets a new file, so the one the shell already cached is passed over in favour of the new one.
    /// </summary>
    internal static string GetIconFileName(ReadOnlySpan<byte> icon)
    {
        // Twelve hex characters are the first six bytes of the SHA-256, so the name looks like
        // Flashback-0123456789ab.ico and changes whenever a single byte of the icon does.
        return IconFilePrefix + Convert.ToHexStringLower(SHA256.HashData(icon))[..12] + ".ico";
    }

    /// <summary>Publishes the icon file, returning its full path. An existing file with the same content is left alone.</summary>
    internal static string EnsureIconFile(string installRoot, byte[] icon)
    {
        ArgumentNullException.ThrowIfNull(icon);

        string path = Path.Combine(installRoot, GetIconFileName(icon));
        // The name alone could collide or the file could be truncated, so the bytes are compared
        // before the existing file is trusted.
        if (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(icon))
        {
            return path;
        }

        // A unique temp name lets two refreshes write at once without either seeing a half-written
        // icon.
        string temp = Path.Combine(installRoot, $"{IconFilePrefix}{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllBytes(temp, icon);
            // The move swaps in a complete file, so the shell never reads a partial icon at the
            // final path.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful move the temp file is already gone, and deleting a missing
                // file does not throw.
                File.Delete(temp);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A leftover temp file is harmless.
            }
        }

        return path;
    }

    /// <summary>
    /// Whether a shortcut launches this installation's own executable. Shortcuts pointing at any other
    /// installation are someone else's, even when their names match.
    /// </summary>
    internal static bool TargetsInstall(string target, string installRoot)
    {
        string normalized = NormalizePath(target);
        if (normalized == null)
        {
            return false;
        }

        // Both the current folder's executable and the root launcher count as this installation.
        return SamePath(normalized, Path.Combine(installRoot, CurrentFolderName, MainExecutableName)) ||
            SamePath(normalized, Path.Combine(installRoot, MainExecutableName));
    }

    /// <summary>
    /// Whether a shortcut's icon is ours and out of date: a shortcut without an icon, one on the icon file at
    /// another index, or one on any file inside the installation. An icon elsewhere is the user's choice and
    /// is left alone.
    /// </summary>
    internal static bool ShouldReplaceIcon(string iconPath, int iconIndex, string installRoot, string desiredIconPath)
    {
        string normalized = NormalizePath(iconPath);
        if (normalized == null)
        {
            // A shortcut with no readable icon shows whatever the target provides, so it is given
            // ours.
            return true;
        }

        // On our file, only a nonzero index is wrong; on another file inside the install root it
        // is a stale copy, and anywhere else it is left as the user's choice.
        return SamePath(normalized, desiredIconPath)
            ? iconIndex != 0
            : IsUnder(normalized, installRoot);
    }

    /// <summary>Repoints the shortcuts that belong to this installation at the icon file.</summary>
    /// <param name="installRoot">The directory holding the launchers and the current version's executable.</param>
    /// <param name="desiredIconPath">The full path of the icon file a shortcut should show.</param>
    /// <param name="folders">The folders to look through.</param>
    /// <param name="notifier">Where to report the change, so the shell repaints shortcuts that are on screen.</param>
    internal static ShortcutIconRefreshResult Refresh(
        string installRoot,
        string desiredIconPath,
        IEnumerable<ShortcutFolder> folders,
        IShellChangeNotifier notifier)
    {
        ArgumentNullException.ThrowIfNull(folders);
        ArgumentNullException.ThrowIfNull(notifier);

        // Paths are made absolute once here so every comparison below works on the same form.
        installRoot = Path.GetFullPath(installRoot);
        desiredIconPath = Path.GetFullPath(desiredIconPath);

        int checked_ = 0;
        int updated = 0;
        List<string> otherInstallShortcuts = [];
        List<string> failures = [];

        foreach (ShortcutFolder folder in folders)
        {
            foreach (string shortcut in EnumerateShortcuts(folder, failures))
            {
                checked_++;
                string label = Path.GetFileName(shortcut) + " (" + folder.Label + ")";

                try
                {
                    string target;
                    string iconPath;
                    int iconIndex;
                    // The link is opened read-only first, so shortcuts that are not ours are never
                    // opened for writing.
                    using (ShellLinkFile link = ShellLinkFile.Open(shortcut, writable: false))
                    {
                        target = link.GetTarget();
                        (iconPath, iconIndex) = link.GetIconLocation();
                    }

                    // A null or unreadable target normalizes to null and is skipped as not ours.
                    if (!TargetsInstall(target, installRoot))
                    {
                        // Our executable launched from outside this root is worth reporting.
                        // Naming every other shortcut the user has would be noise.
                        if (String.Equals(Path.GetFileName(target), MainExecutableName, StringComparison.OrdinalIgnoreCase))
                        {
                            otherInstallShortcuts.Add(label);
                        }
                        continue;
                    }

                    if (!ShouldReplaceIcon(iconPath, iconIndex, installRoot, desiredIconPath))
                    {
                        continue;
                    }

                    using (ShellLinkFile link = ShellLinkFile.Open(shortcut, writable: true))
                    {
                        // Index 0 is always used because the published file holds the one icon at
                        // the start.
                        link.SetIconLocation(desiredIconPath, iconIndex: 0);
                        link.Save();
                        // Each saved shortcut is announced on its own so a visible copy repaints
                        // right away.
                        notifier.ItemChanged(shortcut);
                        updated++;
                    }
                }
                catch (Exception exception) when (exception is COMException or IOException or UnauthorizedAccessException or ArgumentException)
                {
                    // One bad shortcut is recorded and the walk carries on with the rest.
                    failures.Add(label + ": " + Describe(exception));
                }
            }
        }

        // The shell is only disturbed when a shortcut actually changed.
        if (updated > 0)
        {
            // Pins may be keyed to the executables, so those are refreshed as well.
            notifier.ItemChanged(Path.Combine(installRoot, CurrentFolderName, MainExecutableName));
            notifier.ItemChanged(Path.Combine(installRoot, MainExecutableName));
            // The association-changed event asks the shell to flush its icon cache, which is what
            // dislodges a pinned copy.
            notifier.IconsChanged();
        }

        return new ShortcutIconRefreshResult(checked_, updated, otherInstallShortcuts, failures);
    }

    /// <summary>Checks for a shortcut the user placed outside Velopack's management, off the startup path.</summary>
    internal static Task<ShortcutIconRefreshResult> RefreshCurrentInstallAsync()
    {
        string installRoot = FindInstallRoot(Environment.ProcessPath, File.Exists);
        if (installRoot == null)
        {
            // A development build outside the Velopack layout gets a completed null result, not an
            // error.
            return Task.FromResult<ShortcutIconRefreshResult>(null);
        }

        // Shell links are handled on a dedicated STA thread, so the work never delays the main window
        // from appearing.
        TaskCompletionSource<ShortcutIconRefreshResult> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Thread worker = new(() =>
        {
            try
            {
                string iconPath = EnsureIconFile(installRoot, ReadBundledIcon());
                // GetUserShortcutFolders runs on this thread too, so the whole refresh stays off
                // the caller.
                completion.SetResult(Refresh(installRoot, iconPath, GetUserShortcutFolders(), new ShellChangeNotifier()));
            }
            catch (Exception exception)
            {
                // Any failure, including a missing icon resource, surfaces through the task rather
                // than ending the thread.
                completion.SetException(exception);
            }
        })
        {
            // A background thread does not keep the process alive if the app closes mid-refresh.
            IsBackground = true,
            Name = "Flashback shortcut icon refresh",
        };
        // Shell link COM objects need a single-threaded apartment, which must be set before Start.
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
        // Continuations run asynchronously so the caller's code does not execute on this STA
        // worker.
        return completion.Task;
    }

    /// <summary>The sentence a user sees after an update. Null when nothing is worth saying.</summary>
    internal static string Describe(ShortcutIconRefreshResult result)
    {
        List<string> sentences = [];

        if (result.Updated > 0)
        {
            sentences.Add($"Pointed {result.Updated} Flashback shortcut(s) at the current icon.");
        }

        // Other installations are mentioned only alongside an update, so an untouched system stays
        // quiet.
        if (result.Updated > 0 && result.OtherInstallShortcuts.Count > 0)
        {
            sentences.Add(
                "These shortcuts open a different Flashback installation and were left as they are: " +
                String.Join(", ", result.OtherInstallShortcuts) + ".");
        }

        if (result.Failures.Count > 0)
        {
            sentences.Add("Some shortcuts could not be checked: " + String.Join("; ", result.Failures));
        }

        // Null, not an empty string, tells the caller to show nothing.
        return sentences.Count > 0 ? String.Join(" ", sentences) : null;
    }

    /// <summary>Lists the .lnk files under a folder, including its subfolders when the folder is recursive.</summary>
    /// <remarks>
    /// Inaccessible entries are skipped rather than ending the walk, and the name filter is matched in managed
    /// code rather than passed to the native search as a pattern.
    /// </remarks>
    private static List<string> EnumerateShortcuts(ShortcutFolder folder, List<string> failures)
    {
        // A missing folder, such as an absent pin folder, is normal and adds no failure.
        if (!Directory.Exists(folder.Path))
        {
            return [];
        }

        try
        {
            EnumerationOptions options = new()
            {
                RecurseSubdirectories = folder.Recursive,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.System,
            };

            // ToList enumerates eagerly so an IO error is caught here and not later in Refresh.
            return new FileSystemEnumerable<string>(
                folder.Path,
                static (ref entry) => entry.ToFullPath(),
                options)
            {
                // A linked directory is not walked into.
                ShouldIncludePredicate = static (ref entry) =>
                    !entry.IsDirectory && FileSystemName.MatchesSimpleExpression("*.lnk".AsSpan(), entry.FileName),
                ShouldRecursePredicate = static (ref entry) =>
                    (entry.Attributes & FileAttributes.ReparsePoint) == 0 || !IsLink(entry.ToFullPath()),
            }.ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            failures.Add(folder.Label + ": " + Describe(exception));
            return [];
        }
    }

    private static bool IsLink(string directory)
    {
        try
        {
            return new DirectoryInfo(directory).LinkTarget != null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // When in doubt, treat it as a link and do not walk into it.
            return true;
        }
    }

    private static string Describe(Exception exception)
    {
        // The mask turns a negative HResult into its unsigned form, so E_FAIL reads 0x80004005
        // rather than a signed value.
        return exception.GetType().Name + " 0x" + (exception.HResult & 0xFFFFFFFF).ToString("X8", CultureInfo.InvariantCulture);
    }

    private static string NormalizePath(string path)
    {
        if (String.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            // Shortcut paths may be quoted, padded or hold %VARIABLES%, and each is stripped or
            // expanded before comparing.
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    private static bool SamePath(string left, string right)
    {
        return String.Equals(
            left.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            right.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsUnder(string path, string root)
    {
        // The trailing separator stops a sibling like C:\App2 from counting as under C:\App.
        string prefix = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Tells the shell that Flashback icons changed.</summary>
    private sealed class ShellChangeNotifier : IShellChangeNotifier
    {
        // SHCNE_UPDATEITEM with SHCNF_FLUSHNOWAIT | SHCNF_IDLIST | SHCNF_PATHW: repaint this shortcut
        // without waiting for the shell.
        private const int ShcneUpdateItem = 0x00002000;
        private const int ShcneAssocChanged = 0x08000000;
        /// <summary>
        /// SHCNF_IDLIST is zero, so it adds nothing to the flags; SHCNF_PATHW alone says item1 is a
        /// wide path.
        /// </summary>
        private const uint ShcnfIdList = 0x0000;
        private const uint ShcnfPathW = 0x0005;
        private const uint ShcnfFlushNoWait = 0x3000;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(int eventId, uint flags, string item1, nint item2);

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

        public void ItemChanged(string path)
        {
            SHChangeNotify(ShcneUpdateItem, ShcnfFlushNoWait | ShcnfIdList | ShcnfPathW, path, 0);
        }

        public void IconsChanged()
        {
            // With no items, plain flush flags are enough for an association change.
            SHChangeNotify(ShcneAssocChanged, ShcnfFlushNoWait, 0, 0);
        }
    }
}
