/*
 * Finds the game shown in the foreground window on Windows, through user32 calls. The foreground
 * window must cover the whole monitor it sits on, and its owning process, never Flashback's own,
 * is passed to Describe. Describe names the game from the first source that applies: a matching
 * hint, the KnownGames table, the window title for shared or generic programs, then
 * SuggestProfileName. DetectActiveGame narrows the any-display result to one display, the primary
 * one by default. Lookups that fail for a process or window return null instead of throwing.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Flashback.Core.Models;
using Flashback.Core.Services;

namespace Flashback.Infrastructure.Windows;

/// <summary>
/// Finds the game in front: the foreground window counts only when it fills a whole display, and
/// its program is named from the user's profiles, from the games Flashback knows, or from the
/// program itself. A window that does not fill a display is no game, so nothing is guessed for it.
/// </summary>
public sealed class ForegroundGameDetector : IActiveGameDetector
{
    /// <summary>
    /// Games known by their program name (without ".exe").
    /// </summary>
    private static readonly Dictionary<string, string> KnownGames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["VALORANT-Win64-Shipping"] = "VALORANT",
        ["cs2"] = "Counter-Strike 2",
        ["FortniteClient-Win64-Shipping"] = "Fortnite",
        ["r5apex"] = "Apex Legends",
        ["r5apex_dx12"] = "Apex Legends",
        ["League of Legends"] = "League of Legends",
        ["Overwatch"] = "Overwatch 2",
        ["RocketLeague"] = "Rocket League",
        ["GTA5"] = "Grand Theft Auto V",
        ["FiveM_GTAProcess"] = "FiveM",
        ["RainbowSix"] = "Rainbow Six Siege",
        ["destiny2"] = "Destiny 2",
        ["dota2"] = "Dota 2",
        ["eldenring"] = "ELDEN RING",
        ["TslGame"] = "PUBG: BATTLEGROUNDS",
        ["RobloxPlayerBeta"] = "Roblox",
        ["Minecraft.Windows"] = "Minecraft",
        ["EscapeFromTarkov"] = "Escape from Tarkov",
        ["Marvel-Win64-Shipping"] = "Marvel Rivals",
        ["RDR2"] = "Red Dead Redemption 2",
        ["cod"] = "Call of Duty",
        ["helldivers2"] = "HELLDIVERS 2",
    };

    /// <summary>
    /// Folders a game's program often sits in that do not name the game.
    /// </summary>
    private static readonly HashSet<string> BuildFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "bin", "binaries", "win64", "win32", "x64", "x86", "game", "shipping", "retail", "release"
    };

    /// <summary>
    /// Distinct collapses program names that share a game, such as "r5apex" and "r5apex_dx12",
    /// which both map to "Apex Legends".
    /// </summary>
    public static IReadOnlyCollection<string> KnownGameNames { get; } = KnownGames.Values.Distinct().ToArray();

    /// <summary>
    /// A name for a profile of <paramref name="processName"/>: the game's name when Flashback knows
    /// it; for a generic engine program, the game folder it sits in; otherwise the program's product
    /// name or its own name.
    /// </summary>
    public static string SuggestProfileName(string processName, string? path = null)
    {
        var normalized = GameRecordingProfile.NormalizeProcessName(processName);
        // Lookup uses the match key of the normalized name, not the raw process name.
        if (KnownGames.TryGetValue(GameRecordingProfile.GetExecutableMatchKey(normalized), out var known))
            return known;
        if (!string.IsNullOrWhiteSpace(path))
        {
            // Generic engine programs are named from their folder; for a path such as
            // C:\Games\MyGame\Binaries\Win64\x.exe the loop steps past "Win64" and "Binaries" and
            // stops at "MyGame".
            if (GameRecordingProfile.IsGenericGameExecutable(normalized))
            {
                var folder = Path.GetDirectoryName(path);
                while (!string.IsNullOrEmpty(folder) && BuildFolders.Contains(Path.GetFileName(folder)))
                    folder = Path.GetDirectoryName(folder);
                var name = Path.GetFileName(folder ?? string.Empty);
                // A walk that ends empty or at a drive root yields no name, so this falls through
                // to the normalized name without trying the product name.
                if (!string.IsNullOrWhiteSpace(name) && !IsDriveRoot(folder!))
                    return GameRecordingProfile.WithoutTrailingVersion(name);
            }
            else if (ProductName(path) is { } product)
            {
                return product;
            }
        }

        // Last resort when no table entry, folder or product name applies, including when no path
        // was given.
        return normalized;
    }

    /// <summary>
    /// Both parameterless overloads pass an empty hint list, so only known games, titles and
    /// program names apply.
    /// </summary>
    public GameContext? DetectActiveGame(string? displayDeviceName = null) =>
        DetectActiveGame(displayDeviceName, []);

    public ActiveGameDisplay? DetectActiveGameOnAnyDisplay() => DetectActiveGameOnAnyDisplay([]);

    public GameContext? DetectActiveGame(string? displayDeviceName, IReadOnlyList<GameDetectionHint> hints)
    {
        var found = DetectActiveGameOnAnyDisplay(hints);
        if (found is null)
            return null;
        // Blank display names mean the primary display; if that cannot be resolved, wanted is
        // null, the comparison fails and the result is null.
        var wanted = string.IsNullOrWhiteSpace(displayDeviceName) ? PrimaryDisplayName() : displayDeviceName.Trim();
        return string.Equals(found.DisplayDeviceName, wanted, StringComparison.OrdinalIgnoreCase) ? found.Game : null;
    }

    public ActiveGameDisplay? DetectActiveGameOnAnyDisplay(IReadOnlyList<GameDetectionHint> hints)
    {
        // Checked first so the user32 imports are never called off Windows.
        if (!OperatingSystem.IsWindows())
            return null;
        var window = GetForegroundWindow();
        if (window == IntPtr.Zero || FilledDisplay(window) is not { } display)
            return null;
        GetWindowThreadProcessId(window, out var processId);
        // An id of 0 means the window's process could not be found; Flashback's own full-screen
        // windows are skipped so they are never recorded as a game.
        if (processId == 0 || processId == Environment.ProcessId)
            return null;
        try
        {
            // GetProcessById throws ArgumentException when the process has already exited; the
            // catch below turns that into null.
            using var process = Process.GetProcessById((int)processId);
            var game = Describe(process, WindowTitle(window), hints);
            return game is null ? null : new ActiveGameDisplay(game, display);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
                                              or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The game a program in front stands for, or null for the desktop's own programs.
    /// </summary>
    internal static GameContext? Describe(Process process, string? title, IReadOnlyList<GameDetectionHint> hints)
    {
        var processName = GameRecordingProfile.NormalizeProcessName(process.ProcessName);
        // Empty or reserved program names are desktop programs, not games.
        if (processName.Length == 0 || GameRecordingProfile.IsReservedExecutable(processName))
            return null;

        var hint = GameDetectionHint.FindMatch(hints, processName, title);
        KnownGames.TryGetValue(GameRecordingProfile.GetExecutableMatchKey(processName), out var known);
        // Title-based naming applies only when neither a hint nor the table names the program.
        var titled = hint is null && known is null
            && (GameRecordingProfile.IsSharedHostProcess(processName) || GameRecordingProfile.IsGenericGameExecutable(processName));
        // A shared or generic program names no game, so its window title does; without a title it
        // is left unnamed rather than guessed.
        if (titled && string.IsNullOrWhiteSpace(title))
            return null;

        // Priority: hint name, then known name, then trimmed title for titled programs, then the
        // suggested profile name from the program's path.
        var name = hint?.GameName ?? known ?? (titled ? title!.Trim() : SuggestProfileName(processName, ProcessPath(process)));
        return new GameContext(name, ClipNaming.SanitizeFileComponent(name, "Desktop"), processName, DateTimeOffset.Now)
        {
            ProcessId = process.Id,
            ProcessStartedAtUtcTicks = StartTicks(process),
            IsProfiledApplication = hint is not null,
            IsTitledSharedHostGame = titled,
            RecognizedName = known
        };
    }

    private static string? PrimaryDisplayName()
    {
        // The point (0,0) with the default-to-primary flag returns the primary monitor.
        var monitor = MonitorFromPoint(default, MonitorDefaultToPrimary);
        // GetMonitorInfo needs Size set to this struct's size to fill in the Device field.
        var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
        return monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref info) ? info.Device : null;
    }

    /// <summary>
    /// The device name of the display the window covers whole, or null.
    /// </summary>
    private static string? FilledDisplay(IntPtr window)
    {
        if (!GetWindowRect(window, out var bounds))
            return null;
        // With MonitorDefaultToNull, a window on no monitor gives zero and the method returns
        // null.
        var monitor = MonitorFromWindow(window, MonitorDefaultToNull);
        var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info))
            return null;
        var screen = info.Monitor;
        // Containment check: on a 1920x1080 monitor at (0,0), bounds of (0,0,1920,1080) or
        // (-8,-8,1928,1088) pass, while a 1280x720 window fails.
        return bounds.Left <= screen.Left && bounds.Top <= screen.Top
               && bounds.Right >= screen.Right && bounds.Bottom >= screen.Bottom
            ? info.Device
            : null;
    }

    private static string? WindowTitle(IntPtr window)
    {
        var buffer = new char[512];
        // Titles longer than the 512-character buffer come back cut short; a length of 0 means no
        // title or a failed call.
        var length = GetWindowText(window, buffer, buffer.Length);
        return length > 0 ? new string(buffer, 0, length) : null;
    }

    internal static string? ProcessPath(Process process)
    {
        try
        {
            // MainModule can throw for protected processes or ones of another bitness; those cases
            // give null, so SuggestProfileName gets no path.
            return process.MainModule?.FileName;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException
                                              or NotSupportedException)
        {
            return null;
        }
    }

    private static long? StartTicks(Process process)
    {
        try
        {
            // Converted to UTC ticks; the catch gives null when the start time is denied or the
            // process has exited.
            return process.StartTime.ToUniversalTime().Ticks;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException
                                              or NotSupportedException)
        {
            return null;
        }
    }

    internal static string? ProductName(string path)
    {
        try
        {
            // A blank or missing product name gives null, so the caller falls back to the program
            // name.
            var product = FileVersionInfo.GetVersionInfo(path).ProductName?.Trim();
            return string.IsNullOrWhiteSpace(product) ? null : product;
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// True when the folder is its own root, for example "C:\".
    /// </summary>
    private static bool IsDriveRoot(string folder) => Path.GetPathRoot(folder) == folder;

    /// <summary>
    /// Flag values for MonitorFromWindow and MonitorFromPoint: return zero, or the primary monitor,
    /// when nothing matches.
    /// </summary>
    private const uint MonitorDefaultToNull = 0;
    private const uint MonitorDefaultToPrimary = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct PointInt
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// Layout matches MONITORINFOEX, with Device as a fixed 32-character Unicode string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public int Size;
        public Rect Monitor;
        public Rect WorkArea;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Device;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    /// <summary>
    /// The returned thread id is unused; only the process id is read.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr window, out Rect rect);

    /// <summary>
    /// Unicode CharSet binds the wide-character GetWindowText so titles keep all characters.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr window, char[] text, int maximum);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(PointInt point, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfoEx info);
}
