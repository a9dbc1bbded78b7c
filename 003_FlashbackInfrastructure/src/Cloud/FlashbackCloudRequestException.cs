namespace Flashback.Infrastructure.Cloud;

/// <summary>
/// A cloud transfer that failed as a whole. Retryable means the same upload can simply be tried
/// again: what already landed is kept.
/// </summary>
internal sealed class FlashbackCloudRequestException(string message, bool retryable = false)
    : InvalidOperationException(message)
{
    public bool Retryable { get; } = retryable;
}
