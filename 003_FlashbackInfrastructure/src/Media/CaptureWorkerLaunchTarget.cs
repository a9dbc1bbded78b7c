/*
 * Holds the executable path, an optional managed entry assembly and optional environment variables
 * for a worker launch.
 */
namespace Flashback.Infrastructure.Media;

internal sealed record CaptureWorkerLaunchTarget(
    string ExecutablePath,
    string? ManagedEntryAssemblyPath = null,
    IReadOnlyDictionary<string, string>? EnvironmentVariables = null);
