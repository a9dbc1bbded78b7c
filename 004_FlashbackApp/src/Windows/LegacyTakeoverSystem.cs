namespace Flashback.App.Windows;

/// <summary>
/// Everything <see cref="LegacyInstallTakeover"/> touches outside itself, so the takeover can be
/// run against this PC or followed step by step with stand-ins.
/// </summary>
internal sealed record LegacyTakeoverSystem(
    ITakeoverFileSystem Files,
    ITakeoverProcesses Processes,
    IShortcutStore Shortcuts,
    IStartupEntryStore Startup,
    IUninstallEntryStore Uninstall,
    Action<TimeSpan> Sleep,
    Func<DateTime> Today,
    Func<TimeSpan>? Clock = null);

/// <summary>One line the takeover logged; the caller writes it to the app log.</summary>
internal sealed record LegacyTakeoverLogEntry(string Level, string Message, Exception? Exception);

/// <summary>A running process and the executable it was started from.</summary>
internal sealed record RunningProcess(int Id, string ImagePath, DateTime? StartTime);

/// <summary>The version resource of an executable file.</summary>
internal sealed record ExecutableInfo(string? FileVersion, string? ProductName);

/// <summary>The values of an "Installed apps" entry.</summary>
internal sealed record UninstallEntry(
    string? InstallLocation,
    string? UninstallString,
    string? QuietUninstallString,
    string? DisplayIcon,
    string? DisplayName,
    string? DisplayVersion,
    string? Publisher,
    string? InstallDate,
    long? EstimatedSizeKb);

/// <summary>A shortcut file and what it launches.</summary>
internal sealed record ShortcutEntry(
    string Path,
    ShortcutLocation Location,
    string? Target,
    string? WorkingDirectory,
    string? IconPath);
