using System.Text.RegularExpressions;
using Flashback.App.Windows;

namespace Flashback.Tests.App;

public class LegacyInstallTakeoverTests
{
    /// <summary>
    /// Paths use forward slashes because Machine matches them as plain strings.
    /// </summary>
    private const string AppData = "/appdata";
    private const string Legacy = AppData + "/Lanvevel.Flashback";
    private const string Current = AppData + "/Flashback.Desktop";
    private const string LegacyExe = Legacy + "/current/Flashback.exe";
    private const string CurrentExe = Current + "/current/Flashback.exe";

    /// <summary>
    /// One object implements all five interfaces, so it fills each slot of LegacyTakeoverSystem and
    /// every change lands in the same lists.
    /// </summary>
    private sealed class Machine : ITakeoverFileSystem, ITakeoverProcesses, IShortcutStore, IStartupEntryStore, IUninstallEntryStore
    {
        /// <summary>
        /// Keys are full file paths; there are no directory entries.
        /// </summary>
        public readonly Dictionary<string, string> Files = [];
        public readonly List<RunningProcess> Processes = [];
        public readonly List<ShortcutEntry> Shortcuts = [];
        public readonly Dictionary<string, UninstallEntry> Uninstall = [];
        public string? RunCommand;

        /// <summary>
        /// Writes the updater, the executable and a version file whose XML carries the package id
        /// and version; it returns this so installs can be chained.
        /// </summary>
        public Machine Install(string root, string id, string version)
        {
            Files[root + "/Update.exe"] = "";
            Files[root + "/current/Flashback.exe"] = "";
            Files[root + "/current/sq.version"] =
                $"<package><metadata><id>{id}</id><version>{version}</version><title>Flashback</title></metadata></package>";
            return this;
        }

        /// <summary>
        /// The last two arguments are a no-op action and a fixed clock.
        /// </summary>
        public LegacyTakeoverSystem System => new(this, this, this, this, this, _ => { }, () => new DateTime(2026, 1, 2));

        public bool FileExists(string path) => Files.ContainsKey(path);
        /// <summary>
        /// The trailing "/" stops a sibling prefix from matching: "/appdata/Flash" has no file
        /// under "/appdata/Flash/".
        /// </summary>
        public bool DirectoryExists(string path) => Files.Keys.Any(file => file.StartsWith(path + "/", StringComparison.Ordinal));
        public bool IsReparsePoint(string path) => false;
        public string ResolveFinalPath(string directory) => directory;
        public string ReadAllText(string path) => Files[path];
        /// <summary>
        /// Takes the first path segment under parent for each file, removes duplicates, and matches
        /// the name against the pattern with "*" turned into ".*", so "Flash*" matches
        /// "Flashback.Desktop".
        /// </summary>
        public IEnumerable<string> EnumerateDirectories(string parent, string searchPattern) =>
            Files.Keys.Where(file => file.StartsWith(parent + "/", StringComparison.Ordinal))
                .Select(file => parent + "/" + file[(parent.Length + 1)..].Split('/')[0])
                .Distinct()
                .Where(directory => Regex.IsMatch(Path.GetFileName(directory), "^" + Regex.Escape(searchPattern).Replace(@"\*", ".*") + "$"));
        /// <summary>
        /// Rewrites each key's prefix; ToList snapshots the keys because the dictionary changes
        /// inside the loop.
        /// </summary>
        public void MoveDirectory(string source, string destination)
        {
            foreach (var file in Files.Keys.Where(file => file.StartsWith(source + "/", StringComparison.Ordinal)).ToList())
            {
                Files[destination + file[source.Length..]] = Files[file];
                Files.Remove(file);
            }
        }
        public void DeleteDirectory(string path)
        {
            foreach (var file in Files.Keys.Where(file => file.StartsWith(path + "/", StringComparison.Ordinal)).ToList())
            {
                Files.Remove(file);
            }
        }
        /// <summary>
        /// Every directory reports the same size.
        /// </summary>
        public long GetDirectorySize(string path) => 2048;

        public int CurrentProcessId => 1;
        public IReadOnlyList<RunningProcess> Snapshot() => Processes.ToList();
        public ExecutableInfo? GetExecutableInfo(string imagePath) => new("0.6.50.0", "Flashback");
        /// <summary>
        /// Succeeds only when both the id and the image path match a listed process.
        /// </summary>
        public bool Terminate(int processId, string expectedImagePath, TimeSpan waitForExit) =>
            Processes.RemoveAll(process => process.Id == processId && process.ImagePath == expectedImagePath) > 0;
        public void Start(string executable, IReadOnlyList<string> arguments) { }

        public string StartMenuProgramsFolder => "/start";
        public IReadOnlyList<ShortcutEntry> FindAll() => Shortcuts.ToList();
        public bool Exists(string path) => Shortcuts.Any(shortcut => shortcut.Path == path);
        /// <summary>
        /// A null icon path keeps the shortcut's existing icon.
        /// </summary>
        public void Retarget(ShortcutEntry shortcut, string target, string workingDirectory, string iconPath, string appUserModelId) =>
            Shortcuts[Shortcuts.IndexOf(shortcut)] = shortcut with { Target = target, WorkingDirectory = workingDirectory, IconPath = iconPath ?? shortcut.IconPath };
        public void Delete(ShortcutEntry shortcut, string removeEmptyParentsBelow) => Shortcuts.Remove(shortcut);
        /// <summary>
        /// Every created shortcut is a Start Menu entry with no icon path.
        /// </summary>
        public void Create(string path, string target, string workingDirectory, string appUserModelId) =>
            Shortcuts.Add(new ShortcutEntry(path, ShortcutLocation.StartMenu, target, workingDirectory, null));

        public string? ReadRunCommand() => RunCommand;
        /// <summary>
        /// Clears the command only when it equals the expected one exactly.
        /// </summary>
        public void DeleteRunValue(string expectedCommand) => RunCommand = RunCommand == expectedCommand ? null : RunCommand;
        public string? ReadTaskXml() => null;
        public void DeleteTask() { }

        /// <summary>
        /// The `!` lets a missing entry come back as null.
        /// </summary>
        public UninstallEntry Read(string packageId) => Uninstall.GetValueOrDefault(packageId)!;
        public void Delete(string packageId) => Uninstall.Remove(packageId);
        public void Write(string packageId, UninstallEntry entry) => Uninstall[packageId] = entry;
    }

    [Fact]
    public void OlderInstallIsReplacedAndEverythingThatLaunchedItPointsAtThisInstall()
    {
        // The older package is at 0.6.50 and the current one at 0.6.60, so the older one may be
        // replaced.
        var machine = new Machine().Install(Legacy, "Lanvevel.Flashback", "0.6.50").Install(Current, "Flashback.Desktop", "0.6.60");
        machine.Processes.Add(new RunningProcess(50, LegacyExe, null));
        machine.RunCommand = $"\"{LegacyExe}\" --startup";
        machine.Shortcuts.Add(new ShortcutEntry("/desktop/Flashback.lnk", ShortcutLocation.Desktop, LegacyExe, Legacy + "/current", LegacyExe));
        machine.Uninstall["Lanvevel.Flashback"] = new UninstallEntry(Legacy, $"\"{Legacy}/Update.exe\" --uninstall", null, null, "Flashback", "0.6.50", null, null, null);
        // Runs as the current executable, which makes it the current install.
        var takeover = new LegacyInstallTakeover(CurrentExe, AppData, machine.System);

        Assert.True(takeover.IsCurrentInstall);
        Assert.Equal(LegacyCleanupResult.Replaced, takeover.CleanUp());

        Assert.DoesNotContain(machine.Files.Keys, file => file.StartsWith(Legacy, StringComparison.Ordinal));
        Assert.Empty(machine.Processes);
        Assert.Null(machine.RunCommand);
        // The desktop shortcut is retargeted in place, and a Start Menu shortcut to the current
        // executable is added.
        Assert.Equal(CurrentExe, machine.Shortcuts.Single(shortcut => shortcut.Location == ShortcutLocation.Desktop).Target);
        Assert.Contains(machine.Shortcuts, shortcut => shortcut.Location == ShortcutLocation.StartMenu && shortcut.Target == CurrentExe);
        Assert.Equal(Current, Assert.Single(machine.Uninstall).Value.InstallLocation);
        // A second run finds no older install left and does nothing.
        Assert.Equal(LegacyCleanupResult.NothingToDo, takeover.CleanUp());
        Assert.NotEmpty(takeover.DrainLog());
    }

    [Fact]
    public void NewerOrUnreadableOlderCopiesAreLeftAndALegacyCopyHandsOverToTheNewInstall()
    {
        // The older package at 0.7.0 is newer than the current 0.6.60, so cleanup is refused and
        // its files stay.
        var newerLegacy = new Machine().Install(Legacy, "Lanvevel.Flashback", "0.7.0").Install(Current, "Flashback.Desktop", "0.6.60");
        Assert.Equal(LegacyCleanupResult.Refused, new LegacyInstallTakeover(CurrentExe, AppData, newerLegacy.System).CleanUp());
        Assert.True(newerLegacy.FileExists(LegacyExe));

        var devBuild = new Machine().Install(Legacy, "Lanvevel.Flashback", "0.6.50");
        // An executable outside the app data root is not an install, so there is nothing to do.
        Assert.Equal(LegacyCleanupResult.NothingToDo, new LegacyInstallTakeover("/src/bin/Flashback.exe", AppData, devBuild.System).CleanUp());

        var both = new Machine().Install(Legacy, "Lanvevel.Flashback", "0.6.50").Install(Current, "Flashback.Desktop", "0.6.60");
        // Running from the older executable while the current install exists gives the current
        // executable as the redirect target.
        Assert.Equal(CurrentExe, new LegacyInstallTakeover(LegacyExe, AppData, both.System).FindRedirectTarget());
        Assert.Contains("created before 0.6.58", LegacyInstallDetector.Describe(LegacyExe, AppData, both.FileExists));
    }
}
