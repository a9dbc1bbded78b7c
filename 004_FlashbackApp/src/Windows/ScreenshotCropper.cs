/*
 * Loads PNG screenshots and saves cropped versions on background threads. Load decodes the first
 * frame fully into memory and freezes it. Save validates the file, records its creation time,
 * loads and clamps the crop, and writes a PNG to a randomly named temporary file in the same
 * folder. It then either moves that file over the original, restoring the creation time, or
 * renames it to the first free "- cropped" name. The finally block removes the temporary file if
 * it still exists.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Flashback.Infrastructure.Media;

namespace Flashback.App.Windows;

internal static class ScreenshotCropper
{
    /// <summary>
    /// Caps copy names from " - cropped" up to " - cropped (1000)".
    /// </summary>
    private const int MaximumCopyAttempts = 1_000;

    public static BitmapSource Load(string sourcePath)
    {
        ValidateSourcePath(sourcePath);

        // Broad sharing lets the file be opened while other processes write or delete it.
        // BitmapCacheOption.OnLoad reads every pixel before the stream is disposed.
        using var stream = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: 64 * 1024,
            FileOptions.SequentialScan);
        var frame = BitmapDecoder.Create(
                stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad)
            .Frames[0];
        // Freezing lets the bitmap created inside Task.Run be used on another thread.
        frame.Freeze();
        return frame;
    }

    public static Task<BitmapSource> LoadAsync(string sourcePath) =>
        Task.Run(() => Load(sourcePath));

    /// <summary>
    /// The token is also given to Task.Run, so a cancellation before the work starts yields a
    /// cancelled task.
    /// </summary>
    public static Task<ScreenshotCropResult> SaveAsync(
        string sourcePath,
        Int32Rect crop,
        bool replaceOriginal,
        CancellationToken cancellationToken = default) =>
        Task.Run(
            () => Save(sourcePath, crop, replaceOriginal, cancellationToken),
            cancellationToken);

    /// <summary>
    /// pathExists decides which names are taken. "shot.png" tries "shot - cropped.png", then "shot
    /// - cropped (2).png", and so on, each passed through ExportDestination.FitFileName. After 1000
    /// taken names it throws IOException.
    /// </summary>
    internal static string GetCopyPath(string sourcePath, Func<string, bool> pathExists)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentNullException.ThrowIfNull(pathExists);

        var directory = Path.GetDirectoryName(sourcePath)
            ?? throw new ArgumentException("The screenshot folder could not be resolved.", nameof(sourcePath));
        var sourceName = Path.GetFileNameWithoutExtension(sourcePath);
        var extension = Path.GetExtension(sourcePath);

        for (var attempt = 1; attempt <= MaximumCopyAttempts; attempt++)
        {
            var suffix = attempt == 1 ? " - cropped" : $" - cropped ({attempt})";
            var candidate = Path.Combine(
                directory,
                ExportDestination.FitFileName(sourceName, suffix + extension));
            if (!pathExists(candidate))
            {
                return candidate;
            }
        }

        throw new IOException("Flashback could not find an available name for the cropped copy.");
    }

    /// <summary>
    /// The origin is clamped into the image. The right and bottom edges are computed as long to
    /// avoid overflow, then kept between one pixel past the origin and the image edge, so the
    /// result is always at least 1 by 1. Example: (-10,5,50,1000) on a 100 by 80 image gives
    /// (0,5,40,75).
    /// </summary>
    internal static Int32Rect ClampCrop(Int32Rect crop, int pixelWidth, int pixelHeight)
    {
        if (pixelWidth <= 0 || pixelHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pixelWidth), "The screenshot dimensions must be positive.");
        }

        var x = Math.Clamp(crop.X, 0, pixelWidth - 1);
        var y = Math.Clamp(crop.Y, 0, pixelHeight - 1);
        var right = Math.Clamp((long)crop.X + crop.Width, x + 1, pixelWidth);
        var bottom = Math.Clamp((long)crop.Y + crop.Height, y + 1, pixelHeight);
        return checked(new Int32Rect(x, y, (int)(right - x), (int)(bottom - y)));
    }

    private static ScreenshotCropResult Save(
        string sourcePath,
        Int32Rect crop,
        bool replaceOriginal,
        CancellationToken cancellationToken)
    {
        ValidateSourcePath(sourcePath);
        cancellationToken.ThrowIfCancellationRequested();
        // Captured before the file is replaced, because the original is overwritten later.
        var capturedAtUtc = File.GetCreationTimeUtc(sourcePath);
        var source = Load(sourcePath);
        var normalizedCrop = ClampCrop(crop, source.PixelWidth, source.PixelHeight);
        var cropped = new CroppedBitmap(source, normalizedCrop);
        cropped.Freeze();

        var directory = Path.GetDirectoryName(sourcePath)!;
        // Using the same folder keeps the rename on one volume. CreateNew fails rather than
        // overwrite an existing file.
        var temporaryPath = Path.Combine(
            directory,
            $".flashback-crop-{Guid.NewGuid():N}.tmp");

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (var stream = new FileStream(
                       temporaryPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       bufferSize: 64 * 1024,
                       FileOptions.WriteThrough))
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(cropped));
                encoder.Save(stream);
                // Flushed to disk before any rename, so the destination never receives a partly
                // written file.
                stream.Flush(flushToDisk: true);
            }

            cancellationToken.ThrowIfCancellationRequested();
            string resultPath;
            if (replaceOriginal)
            {
                // The creation time is set before and after the move, so the replaced screenshot
                // keeps its capture time.
                File.SetCreationTimeUtc(temporaryPath, capturedAtUtc);
                File.Move(temporaryPath, sourcePath, overwrite: true);
                File.SetCreationTimeUtc(sourcePath, capturedAtUtc);
                resultPath = sourcePath;
            }
            else
            {
                // If another file took the chosen name between the check and the move, the
                // IOException with that file present leads to the next name. Any other IOException
                // propagates.
                while (true)
                {
                    resultPath = GetCopyPath(sourcePath, File.Exists);
                    try
                    {
                        // Rename never replaces an existing file, giving the copy
                        // an atomic creation step without a separate existence race.
                        File.Move(temporaryPath, resultPath);
                        break;
                    }
                    catch (IOException) when (File.Exists(resultPath))
                    {
                    }
                }
            }

            return new ScreenshotCropResult(
                resultPath,
                replaceOriginal,
                normalizedCrop.Width,
                normalizedCrop.Height);
        }
        finally
        {
            try
            {
                // After a successful move the temporary path no longer exists, and deleting a
                // missing file does not throw.
                File.Delete(temporaryPath);
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                // A completed destination rename owns the file; leaving or
                // deleting the obsolete random temporary path is cleanup only.
            }
        }
    }

    /// <summary>
    /// Accepts only a ".png" extension, in any letter case, for a file that exists at the time of
    /// the call.
    /// </summary>
    private static void ValidateSourcePath(string sourcePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        if (!Path.GetExtension(sourcePath).Equals(".png", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException("Flashback can crop PNG screenshots from the Library.");
        }
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException(
                "The screenshot was moved or deleted. Refresh the Library and try again.",
                sourcePath);
        }
    }
}
