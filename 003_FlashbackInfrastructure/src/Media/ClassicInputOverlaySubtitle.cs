/*
 * Turns an input overlay track into an ASS subtitle script whose dialogue lines draw the overlay's
 * shapes and labels. The layout supplies the canvas size and the geometry, and the palette
 * supplies the colours. Resting shapes and labels span the whole clip, while pressed variants come
 * from BuildPressIntervals and sit on higher layers for each press. AppendShape and AppendLabel
 * write every dialogue line, and they depend on the Shape and KeyLabel styles declared in the
 * header.
 */
using Flashback.Core.Models;
using System.Globalization;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Builds an ASS subtitle script that draws the input overlay: key and mouse-button shapes are
/// shown for the whole clip, and pressed variants are stacked on higher layers only while each
/// press lasts. With the track's clicks per second on, the counted mouse buttons show their count
/// for each span it holds.
/// </summary>
internal static class ClassicInputOverlaySubtitle
{
    /// <param name="clickCues">The cues the counter reads, from before the clip's start too (the track's own when null).</param>
    /// <param name="clickOffsetMilliseconds">Where the clip starts in <paramref name="clickCues"/>' time.</param>
    public static string Create(
        InputOverlayTrack track,
        TimeSpan clipDuration,
        double frameAspectRatio,
        IEnumerable<InputOverlayCue>? clickCues = null,
        int clickOffsetMilliseconds = 0)
    {
        var layout = ClassicInputOverlay.Layout(track, frameAspectRatio);
        // With nothing to draw, an empty string comes back instead of a header-only script, so
        // callers must treat empty as no overlay.
        if (layout.Keys.Count == 0 && layout.MouseButtons.Count == 0)
        {
            return string.Empty;
        }

        var palette = ClassicInputOverlayPalette.For(track.Style);
        // The alpha is written as two uppercase hex digits for the \1a and \3a tags, so a value of
        // 128 becomes "80".
        var alpha = ClassicInputOverlay.ExportAlpha(track.OpacityPercent).ToString("X2", CultureInfo.InvariantCulture);
        var fontSize = Math.Round(layout.LabelFontSize);
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("[Script Info]");
        builder.AppendLine("ScriptType: v4.00+");
        // PlayRes matches the layout canvas, so every \pos coordinate below is in layout units and
        // the renderer scales them to the video.
        builder.AppendLine(CultureInfo.InvariantCulture, $"PlayResX: {layout.CanvasWidth:0}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"PlayResY: {layout.CanvasHeight:0}");
        // This makes border widths scale with the video along with the PlayRes coordinates.
        builder.AppendLine("ScaledBorderAndShadow: yes");
        builder.AppendLine();
        builder.AppendLine("[V4+ Styles]");
        builder.AppendLine("Format: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding");
        // KeyLabel uses alignment 5 (centre) and bold, with its size taken from the rounded layout
        // font size. Shape uses alignment 7 (top-left), so drawings start at their \pos corner.
        builder.AppendLine(CultureInfo.InvariantCulture, $"Style: KeyLabel,Segoe UI Semibold,{fontSize:0},{palette.Label.ToAss()},&H00FFFFFF,&H00000000,&H00000000,-1,0,0,0,100,100,0,0,1,0,0,5,0,0,0,1");
        builder.AppendLine("Style: Shape,Segoe UI,10,&H00FFFFFF,&H00FFFFFF,&H00000000,&H00000000,0,0,0,0,100,100,0,0,1,0,0,7,0,0,0,1");
        builder.AppendLine();
        builder.AppendLine("[Events]");
        builder.AppendLine("Format: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text");

        var surface = palette.Surface.ToAss();
        var border = palette.Border.ToAss();
        var label = palette.Label.ToAss();
        var pressed = palette.Pressed.ToAss();
        var pressedBorder = palette.PressedBorder.ToAss();
        var pressedLabel = palette.PressedLabel.ToAss();
        foreach (var placement in layout.Keys)
        {
            var key = placement.Key;
            var bounds = placement.Bounds;
            // Key layers: resting shape 0, pressed shape 1, resting label 2, pressed label 3. Each
            // label therefore stays above both shapes, and the pressed label covers the resting
            // one.
            AppendShape(builder, 0, TimeSpan.Zero, clipDuration, bounds, surface, border, alpha, palette.KeyCornerRadius, palette.BorderWidth);
            AppendLabel(builder, 2, TimeSpan.Zero, clipDuration, bounds.CenterX, bounds.CenterY, key.Label, label, alpha);
            // Press highlights always read track.Events, not clickCues; only the click counter
            // uses the offset cue list.
            foreach (var cue in BuildPressIntervals(track.Events, key.Id, clipDuration))
            {
                AppendShape(builder, 1, cue.Start, cue.End, bounds, pressed, pressedBorder, alpha, palette.KeyCornerRadius, palette.BorderWidth);
                AppendLabel(builder, 3, cue.Start, cue.End, bounds.CenterX, bounds.CenterY, key.Label, pressedLabel, alpha);
            }
        }

        if (layout.MouseBounds is { } mouseBounds)
        {
            var mouseBase = palette.Base.ToAss();
            // Mouse layers: body 0, resting buttons 1, pressed buttons 2, click counts 3.
            AppendShape(builder, 0, TimeSpan.Zero, clipDuration, mouseBounds, mouseBase, border, alpha, layout.MouseCornerRadius, palette.BorderWidth);
            foreach (var button in layout.MouseButtons)
            {
                AppendShape(builder, 1, TimeSpan.Zero, clipDuration, button.Bounds, surface, border, alpha, button.CornerRadius, palette.BorderWidth);
                foreach (var cue in BuildPressIntervals(track.Events, button.Id, clipDuration))
                {
                    AppendShape(builder, 2, cue.Start, cue.End, button.Bounds, pressed, pressedBorder, alpha, button.CornerRadius, palette.BorderWidth);
                }

                if (track.ShowClicksPerSecond && InputOverlayClicks.CountedButtons.Contains(button.Id))
                {
                    // The count sits in the lower part of the button, above its pressed shape.
                    var pressTimes = InputOverlayClicks.PressTimes(clickCues ?? track.Events ?? [], button.Id, clickOffsetMilliseconds);
                    // The clip length is rounded up to whole milliseconds, so 1000.4 ms becomes
                    // 1001 and the last partial millisecond is still covered.
                    foreach (var span in InputOverlayClicks.Spans(pressTimes, (int)Math.Ceiling(clipDuration.TotalMilliseconds)))
                    {
                        // The count is centred at 75% of the button height, and its font size is
                        // scaled by MouseScale so that it grows with the mouse drawing.
                        AppendLabel(
                            builder, 3, TimeSpan.FromMilliseconds(span.StartMilliseconds), TimeSpan.FromMilliseconds(span.EndMilliseconds),
                            button.Bounds.CenterX, button.Bounds.Y + button.Bounds.Height * 0.75, InputOverlayClicks.Format(span.Count), label, alpha,
                            InputOverlayGeometry.ClicksFontSize * layout.MouseScale);
                    }
                }
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Filters cues to one id case-insensitively, clamps each time into [0, clipDuration], then
    /// sorts by time. Cues before the clip collapse to zero, and OrderBy keeps equal times in input
    /// order.
    /// </summary>
    private static List<PressInterval> BuildPressIntervals(IReadOnlyList<InputOverlayCue> cues, string keyId, TimeSpan clipDuration)
    {
        var sorted = cues
            .Where(cue => string.Equals(cue.KeyId, keyId, StringComparison.OrdinalIgnoreCase))
            .Select(cue => (Time: TimeSpan.FromTicks(Math.Clamp(TimeSpan.FromMilliseconds(cue.Milliseconds).Ticks, 0, clipDuration.Ticks)), cue.IsPressed))
            .OrderBy(cue => cue.Time)
            .ToArray();
        var intervals = new List<PressInterval>();
        TimeSpan? pressedAt = null;
        foreach (var cue in sorted)
        {
            if (cue.IsPressed)
            {
                // A repeated press while already held keeps the earliest start.
                pressedAt ??= cue.Time;
                continue;
            }

            // A release with no open press is ignored.
            if (pressedAt is { } start)
            {
                // Presses shorter than 10 ms are dropped; for example, a press at 100 ms released
                // at 105 ms yields no interval.
                if (cue.Time - start >= TimeSpan.FromMilliseconds(10))
                {
                    intervals.Add(new PressInterval(start, cue.Time));
                }
                pressedAt = null;
            }
        }

        // A press still held at the end runs to clipDuration, but only if at least 10 ms of clip
        // remain.
        if (pressedAt is { } unfinished && clipDuration - unfinished >= TimeSpan.FromMilliseconds(10))
        {
            intervals.Add(new PressInterval(unfinished, clipDuration));
        }

        return intervals;
    }

    private static void AppendShape(
        System.Text.StringBuilder builder,
        int layer,
        TimeSpan start,
        TimeSpan end,
        InputOverlayRect bounds,
        string fill,
        string border,
        string alpha,
        double cornerRadius,
        double borderWidth)
    {
        var x = bounds.X;
        var y = bounds.Y;
        // Sizes are rounded and held to at least 8. The radius is clamped to [2, half the smaller
        // side], so a 40×20 box with radius 15 gets 10. The upper bound is always at least 4, so
        // the clamp cannot invert.
        var width = Math.Max(8, (int)Math.Round(bounds.Width));
        var height = Math.Max(8, (int)Math.Round(bounds.Height));
        var radius = Math.Clamp((int)Math.Round(cornerRadius), 2, Math.Min(width, height) / 2);
        // The path is relative to the \pos point, which \an7 makes the top-left corner of the
        // bounds.
        var path = FfmpegClipExporter.RoundedRectanglePath(width, height, radius);
        // \p1 switches to drawing mode for the path and the trailing {\p0} leaves it. One alpha
        // value applies to both fill and border.
        builder
            .Append("Dialogue: ")
            .Append(layer)
            .Append(',')
            .Append(FfmpegClipExporter.FormatAssTime(start))
            .Append(',')
            .Append(FfmpegClipExporter.FormatAssTime(end))
            .Append(",Shape,,0,0,0,,{")
            .Append("\\an7\\pos(")
            .Append(x.ToString("0.0", CultureInfo.InvariantCulture))
            .Append(',')
            .Append(y.ToString("0.0", CultureInfo.InvariantCulture))
            .Append(')')
            .Append("\\p1\\1c")
            .Append(fill)
            .Append("\\3c")
            .Append(border)
            .Append("\\1a&H")
            .Append(alpha)
            .Append("&\\3a&H")
            .Append(alpha)
            .Append("&\\bord")
            .Append(borderWidth.ToString("0.0", CultureInfo.InvariantCulture))
            .Append('}')
            .Append(path)
            .AppendLine("{\\p0}");
    }

    private static void AppendLabel(
        System.Text.StringBuilder builder,
        int layer,
        TimeSpan start,
        TimeSpan end,
        double x,
        double y,
        string label,
        string color,
        string alpha,
        double? fontSize = null)
    {
        // \an5 centres the text on (x, y). \fs is emitted only when a size is given, otherwise the
        // KeyLabel style size applies, and the label is escaped before it is appended.
        builder
            .Append("Dialogue: ")
            .Append(layer)
            .Append(',')
            .Append(FfmpegClipExporter.FormatAssTime(start))
            .Append(',')
            .Append(FfmpegClipExporter.FormatAssTime(end))
            .Append(",KeyLabel,,0,0,0,,{")
            .Append("\\an5\\pos(")
            .Append(x.ToString("0.0", CultureInfo.InvariantCulture))
            .Append(',')
            .Append(y.ToString("0.0", CultureInfo.InvariantCulture))
            .Append(')')
            .Append(fontSize is { } size ? FormattableString.Invariant($"\\fs{Math.Round(size):0}") : string.Empty)
            .Append("\\1c")
            .Append(color)
            .Append("\\1a&H")
            .Append(alpha)
            .Append("&}")
            .AppendLine(FfmpegClipExporter.EscapeAss(label));
    }

    /// <summary>
    /// The interval is half-open in spirit: the end is the release time or clipDuration.
    /// </summary>
    private readonly record struct PressInterval(TimeSpan Start, TimeSpan End);
}
