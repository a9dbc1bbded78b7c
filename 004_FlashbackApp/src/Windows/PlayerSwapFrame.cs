using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Flashback.App.Windows;

/// <summary>
/// A still laid over a preview player while it changes file, so the preview shows the last
/// picture instead of going black until the new file draws its first frame.
/// </summary>
internal static class PlayerSwapFrame
{
    /// <summary>
    /// Lays <paramref name="frame"/> over <paramref name="player"/>: the same stretch and
    /// alignment, and no hit testing, so a still it holds sits exactly where the picture was.
    /// </summary>
    public static void Install(Image frame, MediaElement player)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(player);
        frame.Stretch = player.Stretch;
        frame.HorizontalAlignment = player.HorizontalAlignment;
        frame.VerticalAlignment = player.VerticalAlignment;
        frame.IsHitTestVisible = false;
        if (frame.Source is null)
        {
            frame.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Keeps the picture the player shows now until <see cref="Release"/>.</summary>
    public static void Hold(Image frame, MediaElement player)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(player);
        var width = player.NaturalVideoWidth;
        var height = player.NaturalVideoHeight;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // The picture is drawn at the video's own size, so the still keeps its sharpness when the
        // frame stretches it like the player does.
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(new VisualBrush(player) { Stretch = Stretch.Uniform }, null, new Rect(0, 0, width, height));
        }

        var still = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        still.Render(visual);
        still.Freeze();
        Install(frame, player);
        frame.Source = still;
        frame.Visibility = Visibility.Visible;
    }

    /// <summary>Takes the still away once the player shows its new file, or the player is closed.</summary>
    public static void Release(Image frame)
    {
        if (frame is null)
        {
            return;
        }

        frame.Source = null;
        frame.Visibility = Visibility.Collapsed;
    }
}
