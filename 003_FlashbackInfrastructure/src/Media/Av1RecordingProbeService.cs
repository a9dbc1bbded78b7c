using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json;
using Flashback.Core.Models;
using Microsoft.Win32;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Product-scoped knowledge for on-demand AV1 hardware-encoding checks. Results live for weeks while
/// transient failures expire quickly, and a change in app version, driver, Windows build, display or
/// capture shape invalidates the old answer. There is one instance per product data root because the
/// cache lives there. Lazy requests and opt-in schedules share it, so a request started by one caller
/// is observed by the others, and scheduled checks run one at a time. Scheduling uses a generation
/// counter so a newer schedule supersedes an older one even after a waiting delay; while recording it
/// waits and rechecks eligibility rather than stealing the encoder. A bounded cache keeps the results,
/// and a previous success stays usable after it expires until a rerun replaces it.
/// </summary>
public sealed class Av1RecordingProbeService
{
    internal const string CacheFileName = "codec-probe.json";
    private const int CacheSchemaVersion = 3;

    internal static readonly TimeSpan ResultLifetime = TimeSpan.FromDays(14);
    internal static readonly TimeSpan FailureLifetime = TimeSpan.FromDays(1);
    internal static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(45);
    internal static readonly TimeSpan BusyRetryInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan FingerprintLifetime = TimeSpan.FromSeconds(30);

    /// <summary>Maximum cached probe results for the product. Beyond it the oldest entries are dropped,
    /// so the cache does not grow without limit over years.</summary>
    private const int MaximumEntries = 16;

    private static readonly ConcurrentDictionary<string, Av1RecordingProbeService> Instances =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _cachePath;
    private long _scheduleGeneration;
    private List<CacheEntry>? _entries;
    private bool? _hardwareEncoderPresent;
    private readonly object _gate = new();
    private readonly ConcurrentDictionary<Av1ProbeKey, Lazy<Task<Av1RecordingSupport?>>> _running = new();
    private readonly Dictionary<string, Av1ProbeRequest[]> _scheduled = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _checkTurn = new(1, 1);
    private readonly Dictionary<Av1ProbeKey, (Av1ProbeFingerprint Fingerprint, DateTimeOffset ResolvedAt)> _fingerprints = new();

    /// <summary>Reports whether any recording is currently running. The scheduler calls this before each
    /// check; a failing callback counts as busy so it cannot start a second encoder beside a capture.</summary>
    public Func<bool> IsBusy { get; set; } = static () => false;

    /// <summary>Runs one bounded AV1 probe. The default starts the real child process; infrastructure
    /// tests can provide deterministic reports.</summary>
    internal Func<Av1ProbeKey, CancellationToken, Task<Av1ProbeReport?>> Runner { get; set; } = RunProbeProcessAsync;

    /// <summary>Wraps Windows' enumerated hardware AV1 encoders. The first answer is kept; this bit only
    /// decides whether the option is offered at all.</summary>
    internal Func<bool> HardwareEncoderPresent { get; set; } = MediaFoundationCodecProbe.HasHardwareAv1Encoder;

    /// <summary>Returns the adapter Media Foundation selects for encoding.</summary>
    internal Func<EncodeAdapterIdentity?> EncodeAdapter { get; set; } = static () =>
        EncodeAdapterIdentity.FromRecorder(ScreenRecorderLib.Recorder.GetEncodeAdapter());

    /// <summary>Resolves the capture output size for a key's display and resolution.</summary>
    internal Func<Av1ProbeKey, (int Width, int Height)> CaptureSize { get; set; } =
        static key => ResolveCaptureSize(key);

    /// <summary>Wall clock by default. Tests pin this so schedule delays do not read ambient time.</summary>
    internal Func<DateTimeOffset> Clock { get; set; } = static () => DateTimeOffset.UtcNow;

    /// <summary>Delay used by the scheduler. Tests replace it so schedules do not wait.</summary>
    internal Func<TimeSpan, Task> Delay { get; set; } = static delay => Task.Delay(delay);

    /// <summary>Unique for this process. Previous-run failures are retried once after a new launch.</summary>
    internal string RunId { get; set; } = CurrentRunId;

    /// <summary>Observable completion point for the latest schedule pass.</summary>
    internal Task LatestScheduledPass { get; private set; } = Task.CompletedTask;
    /// <summary>A result or any useful cached response changed. Order is not guaranteed. May be raised on
    /// a ThreadPool thread, so a UI subscriber must marshal before touching controls.</summary>
    public event EventHandler? Changed;

    /// <summary>Reads the user-managed AV1 driver block list. A missing or malformed file is no blocks.</summary>
    internal CodecDriverBlocklist Blocklist { get; set; }

    /// <summary>This build's version, for provenance in the cache, and so a new build is rechecked.</summary>
    internal static string CurrentAppVersion =>
        typeof(Av1RecordingProbeService).Assembly.GetName().Version?.ToString() ?? "0";

    /// <summary>This Windows build, for provenance in the cache, and so an update is rechecked.</summary>
    internal static string CurrentWindowsBuild { get; } = ReadWindowsBuild();

    private static string CurrentRunId { get; } = Guid.NewGuid().ToString("N");

    private static string ReadWindowsBuild()
    {
        var version = Environment.OSVersion.Version;
        var revision = 0;
        try
        {
            // When the value is missing or not a DWORD, the revision stays 0.
            revision = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                "UBR", 0) as int? ?? 0;
        }
        catch (Exception exception) when (exception is SecurityException or IOException or UnauthorizedAccessException)
        {
            // Without a revision a Windows servicing update would not register as a change.
        }

        // The invariant culture makes the text the same on every locale, so the cache comparison
        // stays stable. For example, 10.0.22631 with UBR 4317 gives "10.0.22631.4317".
        return string.Create(CultureInfo.InvariantCulture, $"{version.Major}.{version.Minor}.{version.Build}.{revision}");
    }

    public static Av1RecordingProbeService For(ApplicationPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // The full path is the key, so two ApplicationPaths that point at the same root share one
        // instance and one cache file.
        var path = Path.GetFullPath(Path.Combine(paths.LocalDataRoot, CacheFileName));
        return Instances.GetOrAdd(path, static cachePath =>
        {
            var service = new Av1RecordingProbeService(cachePath);
            // The first encoder answer belongs in this detached task. A settings pane that starts while
            // recording can then use the cache without synchronous Media Foundation work.
            _ = Task.Run(() => service.HasHardwareAv1Encoder);
            return service;
        });
    }

    internal Av1RecordingProbeService(string cachePath)
    {
        _cachePath = cachePath;
        Blocklist = CodecDriverBlocklist.Load(Path.Combine(
            Path.GetDirectoryName(cachePath) ?? string.Empty, "codec-blocklist.json"));
    }

    /// <summary>True when Windows enumerates a hardware AV1 encoder. The first answer is kept for the life
    /// of the service, and a failed check counts as none. Hardware detection uses only Media Foundation,
    /// so it never creates a capture session implicitly.</summary>
    public bool HasHardwareAv1Encoder
    {
        get
        {
            lock (_gate)
            {
                // ??= runs the hardware check only once, while the lock is held; callers waiting
                // on the lock get the stored answer.
                _hardwareEncoderPresent ??= SafeHardwareCheck(HardwareEncoderPresent);
                return _hardwareEncoderPresent ?? false;
            }
        }
    }

    /// <summary>True when a fresh AV1 check is worth starting now. No check starts when a user block
    /// names the same driver, display and capture shape.</summary>
    public bool ShouldCheck(Av1ProbeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return request.Preference switch
        {
            // Without an explicit AV1 choice a check runs only when asked for and only on an NVIDIA adapter.
            CaptureVideoCodecPreference.Automatic =>
                request.OfferOpen && HasHardwareAv1Encoder
                && ResolveFingerprint(request.Key).VendorId == 0x10DE
                && FindDriverBlock(request.Key) is null,
            // The explicitly chosen AV1 option can always be checked.
            CaptureVideoCodecPreference.Av1 => HasHardwareAv1Encoder && FindDriverBlock(request.Key) is null,
            _ => false,
        };
    }

    public Av1RecordingSupport? GetCached(Av1ProbeKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (!HasHardwareAv1Encoder)
        {
            return Av1RecordingSupport.NoHardwareEncoder;
        }

        var fingerprint = ResolveFingerprint(key);
        Av1RecordingSupport? support = null;
        lock (_gate)
        {
            // The stale success is only a fallback for display; NeedsCheck still uses only fresh
            // entries.
            var entry = FindValidEntry(fingerprint) ?? FindStaleSuccess(fingerprint);
            if (entry is not null)
            {
                support = entry.Report.ToSupport();
                if (entry.RuntimeFailure is not null)
                {
                    // The stored report is kept, but EncodeVerified is cleared so the next encode
                    // falls back.
                    support = entry.Report.ToSupport() with { EncodeVerified = false, Detail = entry.RuntimeFailure };
                }
            }
        }

        if (FindDriverBlock(key) is not { } block)
        {
            return support;
        }

        // A blocked driver is reported whatever the cached probe says.
        return (support ?? (Av1RecordingSupport.NoHardwareEncoder with { HardwareEncoderFound = true }))
            with { DriverBlock = block.Reason };
    }

    /// <summary>True when no usable, fresh probe result is stored for this exact fingerprint.</summary>
    public bool NeedsCheck(Av1ProbeKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        var fingerprint = ResolveFingerprint(key);
        lock (_gate)
        {
            return FindValidEntry(fingerprint) is null;
        }
    }

    private CodecDriverBlock? FindDriverBlock(Av1ProbeKey key)
    {
        var fingerprint = ResolveFingerprint(key);
        return Blocklist.Find(
            CaptureVideoCodec.Av1,
            fingerprint.VendorId == 0 ? null : new EncodeAdapterIdentity(
                fingerprint.VendorId,
                fingerprint.DeviceId,
                fingerprint.DriverVersion,
                fingerprint.AdapterDescription),
            fingerprint.Width);
    }

    /// <summary>Key plus the capture size, the encode adapter, its driver and the Windows build. A resolved
    /// fingerprint is reused for a short while, and cache and block matching use that exact value.</summary>
    internal Av1ProbeFingerprint ResolveFingerprint(Av1ProbeKey key)
    {
        // The time is read before the lock and before any resolving work, so the stored ResolvedAt
        // is never later than the work it stands for.
        var now = Clock();
        lock (_gate)
        {
            // A ResolvedAt in the future fails this test, so a clock moved backwards forces a new
            // resolution instead of reusing the old one forever.
            if (_fingerprints.TryGetValue(key, out var existing)
                && now - existing.ResolvedAt < FingerprintLifetime
                && existing.ResolvedAt <= now)
            {
                return existing.Fingerprint;
            }
        }

        (int, int) size;
        try
        {
            size = CaptureSize(key);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A size that cannot be resolved becomes 0 by 0, which still gives a stable
            // fingerprint instead of an exception.
            size = (0, 0);
        }

        EncodeAdapterIdentity? adapter = null;
        try
        {
            adapter = EncodeAdapter();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            adapter = null;
        }

        var fingerprint = new Av1ProbeFingerprint(
            size.Item1, size.Item2, key.FramesPerSecond, key.BitrateMbps,
            adapter?.VendorId ?? 0, adapter?.DeviceId ?? 0,
            adapter?.DriverVersion ?? 0, CurrentWindowsBuild, adapter?.Description);
        lock (_gate)
        {
            _fingerprints[key] = (fingerprint, now);
        }

        return fingerprint;
    }

    private static (int, int) ResolveCaptureSize(Av1ProbeKey key) =>
        ScreenRecorderReplayService.ResolveCaptureOutputSize(
            ScreenRecorderDisplayResolver.ResolveDeviceName(
                string.IsNullOrWhiteSpace(key.DisplayDeviceName) ? null : key.DisplayDeviceName),
            key.Resolution);
    /// <summary>
    /// Gets a cached result or runs a bounded process that never opens the live recorder's D3D device,
    /// then caches its completed result. Concurrent requests for the same fingerprint share one task.
    /// </summary>
    public Task<Av1RecordingSupport?> EnsureProbedAsync(Av1ProbeKey key, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (!HasHardwareAv1Encoder)
        {
            return Task.FromResult<Av1RecordingSupport?>(Av1RecordingSupport.NoHardwareEncoder);
        }

        // This fast path avoids the _running lookup when a fresh result is already stored.
        if (!NeedsCheck(key)
            && GetCached(key) is { } cached)
        {
            return Task.FromResult<Av1RecordingSupport?>(cached);
        }

        while (true)
        {
            // A lost TryAdd race loops back here and joins the winner's task instead of starting a
            // second child process.
            if (_running.TryGetValue(key, out var existing))
            {
                // WaitAsync applies only this caller's token; cancelling it abandons the wait but
                // leaves the shared probe running for the other waiters.
                return existing.Value.WaitAsync(cancellationToken);
            }
            // ExecutionAndPublication makes sure only one RunAndStoreAsync starts even if several
            // threads read Value at the same moment.
            var probe = new Lazy<Task<Av1RecordingSupport?>>(() => RunAndStoreAsync(key),
                LazyThreadSafetyMode.ExecutionAndPublication);
            // The entry removes itself once the probe completes, so a later request can check again.
            if (_running.TryAdd(key, probe))
            {
                // The continuation removes only this exact key and Lazy pair, so a newer probe
                // added under the same key after this one finished is left in place.
                probe.Value.ContinueWith(_ => _running.TryRemove(new KeyValuePair<Av1ProbeKey,
                    Lazy<Task<Av1RecordingSupport?>>>(key, probe)), CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                return probe.Value.WaitAsync(cancellationToken);
            }
        }
    }

    /// <summary>
    /// Replaces the requests scheduled under this source and, after an initial delay, checks the pending
    /// ones one at a time. A cached fingerprint is a cache hit and starts no second process. While a
    /// recording is in progress this waits and rechecks eligibility rather than continuing; a newer
    /// schedule supersedes this pass.
    /// </summary>
    public void ScheduleChecks(string source, IReadOnlyList<Av1ProbeRequest> requests, TimeSpan delay)
    {
        ArgumentException.ThrowIfNullOrEmpty(source);
        ArgumentNullException.ThrowIfNull(requests);
        lock (_gate)
        {
            // The requests are copied, so later changes to the caller's list do not affect the
            // schedule.
            _scheduled[source] = requests.ToArray();
        }

        var generation = Interlocked.Increment(ref _scheduleGeneration);
        // Each call replaces LatestScheduledPass, so it always tracks the newest pass.
        LatestScheduledPass = Task.Run(() => RunScheduledChecksAsync(generation, delay));
    }

    /// <summary>Drops every short-lived response for this fingerprint so a fresh probe can run again.</summary>
    public void ForgetFailure(Av1ProbeKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        var removed = false;
        lock (_gate)
        {
            var entries = LoadEntries();
            // ResolveFingerprint takes _gate again; this works because Monitor locks are
            // re-entrant on the same thread.
            var fingerprint = ResolveFingerprint(key);
            // Only short-lived entries are removed, so a lasting success for the same fingerprint
            // survives.
            removed = entries.RemoveAll(entry => entry.Fingerprint == fingerprint && IsShortLived(entry)) > 0;
            if (removed)
            {
                SaveEntries(entries);
            }
        }
        if (removed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Records a hardware AV1 failure seen during real use, such as a recording, without marking
    /// the encoder hardware unavailable. The stored result keeps its report but no longer counts as
    /// verified, so the next encode falls back instead of retrying.</summary>
    public void ReportRuntimeFailure(Av1ProbeKey key, string detail)
    {
        ArgumentNullException.ThrowIfNull(key);
        lock (_gate)
        {
            var entries = LoadEntries();
            var fingerprint = ResolveFingerprint(key);
            var entry = FindValidEntry(fingerprint) ?? FindStaleSuccess(fingerprint);
            var now = Clock();
            if (entry is null)
            {
                // Without an earlier result the failure is stored as its own record.
                entries.Add(new CacheEntry(key, CurrentAppVersion, CurrentWindowsBuild, now,
                    new Av1ProbeReport(true, false, false, false, false, null, null, 0, 0, null, 0,
                        0, 0, 0, detail, 0, 0, 0, 0L, 0), detail, RunId, now, fingerprint));
            }
            else
            {
                // RunId and RuntimeFailedAt are reset, so the failure's one-day window starts now
                // and belongs to this run.
                entries[entries.IndexOf(entry)] = entry with { RuntimeFailure = detail, RunId = RunId, RuntimeFailedAt = now };
            }

            SaveEntries(entries);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task<Av1RecordingSupport?> RunAndStoreAsync(Av1ProbeKey key)
    {
        // The check is repeated inside the shared task, because another probe may have stored a
        // result after the caller looked.
        if (!NeedsCheck(key)
            && GetCached(key) is { } cached)
        {
            return cached;
        }

        var fingerprint = ResolveFingerprint(key);

        Av1ProbeReport? report;
        try
        {
            // No timeout or linked token belongs here: a cancellation from any one caller would fault the
            // shared task for everyone. Each waiter applies its own wait, and RunReportProcessAsync
            // enforces ProbeTimeout itself.
            report = await Runner(key, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            report = new Av1ProbeReport(true, false, false, false, false, null, null, 0, 0, null, 0,
                0, 0, 0, "The AV1 check could not run: " + exception.Message, 0, 0, 0, 0L, 0);
        }

        // A null report, which is what RunProbeProcessAsync returns when no start info could be
        // built, is returned without touching the cache, so the next request tries again.
        if (report is null)
        {
            return null;
        }

        lock (_gate)
        {
            var entries = LoadEntries();
            // A rerun replaces the old result for this fingerprint.
            entries.RemoveAll(entry => entry.Fingerprint == fingerprint);

            entries.Add(new CacheEntry(key, CurrentAppVersion, CurrentWindowsBuild, Clock(), report, null,
                RunId, Fingerprint: fingerprint));
            // When the limit of 16 is passed, the entries with the oldest ProbedAt are removed
            // first. For example, a 17th entry removes the single oldest one.
            while (entries.Count > MaximumEntries)
            {
                entries.Remove(entries.MinBy(entry => entry.ProbedAt)!);
            }

            SaveEntries(entries);
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return report.ToSupport();
    }

    private async Task RunScheduledChecksAsync(long generation, TimeSpan delay)
    {
        try
        {
            if (delay > TimeSpan.Zero)
            {
                await Delay(delay).ConfigureAwait(false);
            }

            // Each key is tried at most once per pass; without this set, a probe that returns null
            // or keeps failing would be retried in a tight loop.
            var attempted = new HashSet<Av1ProbeKey>();
            // The generation is read again after every step, so a newer ScheduleChecks call ends
            // this pass at its next turn, even one that began after a long delay.
            while (Volatile.Read(ref _scheduleGeneration) == generation)
            {
                var busy = false;
                await _checkTurn.WaitAsync().ConfigureAwait(false);
                try
                {
                    // The generation is checked again after taking the turn, because a newer
                    // schedule may have started while this pass waited on the semaphore.
                    if (Volatile.Read(ref _scheduleGeneration) != generation)
                    {
                        return;
                    }

                    busy = SafeIsBusy();
                    if (!busy)
                    {
                        // The requests are read fresh each time, so a source replaced during the
                        // pass is seen at its next step.
                        var key = NextScheduledKey(attempted);
                        if (key is null)
                        {
                            return;
                        }

                        attempted.Add(key);
                        await EnsureProbedAsync(key, CancellationToken.None).ConfigureAwait(false);
                    }
                }
                finally
                {
                    _checkTurn.Release();
                }

                // The retry delay runs outside the semaphore, so a waiting pass never holds the
                // turn that another pass needs.
                if (busy)
                {
                    await Delay(BusyRetryInterval).ConfigureAwait(false);
                }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A failed pass ends quietly; the next schedule starts a new one.
        }
    }

    private Av1ProbeKey? NextScheduledKey(HashSet<Av1ProbeKey> attempted)
    {
        Av1ProbeRequest[] current;
        lock (_gate)
        {
            current = _scheduled.Values.SelectMany(values => values).ToArray();
        }

        return current.Where(request => !attempted.Contains(request.Key))
            .DistinctBy(request => request.Key)
            .FirstOrDefault(request => ShouldCheck(request) && NeedsCheck(request.Key))?.Key;
    }

    private CacheEntry? FindValidEntry(Av1ProbeFingerprint fingerprint)
    {
        var now = Clock();
        // LastOrDefault prefers the newest matching entry, because new entries are added at the
        // end of the list.
        return LoadEntries().LastOrDefault(entry =>
            entry.Fingerprint == fingerprint
            && string.Equals(entry.AppVersion, CurrentAppVersion, StringComparison.Ordinal)
            // A clock moved far backwards seems permanently fresh; that wedge is ruled out.
            && now - entry.ProbedAt < ResultLifetime && entry.ProbedAt <= now + TimeSpan.FromMinutes(5)
            && (!IsShortLived(entry) || (string.Equals(entry.RunId, RunId, StringComparison.Ordinal)
                && now - (entry.RuntimeFailedAt ?? entry.ProbedAt) < FailureLifetime)));
    }

    /// <summary>
    /// A success is still returned after its lifetime ends, but NeedsCheck stays true, so a rerun
    /// can replace it.
    /// </summary>
    private CacheEntry? FindStaleSuccess(Av1ProbeFingerprint fingerprint) =>
        LoadEntries().LastOrDefault(entry => entry.Fingerprint == fingerprint && !IsShortLived(entry));
    /// <summary>A transient outcome, not a property of the machine: a runtime failure, or a result that
    /// cannot record or was not verified in the in-app player. Such an entry counts only for the run
    /// that wrote it and for a limited time.</summary>
    internal static bool IsShortLived(CacheEntry entry)
    {
        var support = entry.Report.ToSupport();
        return entry.RuntimeFailure is not null || !support.CanRecord || !support.InAppPlayerVerified;
    }

    private List<CacheEntry> LoadEntries()
    {
        // The file is read once; after that the in-memory list is the source of truth, and every
        // change goes through it under _gate.
        if (_entries is not null)
        {
            return _entries;
        }

        // The list is set before reading, so a read that fails still leaves an empty cache and
        // does not try again on every call.
        _entries = [];
        try
        {
            if (File.Exists(_cachePath)
                && JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(_cachePath)) is
                    { SchemaVersion: CacheSchemaVersion } file
                && file.Entries is { } entries)
            {
                // Null entries, keys or reports from a hand-edited file are dropped so later code
                // can rely on them.
                _entries.AddRange(entries.Where(entry => entry is not null && entry.Key is not null && entry.Report is not null));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // An absent, locked or externally damaged response is unknown. The next probe rewrites it.
        }

        return _entries;
    }

    private void SaveEntries(List<CacheEntry> entries)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            // The file is written to a unique temporary path and then moved over the target, so a
            // reader never sees a half-written file.
            var temporaryPath = _cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporaryPath,
                JsonSerializer.Serialize(new CacheFile(CacheSchemaVersion, entries), JsonOptions));
            File.Move(temporaryPath, _cachePath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A product data root might become read-only. Keep the in-memory result and retry when writable.
        }
    }

    private static bool SafeHardwareCheck(Func<bool> check)
    {
        try
        {
            return check();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return false;
        }
    }

    private bool SafeIsBusy()
    {
        try
        {
            return IsBusy();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A callback that throws counts as busy, so the scheduler waits rather than running
            // beside a capture.
            return true;
        }
    }

    private static Task<Av1ProbeReport?> RunProbeProcessAsync(Av1ProbeKey key, CancellationToken cancellationToken)
    {

        var startInfo = Av1ProbeEntrypoint.CreateStartInfo(Av1ProbeEntrypoint.BuildArguments(key));
        return startInfo is null ? Task.FromResult<Av1ProbeReport?>(null) : RunReportProcessAsync(startInfo, ProbeTimeout, cancellationToken);
    }

    /// <summary>Runs the short-timed hardware H.264 check in a child process and interprets its result.</summary>
    public static async Task<bool?> CheckHardwareH264Async(HardwareH264Target target, CancellationToken cancellationToken)
    {
        // A null target falls back to HardwareH264Target.Small.
        var startInfo = Av1ProbeEntrypoint.CreateStartInfo(Av1ProbeEntrypoint.BuildH264HardwareArguments(target ?? HardwareH264Target.Small));
        return startInfo is null
            ? null
            : InterpretHardwareH264Report(await RunReportProcessAsync(
                startInfo, HardwareH264CheckTimeout, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>A verified result restores the option; a completed refusal answers "not available",
    /// while an aborted or timed-out attempt has no verdict.</summary>
    internal static bool? InterpretHardwareH264Report(Av1ProbeReport? report) =>
        report?.Stage is null ? null : report.EncodeVerified;
    internal static readonly TimeSpan HardwareH264CheckTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Runs the child as an external process — never an AV1 encoder thread inside the daemon —
    /// and bounds how long it may take. A timeout yields a failure report; a caller's own cancellation
    /// propagates.</summary>
    private static async Task<Av1ProbeReport?> RunReportProcessAsync(
        ProcessStartInfo startInfo, TimeSpan probeTimeout, CancellationToken cancellationToken)
    {
        using var process = new Process { StartInfo = startInfo };
        // The child is contained right after start, so it does not outlive this process.
        process.Start();
        ChildProcessContainment.Contain(process);
        // The check should not compete with the user's own work.
        try
        {
            process.PriorityClass = ProcessPriorityClass.BelowNormal;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Best effort: the process may already have exited, or its start was pending.
        }
        using var timeout = new CancellationTokenSource(probeTimeout);
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        // Both pipes are drained while waiting, so the child never blocks on a full output buffer.
        var outputTask = process.StandardOutput.ReadToEndAsync(operation.Token);
        var errorTask = process.StandardError.ReadToEndAsync(operation.Token);
        try
        {
            await FfmpegClipExporter.WaitForExitSafelyAsync(process, operation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // A timeout reads as a failure report so a broken driver is not probed forever; a genuine
            // caller cancellation propagates and is treated as undecided rather than unsupported.
            return new Av1ProbeReport(true, false, false, false, false, null, null, 0, 0, null, 0,
                0, 0, 0, "The AV1 check did not finish in time.", 0, 0, 0, 0L, 0);
        }

        var output = await outputTask.ConfigureAwait(false);
        // The error output is awaited only to finish draining it; its text is not used.
        await errorTask.ConfigureAwait(false);
        // A structured report is the child's own verdict; without one the exit code explains the failure.
        return Av1ProbeEntrypoint.ParseReport(output) ?? new Av1ProbeReport(
            true, false, false, false, false, null, null, 0, 0, null, 0,
            0, 0, 0, $"The AV1 check stopped with code {process.ExitCode}.", 0, 0, 0, 0L, 0);
    }

    internal sealed record CacheEntry(
        Av1ProbeKey Key,
        string AppVersion,
        string WindowsBuild,
        DateTimeOffset ProbedAt,
        Av1ProbeReport Report,
        string? RuntimeFailure,
        string? RunId = null,
        DateTimeOffset? RuntimeFailedAt = null,
        Av1ProbeFingerprint? Fingerprint = null);

    private sealed record CacheFile(int SchemaVersion, List<CacheEntry>? Entries);
}
