/*
 * Exercises the input overlay from recorded data to placement. A recorded key track is normalized
 * to a clip's length and then laid out by ClassicInputOverlay on a canvas whose width comes from
 * the aspect ratio. InputOverlayGeometry places that layout in a corner or at a dragged position.
 * The drag test converts wanted pixel positions into the origin values Layout takes with
 * CenterForOrigin, lays the overlay out again, and checks both the round trip and the clamping at
 * the frame edges.
 */
using Flashback.Core.Models;

namespace Flashback.Tests.Core;

public class InputOverlayTests
{
    /// <summary>
    /// The track mixes the cases normalization must handle: an unknown key "Nope", a release at 9 s
    /// on a 5 s track, and events out of time order.
    /// </summary>
    private static readonly InputOverlayTrack Track = new()
    {
        Keys = "W,A,S,D,M1,Nope",
        DurationMilliseconds = 5_000,
        Events = [new("W", 100, true), new("Nope", 200, true), new("W", 9_000, false), new("A", 50, true)]
    };

    [Fact]
    public void RecordedTrackIsNormalizedToTheClipAndLaidOutInsideTheFrame()
    {
        // Trimmed to 4 s, the expected events are A at 50 ms and then W at 100 ms: the release at
        // 9000 ms lies past the end, "Nope" is dropped, and the rest are ordered by time.
        var normalized = Track.Normalize(TimeSpan.FromSeconds(4));
        var layout = ClassicInputOverlay.Layout(normalized, 16d / 9);

        Assert.True(normalized.IsUsable);
        Assert.Equal(["A", "W"], normalized.Events!.Select(cue => cue.KeyId));
        Assert.Equal(4_000, normalized.DurationMilliseconds);
        // Keyboard keys and mouse buttons land in separate lists, and the unknown key appears in
        // neither.
        Assert.Equal(["W", "A", "S", "D"], layout.Keys.Select(key => key.Key.Id));
        Assert.Equal(["M1"], layout.MouseButtons.Select(button => button.Id));
        Assert.All(layout.Keys, key => Assert.InRange(key.Bounds.X + key.Bounds.Width, 0, layout.CanvasWidth));
        // A track whose only key is unknown is expected to be unusable.
        Assert.False((Track with { Keys = "Nope" }).IsUsable);
    }

    [Fact]
    public void ArrangementsPlaceTheOverlayInTheirCorner()
    {
        // LowerLeft is expected to give a small X and a large Y and UpperRight the reverse, with
        // 500 as the dividing line the assertions use.
        var lowerLeft = InputOverlayGeometry.Arrange(InputOverlayArrangement.LowerLeft, InputOverlayPreset.BattleRoyale, null, 100);
        var upperRight = InputOverlayGeometry.Arrange(InputOverlayArrangement.UpperRight, InputOverlayPreset.BattleRoyale, null, 100);

        Assert.True(lowerLeft.KeyboardX < 500 && lowerLeft.KeyboardY > 500);
        Assert.True(upperRight.KeyboardX > 500 && upperRight.KeyboardY < 500);
        // In the upper-right arrangement, the mouse block sits to the left of the keyboard.
        Assert.True(upperRight.MouseX < upperRight.KeyboardX);
    }

    [Fact]
    public void ADraggedBlockLandsWhereItWasDroppedAndStopsInsideThePadding()
    {
        const string keys = "W,A,S,D,M1,M2";
        var canvas = InputOverlayGeometry.CanvasWidthFor(16d / 9);
        // A first layout at origin 500, 500 only supplies the keyboard block's size, which the X
        // and Y helpers need.
        var keyboard = ClassicInputOverlay.Layout(keys, 100, 100, 500, 500, 500, 500, 16d / 9).KeyboardBounds!.Value;

        // X turns a wanted left edge in pixels into the origin value Layout takes, padded by the
        // horizontal margin; Y does the same for the top edge on a 1080-pixel-high frame, padded
        // by the mouse corner radius.
        int X(double left) => InputOverlayGeometry.CenterForOrigin(left, keyboard.Width, canvas, InputOverlayGeometry.HorizontalMargin);
        int Y(double top) => InputOverlayGeometry.CenterForOrigin(top, keyboard.Height, 1080, ClassicInputOverlay.MouseCornerRadius);
        var dropped = ClassicInputOverlay.Layout(keys, 100, 100, X(400), Y(300), 500, 500, 16d / 9).KeyboardBounds!.Value;
        // An origin of 5000 and a top of -200 both lie outside the frame, so the block is expected
        // to clamp: its right edge within 2 px of the margin and its top at the corner radius.
        var pastEdge = ClassicInputOverlay.Layout(keys, 100, 100, X(5000), Y(-200), 500, 500, 16d / 9).KeyboardBounds!.Value;

        // Thousandths of the frame are about two pixels wide, so the drop lands within one.
        Assert.InRange(Math.Abs(dropped.X - 400), 0, 1);
        Assert.InRange(Math.Abs(dropped.Y - 300), 0, 1);
        Assert.InRange(pastEdge.Right, canvas - InputOverlayGeometry.HorizontalMargin - 2, canvas - InputOverlayGeometry.HorizontalMargin);
        Assert.Equal(ClassicInputOverlay.MouseCornerRadius, pastEdge.Y, 0);
    }
}
