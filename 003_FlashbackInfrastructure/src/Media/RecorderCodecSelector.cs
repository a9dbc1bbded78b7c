/*
 * Picks the video codec a recording will use and the text that explains the choice, and probes
 * Windows Media Foundation for the hardware encoders and decoders that feed that choice. Select
 * maps a user preference plus a capabilities record to a RecorderCodecSelection. The
 * RuntimeFallback overloads and FallbackFromH264 are the second step, called after an encoder
 * fails to start or keep running, and each returns a selection marked as fallen back.
 * MediaFoundationCodecProbe starts Media Foundation, enumerates registered transforms and always
 * pairs a successful MFStartup with MFShutdown, folding any failure into false flags plus a
 * warning.
 */
using System.Runtime.InteropServices;
using Flashback.Core.Models;

namespace Flashback.Infrastructure.Media;

public static class RecorderCodecSelector
{
    public const string Av1VideoExtensionStoreUri =
        "ms-windows-store://pdp/?ProductId=9MVZQVXJBQ9V";
    public const int H264MaximumWidth = 4_096;

    /// <summary>
    /// An encodeWidth of 0 (the default) can never exceed H264MaximumWidth, so callers that omit it
    /// skip both width-based Automatic arms.
    /// </summary>
    public static RecorderCodecSelection Select(
        CaptureVideoCodecPreference preference,
        RecorderCodecCapabilities capabilities,
        int encodeWidth = 0)
    {
        var av1 = capabilities.Av1;
        var exceedsH264Width = encodeWidth > H264MaximumWidth;

        // Arms are tried top to bottom, so guard order matters. For HEVC, the first arm needs both
        // encode and decode, the second catches missing encode, and the bare third is left with
        // encode present but local decode missing. For Automatic at width 5120 (over 4096), HEVC
        // wins if it can both encode and decode, else hardware H.264, else the later arms.
        return preference switch
        {
            CaptureVideoCodecPreference.Av1 => av1 is { CanRecord: true }
                ? Av1(
                    preference,
                    av1.InAppPlayerVerified
                        ? "AV1 hardware recording is active."
                        : "AV1 hardware recording is active. Flashback's player opens AV1 clips through a quick H.264 preview.")
                : H264(
                    preference,
                    fellBack: true,
                    DescribeAv1Fallback(av1)),
            CaptureVideoCodecPreference.H264 => H264(
                preference,
                fellBack: false,
                "H.264 is active."),
            CaptureVideoCodecPreference.Hevc when capabilities.HardwareHevcEncoding &&
                                                  capabilities.LocalHevcDecoding => Hevc(
                preference,
                "HEVC hardware recording and local playback are available."),
            CaptureVideoCodecPreference.Hevc when !capabilities.HardwareHevcEncoding => H264(
                preference,
                fellBack: true,
                "HEVC hardware recording is unavailable, so Flashback is using H.264."),
            CaptureVideoCodecPreference.Hevc => H264(
                preference,
                fellBack: true,
                "Windows cannot play HEVC locally on this PC, so Flashback is using H.264."),
            CaptureVideoCodecPreference.Automatic when exceedsH264Width && capabilities.HardwareHevcEncoding &&
                   capabilities.LocalHevcDecoding => Hevc(
                preference,
                $"Auto selected hardware HEVC because this capture is wider than hardware H.264 allows ({H264MaximumWidth} pixels) and local HEVC playback is verified."),
            CaptureVideoCodecPreference.Automatic when exceedsH264Width && capabilities.HardwareH264Encoding => H264(
                preference,
                fellBack: false,
                $"Auto selected hardware H.264, scaled to {H264MaximumWidth} pixels wide because H.264 encoders stop there."),
            CaptureVideoCodecPreference.Automatic when capabilities.HardwareH264Encoding => H264(
                preference,
                fellBack: false,
                "Auto selected hardware H.264 for Flashback's most-tested replay path and widest compatibility."),
            CaptureVideoCodecPreference.Automatic when capabilities.HardwareHevcEncoding && capabilities.LocalHevcDecoding => Hevc(
                preference,
                "Auto selected hardware HEVC because hardware H.264 is unavailable and local HEVC playback is verified."),
            _ => H264(
                preference,
                fellBack: false,
                "Auto selected H.264 for compatibility because hardware codec acceleration could not be verified.")
        };
    }

    /// <summary>
    /// Always returns H.264 with FellBack set and the original preference kept; the summary text
    /// names HEVC as the encoder that failed.
    /// </summary>
    public static RecorderCodecSelection RuntimeFallback(RecorderCodecSelection failedSelection)
    {
        return H264(
            failedSelection.Preference,
            fellBack: true,
            "The HEVC encoder could not start with these capture settings, so Flashback switched to H.264.");
    }

    /// <summary>
    /// Re-selects a codec after AV1 failed at runtime, treating the AV1 encoder as unverified so a preference
    /// that allows HEVC can still use it, while Auto remains H.264-first.
    /// </summary>
    public static RecorderCodecSelection RuntimeFallback(
        RecorderCodecSelection failedSelection,
        RecorderCodecCapabilities capabilities)
    {
        // Only an AV1 failure goes through re-selection; any other codec takes the plain H.264
        // fallback.
        if (!failedSelection.UsesAv1)
        {
            return RuntimeFallback(failedSelection);
        }

        // An explicit AV1 preference is re-run as H.264; any other preference is re-run as itself,
        // so an HEVC preference can still land on HEVC.
        var fallbackPreference = failedSelection.Preference == CaptureVideoCodecPreference.Av1
            ? CaptureVideoCodecPreference.H264
            : failedSelection.Preference;

        // AV1 is marked unverified so the re-selection cannot pick it again.
        var attempted = capabilities with
        {
            Av1 = capabilities.Av1 is null ? null : capabilities.Av1 with { EncodeVerified = false }
        };
        // No width is passed, so the re-selection ignores the width-based Automatic arms.
        var selection = Select(fallbackPreference, attempted);
        // Select reports the substitute preference and may set FellBack to false, so both are
        // overwritten: the result keeps the user's original preference, is always marked fallen
        // back, and its summary names the codec actually chosen.
        return selection with
        {
            Preference = failedSelection.Preference,
            FellBack = true,
            Summary = $"The AV1 encoder could not keep recording with these capture settings, so Flashback switched to {DescribeCodec(selection.ActiveCodec)}."
        };
    }

    /// <summary>
    /// Returns null when the failed codec was not H.264 or when HEVC cannot both encode in hardware
    /// and play locally, meaning there is no codec to try next.
    /// </summary>
    public static RecorderCodecSelection? FallbackFromH264(RecorderCodecSelection failedSelection, RecorderCodecCapabilities capabilities)
    {
        if (failedSelection.ActiveCodec != CaptureVideoCodec.H264 ||
            !capabilities.HardwareHevcEncoding ||
            !capabilities.LocalHevcDecoding)
        {
            return null;
        }

        var hevc = Hevc(
            failedSelection.Preference,
            "The H.264 encoder could not start with these capture settings, so Flashback switched to HEVC.");
        // Hevc always builds FellBack false, so the flag is set here.
        return hevc with { FellBack = true };
    }

    /// <summary>
    /// Any value other than HEVC or AV1 is described as H.264.
    /// </summary>
    public static string DescribeCodec(CaptureVideoCodec codec) => codec switch
    {
        CaptureVideoCodec.Hevc => "HEVC",
        CaptureVideoCodec.Av1 => "AV1",
        _ => "H.264"
    };

    /// <summary>
    /// A null record means AV1 support has not been determined yet; otherwise the record's own
    /// limitation text, when it has one, is put before the H.264 notice.
    /// </summary>
    internal static string DescribeAv1Fallback(Av1RecordingSupport? av1)
    {
        if (av1 is null)
        {
            return "Flashback is still checking AV1 on this PC, so it is recording H.264 for now.";
        }

        var limitation = av1.DescribeRecordingLimitation();
        return limitation is null
            ? "AV1 is unavailable, so Flashback is using H.264."
            : $"{limitation} Flashback is using H.264.";
    }

    /// <summary>
    /// The last argument is fixed per codec, so every H.264 selection carries the same trade-off
    /// text however it was reached; the same holds for Hevc and Av1 below.
    /// </summary>
    private static RecorderCodecSelection H264(
        CaptureVideoCodecPreference preference,
        bool fellBack,
        string summary)
    {
        return new RecorderCodecSelection(
            preference,
            CaptureVideoCodec.H264,
            fellBack,
            summary,
            "Best compatibility with Discord, browsers, editors, and Windows players.");
    }

    private static RecorderCodecSelection Hevc(
        CaptureVideoCodecPreference preference,
        string summary)
    {
        return new RecorderCodecSelection(
            preference,
            CaptureVideoCodec.Hevc,
            FellBack: false,
            summary,
            "Better quality per bit at the selected bitrate. Sharing sites may transcode HEVC, and some browsers do not play it directly.");
    }

    private static RecorderCodecSelection Av1(
        CaptureVideoCodecPreference preference,
        string summary)
    {
        return new RecorderCodecSelection(
            preference,
            CaptureVideoCodec.Av1,
            FellBack: false,
            summary,
            "Clips about a third smaller at the same quality. Discord's in-chat player, iPhones before the 15 Pro and Premiere can't play AV1 files directly. Discord copies made in Flashback are always H.264.");
    }
}

internal static class MediaFoundationCodecProbe
{
    /// <summary>
    /// Passed to MFStartup in both probe methods.
    /// </summary>
    private const int MfVersion = 0x0002_0070;
    private const int MfStartupFull = 0;
    private const uint HardwareAndSorted = 0x0000_0004 | 0x0000_0040;
    private const uint AllAndSorted = 0x0000_003F | 0x0000_0040 | 0x0000_0400;
    private const string MediaFoundationDllName = "mfplat.dll";
    private const string MediaFoundationReadWriteDllName = "mfreadwrite.dll";
    /// <summary>
    /// The category and subtype GUIDs are handed to MFTEnumEx unchanged; HasTransform pairs each
    /// subtype with VideoMajorType.
    /// </summary>
    private static readonly Guid VideoEncoderCategory = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
    private static readonly Guid VideoDecoderCategory = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
    private static readonly Guid VideoMajorType = new("73646976-0000-0010-8000-00AA00389B71");
    private static readonly Guid H264Subtype = new("34363248-0000-0010-8000-00AA00389B71");
    private static readonly Guid HevcSubtype = new("43564548-0000-0010-8000-00AA00389B71");
    private static readonly Guid Av1Subtype = new("31305641-0000-0010-8000-00AA00389B71");
    /// <summary>
    /// Returned as the probe warning only when a Media Foundation DLL cannot be found.
    /// </summary>
    public const string MediaFeaturePackMessage =
        "Windows Media Features are missing on this PC, so Flashback cannot record or play video. Windows N and KN editions leave them out: install the Media Feature Pack from https://support.microsoft.com/en-us/help/4016817, restart Windows, then start the replay buffer again.";

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFStartup(int version, int flags);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFShutdown();

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFTEnumEx(
        [In] Guid category,
        uint flags,
        [In] MftRegisterTypeInfo? inputType,
        [In] MftRegisterTypeInfo? outputType,
        out IntPtr activates,
        out int activateCount);

    /// <summary>
    /// Loads each DLL in turn and frees it immediately; the first one that fails to load ends the
    /// check with false.
    /// </summary>
    public static bool IsMediaFoundationAvailable()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        foreach (var dllName in new[] { MediaFoundationDllName, MediaFoundationReadWriteDllName })
        {
            if (!NativeLibrary.TryLoad(dllName, out var handle))
            {
                return false;
            }

            NativeLibrary.Free(handle);
        }

        return true;
    }

    /// <summary>
    /// Reports whether a hardware video encoder that outputs AV1 is registered with Media Foundation.
    /// </summary>
    public static bool HasHardwareAv1Encoder()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        var mediaFoundationStarted = false;
        try
        {
            // ThrowExceptionForHR throws on a failing HRESULT before the flag is set, so
            // MFShutdown runs only for a startup that succeeded.
            Marshal.ThrowExceptionForHR(MFStartup(MfVersion, MfStartupFull));
            mediaFoundationStarted = true;

            return HasTransform(VideoEncoderCategory, HardwareAndSorted, output: Av1Subtype);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return false;
        }
        finally
        {
            if (mediaFoundationStarted)
            {
                _ = MFShutdown();
            }
        }
    }

    /// <summary>
    /// Never throws for probe failures: every path returns a result, with a null Warning only when
    /// all three checks ran.
    /// </summary>
    public static MediaFoundationProbeResult TryProbe()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new MediaFoundationProbeResult(
                HardwareH264Encoding: false,
                HardwareHevcEncoding: false,
                LocalHevcDecoding: false,
                "Media Foundation codec checks require Windows.");
        }

        var mediaFoundationStarted = false;
        try
        {
            Marshal.ThrowExceptionForHR(MFStartup(MfVersion, MfStartupFull));
            mediaFoundationStarted = true;
            // Encoders are matched on their output subtype, and the HEVC decoder check below is
            // matched on its input subtype with the broader AllAndSorted flags, because a decoder
            // takes HEVC in.
            var hardwareH264 = HasTransform(VideoEncoderCategory, HardwareAndSorted, output: H264Subtype);
            var hardwareHevc = HasTransform(
                VideoEncoderCategory,
                HardwareAndSorted,
                output: HevcSubtype);
            var localHevc = HasTransform(
                VideoDecoderCategory,
                AllAndSorted,
                input: HevcSubtype);

            return new MediaFoundationProbeResult(
                hardwareH264,
                hardwareHevc,
                localHevc,
                Warning: null);
        }
        catch (DllNotFoundException)
        {
            return new MediaFoundationProbeResult(
                HardwareH264Encoding: false,
                HardwareHevcEncoding: false,
                LocalHevcDecoding: false,
                MediaFeaturePackMessage);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new MediaFoundationProbeResult(
                HardwareH264Encoding: false,
                HardwareHevcEncoding: false,
                LocalHevcDecoding: false,
                "Windows codec capabilities could not be checked; H.264 will be used safely.");
        }
        finally
        {
            if (mediaFoundationStarted)
            {
                _ = MFShutdown();
            }
        }
    }

    /// <summary>
    /// Only the subtypes supplied are turned into type info; an omitted one is passed as null to
    /// MFTEnumEx.
    /// </summary>
    private static bool HasTransform(
        Guid category,
        uint flags,
        Guid? input = null,
        Guid? output = null)
    {
        var inputInfo = input is { } inputSubtype
            ? new MftRegisterTypeInfo(VideoMajorType, inputSubtype)
            : null;
        var outputInfo = output is { } outputSubtype
            ? new MftRegisterTypeInfo(VideoMajorType, outputSubtype)
            : null;
        var activates = IntPtr.Zero;
        int count = 0;
        try
        {
            var result = MFTEnumEx(
                category,
                flags,
                inputInfo,
                outputInfo,
                out activates,
                out count);
            // A negative HRESULT from enumeration counts as no matching transform instead of an
            // error.
            if (result < 0)
            {
                return false;
            }

            return count > 0;
        }
        finally
        {
            // Runs on every exit, including the false returns, so each returned activation object
            // is released and the array freed. Entries are pointer-sized: with a count of 2 on
            // 64-bit, offsets 0 and 8 are read.
            if (activates != IntPtr.Zero)
            {
                for (int index = 0; index < count; index++)
                {
                    var activate = Marshal.ReadIntPtr(activates, index * IntPtr.Size);
                    if (activate != IntPtr.Zero)
                    {
                        Marshal.Release(activate);
                    }
                }

                Marshal.FreeCoTaskMem(activates);
            }
        }
    }

    /// <summary>
    /// Sequential layout keeps the two GUIDs in declared order when marshalled; being a class lets
    /// a null reference stand for an omitted type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private sealed class MftRegisterTypeInfo
    {
        public Guid MajorType;
        public Guid Subtype;

        public MftRegisterTypeInfo(Guid majorType, Guid subtype)
        {
            MajorType = majorType;
            Subtype = subtype;
        }
    }

    internal readonly record struct MediaFoundationProbeResult(
        bool HardwareH264Encoding,
        bool HardwareHevcEncoding,
        bool LocalHevcDecoding,
        string? Warning);
}
