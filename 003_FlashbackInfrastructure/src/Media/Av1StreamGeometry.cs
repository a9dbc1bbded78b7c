using System.Buffers.Binary;
using System.Text;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Reads the box structure of an MP4 file: the movie box (moov) and the child boxes inside a box
/// body. Ranges are relative to the span they were read from and cover box bodies, without the
/// size and type header.
/// </summary>
internal static class Av1StreamGeometry
{
    /// <summary>Largest movie box read into memory; a larger one is treated as unreadable.</summary>
    private const long MaximumMovieBytes = 256L * 1024 * 1024;

    /// <summary>The body of the file's top-level moov box, or null when the file has none or cannot be read.</summary>
    public static byte[]? ReadMp4Movie(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            Span<byte> header = stackalloc byte[16];
            long position = 0;
            while (position + 8 <= stream.Length)
            {
                stream.Position = position;
                stream.ReadExactly(header[..8]);
                long size = BinaryPrimitives.ReadUInt32BigEndian(header);
                int headerLength = 8;
                if (size == 1)
                {
                    stream.ReadExactly(header.Slice(8, 8));
                    size = BinaryPrimitives.ReadInt64BigEndian(header[8..]);
                    headerLength = 16;
                }
                else if (size == 0)
                {
                    // A zero size runs to the end of the file.
                    size = stream.Length - position;
                }

                if (size < headerLength || position + size > stream.Length)
                {
                    return null;
                }

                if (header.Slice(4, 4).SequenceEqual("moov"u8))
                {
                    long bodyLength = size - headerLength;
                    if (bodyLength > MaximumMovieBytes)
                    {
                        return null;
                    }

                    var movie = new byte[bodyLength];
                    stream.ReadExactly(movie);
                    return movie;
                }

                position += size;
            }

            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>The boxes directly inside <paramref name="body"/>, in order; reading stops at the first malformed box.</summary>
    public static List<(string Type, (int Start, int Length) Body)> ReadBoxes(ReadOnlySpan<byte> body)
    {
        var boxes = new List<(string Type, (int Start, int Length) Body)>();
        int position = 0;
        while (position + 8 <= body.Length)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(body[position..]);
            int headerLength = 8;
            if (size == 1)
            {
                if (position + 16 > body.Length) break;
                size = BinaryPrimitives.ReadInt64BigEndian(body[(position + 8)..]);
                headerLength = 16;
            }
            else if (size == 0)
            {
                size = body.Length - position;
            }

            if (size < headerLength || position + size > body.Length) break;
            string type = Encoding.Latin1.GetString(body.Slice(position + 4, 4));
            boxes.Add((type, (position + headerLength, (int)size - headerLength)));
            position += (int)size;
        }

        return boxes;
    }

    /// <summary>The body range of the first box of <paramref name="type"/> directly inside <paramref name="body"/>.</summary>
    public static (int Start, int Length)? FindBox(ReadOnlySpan<byte> body, string type)
    {
        foreach (var box in ReadBoxes(body))
        {
            if (box.Type == type) return box.Body;
        }

        return null;
    }
}
