/*
 * Checks that default recording settings pass validation and that a set of out-of-range values is
 * reported as three problems.
 */
using Flashback.Core.Models;

namespace Flashback.Tests.Core;

public class RecordingSettingsTests
{
    [Fact]
    public void DefaultsAreValidAndOutOfRangeValuesAreReported()
    {
        Assert.Empty(new RecordingSettings().Validate());

        var problems = new RecordingSettings { ClipDurationSeconds = 10, SegmentDurationSeconds = 10, FramesPerSecond = 59, WindowOutlineColor = "#FFF" }.Validate();

        Assert.Equal(3, problems.Count);
    }
}
