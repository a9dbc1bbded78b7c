namespace Flashback.Infrastructure.Cloud;

/// <summary>
/// The token of one request: the caller's cancellation, plus a timeout of its own, since the cloud
/// client's HttpClient never times out.
/// </summary>
internal sealed class RequestCancellation : IDisposable
{
    private readonly CancellationTokenSource _source;

    private RequestCancellation(CancellationToken cancellationToken, TimeSpan timeout)
    {
        _source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _source.CancelAfter(timeout);
    }

    public CancellationToken Token => _source.Token;

    public static RequestCancellation Begin(CancellationToken cancellationToken, TimeSpan timeout) =>
        new(cancellationToken, timeout);

    public void Dispose() => _source.Dispose();
}
