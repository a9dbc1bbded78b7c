using System.Runtime.InteropServices;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Measures GPU video-encode hardware use and orders the encoders a recording would
/// pick so those on busy encode hardware come last.
/// </summary>
/// <remarks>
/// Only a <em>busy</em> encoder is evidence: the <c>GPU Engine Utilization</c>
/// performance counters report the video engines' load, and the check runs only
/// while the tracked recorder reports its hardware encoder busy.
/// </remarks>
public sealed class HardwareEncoderPressure
{
    /// <summary>The encoder name ending selecting no particular hardware.</summary>
    internal const string AnyHardwareEncoder = "";

    /// <summary>The encode load, in percent, from which the hardware counts as busy.</summary>
    private const double BusyLoadPercent = 70;

    /// <summary>
    /// volatile because Track and OrderAsync may run on different threads.
    /// </summary>
    private volatile EncoderFallbackState? _recorder;

    /// <summary>Injected so tests never touch the live counter.</summary>
    internal Func<double?> MeasureLoad { get; set; } = () =>
        GpuVideoEncodeLoad.Measure(ownProcessId: null)?.TotalPercent;

    /// <summary>Injected so tests never touch the live adapter.</summary>
    internal Func<int?> ReadEncodeVendor { get; set; } = () =>
        RecorderCodecCapabilities.ReadEncodeAdapter()?.VendorId;

    internal HardwareEncoderPressure()
    {
    }

    /// <summary>Follows <paramref name="recorder"/>'s hardware-encoder state.</summary>
    internal void Track(EncoderFallbackState recorder)
    {
        ArgumentNullException.ThrowIfNull(recorder);
        _recorder = recorder;
    }

    /// <summary>
    /// Orders the encoders a recording's start preference would pick so encoders NOT running
    /// on a busy hardware encoder come first. May block for the duration of a fresh load
    /// measurement.
    /// </summary>
    internal async Task<IReadOnlyList<string>> OrderAsync(
        IReadOnlyList<string> encoders, CancellationToken cancellationToken)
    {
        // Without a tracked recorder reporting its hardware encoder busy the order stays.
        if (_recorder?.HardwareEncoderBusy != true) return encoders;

        // The measurement sleeps while sampling, so it runs on the pool; cancellation only
        // prevents it from starting, not an in-progress sample.
        string? busyEnding = await Task.Run(FindBusyEncoders, cancellationToken).ConfigureAwait(false);
        return Order(encoders, busyEnding);
    }

    /// <summary>
    /// The name ending of the encode adapter's hardware encoders when its video engines
    /// are measurably busy; null otherwise.
    /// </summary>
    private string? FindBusyEncoders()
    {
        double? load = MeasureLoad();
        // A null or NaN load fails the comparison and leaves the order unchanged.
        if (load is not { } measured || !(measured >= BusyLoadPercent)) return null;
        // An unknown vendor yields the empty ending, which every hardware encoder name ends with,
        // so all hardware encoders move back.
        return EncoderNameEnding(ReadEncodeVendor());
    }

    /// <summary>
    /// The encoder name ending of a vendor's hardware family, by PCI vendor ID;
    /// <see cref="AnyHardwareEncoder" /> for an unknown vendor.
    /// </summary>
    internal static string EncoderNameEnding(int? vendorId) => vendorId switch
    {
        // NVIDIA / AMD / Intel.
        0x10DE => "_nvenc",
        0x1002 or 0x1022 => "_amf",
        0x8086 => "_qsv",
        _ => AnyHardwareEncoder
    };

    /// <summary>
    /// Non-busy encoders first, with the busy ones kept in their original order at the
    /// back; nothing is dropped. Without a busy ending the list is returned unchanged.
    /// </summary>
    internal static IReadOnlyList<string> Order(
        IReadOnlyList<string> encoders, string? busyEnding) =>
        busyEnding is null
            ? encoders
            : [.. encoders.Where(encoder => !IsBusy(encoder, busyEnding)),
               .. encoders.Where(encoder => IsBusy(encoder, busyEnding))];

    private static bool IsBusy(string encoder, string busyEnding)
    {
        // Software encoders are never moved, even when the ending is empty.
        if (!IsHardware(encoder)) return false;
        return encoder.EndsWith(busyEnding, StringComparison.Ordinal);
    }

    private static bool IsHardware(string encoder)
    {
        bool suffixed = encoder.EndsWith("_nvenc", StringComparison.Ordinal)
                        || encoder.EndsWith("_qsv", StringComparison.Ordinal)
                        || encoder.EndsWith("_amf", StringComparison.Ordinal);
        return suffixed;
    }

    /// <summary>The process-wide instance.</summary>
    public static HardwareEncoderPressure Shared { get; } = new();
}
