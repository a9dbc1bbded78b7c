/*
 * An async-disposable Discord IPC connection that sets an activity from JSON, or clears it.
 */
namespace Flashback.Infrastructure.Integrations;

internal interface IDiscordIpcConnection : IAsyncDisposable
{
    Task SetActivityAsync(string activityJson, CancellationToken cancellationToken);
    Task ClearActivityAsync(CancellationToken cancellationToken);
}
