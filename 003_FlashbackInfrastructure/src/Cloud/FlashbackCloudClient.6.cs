/*
 * Declares the exception types for cloud requests. One carries the HTTP status plus an optional
 * error code, offending field and retry time. The other, internal, type reports an expired upload
 * reservation.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flashback.Infrastructure.Cloud;

public sealed partial class FlashbackCloudClient : IDisposable
{
    private sealed partial record CloudError;

    /// <summary>
    /// Deriving from InvalidOperationException means handlers that catch that base type also catch
    /// these request failures.
    /// </summary>
    public sealed class CloudRequestException(
        HttpStatusCode statusCode,
        string message,
        string? code = null,
        string? field = null,
        DateTimeOffset? retryAfter = null) : InvalidOperationException(message)
    {
        public HttpStatusCode StatusCode { get; } = statusCode;
        public string? Code { get; } = code;
        public string? Field { get; } = field;
        public DateTimeOffset? RetryAfter { get; } = retryAfter;
    }

    internal sealed class CloudReservationExpiredException : InvalidOperationException
    {
        public CloudReservationExpiredException()
            : base("This upload reservation expired.")
        {
        }
    }
}
