using Flashback.Core.Models;
using Flashback.Infrastructure.Media;

namespace Flashback.Tests.Infrastructure.Media;

public class RecorderCodecSelectionTests
{
    [Fact]
    public void SelectionFallsBackToACodecThatWorks()
    {
        var verifiedAv1 = new Av1RecordingSupport(true, true, true, true, true);
        var capabilities = new RecorderCodecCapabilities(true, true, true, Av1: verifiedAv1);

        // AV1 still being checked, and HEVC without the hardware: H.264, marked as a fallback.
        Assert.Equal((CaptureVideoCodec.H264, true), Pick(RecorderCodecSelector.Select(CaptureVideoCodecPreference.Av1, capabilities with { Av1 = null })));
        Assert.Equal((CaptureVideoCodec.H264, true), Pick(RecorderCodecSelector.Select(CaptureVideoCodecPreference.Hevc, capabilities with { HardwareHevcEncoding = false })));
        // A capture wider than H.264 allows goes to HEVC under Auto.
        Assert.Equal((CaptureVideoCodec.Hevc, false), Pick(RecorderCodecSelector.Select(CaptureVideoCodecPreference.Automatic, capabilities, 5120)));

        // AV1 failing while recording: an explicit AV1 choice lands on H.264, and an H.264 failure moves to HEVC.
        var av1 = RecorderCodecSelector.Select(CaptureVideoCodecPreference.Av1, capabilities);
        Assert.Equal((CaptureVideoCodec.Av1, false), Pick(av1));
        var afterAv1 = RecorderCodecSelector.RuntimeFallback(av1, capabilities);
        Assert.Equal((CaptureVideoCodec.H264, true), Pick(afterAv1));
        Assert.Equal(CaptureVideoCodecPreference.Av1, afterAv1.Preference);
        Assert.Equal((CaptureVideoCodec.Hevc, true), Pick(RecorderCodecSelector.FallbackFromH264(afterAv1, capabilities)!));

        // A driver on the block list loses hardware HEVC, and the user is told why.
        var blockedCard = new EncodeAdapterIdentity(AdapterVendor.Nvidia, 0x1F82, (32L << 48) | (15L << 16) | 5161, "NVIDIA GeForce GTX 1650");
        var blocked = RecorderCodecCapabilities.ApplyDriverBlocklist(capabilities, blockedCard, CodecDriverBlocklist.Default);
        Assert.False(blocked.HardwareHevcEncoding);
        Assert.Contains("551.68", blocked.DriverNotice);
        Assert.Equal((CaptureVideoCodec.H264, true), Pick(RecorderCodecSelector.Select(CaptureVideoCodecPreference.Hevc, blocked)));
    }

    private static (CaptureVideoCodec, bool) Pick(RecorderCodecSelection selection) => (selection.ActiveCodec, selection.FellBack);
}
