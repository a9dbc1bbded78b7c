using Flashback.Core.Models;
using ScreenRecorderLib;

namespace Flashback.Infrastructure.Media;

/// <summary>Process-lifetime cache: positive results only (see <see cref="RecorderCodecCapabilities.ProbeRecording"/>).</summary>
internal sealed class SuccessfulCodecProbeCache
{
    readonly object _lock = new();
    RecorderCodecCapabilities? _successfulProbe;

    /// <summary>
    /// Returns the cached successful probe, or runs <paramref name="probe"/> under the cache lock and
    /// caches only warning-free results. Exceptions and warning results are never stored, so a later
    /// call can retry.
    /// </summary>
    internal RecorderCodecCapabilities GetOrProbe(Func<RecorderCodecCapabilities> probe)
    {
        ArgumentNullException.ThrowIfNull(probe);

        // Lock-free fast path: the volatile read pairs with the volatile write below, so a reader
        // that sees the reference also sees a fully built record.
        RecorderCodecCapabilities? cached = System.Threading.Volatile.Read(ref _successfulProbe);
        if (cached is not null) return cached;

        lock (_lock)
        {
            // Re-checked under the lock so concurrent first callers run the probe only once when
            // it succeeds.
            if (_successfulProbe is { } finished) return finished; // another thread won the race

            // The probe runs inside the lock; an exception propagates without caching and a later
            // call retries.
            RecorderCodecCapabilities result = probe();
            // Only a blank warning marks a clean result; any warning leaves the cache empty.
            if (string.IsNullOrWhiteSpace(result.ProbeWarning))
                System.Threading.Volatile.Write(ref _successfulProbe, result);
            return result;
        }
    }
}

/// <summary>
/// What the loaded recorder can actually encode on this machine. Persisted user preferences are only a
/// desire, never proof; the capabilities are copied as plain booleans.
/// </summary>
public sealed record RecorderCodecCapabilities(
    bool HardwareH264Encoding,
    bool HardwareHevcEncoding,
    bool LocalHevcDecoding,
    string? ProbeWarning = null,
    Av1RecordingSupport? Av1 = null,
    string? DriverNotice = null)
{
    static readonly SuccessfulCodecProbeCache ProbeCache = new();

    /// <summary>What the recorder can do when no real capability answer is read (no adapter query).</summary>
    public static RecorderCodecCapabilities Conservative(string? warning = null) => new(true, false, false, warning);

    /// <summary>Probes what the recorder can encode on this machine.</summary>
    public static RecorderCodecCapabilities ProbeRecording()
        // Successful probes are cached for the process. Warnings are never cached, so transient probe
        // failures retry rather than pin degradation for the whole process.
        => ProbeCache.GetOrProbe(ProbeRecordingUncached);

    static RecorderCodecCapabilities ProbeRecordingUncached()
    {
        // Media Foundation gives the baseline; the recorder's encoder counts then override it, and
        // the blocklist is applied last so a blocked codec is never restored by a count.
        MediaFoundationCodecProbe.MediaFoundationProbeResult mf = MediaFoundationCodecProbe.TryProbe();
        return ApplyDriverBlocklist(
            ApplyEncodeAdapterEncoders(
                new RecorderCodecCapabilities(mf.HardwareH264Encoding, mf.HardwareHevcEncoding,
                    mf.LocalHevcDecoding, mf.Warning),
                CountEncodeAdapterEncoders(VideoEncoderFormat.H264),
                CountEncodeAdapterEncoders(VideoEncoderFormat.HEVC)),
            ReadEncodeAdapter(), CodecDriverBlocklist.Default);
    }

    /// <summary>
    /// Removes hardware HEVC from the capabilities when the blocklist has an entry for the active encode
    /// adapter, and carries the blocklist's reason as the driver notice.
    /// </summary>
    internal static RecorderCodecCapabilities ApplyDriverBlocklist(
        RecorderCodecCapabilities capabilities, EncodeAdapterIdentity? adapter, CodecDriverBlocklist blocklist)
    {
        // Both codecs are looked up, but only HEVC loses its flag; an H264 entry only sets the
        // notice.
        CodecDriverBlock? hevc = blocklist.Find(CaptureVideoCodec.Hevc, adapter);
        CodecDriverBlock? h264 = blocklist.Find(CaptureVideoCodec.H264, adapter);
        RecorderCodecCapabilities blocked = capabilities with
        {
            HardwareHevcEncoding = capabilities.HardwareHevcEncoding && hevc is null,
            DriverNotice = h264?.Reason ?? hevc?.Reason,
        };
        return blocked;
    }

    /// <summary>
    /// Applies the recorder's hardware encoder counts. A negative count means the count is unknown and
    /// leaves the existing capability untouched; zero removes it.
    /// </summary>
    internal static RecorderCodecCapabilities ApplyEncodeAdapterEncoders(
        RecorderCodecCapabilities capabilities, int h264Encoders, int hevcEncoders) => capabilities with
    {
        HardwareH264Encoding = h264Encoders < 0 ? capabilities.HardwareH264Encoding : h264Encoders > 0,
        HardwareHevcEncoding = hevcEncoders < 0 ? capabilities.HardwareHevcEncoding : hevcEncoders > 0,
    };

    static int CountEncodeAdapterEncoders(VideoEncoderFormat format)
    {
        // -1 feeds the "unknown" branch of ApplyEncodeAdapterEncoders, so a failed count never
        // removes a capability.
        try { return Recorder.CountHardwareEncoders(format); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return -1; }
    }

    /// <summary>
    /// The adapter the recorder will encode on, read from the recorder. Null while the adapter is unknown.
    /// </summary>
    internal static EncodeAdapterIdentity? ReadEncodeAdapter()
    {
        // A failed read gives null, which the blocklist treats as an unknown adapter.
        try { return EncodeAdapterIdentity.FromRecorder(Recorder.GetEncodeAdapter()); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    /// <summary>
    /// The LUID of the recorder's hardware encode adapter, or null when it is unknown, software or unset.
    /// </summary>
    internal static long? ReadEncodeAdapterLuid()
    {
        try
        {
            EncodeAdapterInfo? adapter = Recorder.GetEncodeAdapter();
            // A software adapter or a zero LUID counts as no hardware adapter, so callers get null
            // rather than 0.
            return adapter is { IsSoftware: false, Luid: not 0 } ? adapter.Luid : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }
}

/// <summary>
/// Normalized outcome of choosing a capture codec: persisted preference, actual selection, plus compact
/// sentences for the capture panel and queue card.
/// </summary>
public sealed record RecorderCodecSelection(
    CaptureVideoCodecPreference Preference,
    CaptureVideoCodec ActiveCodec,
    bool FellBack,
    string Summary,
    string Compatibility)
{
    public bool UsesHevc => ActiveCodec == CaptureVideoCodec.Hevc;

    /// <summary>True when the selected codec is AV1.</summary>
    public bool UsesAv1 => ActiveCodec == CaptureVideoCodec.Av1;
}
