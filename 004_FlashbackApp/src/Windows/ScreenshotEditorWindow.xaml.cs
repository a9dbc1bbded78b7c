/*
 * Shows a bitmap in a WPF dialog where the user picks a crop rectangle in source pixels, then
 * saves it as a copy or over the source file through ScreenshotCropper. Mouse and arrow-key
 * handlers update the single `_crop` field, and `UpdateCropVisuals` redraws the selection,
 * shading, handles and thirds grid from it after every change. Screen points and pixels are
 * converted through the letterboxed rectangle the image fills inside `CropCanvas`. Saving runs
 * asynchronously with its own cancellation source; a close request during a save cancels it and
 * closes once the cancel has been handled. The window frame follows a dynamic accent brush
 * resource.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Shapes;
using Cursors = System.Windows.Input.Cursors;
using Path = System.IO.Path;

namespace Flashback.App.Windows;

public partial class ScreenshotEditorWindow : Window
{
    /// <summary>
    /// Distance in canvas units within which a point grabs a corner; `Near` checks each axis
    /// separately, so the grab zone is a square.
    /// </summary>
    private const double HandleHitRadius = 16;
    /// <summary>
    /// Registered only so `SetResourceReference` can bind the accent resource; each change of that
    /// resource reapplies the native window frame.
    /// </summary>
    private static readonly DependencyProperty FrameEdgeBrushProperty =
        DependencyProperty.Register(
            "FrameEdgeBrush",
            typeof(Brush),
            typeof(ScreenshotEditorWindow),
            new PropertyMetadata(propertyChangedCallback: OnFrameEdgeBrushChanged));

    private readonly string _sourcePath;
    private readonly BitmapSource _source;
    /// <summary>
    /// Current selection in source pixel coordinates; it starts as the whole image, and a
    /// full-image selection disables both save buttons.
    /// </summary>
    private Int32Rect _crop;
    /// <summary>
    /// Drag state is captured once at mouse down, so each move is computed from the starting crop
    /// and rounding does not build up.
    /// </summary>
    private CropDragMode _dragMode;
    private Point _dragStartPixel;
    private Int32Rect _dragStartCrop;
    /// <summary>
    /// Cancellation source of the save in progress, or null; `finally` clears it only if it still
    /// belongs to that save.
    /// </summary>
    private CancellationTokenSource? _saveCancellation;
    private bool _saving;
    private bool _saveCompleted;
    /// <summary>
    /// Set when a close was requested mid-save; the cancellation branch of `SaveAsync` then closes
    /// the window.
    /// </summary>
    private bool _closeAfterSaveCancellation;
    /// <summary>
    /// Set after the controls are built and filled, so handlers that fire earlier (selection or
    /// size changes) do nothing.
    /// </summary>
    private bool _initialized;

    public ScreenshotEditorWindow(string sourcePath, BitmapSource source)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentNullException.ThrowIfNull(source);

        // Stored as a full path so the displayed name and the save target do not depend on the
        // current directory later.
        _sourcePath = Path.GetFullPath(sourcePath);
        _source = source;
        _crop = new Int32Rect(0, 0, _source.PixelWidth, _source.PixelHeight);

        InitializeComponent();
        PreviewImage.Source = _source;
        SourceNameText.Text = Path.GetFileName(_sourcePath);
        OriginalSizeText.Text = $"{_source.PixelWidth:N0} × {_source.PixelHeight:N0}";
        _initialized = true;
        // The window handle exists only from SourceInitialized on; both helpers return early while
        // it is zero.
        SourceInitialized += (_, _) =>
        {
            FitNormalSizeToCurrentWorkArea();
            ApplyWindowFrame();
        };
        // Until SourceInitialized this raises a change callback whose `ApplyWindowFrame` call
        // finds no handle and returns.
        SetResourceReference(FrameEdgeBrushProperty, "AccentBorderBrush");
        // Canvas sizes are known only after layout, so the first overlay drawing waits for Loaded.
        Loaded += (_, _) => UpdateCropVisuals();
    }

    /// <summary>
    /// Set only by a successful save; stays null after a cancel or failure.
    /// </summary>
    internal ScreenshotCropResult? Result { get; private set; }

    private void OnPreviewSizeChanged(object sender, SizeChangedEventArgs e) => UpdateCropVisuals();

    private void OnCropMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_saving || e.LeftButton != MouseButtonState.Pressed || !TryGetImageRect(out var imageRect)) return;
        var screenPoint = e.GetPosition(CropCanvas);
        if (!imageRect.Contains(screenPoint)) return;

        _dragStartPixel = ToPixel(screenPoint, imageRect);
        _dragStartCrop = _crop;
        // A press inside the image but away from the selection and its corners yields None, so
        // later moves only update the cursor.
        _dragMode = HitTestDragMode(screenPoint, imageRect);
        // Capture keeps move and up events coming while the pointer is outside the canvas.
        CropCanvas.CaptureMouse();
        e.Handled = true;
    }

    private void OnCropMouseMove(object sender, MouseEventArgs e)
    {
        if (!TryGetImageRect(out var imageRect)) return;
        var screenPoint = e.GetPosition(CropCanvas);
        if (_dragMode == CropDragMode.None)
        {
            CropCanvas.Cursor = CursorFor(HitTestDragMode(screenPoint, imageRect));
            return;
        }

        var pixel = ToPixel(screenPoint, imageRect);
        if (_dragMode == CropDragMode.Move)
        {
            // Offsets are measured from the press point and applied to the starting crop, then
            // clamped so the unchanged size stays in the image; e.g. width 1000, crop X 500 width
            // 400, dragged +300 gives 800, clamped to 600.
            var deltaX = (int)Math.Round(pixel.X - _dragStartPixel.X);
            var deltaY = (int)Math.Round(pixel.Y - _dragStartPixel.Y);
            _crop = new Int32Rect(
                Math.Clamp(_dragStartCrop.X + deltaX, 0, _source.PixelWidth - _dragStartCrop.Width),
                Math.Clamp(_dragStartCrop.Y + deltaY, 0, _source.PixelHeight - _dragStartCrop.Height),
                _dragStartCrop.Width,
                _dragStartCrop.Height);
        }
        else
        {
            _crop = ResizeFromCorner(_dragStartCrop, pixel, _dragMode, SelectedAspectRatio, _source.PixelWidth, _source.PixelHeight);
        }

        UpdateCropVisuals();
        e.Handled = true;
    }

    private void OnCropMouseUp(object sender, MouseButtonEventArgs e) => EndDrag();
    private void OnCropMouseLeave(object sender, MouseEventArgs e)
    {
        // Leaving the canvas ends the drag only when the button is already up, so a held drag
        // continues outside.
        if (e.LeftButton != MouseButtonState.Pressed) EndDrag();
    }

    private void EndDrag()
    {
        // Repeated calls (mouse up after leave) return here without releasing capture twice.
        if (_dragMode == CropDragMode.None) return;
        _dragMode = CropDragMode.None;
        CropCanvas.ReleaseMouseCapture();
        UpdateCropVisuals();
    }

    private void OnAspectRatioChanged(object sender, SelectionChangedEventArgs e)
    {
        // When the selected item maps to no ratio the current crop is kept as it is.
        if (!_initialized || SelectedAspectRatio is not { } ratio) return;
        _crop = FitRatioInside(_crop, ratio, _source.PixelWidth, _source.PixelHeight);
        UpdateCropVisuals();
    }

    private void OnResetClick(object sender, RoutedEventArgs e)
    {
        // The combo is reset first; any crop change its SelectionChanged causes is overwritten by
        // the full-image crop set next.
        AspectRatioCombo.SelectedIndex = 0;
        _crop = new Int32Rect(0, 0, _source.PixelWidth, _source.PixelHeight);
        UpdateCropVisuals();
    }

    private async void OnSaveCopyClick(object sender, RoutedEventArgs e) => await SaveAsync(false);

    private async void OnReplaceClick(object sender, RoutedEventArgs e)
    {
        if (!FlashbackDialog.Show(this,
            "Replace this screenshot?",
            "The crop will be saved over the original screenshot.",
            "Use Save a copy instead if you want to keep the full image.",
            "Replace original",
            tone: FlashbackDialogTone.Neutral)) return;

        await SaveAsync(true);
    }

    private async Task SaveAsync(bool replaceOriginal)
    {
        // Blocks a second save while one runs, and saving an uncropped image.
        if (_saving || IsFullCrop) return;
        // Disposed when this method ends; `_saveCancellation` lets close requests reach it
        // meanwhile.
        using var cancellation = new CancellationTokenSource();
        _saveCancellation = cancellation;
        _saveCompleted = false;
        _closeAfterSaveCancellation = false;
        SetSaving(true, replaceOriginal ? "Replacing the original safely…" : "Saving a cropped copy…");

        try
        {
            Result = await ScreenshotCropper.SaveAsync(_sourcePath, _crop, replaceOriginal, cancellation.Token);
            // Set before DialogResult closes the window, so `OnClosing` lets the close through.
            _saveCompleted = true;
            SetSaving(false, replaceOriginal ? "Original replaced. Closing the editor…" : "Cropped copy saved. Closing the editor…");
            DialogResult = true;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            SetSaving(false, "Save canceled. The original screenshot was not changed.");
            // `_saving` is already false here, so this Close passes `CanClose`.
            if (_closeAfterSaveCancellation)
            {
                _closeAfterSaveCancellation = false;
                Close();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or InvalidOperationException or System.Runtime.InteropServices.ExternalException)
        {
            SetSaving(false, "The crop could not be saved. " + ex.Message);
        }
        finally
        {
            if (ReferenceEquals(_saveCancellation, cancellation)) _saveCancellation = null;
        }
    }

    /// <summary>
    /// Cancel and Close stay enabled during a save so it can be canceled;
    /// `RequestSaveCancellationAndClose` disables them afterwards.
    /// </summary>
    private void SetSaving(bool saving, string message)
    {
        _saving = saving;
        EditorStatusText.Text = message;
        CancelButton.Content = saving ? "Cancel save" : "Cancel";
        CancelButton.IsEnabled = true;
        CloseButton.IsEnabled = true;
        ReplaceButton.IsEnabled = !saving && !IsFullCrop;
        SaveCopyButton.IsEnabled = !saving && !IsFullCrop;
        AspectRatioCombo.IsEnabled = !saving;
        CropCanvas.IsEnabled = !saving;
    }

    private void UpdateCropVisuals()
    {
        if (!_initialized || !TryGetImageRect(out var imageRect)) return;
        var display = ToDisplayRect(_crop, imageRect);

        Place(SelectionBorder, display.Left, display.Top, display.Width, display.Height);
        // Top and bottom shades span the full image width while left and right cover only the
        // selection height, so the four never overlap.
        Place(ShadeTop, imageRect.Left, imageRect.Top, imageRect.Width, Math.Max(0, display.Top - imageRect.Top));
        Place(ShadeBottom, imageRect.Left, display.Bottom, imageRect.Width, Math.Max(0, imageRect.Bottom - display.Bottom));
        Place(ShadeLeft, imageRect.Left, display.Top, Math.Max(0, display.Left - imageRect.Left), display.Height);
        Place(ShadeRight, display.Right, display.Top, Math.Max(0, imageRect.Right - display.Right), display.Height);

        // Handles are clamped into the canvas so a corner at the image edge still shows its whole
        // handle.
        PlaceHandle(HandleNorthWest, display.Left, display.Top, CropCanvas.ActualWidth, CropCanvas.ActualHeight);
        PlaceHandle(HandleNorthEast, display.Right, display.Top, CropCanvas.ActualWidth, CropCanvas.ActualHeight);
        PlaceHandle(HandleSouthWest, display.Left, display.Bottom, CropCanvas.ActualWidth, CropCanvas.ActualHeight);
        PlaceHandle(HandleSouthEast, display.Right, display.Bottom, CropCanvas.ActualWidth, CropCanvas.ActualHeight);

        var thirdWidth = display.Width / 3;
        var thirdHeight = display.Height / 3;
        PlaceLine(ThirdVerticalOne, display.Left + thirdWidth, display.Top, display.Left + thirdWidth, display.Bottom);
        PlaceLine(ThirdVerticalTwo, display.Left + thirdWidth * 2, display.Top, display.Left + thirdWidth * 2, display.Bottom);
        PlaceLine(ThirdHorizontalOne, display.Left, display.Top + thirdHeight, display.Right, display.Top + thirdHeight);
        PlaceLine(ThirdHorizontalTwo, display.Left, display.Top + thirdHeight * 2, display.Right, display.Top + thirdHeight * 2);

        CropSizeText.Text = $"{_crop.Width:N0} × {_crop.Height:N0}";
        ReplaceButton.IsEnabled = !_saving && !IsFullCrop;
        SaveCopyButton.IsEnabled = !_saving && !IsFullCrop;
        // The hint text is skipped while saving so save progress messages are not overwritten.
        if (!_saving) EditorStatusText.Text = IsFullCrop ? "Drag a corner inward to choose a crop." : "Crop ready. Save a copy to keep the original, or replace it.";
    }

    /// <summary>
    /// Finds where the image sits when scaled uniformly to fit and centered; e.g. canvas 800×600
    /// and image 1600×900 give scale min(0.5, 0.667) = 0.5, so 800×450 at top 75.
    /// </summary>
    private bool TryGetImageRect(out Rect imageRect)
    {
        imageRect = Rect.Empty;
        if (CropCanvas.ActualWidth <= 0 || CropCanvas.ActualHeight <= 0 || _source.PixelWidth <= 0 || _source.PixelHeight <= 0)
            return false;

        var scale = Math.Min(CropCanvas.ActualWidth / _source.PixelWidth, CropCanvas.ActualHeight / _source.PixelHeight);
        var width = _source.PixelWidth * scale;
        var height = _source.PixelHeight * scale;
        imageRect = new Rect((CropCanvas.ActualWidth - width) / 2, (CropCanvas.ActualHeight - height) / 2, width, height);
        return width > 0 && height > 0;
    }

    private Point ToPixel(Point point, Rect imageRect)
    {
        // Inverse of `ToDisplayRect`; the range ends at PixelWidth, not PixelWidth − 1, because
        // the result is an edge position, letting a corner reach the far edge.
        var x = Math.Clamp((point.X - imageRect.Left) * _source.PixelWidth / imageRect.Width, 0, _source.PixelWidth);
        var y = Math.Clamp((point.Y - imageRect.Top) * _source.PixelHeight / imageRect.Height, 0, _source.PixelHeight);
        return new Point(x, y);
    }

    private Rect ToDisplayRect(Int32Rect crop, Rect imageRect) => new(
        imageRect.Left + crop.X * imageRect.Width / _source.PixelWidth,
        imageRect.Top + crop.Y * imageRect.Height / _source.PixelHeight,
        crop.Width * imageRect.Width / _source.PixelWidth,
        crop.Height * imageRect.Height / _source.PixelHeight);

    /// <summary>
    /// Corners are tested before the interior and in a fixed order, so on a small selection with
    /// overlapping grab zones the first listed corner wins.
    /// </summary>
    private CropDragMode HitTestDragMode(Point point, Rect imageRect)
    {
        if (!imageRect.Contains(point)) return CropDragMode.None;
        var display = ToDisplayRect(_crop, imageRect);
        if (Near(point, display.TopLeft)) return CropDragMode.NorthWest;
        if (Near(point, display.TopRight)) return CropDragMode.NorthEast;
        if (Near(point, display.BottomLeft)) return CropDragMode.SouthWest;
        if (Near(point, display.BottomRight)) return CropDragMode.SouthEast;
        return display.Contains(point) ? CropDragMode.Move : CropDragMode.None;
    }

    private static bool Near(Point left, Point right) => Math.Abs(left.X - right.X) <= HandleHitRadius && Math.Abs(left.Y - right.Y) <= HandleHitRadius;
    private static Cursor CursorFor(CropDragMode mode) => mode switch
    {
        CropDragMode.NorthWest or CropDragMode.SouthEast => Cursors.SizeNWSE,
        CropDragMode.NorthEast or CropDragMode.SouthWest => Cursors.SizeNESW,
        CropDragMode.Move => Cursors.SizeAll,
        _ => Cursors.Cross
    };

    /// <summary>
    /// The corner opposite the dragged one is the anchor and stays fixed while the dragged corner
    /// follows the pointer in pixel space.
    /// </summary>
    private static Int32Rect ResizeFromCorner(Int32Rect start, Point current, CropDragMode mode, double? ratio, int pixelWidth, int pixelHeight)
    {
        var anchor = mode switch
        {
            CropDragMode.NorthWest => new Point(start.X + start.Width, start.Y + start.Height),
            CropDragMode.NorthEast => new Point(start.X, start.Y + start.Height),
            CropDragMode.SouthWest => new Point(start.X + start.Width, start.Y),
            _ => new Point(start.X, start.Y)
        };
        var horizontal = mode is CropDragMode.NorthEast or CropDragMode.SouthEast ? 1.0 : -1.0;
        var vertical = mode is CropDragMode.SouthWest or CropDragMode.SouthEast ? 1.0 : -1.0;
        // The moving edge is kept at least one pixel past the anchor and inside the image, so the
        // selection cannot flip or collapse.
        var movingX = horizontal > 0
            ? Math.Clamp(current.X, anchor.X + 1, pixelWidth)
            : Math.Clamp(current.X, 0, anchor.X - 1);
        var movingY = vertical > 0
            ? Math.Clamp(current.Y, anchor.Y + 1, pixelHeight)
            : Math.Clamp(current.Y, 0, anchor.Y - 1);
        var width = Math.Max(1, Math.Abs(movingX - anchor.X));
        var height = Math.Max(1, Math.Abs(movingY - anchor.Y));
        // With a ratio, the short side is grown to match it, then both sides shrink by one factor
        // to fit between anchor and image edge. E.g. SE drag, anchor (100,100), image 1000×600,
        // pointer (1000,300), 16:9: 900×200 grows to 900×506.25, height limit 500 gives factor
        // 0.988, so 889×500.
        if (ratio is { } unwrappedRatio)
        {
            if (width / height > unwrappedRatio) height = width / unwrappedRatio;
            else width = height * unwrappedRatio;

            var limitWidth = horizontal > 0 ? pixelWidth - anchor.X : anchor.X;
            var limitHeight = vertical > 0 ? pixelHeight - anchor.Y : anchor.Y;
            // Capped at 1 so this step only ever shrinks the rectangle.
            var limitScale = Math.Min(1.0, Math.Min(limitWidth / width, limitHeight / height));
            width *= limitScale;
            height *= limitScale;
        }

        var cropWidth = Math.Clamp((int)Math.Round(width), 1, pixelWidth);
        var cropHeight = Math.Clamp((int)Math.Round(height), 1, pixelHeight);
        // For west or north drags the origin is placed one crop size before the anchor, keeping
        // the anchored edge where it was.
        var x = horizontal > 0 ? (int)anchor.X : (int)anchor.X - cropWidth;
        var y = vertical > 0 ? (int)anchor.Y : (int)anchor.Y - cropHeight;
        return ScreenshotCropper.ClampCrop(new Int32Rect(x, y, cropWidth, cropHeight), pixelWidth, pixelHeight);
    }

    /// <summary>
    /// Returns the largest rectangle of the ratio that fits in the current crop, centered on it;
    /// e.g. crop (0,0,1200,1200) at 4:3 gives 1200×900 at y = 600 − 450 = 150.
    /// </summary>
    internal static Int32Rect FitRatioInside(Int32Rect crop, double ratio, int pixelWidth, int pixelHeight)
    {
        // A ratio that is NaN, infinite or not positive leaves the crop unconstrained apart from
        // `ClampCrop`.
        if (double.IsNaN(ratio) || double.IsInfinity(ratio) || ratio <= 0) return ScreenshotCropper.ClampCrop(crop, pixelWidth, pixelHeight);
        var width = (double)crop.Width;
        var height = width / ratio;
        if (height > crop.Height)
        {
            height = crop.Height;
            width = height * ratio;
        }
        var cropWidth = Math.Clamp((int)Math.Round(width), 1, pixelWidth);
        var cropHeight = Math.Clamp((int)Math.Round(height), 1, pixelHeight);
        var centerX = crop.X + crop.Width / 2.0;
        var centerY = crop.Y + crop.Height / 2.0;
        var x = Math.Clamp((int)Math.Round(centerX - cropWidth / 2.0), 0, pixelWidth - cropWidth);
        var y = Math.Clamp((int)Math.Round(centerY - cropHeight / 2.0), 0, pixelHeight - cropHeight);
        return new Int32Rect(x, y, cropWidth, cropHeight);
    }

    /// <summary>
    /// Reads the ratio from the selected item's Tag; "original" uses the source's own width over
    /// height, and any other tag means no constraint.
    /// </summary>
    private double? SelectedAspectRatio => ((AspectRatioCombo.SelectedItem as ComboBoxItem)?.Tag as string) switch
    {
        "original" => (double)_source.PixelWidth / _source.PixelHeight,
        "16:9" => 16.0 / 9.0,
        "4:3" => 4.0 / 3.0,
        "1:1" => 1,
        _ => null
    };

    private bool IsFullCrop => _crop.X == 0 && _crop.Y == 0 && _crop.Width == _source.PixelWidth && _crop.Height == _source.PixelHeight;

    private static void Place(FrameworkElement element, double left, double top, double width, double height)
    {
        Canvas.SetLeft(element, left);
        Canvas.SetTop(element, top);
        element.Width = Math.Max(0, width);
        element.Height = Math.Max(0, height);
    }

    private static void PlaceHandle(FrameworkElement handle, double x, double y, double canvasWidth, double canvasHeight)
    {
        var center = ClampHandleCenter(new Point(x, y), new Size(handle.Width, handle.Height), new Size(canvasWidth, canvasHeight));
        Canvas.SetLeft(handle, center.X - handle.Width / 2);
        Canvas.SetTop(handle, center.Y - handle.Height / 2);
    }

    /// <summary>
    /// The upper bound is raised to at least the lower one because `Math.Clamp` throws when min
    /// exceeds max, which would happen on a canvas smaller than the handle.
    /// </summary>
    internal static Point ClampHandleCenter(Point point, Size handleSize, Size canvasSize)
    {
        var halfWidth = Math.Max(0, handleSize.Width / 2);
        var halfHeight = Math.Max(0, handleSize.Height / 2);
        return new Point(
            Math.Clamp(point.X, halfWidth, Math.Max(halfWidth, canvasSize.Width - halfWidth)),
            Math.Clamp(point.Y, halfHeight, Math.Max(halfHeight, canvasSize.Height - halfHeight)));
    }

    private static void PlaceLine(Line line, double x1, double y1, double x2, double y2)
    {
        line.X1 = x1; line.Y1 = y1; line.X2 = x2; line.Y2 = y2;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // All shortcuts, Escape included, are ignored during a save.
        if (_saving) return;
        var action = GetKeyAction(e.Key, Keyboard.Modifiers, AspectRatioCombo.IsKeyboardFocusWithin, AspectRatioCombo.IsDropDownOpen);
        if (action == CropEditorKeyAction.Close)
        {
            Close();
            e.Handled = true;
            return;
        }

        if (action == CropEditorKeyAction.Reset)
        {
            OnResetClick(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        if (action != CropEditorKeyAction.Move) return;
        // Steps are in source pixels, not screen units; Shift gives 10.
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
        var (dx, dy) = e.Key switch
        {
            Key.Left => (-step, 0),
            Key.Right => (step, 0),
            Key.Up => (0, -step),
            Key.Down => (0, step),
            _ => (0, 0)
        };
        // Moves without resizing, clamped so the crop stays inside the image.
        _crop = new Int32Rect(
            Math.Clamp(_crop.X + dx, 0, _source.PixelWidth - _crop.Width),
            Math.Clamp(_crop.Y + dy, 0, _source.PixelHeight - _crop.Height),
            _crop.Width, _crop.Height);
        UpdateCropVisuals();
        e.Handled = true;
    }

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        // A double-click toggles maximize instead of starting a window drag.
        if (e.ClickCount == 2)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            return;
        }
        DragMove();
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnMaximizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        var maximized = WindowState == WindowState.Maximized;
        MaximizeGlyph.Text = maximized ? "\uE923" : "\uE922";
        MaximizeButton.ToolTip = maximized ? "Restore editor" : "Maximize editor";
        // The frame is reapplied after each maximize or restore; minimizing skips it.
        if (WindowState != WindowState.Minimized) ApplyWindowFrame();
    }

    private void ApplyWindowFrame()
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Nothing to style before the handle exists or after its HwndSource is disposed.
        if (handle == IntPtr.Zero || System.Windows.Interop.HwndSource.FromHwnd(handle) is not { IsDisposed: false }) return;
        var browser = GetValue(FrameEdgeBrushProperty) as System.Windows.Media.SolidColorBrush;
        // A missing or non-solid brush counts as transparent, so the accent flag passed below is
        // false.
        var accent = browser?.Color ?? System.Windows.Media.Colors.Transparent;
        // Fully qualified because `WindowFrame` alone names the XAML element used on the next
        // line.
        var outcome = Flashback.App.Windows.WindowFrame.Apply(handle, WindowState, accent.A > 0, accent.ToString(System.Globalization.CultureInfo.InvariantCulture), accent);
        // A one-unit WPF border is drawn only when an outline is shown and the native frame is not
        // rounded.
        WindowFrame.BorderThickness = new(outcome.ShowsOutline && !outcome.Rounded ? 1 : 0);
    }

    private static void OnFrameEdgeBrushChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is ScreenshotEditorWindow window) window.ApplyWindowFrame();
    }

    private void FitNormalSizeToCurrentWorkArea()
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;
        // `WorkingArea` is in physical pixels, so it is divided by the DPI scale to get
        // device-independent units; e.g. 1920×1040 at 150% gives 1248 × 661.3 after the 32-unit
        // margin.
        var workingArea = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(this);
        var maxWidth = Math.Max(720, workingArea.Width / dpi.DpiScaleX - 32);
        var maxHeight = Math.Max(520, workingArea.Height / dpi.DpiScaleY - 32);
        // Minimums are lowered too so they never exceed the new size limits.
        MinWidth = Math.Min(MinWidth, maxWidth);
        MinHeight = Math.Min(MinHeight, maxHeight);
        Width = Math.Min(Width, maxWidth);
        Height = Math.Min(Height, maxHeight);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        if (_saving)
        {
            RequestSaveCancellationAndClose();
            return;
        }

        Close();
    }

    /// <summary>
    /// Catches every close path (title bar, Alt+F4, Escape) during a save, turns it into a
    /// cancellation, and lets `SaveAsync` close afterwards.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!CanClose(_saving, _saveCompleted))
        {
            e.Cancel = true;
            RequestSaveCancellationAndClose();
        }
    }

    private void RequestSaveCancellationAndClose()
    {
        _closeAfterSaveCancellation = true;
        EditorStatusText.Text = "Canceling the save safely…";
        CancelButton.IsEnabled = false;
        CloseButton.IsEnabled = false;
        _saveCancellation?.Cancel();
    }

    internal static bool CanClose(bool saving, bool saveCompleted)
    {
        return !saving || saveCompleted;
    }

    internal enum CropEditorKeyAction { None, Close, Reset, Move }

    /// <summary>
    /// Escape with the ratio drop-down open returns None so the drop-down can close itself; Ctrl+0
    /// (including extra modifiers) resets; arrow keys move only while the ratio combo neither has
    /// focus nor is open, leaving them for its own navigation.
    /// </summary>
    internal static CropEditorKeyAction GetKeyAction(Key key, ModifierKeys modifiers, bool aspectRatioFocused, bool aspectRatioOpen)
    {
        if (key == Key.Escape) return aspectRatioOpen ? CropEditorKeyAction.None : CropEditorKeyAction.Close;
        if ((key == Key.D0 || key == Key.NumPad0) && modifiers.HasFlag(ModifierKeys.Control)) return CropEditorKeyAction.Reset;
        return key is Key.Left or Key.Right or Key.Up or Key.Down && !(aspectRatioFocused || aspectRatioOpen) ? CropEditorKeyAction.Move : CropEditorKeyAction.None;
    }

    private enum CropDragMode { None, Move, NorthWest, NorthEast, SouthWest, SouthEast }
}
