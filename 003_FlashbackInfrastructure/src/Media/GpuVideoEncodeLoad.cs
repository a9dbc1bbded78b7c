using System.Runtime.InteropServices;

using System.Text.RegularExpressions;

namespace Flashback.Infrastructure.Media;

/// <summary>Reads the Windows GPU counters the OS exposes for video encoding.</summary>
internal static partial class GpuVideoEncodeLoad
{
    /// <summary>Lists one counter per process and engine on every GPU adapter.</summary>
    internal const string CounterPath = @"\GPU Engine(*engtype_Video*)\Utilization Percentage";

    /// <summary>
    /// A shorter gap gives the rate counter less time to average over; 750 ms is also how long
    /// Measure blocks its caller.
    /// </summary>
    private static readonly TimeSpan SampleInterval = TimeSpan.FromMilliseconds(750);

    /// <summary>
    /// The logical GPU the encode engines belong to. Stubbed in tests.
    /// </summary>
    internal static Func<long?> ReadEncodeAdapterLuid { get; set; } =
        RecorderCodecCapabilities.ReadEncodeAdapterLuid;

    /// <summary>The OS reports counters as <c>PDH_FMT_COUNTERVALUE_ITEM_W</c>.</summary>
    private struct PdhFmtCounterValueItem
    {
        /// <summary>
        /// Field order and types mirror the native layout so PtrToStructure and SizeOf step through
        /// the array correctly.
        /// </summary>
        public nint Name;
        public uint CStatus;
        public double Value;
    }

    /// <summary>
    /// Samples the video-encode counters for this process and the encode adapter, keeping
    /// the load of <paramref name="ownProcessId"/> apart; null when the OS exposes none.
    /// </summary>
    public static EncoderLoad? Measure(int? ownProcessId) =>
        Measure(ownProcessId, Environment.ProcessId, ReadEncodeAdapterLuid());

    /// <summary>
    /// Seam for the bookkeeping tests; the surface measures the live query.
    /// </summary>
    internal static EncoderLoad? Measure(int? ownProcessId, int appProcessId, long? adapterLuid)
    {
        // Any early return below still passes through the finally, so the query handle is always
        // closed once opened.
        try
        {
            // PDH surfaces an absent adapter or stripped WMI service as status
            // codes; only a missing counter library arrives as an exception.
            if (PdhOpenQueryW(null, 0, out nint query) != 0) return null;
            try
            {
                if (PdhAddEnglishCounterW(query, CounterPath, 0, out nint counter) != 0) return null;

                // "Utilization Percentage" is a rate — the driver differentiates
                // between two readings, so the first comes back meaningless.
                if (PdhCollectQueryData(query) != 0) return null;
                // Blocks the calling thread; callers that must not stall run Measure off their own
                // thread.
                Thread.Sleep(SampleInterval);
                if (PdhCollectQueryData(query) != 0) return null;

                // Two successful collections have happened by here, so the formatted rates are
                // meaningful.
                return ReadEngineLoad(counter, ownProcessId, appProcessId, adapterLuid);
            }
            finally
            {
                PdhCloseQuery(query);
            }
        }
        catch (Exception exception) when
            (exception is DllNotFoundException
                             or EntryPointNotFoundException
                             or ExternalException)
        {
            return null;
        }
    }

    /// <summary>
    /// The total load of the busiest encode engine among <paramref name="instances"/>.
    /// </summary>
    internal static double? BusiestEngine(
        IEnumerable<KeyValuePair<string, double>> instances)
        => EngineLoad(instances, ownProcessId: null)?.TotalPercent;

    /// <summary>
    /// The busiest encode engine's utilization, with the load of <paramref name="ownProcessId"/>
    /// and of <paramref name="appProcessIds"/> kept apart from other applications' load.
    /// Null when no engine qualifies.
    /// </summary>
    internal static EncoderLoad? EngineLoad(
        IEnumerable<KeyValuePair<string, double>> instances,
        int? ownProcessId,
        IReadOnlySet<int>? appProcessIds = null,
        long? adapterLuid = null)
    {
        // Keyed by the engine part of the instance name, so per-process instances of one engine
        // sum into one entry; case is ignored to match the case-insensitive pattern.
        var engines = new Dictionary<string, (int Rank, bool OnAdapter, double Total, double Mine, double Attributed)>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var (instance, load) in instances)
        {
            var match = InstancePattern().Match(instance);
            int rank = match.Success ? EncodeRank(match.Groups["type"].Value) : 0;
            // Non-video engines, unparsable names and NaN, infinite or negative readings
            // contribute nothing.
            if (rank == 0 || !double.IsFinite(load) || load < 0) continue;

            var engine = match.Groups["engine"].Value;
            // Instances without a pid prefix leave pid null, so they count toward the total but
            // are never own or attributed.
            int? pid = int.TryParse(match.Groups["pid"].ValueSpan, out int parsed) ? parsed : null;
            bool own = ownProcessId is not null
                       && pid == ownProcessId;
            // Own load is always attributed, so OtherAppsPercent never includes it.
            bool attributed = own
                              || pid is int etwPid
                              && appProcessIds?.Contains(etwPid) == true;
            bool onAdapter = IsOnAdapter(match, adapterLuid);
            var totals = engines.GetValueOrDefault(engine);
            engines[engine] = (rank,
                onAdapter,
                totals.Total + load,
                totals.Mine + (own ? load : 0),
                totals.Attributed + (attributed ? load : 0));
        }

        // An engine where this process has load qualifies even on another adapter, so own work is
        // never missed.
        var busy = engines.Values.Where(engine => engine.Mine > 0 || engine.OnAdapter).ToList();
        if (busy.Count == 0) return null;

        // Prefers the engine carrying own load, then the higher encode rank, then the larger
        // total; e.g. own 5% on a VideoCodec engine beats 0% own on a 90% VideoEncode engine.
        var peak = busy.MaxBy(engine => (engine.Mine, engine.Rank, engine.Total));
        // 750 ms sampling can read two overlapping instances past 100% together.
        double total = Math.Min(100, peak.Total);
        // Other apps' share is the engine total minus attributed load, capped at 100 like the
        // total.
        return new EncoderLoad(total, Math.Min(100, peak.Total - peak.Attributed));
    }

    /// <summary>
    /// Whether the instance belongs to <paramref name="adapterLuid"/>; every instance
    /// matches when the adapter is unknown.
    /// </summary>
    private static bool IsOnAdapter(Match instance, long? adapterLuid)
    {
        if (adapterLuid is not long luid) return true;
        // The LUID halves are hex; e.g. high 0x1 and low 0x2A combine to 0x10000002A.
        long instanceLuid = (Convert.ToInt64(instance.Groups["high"].Value, 16) << 32)
                            | Convert.ToInt64(instance.Groups["low"].Value, 16);
        return instanceLuid == luid;
    }

    /// <summary>
    /// Ranks an engine type: `VideoEncode` above `VideoCodec` above `VideoDecode`;
    /// every other type is unranked and ignored.
    /// </summary>
    private static int EncodeRank(string engineType)
    {
        // Only letters are compared, so digits or separators in the type, e.g. "VideoEncode_1",
        // rank the same as the bare name.
        string kind = new string(engineType.Where(char.IsLetter).ToArray());
        if (kind.Equals("VideoEncode", StringComparison.OrdinalIgnoreCase)) return 3;
        if (kind.Equals("VideoCodec", StringComparison.OrdinalIgnoreCase)) return 2;
        return kind.Equals("VideoDecode", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
    }

    /// <summary>
    /// The engine load with the process family of <paramref name="appProcessId"/> counted
    /// with the own process; without an own process nothing is attributed to the app.
    /// </summary>
    internal static EncoderLoad? EngineLoadOfApp(
        IEnumerable<KeyValuePair<string, double>> instances,
        int? ownProcessId,
        int appProcessId,
        long? adapterLuid = null) =>
        EngineLoad(instances, ownProcessId, ownProcessId is null
            ? null
            : ProcessFamily.Read(appProcessId), adapterLuid);

    /// <summary>
    /// Sizes and reads the counter array; null when the driver reports nothing.
    /// </summary>
    private static EncoderLoad? ReadEngineLoad(nint counter, int? ownProcessId, int appProcessId, long? adapterLuid)
    {
        uint bytes = 0;
        // The first call always reports the needed size — that is the contract.
        if (PdhGetFormattedCounterArrayW(counter, PdhFmtDouble | PdhFmtNoCap100,
                ref bytes, out uint items, nint.Zero) != PdhMoreData
            || bytes == 0)
        {
            return null;
        }

        // checked throws rather than wrapping if the reported size exceeds int range.
        var buffer = Marshal.AllocHGlobal(checked((int)bytes));
        try
        {
            if (PdhGetFormattedCounterArrayW(counter, PdhFmtDouble | PdhFmtNoCap100,
                    ref bytes, out items, buffer) != 0)
            {
                return null;
            }

            int size = Marshal.SizeOf<PdhFmtCounterValueItem>();
            // The second call can report items; the loop trusts that count against the buffer
            // sized by the first call.
            var instances = new List<KeyValuePair<string, double>>((int)items);
            for (int index = 0; index < (int)items; index++)
            {
                var item = Marshal.PtrToStructure<PdhFmtCounterValueItem>(buffer + index * size);
                // Only NEW or VALID readings carry a value.
                if (item.CStatus <= PdhCstatusNewData
                    && Marshal.PtrToStringUni(item.Name) is string name)
                {
                    instances.Add(new KeyValuePair<string, double>(name, item.Value));
                }
            }
            return EngineLoadOfApp(instances, ownProcessId, appProcessId, adapterLuid);
        }
        finally
        {
            // Freed in finally so an early null return or a marshalling exception never leaks the
            // buffer.
            Marshal.FreeHGlobal(buffer);
        }
    }

    // The driver names an instance `pid_<pid>_luid_0x<high>_0x<low>_phys_<physical>_eng_<n>_engtype_<type>`;
    // only the engine name load is charged to and the GPU's logical instance matter here.
    [GeneratedRegex(
        @"(?:pid_(?<pid>\d+)_)?(?<engine>luid_0x(?<high>[0-9a-f]+)_0x(?<low>[0-9a-f]+)_phys_\d+_eng_\d+)_engtype_(?<type>.+)$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex InstancePattern();

    #region PDH (pdh.dll)

    private const uint PdhFmtDouble = 0x00000200;
    /// <summary>
    /// Without NOCAP100, PDH clamps each reading to 100 before the per-engine sums are taken.
    /// </summary>
    private const uint PdhFmtNoCap100 = 0x00008000;
    // PDH_MORE_DATA, the expected first answer to a sizing call.
    private const int PdhMoreData = unchecked((int)0x800007D2);
    private const uint PdhCstatusValidData = 0x00000000;
    private const uint PdhCstatusNewData = 0x00000001;

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhOpenQueryW(string? dataSource, nint userData, out nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhAddEnglishCounterW(
        nint query, string path, nint userData, out nint counter);

    [DllImport("pdh.dll")]
    private static extern int PdhCollectQueryData(nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhGetFormattedCounterArrayW(
        nint counter, uint format, ref uint bufferSize, out uint itemCount, nint buffer);

    [DllImport("pdh.dll")]
    private static extern int PdhCloseQuery(nint query);

    #endregion
}
