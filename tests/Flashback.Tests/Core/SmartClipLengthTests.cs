using Flashback.Core.Models;
using Flashback.Core.Services;

namespace Flashback.Tests.Core;

public class SmartClipLengthTests
{
    private static readonly SmartClipLengthSettings Enabled = new() { Enabled = true, DoubleTapDurationSeconds = 90 };

    [Fact]
    public void DoubleTapAsksForTheLongerClipButIsCappedAtTheBufferedHistory()
    {
        var decision = SmartClipLengthResolver.Resolve(
            new ClipLengthRequest(ClipLengthGesture.DoubleTap), 30, Enabled, TimeSpan.FromSeconds(40));

        Assert.Equal(TimeSpan.FromSeconds(90), decision.RequestedDuration);
        Assert.Equal(TimeSpan.FromSeconds(40), decision.SaveDuration);
        Assert.True(decision.WasLimitedByAvailableHistory);
    }

    [Fact]
    public void InvalidOrDisabledSettingsFallBackToTheDefaultLength()
    {
        var invalid = Enabled with { DoubleTapWindowMilliseconds = 5 };

        var disabled = SmartClipLengthResolver.Resolve(new ClipLengthRequest(ClipLengthGesture.DoubleTap), 30, Enabled with { Enabled = false });
        var fallback = SmartClipLengthResolver.Resolve(new ClipLengthRequest(ClipLengthGesture.DoubleTap), 30, invalid);

        Assert.Equal(TimeSpan.FromSeconds(30), disabled.SaveDuration);
        Assert.Equal(TimeSpan.FromSeconds(30), fallback.SaveDuration);
        Assert.True(fallback.UsedSafeFallback);
        Assert.Equal(90, SmartClipLengthResolver.GetRequiredHistorySeconds(30, Enabled));
    }
}
