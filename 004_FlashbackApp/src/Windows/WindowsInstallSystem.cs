/*
 * Supplies the real Windows side of the install takeover: file and directory access, running
 * processes, .lnk shortcuts, the per-user Run value and startup task, and the per-user Uninstall
 * registry entry, plus a named mutex for single-instance start. Create puts one new instance of
 * each store into a LegacyTakeoverSystem, together with Thread.Sleep for waiting and
 * DateTime.Today as the date source. The stores keep no state between calls: every read goes to
 * disk, the registry or the process table at the time of the call. Failures other than those
 * caught below reach the caller as exceptions.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Flashback.App.Windows;

/// <summary>
/// This PC as the start sees it: the single-instance mutex, and the files, processes, shortcuts,
/// startup records and Installed apps entries <see cref="LegacyInstallTakeover"/> works on.
/// </summary>
internal static class WindowsInstallSystem
{
    /// <summary>
    /// Each call builds new store objects; none of them has fields, so several systems made this
    /// way do not interfere.
    /// </summary>
    internal static LegacyTakeoverSystem Create() => new(
        new TakeoverFileSystem(),
        new TakeoverProcesses(),
        new ShortcutStore(),
        new StartupEntryStore(),
        new UninstallEntryStore(),
        Thread.Sleep,
        () => DateTime.Today);

    /// <summary>One mutex per user session, held for the life of the process once acquired.</summary>
    internal sealed class SingleInstanceLock(string name) : ISingleInstanceLock
    {
        /// <summary>
        /// The mutex is opened by name but not owned at construction; ownership is taken only in
        /// TryAcquire and belongs to the thread that made the successful wait.
        /// </summary>
        private readonly Mutex _mutex = new(false, name);
        private bool _owned;

        public bool TryAcquire(TimeSpan timeout)
        {
            // Once owned, later calls return true without waiting again, so the mutex is acquired
            // at most once per instance.
            if (_owned)
            {
                return true;
            }

            try
            {
                // WaitOne gives false when another process still holds the mutex after the
                // timeout; a zero timeout only tests and does not wait.
                _owned = _mutex.WaitOne(timeout);
            }
            catch (AbandonedMutexException)
            {
                // The last owner ended without releasing it; the lock is now this process's.
                _owned = true;
            }

            return _owned;
        }
    }

    private sealed class TakeoverFileSystem : ITakeoverFileSystem
    {
        public bool FileExists(string path) => File.Exists(path);

        public bool DirectoryExists(string path) => Directory.Exists(path);

        /// <summary>
        /// File.GetAttributes throws when the path does not exist, so this is only meaningful for a
        /// path already checked with FileExists or DirectoryExists.
        /// </summary>
        public bool IsReparsePoint(string path) =>
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

        public string ResolveFinalPath(string directory)
        {
            // BackupSemantics is what lets CreateFile open a directory rather than a file; the
            // handle is used only to ask for the final path and is closed by the using
            // declaration.
            using var handle = CreateFile(directory, 0, 7, IntPtr.Zero, 3, BackupSemantics, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // 32,768 characters holds the longest extended-length path Windows allows, 32,767
            // characters plus the terminator.
            var buffer = new StringBuilder(32_768);
            var length = GetFinalPathNameByHandle(handle, buffer, buffer.Capacity, 0);
            // A zero length means the call failed, and the Win32 error is read at once because
            // SetLastError is set on the import.
            if (length == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // For example \\?\C:\Data\Flashback becomes C:\Data\Flashback, and
            // \\?\UNC\server\share\app becomes \\server\share\app.
            var path = buffer.ToString();
            // The \\?\ prefix (and \\?\UNC\ for shares) is dropped so the path compares with ordinary ones.
            return path.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + path[8..]
                : path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..]
                : path;
        }

        public string ReadAllText(string path) => File.ReadAllText(path);

        public IEnumerable<string> EnumerateDirectories(string parent, string searchPattern) =>
            Directory.EnumerateDirectories(parent, searchPattern);

        public void MoveDirectory(string source, string destination) => Directory.Move(source, destination);

        /// <summary>
        /// Recursive, so the folder goes with everything inside it.
        /// </summary>
        public void DeleteDirectory(string path) => Directory.Delete(path, recursive: true);

        /// <summary>
        /// Size in bytes of every file in the tree; an empty folder gives 0.
        /// </summary>
        public long GetDirectorySize(string path) =>
            new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);

        private const uint BackupSemantics = 0x02000000;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, int length, uint flags);
    }

    private sealed class TakeoverProcesses : ITakeoverProcesses
    {
        public int CurrentProcessId => Environment.ProcessId;

        /// <summary>
        /// Only processes whose main module path can be read make it into the list; each Process
        /// object is disposed whether or not it was added.
        /// </summary>
        public IReadOnlyList<RunningProcess> Snapshot()
        {
            var result = new List<RunningProcess>();
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        if (process.MainModule?.FileName is { } imagePath)
                        {
                            // A start time that cannot be read becomes null rather than dropping
                            // the process.
                            result.Add(new RunningProcess(process.Id, imagePath, ReadStartTime(process)));
                        }
                    }
                    catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or NotSupportedException)
                    {
                        // Processes of other users or that just ended are not ours to close.
                    }
                }
            }

            return result;
        }

        public ExecutableInfo? GetExecutableInfo(string imagePath)
        {
            // This implementation never returns null; FileVersion and ProductName are null when
            // the file has no version resource, and a missing file throws.
            var info = FileVersionInfo.GetVersionInfo(imagePath);
            return new ExecutableInfo(info.FileVersion, info.ProductName);
        }

        /// <summary>
        /// True means the process is gone, either because it exited within the wait after Kill or
        /// because no process has that id any more; false means the id now runs another image or
        /// the process did not exit in time.
        /// </summary>
        public bool Terminate(int processId, string expectedImagePath, TimeSpan waitForExit)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which is
                // caught below.
                using var process = Process.GetProcessById(processId);
                // The id may have been reused by another program since the snapshot.
                if (!InstallPaths.SamePath(process.MainModule?.FileName, expectedImagePath))
                {
                    return false;
                }

                process.Kill();
                return process.WaitForExit(waitForExit);
            }
            catch (ArgumentException)
            {
                // Already gone.
                return true;
            }
        }

        public void Start(string executable, IReadOnlyList<string> arguments)
        {
            // Without shell execute the executable starts directly, and ArgumentList quotes each
            // argument on its own, so a path containing spaces stays one argument.
            var startInfo = new ProcessStartInfo(executable) { UseShellExecute = false };
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            // Only the handle is released; the started process keeps running and is not waited on.
            Process.Start(startInfo)?.Dispose();
        }

        private static DateTime? ReadStartTime(Process process)
        {
            try
            {
                return process.StartTime;
            }
            catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or NotSupportedException)
            {
                return null;
            }
        }
    }

    private sealed class ShortcutStore : IShortcutStore
    {
        public string StartMenuProgramsFolder => Environment.GetFolderPath(Environment.SpecialFolder.Programs);

        /// <summary>
        /// Desktop and Startup are searched only at their top level, the Start Menu programs folder
        /// and the taskbar pins folder at every depth; folders that are empty-named or missing are
        /// skipped.
        /// </summary>
        public IReadOnlyList<ShortcutEntry> FindAll()
        {
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var folders = new (string Path, ShortcutLocation Location, SearchOption Search)[]
            {
                (Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutLocation.Desktop, SearchOption.TopDirectoryOnly),
                (Environment.GetFolderPath(Environment.SpecialFolder.Startup), ShortcutLocation.Startup, SearchOption.TopDirectoryOnly),
                (StartMenuProgramsFolder, ShortcutLocation.StartMenu, SearchOption.AllDirectories),
                (Path.Combine(roaming, "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned"), ShortcutLocation.Pinned, SearchOption.AllDirectories),
            };
            var result = new List<ShortcutEntry>();
            foreach (var (folder, location, search) in folders)
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                {
                    continue;
                }

                foreach (var path in Directory.EnumerateFiles(folder, "*.lnk", search))
                {
                    using var link = ShellLinkFile.Open(path, writable: false);
                    // Only the icon's path is kept; its index is dropped.
                    result.Add(new ShortcutEntry(path, location, link.GetTarget(), link.GetWorkingDirectory(), link.GetIconLocation().Path));
                }
            }

            return result;
        }

        public bool Exists(string path) => File.Exists(path);

        public void Retarget(ShortcutEntry shortcut, string target, string workingDirectory, string iconPath, string appUserModelId)
        {
            using var link = ShellLinkFile.Open(shortcut.Path, writable: true);
            link.SetTarget(target, workingDirectory);
            // With no icon path the shortcut's existing icon stays as it is; a new one is always
            // set with index 0.
            if (iconPath is not null)
            {
                link.SetIconLocation(iconPath, 0);
            }

            link.SetAppUserModelId(appUserModelId);
            // Nothing reaches the .lnk file on disk until Save.
            link.Save();
        }

        public void Delete(ShortcutEntry shortcut, string removeEmptyParentsBelow)
        {
            File.Delete(shortcut.Path);
            // Walks upward from the shortcut's folder, deleting each folder that is empty and lies
            // strictly below the boundary; it stops at the first non-empty folder, at the boundary
            // itself or outside it. For example, removing Programs\Flashback\Tools\App.lnk with
            // Programs as boundary removes Tools if empty, then Flashback if empty, and never
            // Programs.
            for (var folder = Path.GetDirectoryName(shortcut.Path);
                 folder is not null
                 && InstallPaths.IsUnder(folder, removeEmptyParentsBelow)
                 && !InstallPaths.SamePath(folder, removeEmptyParentsBelow)
                 && !Directory.EnumerateFileSystemEntries(folder).Any();
                 folder = Path.GetDirectoryName(folder))
            {
                Directory.Delete(folder);
            }
        }

        /// <summary>
        /// Unlike Retarget, no icon location is written, so the shortcut takes its icon from the
        /// target.
        /// </summary>
        public void Create(string path, string target, string workingDirectory, string appUserModelId)
        {
            using var link = ShellLinkFile.Create(path);
            link.SetTarget(target, workingDirectory);
            link.SetAppUserModelId(appUserModelId);
            link.Save();
        }
    }

    private sealed class StartupEntryStore : IStartupEntryStore
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "Flashback";

        public string? ReadRunCommand()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            // Null when the Run key or the value is missing, or when the value is not a string.
            return key?.GetValue(ValueName) as string;
        }

        public void DeleteRunValue(string expectedCommand)
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            // The value is deleted only when it still equals the expected command exactly,
            // compared ordinally and so case-sensitively; a command changed since it was read
            // stays.
            if (string.Equals(key?.GetValue(ValueName) as string, expectedCommand, StringComparison.Ordinal))
            {
                key!.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }

        public string? ReadTaskXml() => StartupRegistrationService.ReadStartupTaskXml();

        public void DeleteTask() => StartupRegistrationService.DeleteStartupTask();
    }

    private sealed class UninstallEntryStore : IUninstallEntryStore
    {
        private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>
        /// A missing key gives null despite the non-nullable return type, so callers have to test
        /// for it.
        /// </summary>
        public UninstallEntry Read(string packageId)
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKeyPath + packageId);
            if (key is null)
            {
                return null!;
            }

            // Values that are missing or not strings read as null.
            string? Text(string name) => key.GetValue(name) as string;
            return new UninstallEntry(
                Text("InstallLocation"),
                Text("UninstallString"),
                Text("QuietUninstallString"),
                Text("DisplayIcon"),
                Text("DisplayName"),
                Text("DisplayVersion"),
                Text("Publisher"),
                Text("InstallDate"),
                key.GetValue("EstimatedSize") is int size ? size : null);
        }

        /// <summary>
        /// Removes the key with any subkeys; a key that is already gone is not an error.
        /// </summary>
        public void Delete(string packageId) =>
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath + packageId, throwOnMissingSubKey: false);

        /// <summary>
        /// CreateSubKey opens the key if it exists; null fields are not written, so any value
        /// already stored under that name is left as it was rather than cleared.
        /// </summary>
        public void Write(string packageId, UninstallEntry entry)
        {
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKeyPath + packageId, writable: true);
            void Text(string name, string? value)
            {
                if (value is not null)
                {
                    key.SetValue(name, value, RegistryValueKind.String);
                }
            }

            Text("InstallLocation", entry.InstallLocation);
            Text("UninstallString", entry.UninstallString);
            Text("QuietUninstallString", entry.QuietUninstallString);
            Text("DisplayIcon", entry.DisplayIcon);
            Text("DisplayName", entry.DisplayName);
            Text("DisplayVersion", entry.DisplayVersion);
            Text("Publisher", entry.Publisher);
            Text("InstallDate", entry.InstallDate);
            if (entry.EstimatedSizeKb is { } size)
            {
                // Clamped so the DWORD cast cannot overflow: 3,000,000,000 is stored as
                // 2,147,483,647.
                key.SetValue("EstimatedSize", (int)Math.Min(size, int.MaxValue), RegistryValueKind.DWord);
            }

            // Every write sets NoModify and NoRepair, which keep Windows from offering Modify and
            // Repair for the entry.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }
}
