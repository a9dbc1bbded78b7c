/*
 * Sends a byte range of a file as HTTP content, reporting progress and computing an MD5 of the
 * bytes sent. TryComputeLength declares the range length up front. Serialization opens a fresh
 * file handle and seeks to the offset, then hashes and writes each chunk. It publishes Md5Hex as
 * lowercase hex once the whole range is out.
 */
using System.Net;
using System.Security.Cryptography;

namespace Flashback.Infrastructure.Cloud;

internal sealed class ProgressStreamContent : HttpContent
{
    private string _path;
    private long _offset;
    private long _length;
    private Action<long> _bytesWritten;
    public ProgressStreamContent(string path, long offset, long length, Action<long> bytesWritten)
    {
        _path = path;
        _offset = offset;
        _length = length;
        _bytesWritten = bytesWritten;
    }

    /// <summary>
    /// Set only after a complete serialization, and null until then despite its non-null type.
    /// </summary>
    public string Md5Hex { get; private set; } = null!;

    protected override bool TryComputeLength(out long computedLength)
    {
        computedLength = _length;
        return true;
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) => SerializeToStreamAsync(stream, context, CancellationToken.None);

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
    {
        FileStream source = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read, 262144, FileOptions.SequentialScan | FileOptions.Asynchronous);
        await using FileStream _ = source;
        source.Seek(_offset, SeekOrigin.Begin);
        byte[] buffer = new byte[262144];
        using IncrementalHash digest = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        long remaining = _length;
        long written = 0L;
        while (remaining > 0L)
        {
            // Reads no more than what is left of the range, so the last chunk ends at offset plus
            // length. A zero-byte read before that means the file got shorter.
            int read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                throw new EndOfStreamException("The file changed while it was uploading.");
            }
            digest.AppendData(buffer, 0, read);
            await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            remaining -= read;
            written += read;
            _bytesWritten(written);
        }
        Md5Hex = Convert.ToHexString(digest.GetHashAndReset()).ToLowerInvariant();
    }
}
