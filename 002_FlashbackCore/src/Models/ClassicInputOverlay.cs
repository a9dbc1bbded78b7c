/*
 * Turns a fixed key table and mouse-button list into pixel rectangles on a canvas 1080 units tall.
 * Layout filters both by the parsed selection, sizes the selected keys with MeasureKeyboard,
 * applies the scale, and asks InputOverlayGeometry where each group starts. Key geometry uses
 * unscaled units: X runs along a row and each Row steps down by RowPitch. Mouse regions are
 * offsets inside a MouseWidth by MouseHeight body.
 */
namespace Flashback.Core.Models;

public static class ClassicInputOverlay
{
    public const double KeyHeight = 52;
    public const double RowPitch = 58;
    public const double LabelFontSize = 20;
    public const double MouseWidth = 124;
    public const double MouseHeight = 176;
    public const double MouseCornerRadius = 28;

    /// <summary>
    /// Each entry gives id, label, row, X offset and width. Rows one and two start 16 units in and
    /// row three starts 36 units in, while row four uses explicit offsets. The full table spans 416
    /// wide (Y ends at 364 + 52) and 4 * 58 + 52 = 284 tall.
    /// </summary>
    public static IReadOnlyList<ClassicInputOverlayKey> Keys { get; } =
    [
        new("1", "1", 0, 0, KeyHeight), new("2", "2", 0, RowPitch, KeyHeight),
        new("3", "3", 0, RowPitch * 2, KeyHeight), new("4", "4", 0, RowPitch * 3, KeyHeight),
        new("5", "5", 0, RowPitch * 4, KeyHeight), new("6", "6", 0, RowPitch * 5, KeyHeight),
        new("Q", "Q", 1, RowPitch + 16, KeyHeight), new("W", "W", 1, RowPitch * 2 + 16, KeyHeight),
        new("E", "E", 1, RowPitch * 3 + 16, KeyHeight), new("R", "R", 1, RowPitch * 4 + 16, KeyHeight),
        new("T", "T", 1, RowPitch * 5 + 16, KeyHeight), new("Y", "Y", 1, RowPitch * 6 + 16, KeyHeight),
        new("Tab", "TAB", 2, 0, 68), new("A", "A", 2, RowPitch + 16, KeyHeight),
        new("S", "S", 2, RowPitch * 2 + 16, KeyHeight), new("D", "D", 2, RowPitch * 3 + 16, KeyHeight),
        new("F", "F", 2, RowPitch * 4 + 16, KeyHeight), new("G", "G", 2, RowPitch * 5 + 16, KeyHeight),
        new("Shift", "SHIFT", 3, 0, 88), new("Z", "Z", 3, RowPitch + 36, KeyHeight),
        new("X", "X", 3, RowPitch * 2 + 36, KeyHeight), new("C", "C", 3, RowPitch * 3 + 36, KeyHeight),
        new("V", "V", 3, RowPitch * 4 + 36, KeyHeight), new("Ctrl", "CTRL", 4, 0, 72),
        new("Alt", "ALT", 4, 78, 64), new("Space", "SPACE", 4, 148, 172)
    ];

    public static IReadOnlyList<string> MouseButtons { get; } = ["M1", "M2", "M3", "M4", "M5"];

    /// <summary>
    /// The percentage is clamped to 40..100 before the leftover transparency is scaled by 2.55. So
    /// 100 gives 0, and 40 gives 60 * 2.55 = 153, which is also the outer cap.
    /// </summary>
    public static int ExportAlpha(int opacityPercent) =>
        Math.Clamp((int)Math.Round((100 - Math.Clamp(opacityPercent, 40, 100)) * 2.55), 0, 153);

    public static (double Width, double Height) MeasureKeyboard(IReadOnlyCollection<ClassicInputOverlayKey> keys)
    {
        if (keys.Count == 0)
        {
            return (0, 0);
        }

        var minX = keys.Min(key => key.X);
        var maxX = keys.Max(key => key.X + key.Width);
        var minRow = keys.Min(key => key.Row);
        var maxRow = keys.Max(key => key.Row);
        // Height assumes every row is KeyHeight tall, so rows 2 to 3 give (3 - 2) * 58 + 52 = 110.
        return (maxX - minX, (maxRow - minRow) * RowPitch + KeyHeight);
    }

    /// <summary>
    /// Regions are in unscaled mouse-body units, and any id other than M1 to M5 gets the default
    /// rectangle.
    /// </summary>
    public static InputOverlayRect GetMouseButtonRegion(string id) => id switch
    {
        "M1" => new(8, 8, 50, 62),
        "M2" => new(66, 8, 50, 62),
        "M3" => new(52, 18, 20, 38),
        "M4" => new(8, 84, 32, 22),
        "M5" => new(8, 112, 32, 22),
        _ => new(48, 72, 28, 22)
    };

    public static double GetMouseButtonRadius(string id) => id is "M1" or "M2" ? 16 :
        id == "M3" ? 9 : 8;

    public static ClassicInputOverlayFrameLayout Layout(InputOverlayTrack track, double aspectRatio)
    {
        ArgumentNullException.ThrowIfNull(track);
        return Layout(
            track.Keys,
            track.KeyboardScalePercent,
            track.MouseScalePercent,
            track.KeyboardX,
            track.KeyboardY,
            track.MouseX,
            track.MouseY,
            aspectRatio);
    }

    public static ClassicInputOverlayFrameLayout Layout(
        string? selectedKeys,
        int keyboardScalePercent,
        int mouseScalePercent,
        int keyboardX,
        int keyboardY,
        int mouseX,
        int mouseY,
        double aspectRatio)
    {
        var selected = InputOverlayLayout.ParseKeys(selectedKeys);
        // Filtering the table rather than the selection keeps table order, and an unknown or
        // repeated id never adds a key.
        var keys = Keys.Where(key => selected.Contains(key.Id)).ToArray();
        var buttons = MouseButtons.Where(selected.Contains).ToArray();
        var canvasWidth = InputOverlayGeometry.CanvasWidthFor(aspectRatio);
        var keyboardScale = InputOverlayGeometry.NormalizeScale(keyboardScalePercent);
        var mouseScale = InputOverlayGeometry.NormalizeScale(mouseScalePercent);
        InputOverlayRect? keyboardFrame = null;
        var keyPlacements = new List<ClassicInputOverlayKeyPlacement>(keys.Length);
        if (keys.Length > 0)
        {
            var minX = keys.Min(key => key.X);
            var minRow = keys.Min(key => key.Row);
            var (width, height) = MeasureKeyboard(keys);
            // The keyboard frame is rounded up to whole units, but the mouse frame and all
            // placements are not.
            var scaledWidth = Math.Ceiling(width * keyboardScale);
            var scaledHeight = Math.Ceiling(height * keyboardScale);
            var x = InputOverlayGeometry.CalculateOrigin(
                keyboardX,
                scaledWidth,
                canvasWidth,
                32);
            // Vertical origins use the fixed height 1080 and pass MouseCornerRadius as the last
            // argument, where horizontal calls pass 32.
            var y = InputOverlayGeometry.CalculateOrigin(
                keyboardY,
                scaledHeight,
                1080,
                MouseCornerRadius);
            keyboardFrame = new InputOverlayRect(x, y, scaledWidth, scaledHeight);
            foreach (var key in keys)
            {
                // Offsets count from the leftmost selected X and topmost selected row. Selecting
                // only A (X 74, row 2) and Z (X 94, row 3) puts A at (x, y) and Z at (x + 20 *
                // scale, y + 58 * scale).
                keyPlacements.Add(new(key, new(
                    x + (key.X - minX) * keyboardScale,
                    y + (key.Row - minRow) * RowPitch * keyboardScale,
                    key.Width * keyboardScale,
                    KeyHeight * keyboardScale)));
            }
        }

        InputOverlayRect? mouseFrame = null;
        var buttonPlacements = new List<ClassicInputOverlayMouseButtonPlacement>(buttons.Length);
        if (buttons.Length > 0)
        {
            var scaledWidth = MouseWidth * mouseScale;
            var scaledHeight = MouseHeight * mouseScale;
            var x = InputOverlayGeometry.CalculateOrigin(
                mouseX,
                scaledWidth,
                canvasWidth,
                32);
            var y = InputOverlayGeometry.CalculateOrigin(
                mouseY,
                scaledHeight,
                1080,
                MouseCornerRadius);
            mouseFrame = new InputOverlayRect(x, y, scaledWidth, scaledHeight);
            foreach (var button in buttons)
            {
                var region = GetMouseButtonRegion(button);
                buttonPlacements.Add(new(
                    button,
                    new(x + region.X * mouseScale, y + region.Y * mouseScale,
                        region.Width * mouseScale, region.Height * mouseScale),
                    GetMouseButtonRadius(button) * mouseScale));
            }
        }

        // A frame stays null when its group is empty, but the body corner radius is scaled either
        // way.
        return new(
            canvasWidth,
            1080,
            keyboardScale,
            mouseScale,
            keyboardFrame,
            keyPlacements,
            mouseFrame,
            MouseCornerRadius * mouseScale,
            buttonPlacements);
    }
}
