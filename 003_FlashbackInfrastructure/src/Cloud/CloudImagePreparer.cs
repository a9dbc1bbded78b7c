/*
 * Makes a metadata-free upload copy of a PNG or JPEG screenshot by walking its chunk or segment
 * structure and rewriting only an allow-list of structural and color parts, with pixel and
 * entropy-coded data passed through unchanged. PrepareAsync runs WriteFilteredCopy on the thread
 * pool, then checks the copy's size against the policy and plan, hashes it, and returns its path,
 * digests and dimensions. WriteFilteredCopy sniffs the header, picks StripPng or StripJpeg, and
 * applies EnsureWithinPolicy to the width and height the parser reports. Both parsers read through
 * ByteSource, which buffers the input and does the CRC checks and marker scanning. Any failure
 * deletes the partly written cache file before rethrowing.
 */
using System.Buffers.Binary;

namespace Flashback.Infrastructure.Cloud;

/// <summary>
/// Removes metadata from PNG/JPEG screenshots before they leave the user's PC. Only a fixed
/// allow-list of codec and color chunks/segments is copied into the upload copy; EXIF/XMP/text,
/// vendor chunks, and HDR/gain-map sidecars are dropped. This never decodes pixels.
/// </summary>
internal sealed class CloudImagePreparer(ApplicationPaths paths)
{
    public const string PngMimeType = "image/png";
    public const string JpegMimeType = "image/jpeg";

    /// <summary>PNG palette/color chunks Flashback keeps byte-identical (CRC included).</summary>
    internal static readonly IReadOnlySet<string> PngKeptChunks = new HashSet<string>(StringComparer.Ordinal)
    {
        "PLTE", "tRNS", "gAMA", "cHRM", "sRGB", "iCCP", "sBIT", "pHYs", "cICP", "mDCv", "cLLi",
    };

    /// <summary>
    /// Compared against the first eight bytes by DetectMimeType and StripPng, and written unchanged
    /// as the start of every PNG output.
    /// </summary>
    private static ReadOnlySpan<byte> PngSignature => [137, 80, 78, 71, 13, 10, 26, 10];
    /// <summary>
    /// Written as the closing twelve bytes of every PNG output; its last four bytes are also the
    /// only CRC accepted on the input's end chunk.
    /// </summary>
    private static ReadOnlySpan<byte> PngEnd =>
        [0, 0, 0, 0, 73, 69, 78, 68, 174, 66, 96, 130];
    /// <summary>
    /// APP2 segments are kept only when their payload starts with this tag, and APP14 segments only
    /// when they start with AdobeTag.
    /// </summary>
    private static ReadOnlySpan<byte> IccProfileTag => "ICC_PROFILE\0"u8;
    private static ReadOnlySpan<byte> AdobeTag => "Adobe"u8;

    /// <summary>
    /// Built once from BuildCrcTable and shared by every CRC call; the table does not change after
    /// that.
    /// </summary>
    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>
    /// Bound on the PNG/JPEG framing data forwarded *before* the image data, in bytes and in
    /// kept chunks/segments.
    /// </summary>
    internal const int MaximumBytesBeforeImageData = 256 * 1024;
    /// <summary>
    /// Checked together with MaximumBytesBeforeImageData; going past either limit rejects the image
    /// as unsupported rather than damaged.
    /// </summary>
    internal const int MaximumSegmentsBeforeImageData = 32;

    private const string NotPngOrJpegMessage = "Flashback Cloud accepts PNG and JPEG screenshots only.";
    private const string DamagedMessage = "This screenshot file is damaged or incomplete, so Flashback can't upload it.";
    private const string UnsupportedMessage = "This screenshot uses an image layout Flashback Cloud doesn't accept. Save it as a standard PNG or JPEG and try again.";

    /// <summary>
    /// Strips metadata and verifies the caller's dimension/format policy before any bytes are
    /// uploaded. The returned file lives in the Flashback cloud cache directory.
    /// </summary>
    public async Task<PreparedCloudImage> PrepareAsync(
        string sourcePath,
        CloudPlan plan,
        CloudImagePolicy policy,
        IProgress<CloudUploadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The absolute path is what the returned PreparedCloudImage reports as its source.
        var source = Path.GetFullPath(sourcePath);
        if (!File.Exists(source))
        {
            throw new FileNotFoundException("The screenshot could not be found.", source);
        }

        progress?.Report(new CloudUploadProgress(
            CloudUploadStage.Preparing, 0.05, "Removing hidden file details"));

        // The parsers use blocking stream I/O, so this moves them off the caller's thread; the
        // same token cancels both the queued work and the parser at each buffer refill.
        var (filteredPath, facts) = await Task.Run(
                () => WriteFilteredCopy(source, policy, cancellationToken), cancellationToken)
            .ConfigureAwait(false);

        try
        {
            // The size is checked again after filtering because the copy is never larger than the
            // source but may now fit, and the plan limit applies only to what is uploaded.
            var size = new FileInfo(filteredPath).Length;
            if (size <= 0 || size > policy.MaxBytes)
            {
                throw new InvalidOperationException(
                    $"Flashback Cloud accepts screenshots up to {CloudClip.FormatBytes(policy.MaxBytes)}, and this one is {CloudClip.FormatBytes(size)}.");
            }

            if (size > plan.MaxFileBytes)
            {
                throw new InvalidOperationException(
                    "This screenshot doesn't fit in the storage left on your Cloud plan. Delete something you shared or choose a larger plan.");
            }

            progress?.Report(new CloudUploadProgress(
                CloudUploadStage.Preparing, 0.7, "Verifying the upload copy"));
            // Hashes are taken from the filtered copy, so the digests describe exactly the bytes
            // that will be uploaded.
            var digests = await CloudMediaPreparer.HashFileAsync(
                filteredPath, 0, false, cancellationToken).ConfigureAwait(false);

            progress?.Report(new CloudUploadProgress(CloudUploadStage.Preparing, 1, "Upload copy ready"));
            return new PreparedCloudImage(
                source, filteredPath, facts.MimeType, size,
                digests.Sha256, digests.Md5Base64, facts.Width, facts.Height);
        }
        catch
        {
            // Covers the size checks, the hashing and cancellation, so no rejected copy is left
            // behind in the cache directory.
            TryDelete(filteredPath);
            throw;
        }
    }

    private (string Path, CloudImageFacts Facts) WriteFilteredCopy(
        string source, CloudImagePolicy policy, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(paths.CloudCacheDirectory);
        // Old cache files are cleared before a new one is added, so each preparation also prunes
        // the cache.
        new CloudMediaPreparer(paths, null).CleanupOldCacheFiles();
        // A buffer size of 0 turns off FileStream's own buffering, since ByteSource already reads
        // in 64 KiB blocks.
        using var input = new FileStream(
            source, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 0, FileOptions.SequentialScan);
        // An empty file is reported as damaged, not as the wrong format.
        if (input.Length <= 0)
        {
            throw new InvalidOperationException(DamagedMessage);
        }

        if (input.Length > policy.MaxBytes)
        {
            throw new InvalidOperationException(
                $"Flashback Cloud accepts screenshots up to {CloudClip.FormatBytes(policy.MaxBytes)}, and this one is {CloudClip.FormatBytes(input.Length)}.");
        }

        Span<byte> header = stackalloc byte[8];
        // With throwOnEndOfStream false, a file shorter than eight bytes gives a short span, and
        // DetectMimeType then decides, usually returning null.
        var headerLength = input.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        var mimeType = DetectMimeType(header[..headerLength])
            ?? throw new InvalidOperationException(NotPngOrJpegMessage);
        // Rewinds because the strippers read and check the signature again from offset 0.
        input.Position = 0;
        var path = CloudMediaPreparer.NewCachePath(
            paths, "screenshot", mimeType == PngMimeType ? ".png" : ".jpg");
        try
        {
            CloudImageFacts facts;
            using (var output = new FileStream(
                       path, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize: 64 * 1024))
            {
                facts = mimeType == PngMimeType
                    ? StripPng(input, output, cancellationToken)
                    : StripJpeg(input, output, cancellationToken);
                // Flushed to disk before the stream closes, so the later size check and hashing
                // see the finished file.
                output.Flush(flushToDisk: true);
            }

            // The dimensions are known only after a full parse, so a copy that breaks the policy
            // has already been written; the catch below deletes it.
            EnsureWithinPolicy(facts, policy);
            return (path, facts);
        }
        catch
        {
            TryDelete(path);
            throw;
        }
    }

    internal static string? DetectMimeType(ReadOnlySpan<byte> header)
    {
        if (header.StartsWith(PngSignature))
        {
            return PngMimeType;
        }

        // Only the start-of-image marker and the 0xFF of the next marker are checked here;
        // StripJpeg validates the rest.
        if (header.Length >= 3 && header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF)
        {
            return JpegMimeType;
        }

        return null;
    }

    internal static void EnsureWithinPolicy(CloudImageFacts facts, CloudImagePolicy policy)
    {
        // A null MimeTypes list makes the comparison false, so a policy with no list rejects every
        // image.
        if (policy.MimeTypes?.Contains(facts.MimeType, StringComparer.Ordinal) != true)
        {
            throw new InvalidOperationException("Flashback Cloud doesn't accept this kind of image yet.");
        }

        if (facts.Width < policy.MinWidth || facts.Height < policy.MinHeight)
        {
            throw new InvalidOperationException(
                $"This screenshot is too small to share. Flashback Cloud needs at least {policy.MinWidth}×{policy.MinHeight} pixels.");
        }

        if (facts.Width > policy.MaxWidth
            || facts.Height > policy.MaxHeight
            || (long)facts.Width * facts.Height > policy.MaxPixels)
        {
            throw new InvalidOperationException(
                $"This screenshot is {facts.Width}×{facts.Height}. Flashback Cloud accepts screenshots up to {policy.MaxWidth}×{policy.MaxHeight}.");
        }
    }

    internal static CloudImageFacts StripMetadata(
        Stream input, Stream output, CancellationToken cancellationToken = default)
    {
        var source = new ByteSource(input, cancellationToken);
        // Peek does not advance the cursor, so the chosen stripper reads the same signature bytes
        // again and checks them itself.
        return DetectMimeType(source.Peek(8)) switch
        {
            PngMimeType => StripPng(source, output),
            JpegMimeType => StripJpeg(source, output),
            _ => throw new InvalidOperationException(NotPngOrJpegMessage),
        };
    }

    /// <summary>
    /// Wraps the stream in a fresh ByteSource, which expects the stream to be at the start of the
    /// file.
    /// </summary>
    internal static CloudImageFacts StripPng(
        Stream input, Stream output, CancellationToken cancellationToken = default) =>
        StripPng(new ByteSource(input, cancellationToken), output);

    internal static CloudImageFacts StripJpeg(
        Stream input, Stream output, CancellationToken cancellationToken = default) =>
        StripJpeg(new ByteSource(input, cancellationToken), output);

    private static CloudImageFacts StripPng(ByteSource source, Stream output)
    {
        Span<byte> signature = stackalloc byte[8];
        source.ReadExactly(signature);
        if (!signature.SequenceEqual(PngSignature))
        {
            throw new InvalidOperationException(NotPngOrJpegMessage);
        }

        output.Write(PngSignature);

        // Holds the 4-byte big-endian length followed by the 4-byte chunk type, and is reused for
        // every chunk.
        Span<byte> length = stackalloc byte[8];
        Span<byte> checksum = stackalloc byte[4];
        var header = new byte[13];
        if (!source.TryReadExactly(length))
        {
            throw new InvalidOperationException(DamagedMessage);
        }

        // The first chunk must be IHDR with exactly 13 data bytes; any other first chunk means the
        // file is damaged.
        if (BinaryPrimitives.ReadUInt32BigEndian(length) != header.Length
            || !length[4..].SequenceEqual("IHDR"u8))
        {
            throw new InvalidOperationException(DamagedMessage);
        }

        source.ReadExactly(header);
        source.ReadExactly(checksum);
        // The PNG CRC covers the type and the data but not the length: it starts at all ones, runs
        // over "IHDR" and the 13 header bytes, and is complemented at the end.
        if (~Crc(Crc(0xFFFFFFFF, length[4..]), header)
            != BinaryPrimitives.ReadUInt32BigEndian(checksum))
        {
            throw new InvalidOperationException(DamagedMessage);
        }

        var width = BinaryPrimitives.ReadUInt32BigEndian(header);
        var height = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4));
        var colorType = header[9];
        var bitDepth = header[8];
        // Rejecting values above int.MaxValue makes the later int casts safe; header[10] and
        // header[11] are the compression and filter methods, which must be 0, and header[12] is
        // the interlace method, which may be 0 or 1.
        if (width is 0 or > int.MaxValue
            || height is 0 or > int.MaxValue
            || !IsValidPngDepth(colorType, bitDepth)
            || header[10] != 0
            || header[11] != 0
            || header[12] > 1)
        {
            throw new InvalidOperationException(UnsupportedMessage);
        }

        output.Write(length);
        output.Write(header);
        output.Write(checksum);

        const long maximumBytesBeforeImageData = MaximumBytesBeforeImageData;
        const int maximumSegmentsBeforeImageData = MaximumSegmentsBeforeImageData;
        // Starts at 33: the 8-byte signature plus the 25-byte IHDR chunk (4 length, 4 type, 13
        // data, 4 CRC) already written.
        var bytesBeforeImageData = 33L;
        var keptSegments = 0;
        var seenPalette = false;
        // 0 = before IDAT, 1 = reading IDAT, 2 = after IDAT.
        var imageDataState = 0;
        while (true)
        {
            // The stream must end with IEND, so running out of data while looking for the next
            // chunk means the file is damaged.
            if (!source.TryReadExactly(length))
            {
                throw new InvalidOperationException(DamagedMessage);
            }

            var chunkLength = BinaryPrimitives.ReadUInt32BigEndian(length);
            var type = length[4..];
            // Lengths above int.MaxValue are rejected by the PNG rules, and each type byte must be
            // an ASCII letter.
            if (chunkLength > int.MaxValue || !IsPngChunkType(type))
            {
                throw new InvalidOperationException(DamagedMessage);
            }

            var chunkName = System.Text.Encoding.ASCII.GetString(type);
            if (chunkName == "IDAT")
            {
                if (imageDataState == 2)
                {
                    throw new InvalidOperationException(DamagedMessage);
                }

                // Indexed images (color type 3) need PLTE before their first IDAT.
                if (imageDataState == 0 && colorType == 3 && !seenPalette)
                {
                    throw new InvalidOperationException(DamagedMessage);
                }

                // IDAT chunks are always copied with their CRC checked, however large they are;
                // they do not count toward the pre-image-data limits.
                imageDataState = 1;
                CopyPngChunk(source, output, length, chunkLength, checksum);
                continue;
            }

            // The first chunk that is not IDAT ends the image data; a later IDAT then hits the
            // state-2 check and is rejected.
            if (imageDataState == 1)
            {
                imageDataState = 2;
            }

            if (chunkName == "IEND")
            {
                // IEND must come after image data and be empty; its CRC is then compared with the
                // fixed end bytes instead of being computed.
                if (imageDataState == 0 || chunkLength != 0)
                {
                    throw new InvalidOperationException(DamagedMessage);
                }

                source.ReadExactly(checksum);
                if (!checksum.SequenceEqual(PngEnd[8..]))
                {
                    throw new InvalidOperationException(DamagedMessage);
                }

                output.Write(PngEnd);
                return new CloudImageFacts(PngMimeType, (int)width, (int)height);
            }

            if (chunkName == "PLTE")
            {
                // PLTE may appear once, before IDAT, never for grayscale types 0 and 4, and must
                // hold 1 to 256 three-byte entries; 768 bytes is 256 entries.
                if (imageDataState != 0 || seenPalette || colorType is 0 or 4
                    || chunkLength == 0
                    || chunkLength > 768
                    || chunkLength % 3 != 0)
                {
                    throw new InvalidOperationException(DamagedMessage);
                }

                seenPalette = true;
            }
            else if (IsCriticalPngChunk(type))
            {
                throw new InvalidOperationException(UnsupportedMessage);
            }

            if (imageDataState == 0 && PngKeptChunks.Contains(chunkName))
            {
                // Each kept chunk adds 12 framing bytes to its data length; for example, a
                // 3000-byte iCCP adds 3012.
                bytesBeforeImageData += 12 + chunkLength;
                if (++keptSegments > maximumSegmentsBeforeImageData
                    || bytesBeforeImageData > maximumBytesBeforeImageData)
                {
                    throw new InvalidOperationException(UnsupportedMessage);
                }

                CopyPngChunk(source, output, length, chunkLength, checksum);
            }
            else
            {
                // Anything not copied, including allow-listed chunks found after IDAT, is skipped
                // along with its 4-byte CRC.
                source.Skip(chunkLength + 4);
            }
        }
    }

    /// <summary>
    /// Writes the length and type first, streams the data while folding it into the CRC, then
    /// checks and writes the CRC; a bad CRC is found only after the data is already in the output,
    /// and the caller then deletes the file.
    /// </summary>
    private static void CopyPngChunk(
        ByteSource source,
        Stream output,
        ReadOnlySpan<byte> lengthAndType,
        uint length,
        Span<byte> checksum)
    {
        output.Write(lengthAndType);
        var chunkCrc = source.CopyTo(
            output, length, Crc(0xFFFFFFFF, lengthAndType[4..]));
        source.ReadExactly(checksum);
        if (~chunkCrc != BinaryPrimitives.ReadUInt32BigEndian(checksum))
        {
            throw new InvalidOperationException(DamagedMessage);
        }

        output.Write(checksum);
    }

    /// <summary>
    /// Allowed bit depths per PNG color type: 0 grayscale, 2 truecolor, 3 indexed, 4 grayscale with
    /// alpha, 6 truecolor with alpha; any other color type is refused.
    /// </summary>
    private static bool IsValidPngDepth(byte colorType, byte bitDepth) => colorType switch
    {
        0 => bitDepth is 1 or 2 or 4 or 8 or 16,
        2 => bitDepth is 8 or 16,
        3 => bitDepth is 1 or 2 or 4 or 8,
        4 => bitDepth is 8 or 16,
        6 => bitDepth is 8 or 16,
        _ => false
    };

    private static bool IsPngChunkType(ReadOnlySpan<byte> type)
    {
        foreach (var value in type)
        {
            if (!(value is >= (byte)'A' and <= (byte)'Z'
                or >= (byte)'a' and <= (byte)'z'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// By the PNG naming rules, an uppercase first letter marks a critical chunk, which a decoder
    /// may not ignore.
    /// </summary>
    private static bool IsCriticalPngChunk(ReadOnlySpan<byte> type) => type[0] is >= (byte)'A' and <= (byte)'Z';

    private static CloudImageFacts StripJpeg(ByteSource source, Stream output)
    {
        if (source.ReadByte() != 0xFF || source.ReadByte() != 0xD8)
        {
            throw new InvalidOperationException(NotPngOrJpegMessage);
        }

        output.Write([0xFF, 0xD8]);
        var width = 0;
        var height = 0;
        var seenFrame = false;
        var hasScan = false;
        // Starts at 2 for the SOI marker; Keep adds 4 (marker and length) plus the payload for
        // each segment kept before the first scan.
        var bytesBeforeScan = 2L;
        var keptBeforeScan = 0;
        // Limits only apply before the first scan; tables between progressive scans are written
        // but not counted.
        void Keep(int segmentMarker, byte[] payload)
        {
            if (!hasScan)
            {
                bytesBeforeScan += 4 + payload.Length;
                if (++keptBeforeScan > MaximumSegmentsBeforeImageData
                    || bytesBeforeScan > MaximumBytesBeforeImageData)
                {
                    throw new InvalidOperationException(UnsupportedMessage);
                }
            }

            WriteJpegSegment(output, segmentMarker, payload);
        }

        int? pendingMarker = null;
        while (true)
        {
            // After a scan, CopyEntropyCodedData has already consumed the marker that follows it,
            // so that marker is handled before a new one is read.
            var marker = pendingMarker ?? ReadJpegMarker(source);
            pendingMarker = null;
            switch (marker)
            {
                // EOI ends the output; reaching EOI with no scan means the image is damaged.
                case 0xD9:
                    if (!hasScan)
                    {
                        throw new InvalidOperationException(DamagedMessage);
                    }

                    output.Write([0xFF, 0xD9]);
                    return new CloudImageFacts(JpegMimeType, width, height);
                case 0xDA:
                    if (!seenFrame)
                    {
                        throw new InvalidOperationException(DamagedMessage);
                    }

                    var scan = ReadJpegSegment(source);
                    // The SOS payload is the component count Ns (1 to 4), 2 bytes per component,
                    // then 3 spectral and approximation bytes, so its length must be 4 + 2·Ns; for
                    // Ns = 3 that is 10.
                    if (scan.Length < 1
                        || scan[0] is < 1 or > 4 || scan.Length != 4 + 2 * scan[0])
                    {
                        throw new InvalidOperationException(DamagedMessage);
                    }

                    // SOS is written directly, not through Keep, so it does not count toward the
                    // pre-scan limits.
                    WriteJpegSegment(output, marker, scan);
                    hasScan = true;
                    pendingMarker = source.CopyEntropyCodedData(output);
                    continue;
                // Only baseline, extended and progressive Huffman frames are accepted, and only
                // one per file, before any scan.
                case 0xC0 or 0xC1 or 0xC2:
                    if (seenFrame || hasScan)
                    {
                        throw new InvalidOperationException(UnsupportedMessage);
                    }

                    var frame = ReadJpegSegment(source);
                    // The frame payload is precision, height, width, component count Nf, then 3
                    // bytes per component, so its length must be 6 + 3·Nf; for Nf = 3 that is 15.
                    if (frame.Length < 6 || frame.Length != 6 + 3 * frame[5])
                    {
                        throw new InvalidOperationException(DamagedMessage);
                    }

                    height = BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(1));
                    width = BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(3));
                    // Only 8-bit precision with 1 or 3 components is accepted; a zero height is
                    // refused as unsupported, while a zero width counts as damaged below.
                    if (frame[0] != 8 || height == 0
                        || frame[5] is not (1 or 3))
                    {
                        throw new InvalidOperationException(UnsupportedMessage);
                    }

                    if (width == 0)
                    {
                        throw new InvalidOperationException(DamagedMessage);
                    }

                    Keep(marker, frame);
                    seenFrame = true;
                    continue;
                // Restart markers outside a scan, or a second SOI, are treated as damaged.
                case >= 0xD0 and <= 0xD8:
                    throw new InvalidOperationException(DamagedMessage);
                // Huffman tables, quantization tables and the restart interval are kept unchanged.
                case 0xC4 or 0xDB or 0xDD:
                    Keep(marker, ReadJpegSegment(source));
                    continue;
                case 0xE2 or 0xEE:
                    var profile = ReadJpegSegment(source);
                    // APP2 segments are kept only when they carry an ICC profile and APP14 only
                    // when it is the Adobe color segment, and only before the first scan; all
                    // others are read and dropped.
                    if (hasScan
                        || (marker == 0xE2
                            ? !profile.AsSpan().StartsWith(IccProfileTag)
                            : !profile.AsSpan().StartsWith(AdobeTag)))
                    {
                        continue;
                    }

                    Keep(marker, profile);
                    continue;
                // Every other APPn segment and every comment segment is dropped without being
                // copied.
                case >= 0xE0 and <= 0xEF or 0xFE:
                    SkipJpegSegment(source);
                    continue;
                // Any other marker, such as arithmetic-coded or lossless frame types, rejects the
                // image.
                default:
                    throw new InvalidOperationException(UnsupportedMessage);
            }
        }
    }

    private static int ReadJpegMarker(ByteSource source)
    {
        if (source.ReadByte() != 0xFF)
        {
            throw new InvalidOperationException(DamagedMessage);
        }

        // Repeated 0xFF fill bytes before a marker code are allowed and skipped.
        int value;
        do
        {
            value = source.ReadByte();
        }
        while (value == 0xFF);

        // A value of -1 means end of stream, and 0 is a stuffed byte rather than a marker, so both
        // are damage.
        if (value <= 0)
        {
            throw new InvalidOperationException(DamagedMessage);
        }

        return value;
    }

    private static byte[] ReadJpegSegment(ByteSource source)
    {
        // The stored length counts its own two bytes, so the payload is two bytes shorter, at most
        // 65533 bytes.
        var value = new byte[ReadJpegSegmentLength(source) - 2];
        source.ReadExactly(value);
        return value;
    }

    private static void SkipJpegSegment(ByteSource source) => source.Skip(ReadJpegSegmentLength(source) - 2);

    private static int ReadJpegSegmentLength(ByteSource source)
    {
        Span<byte> length = stackalloc byte[2];
        source.ReadExactly(length);
        var value = BinaryPrimitives.ReadUInt16BigEndian(length);
        if (value < 2)
        {
            throw new InvalidOperationException(DamagedMessage);
        }

        return value;
    }

    private static void WriteJpegSegment(Stream output, int marker, ReadOnlySpan<byte> payload)
    {
        Span<byte> header = stackalloc byte[4];
        header[0] = 0xFF;
        header[1] = (byte)marker;
        // Payloads come from ReadJpegSegment, so payload.Length + 2 fits back into the 16-bit
        // length field.
        BinaryPrimitives.WriteUInt16BigEndian(header[2..], (ushort)(payload.Length + 2));
        output.Write(header);
        output.Write(payload);
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint index = 0; index < table.Length; index++)
        {
            var value = index;
            for (var bit = 0; bit < 8; bit++)
            {
                // Builds the reflected CRC-32 table that PNG uses, one entry per byte value.
                value = (value & 1) != 0 ? 0xEDB88320 ^ (value >> 1) : value >> 1;
            }

            table[index] = value;
        }

        return table;
    }

    /// <summary>
    /// Returns the running, uncomplemented state so a CRC can be carried across several calls;
    /// callers start with 0xFFFFFFFF and complement the final value.
    /// </summary>
    private static uint Crc(uint crc, ReadOnlySpan<byte> bytes)
    {
        foreach (var value in bytes)
        {
            crc = CrcTable[(int)((crc ^ value) & 0xFF)] ^ (crc >> 8);
        }

        return crc;
    }

    /// <summary>
    /// Only I/O and access errors are swallowed, so cleanup never hides the exception the caller is
    /// rethrowing.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Buffered forward-only view over a stream. The copy loops work on the buffer directly so
    /// PNG pixel data and JPEG entropy-coded data move without per-byte virtual calls.
    /// </summary>
    private sealed class ByteSource(Stream stream, CancellationToken cancellationToken)
    {
        private readonly byte[] _buffer = new byte[64 * 1024];
        /// <summary>
        /// Unread bytes are always the range from _offset up to _count in _buffer.
        /// </summary>
        private int _offset;
        private int _count;

        /// <summary>
        /// Moves any unread bytes to the front, then reads until length bytes are buffered or the
        /// stream ends; it may return fewer than length bytes, and length must not be larger than
        /// the 64 KiB buffer.
        /// </summary>
        public ReadOnlySpan<byte> Peek(int length)
        {
            if (_count - _offset < length)
            {
                Buffer.BlockCopy(_buffer, _offset, _buffer, 0, _count - _offset);
                _count -= _offset;
                _offset = 0;
                while (_count < length)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var count = stream.Read(_buffer, _count, _buffer.Length - _count);
                    if (count == 0)
                    {
                        break;
                    }

                    _count += count;
                }
            }

            return _buffer.AsSpan(_offset, Math.Min(length, _count - _offset));
        }

        public int ReadByte()
        {
            // Returns -1 at end of stream instead of throwing, which the marker readers treat as
            // damage.
            if (_offset >= _count && !Fill())
            {
                return -1;
            }

            return _buffer[_offset++];
        }

        public void ReadExactly(Span<byte> destination)
        {
            if (!TryReadExactly(destination))
            {
                throw new InvalidOperationException(DamagedMessage);
            }
        }

        /// <returns>false at end of stream before <paramref name="destination"/> is full.</returns>
        public bool TryReadExactly(Span<byte> destination)
        {
            while (destination.Length > 0)
            {
                if (_offset == _count && !Fill())
                {
                    return false;
                }

                var count = Math.Min(destination.Length, _count - _offset);
                _buffer.AsSpan(_offset, count).CopyTo(destination);
                _offset += count;
                destination = destination[count..];
            }

            return true;
        }

        /// <summary>
        /// Advances the cursor without copying. The skipped bytes are not validated.
        /// </summary>
        public void Skip(long length)
        {
            // Throws as soon as the stream ends before length bytes have been skipped.
            while (length > 0)
            {
                if (_offset == _count && !Fill())
                {
                    throw new InvalidOperationException(DamagedMessage);
                }

                // The cast is safe because the Math.Min result never exceeds the buffered count.
                var count = (int)Math.Min(length, _count - _offset);
                _offset += count;
                length -= count;
            }
        }

        /// <returns>The CRC state after folding in the copied bytes.</returns>
        public uint CopyTo(Stream output, long length, uint crc)
        {
            while (length > 0)
            {
                if (_offset == _count && !Fill())
                {
                    throw new InvalidOperationException(DamagedMessage);
                }

                var count = (int)Math.Min(length, _count - _offset);
                var chunk = _buffer.AsSpan(_offset, count);
                crc = Crc(crc, chunk);
                output.Write(chunk);
                _offset += count;
                length -= count;
            }

            return crc;
        }

        /// <returns>The first real marker after the entropy-coded data.</returns>
        public int CopyEntropyCodedData(Stream output)
        {
            while (true)
            {
                if (_offset == _count && !Fill())
                {
                    throw new InvalidOperationException(DamagedMessage);
                }

                var buffered = _buffer.AsSpan(_offset, _count - _offset);
                // Bytes before the first 0xFF are written in one block; only the bytes at and
                // after a 0xFF are read one at a time.
                var index = buffered.IndexOf((byte)0xFF);
                if (index < 0)
                {
                    output.Write(buffered);
                    _offset = _count;
                    continue;
                }

                output.Write(buffered[..index]);
                _offset += index + 1;
                int value;
                do
                {
                    value = ReadByte();
                }
                while (value == 0xFF);

                if (value < 0)
                {
                    throw new InvalidOperationException(DamagedMessage);
                }

                // A stuffed 0x00 or a restart marker RST0–RST7 is part of the scan, so it is
                // written back as a pair and copying goes on; any other code ends the scan.
                if (value == 0 || value is >= 0xD0 and <= 0xD7)
                {
                    output.Write([0xFF, (byte)value]);
                    continue;
                }

                return value;
            }
        }

        /// <summary>
        /// Replaces the whole buffer, so it is called only when every buffered byte has been used;
        /// this is also the only place, besides Peek, where cancellation is checked, once per
        /// block.
        /// </summary>
        private bool Fill()
        {
            cancellationToken.ThrowIfCancellationRequested();
            _offset = 0;
            _count = stream.Read(_buffer, 0, _buffer.Length);
            return _count > 0;
        }
    }
}
