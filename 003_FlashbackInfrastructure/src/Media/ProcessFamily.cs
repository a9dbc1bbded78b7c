using System.Runtime.InteropServices;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// A process and the processes it started, read from the system's process snapshot. Where the
/// snapshot cannot be read the family is the process alone.
/// </summary>
internal static class ProcessFamily
{
    private const uint SnapshotProcesses = 0x00000002;

    /// <summary>The process <paramref name="processId"/> and all its descendants.</summary>
    public static IReadOnlySet<int> Read(int processId)
    {
        var family = new HashSet<int> { processId };
        var parents = ReadParents();
        // Walks the parent map until no process is added, so grandchildren join after their parent.
        bool grew = true;
        while (grew)
        {
            grew = false;
            foreach (var (child, parent) in parents)
            {
                if (child != parent && family.Contains(parent) && family.Add(child)) grew = true;
            }
        }

        return family;
    }

    /// <summary>Each running process id mapped to its parent's id; empty where it cannot be read.</summary>
    internal static IReadOnlyDictionary<int, int> ReadParents()
    {
        var parents = new Dictionary<int, int>();
        if (!OperatingSystem.IsWindows()) return parents;
        nint snapshot = CreateToolhelp32Snapshot(SnapshotProcesses, 0);
        if (snapshot == -1) return parents;
        try
        {
            var entry = new ProcessEntry { Size = (uint)Marshal.SizeOf<ProcessEntry>() };
            for (bool more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
            {
                parents[(int)entry.ProcessId] = (int)entry.ParentProcessId;
            }
        }
        finally
        {
            CloseHandle(snapshot);
        }

        return parents;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public nint DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int BasePriority;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(nint snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(nint snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}
