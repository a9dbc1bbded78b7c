/*
 * Sends a request body at a paced rate. Serializing first waits on the limiter for a request start
 * slot. It then copies the inner content through a write-only stream that splits each write into
 * slices of at most 16 KiB and waits for a byte slot before each slice. The reported length is the
 * value passed in, not measured from the inner content, so the caller must pass the inner body's
 * true size. Disposing the wrapper also disposes the inner content.
 */
using System.Net;

namespace Flashback.Infrastructure.Cloud;

/// <summary>
/// Sends another request body through an <see cref="UploadRateLimiter"/>: it waits for its turn to
/// start, then writes the inner body in small slices, each paced by the limiter.
/// </summary>
internal sealed class ThrottledContent(HttpContent inner, long length, UploadRateLimiter limiter) : HttpContent
{
    private const int SliceBytes = 16 * 1024;

    /// <summary>
    /// Returning the given length lets the transport send a Content-Length header rather than
    /// chunking, so the number must equal exactly what the inner content writes.
    /// </summary>
    protected override bool TryComputeLength(out long computedLength)
    {
        computedLength = length;
        return true;
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
        SerializeToStreamAsync(stream, context, CancellationToken.None);

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context,
        CancellationToken cancellationToken)
    {
        // The request slot is taken before any byte is written, so spacing between request starts
        // also holds back each body's first byte.
        await limiter.WaitForRequestAsync(cancellationToken).ConfigureAwait(false);
        await inner.CopyToAsync(new PacedStream(stream, limiter), context, cancellationToken).ConfigureAwait(false);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>A write-only view of the request stream; it leaves that stream open.</summary>
    private sealed class PacedStream(Stream target, UploadRateLimiter limiter) : Stream
    {
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // Example: a 40 KiB write becomes slices of 16, 16 and 8 KiB, and each slice waits for
            // its own byte allowance before reaching the target; an empty buffer writes nothing.
            for (int offset = 0; offset < buffer.Length; offset += SliceBytes)
            {
                ReadOnlyMemory<byte> slice = buffer.Slice(offset, Math.Min(SliceBytes, buffer.Length - offset));
                await limiter.WaitForBytesAsync(slice.Length, cancellationToken).ConfigureAwait(false);
                await target.WriteAsync(slice, cancellationToken).ConfigureAwait(false);
            }
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        /// <summary>
        /// The synchronous path blocks on the same paced loop, so callers that write synchronously
        /// are throttled too.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) =>
            WriteAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

        public override void Flush() => target.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => target.FlushAsync(cancellationToken);
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
