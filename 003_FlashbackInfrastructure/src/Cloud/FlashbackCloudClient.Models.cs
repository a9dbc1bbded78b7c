/*
 * Reports whether a file's JSON parses through to its end. It streams the file into a buffer, and
 * ReadJsonBlock carries reader state between chunks. Unparsed tail bytes are kept for the next
 * read, and a JsonException yields false.
 */
using System.Text.Json;

namespace Flashback.Infrastructure.Cloud;

public sealed partial class FlashbackCloudClient
{
    internal static async Task<bool> JsonBodyEndedAsync(string path, CancellationToken cancellationToken)
    {
        // A buffer size of 0 turns off FileStream's own buffering, since the method manages its
        // own buffer.
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            0,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        var buffer = new byte[MaximumErrorResponseBytes];
        var length = 0;
        var jsonState = default(JsonReaderState);
        try
        {
            while (true)
            {
                // The buffer doubles only when it is full of bytes ReadJsonBlock could not consume
                // yet.
                if (length == buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
                var read = await stream.ReadAsync(buffer.AsMemory(length), cancellationToken).ConfigureAwait(false);
                length += read;
                var position = ReadJsonBlock(buffer.AsSpan(0, length), read == 0, ref jsonState);
                if (read == 0)
                {
                    return true;
                }
                // The unconsumed tail moves to the front of the buffer so the next read appends
                // after it.
                buffer.AsSpan(position, length - position).CopyTo(buffer);
                length -= position;
            }
        }
        catch (JsonException) { return false; }
    }
}
