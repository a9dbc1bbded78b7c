/*
 * Runs the process as a capture worker: it parses the launch arguments, reads a one-line bootstrap
 * token from standard input, connects a worker host with that token, runs the host to completion
 * and turns the outcome into an exit code. Reading the token and connecting share one
 * connect-timeout budget. Failures map to distinct exit codes. Unless the host asked for worker
 * termination, a short diagnostic code is also written to standard error.
 */
using System.Text.Json;

namespace Flashback.Infrastructure.Media;

/// <summary>Entry point used when the application is launched as an isolated capture worker.</summary>
public static class CaptureWorkerEntrypoint
{
    public const string WorkerArgument = "--capture-worker";

    private const int BootstrapRejectedExitCode = 12;
    private const int CanceledExitCode = 13;
    private const int FailedExitCode = 14;
    private const int TerminationRequiredExitCode = 15;

    /// <summary>
    /// Takes the larger of the two timeouts and adds the scheduling margin; for example, a 5 s stop
    /// timeout, a 3 s dispose timeout and a 1 s margin give 6 s.
    /// </summary>
    public static TimeSpan ParentShutdownTimeout =>
        (ScreenRecorderReplayService.StopRunTimeout > CaptureWorkerClient.GracefulDisposeTimeout
            ? ScreenRecorderReplayService.StopRunTimeout
            : CaptureWorkerClient.GracefulDisposeTimeout)
        + CaptureWorkerProtocol.WorkerSchedulingMargin;

    /// <summary>
    /// Matches the flag anywhere in the list and ignores case, while Parse also requires it to be
    /// the first argument.
    /// </summary>
    public static bool IsWorkerMode(IReadOnlyList<string> arguments) =>
        arguments.Any(argument => string.Equals(argument, WorkerArgument, StringComparison.OrdinalIgnoreCase));

    public static async Task<int> RunAsync(string[] arguments)
    {
        CaptureWorkerHost? host = null;
        try
        {
            var options = CaptureWorkerLaunchOptions.Parse(arguments);
            // The same source bounds both the token read and ConnectAsync, so a slow read leaves
            // less time to connect; expiry surfaces as OperationCanceledException and exit code
            // 13.
            using var bootstrapTimeout = new CancellationTokenSource(CaptureWorkerProtocol.ConnectTimeout);
            var bootstrapToken = await Console.In.ReadLineAsync(bootstrapTimeout.Token).ConfigureAwait(false);
            // Null (end of input), blank or over-512-character tokens return 12 without writing a
            // diagnostic.
            if (string.IsNullOrWhiteSpace(bootstrapToken) || bootstrapToken.Length > 512)
            {
                return BootstrapRejectedExitCode;
            }

            try
            {
                host = await CaptureWorkerHost.ConnectAsync(options, bootstrapToken, bootstrapTimeout.Token)
                    .ConfigureAwait(false);
                await using (host)
                {
                    await host.RunAsync().ConfigureAwait(false);
                }

                // The termination flag is read after the host has been disposed, so anything set
                // during disposal still counts.
                return host.WorkerTerminationRequired ? TerminationRequiredExitCode : 0;
            }
            finally
            {
                bootstrapToken = string.Empty;
            }
        }
        catch (Exception ex)
        {
            // host is still null when the failure happens before the connection exists, so the
            // flag falls back to false.
            var exitCode = GetFailureExitCode(ex, host?.WorkerTerminationRequired ?? false);
            if (exitCode == TerminationRequiredExitCode)
            {
                return exitCode;
            }

            WriteBootstrapDiagnostic(GetDiagnosticCode(ex));
            return exitCode;
        }
    }

    internal static int GetFailureExitCode(Exception exception, bool workerTerminationRequired)
    {
        if (workerTerminationRequired)
        {
            return TerminationRequiredExitCode;
        }

        return exception is OperationCanceledException ? CanceledExitCode : FailedExitCode;
    }

    /// <summary>
    /// The first matching arm wins and derived types match their base arm; for example,
    /// ArgumentNullException yields "invalid-arguments" and TaskCanceledException yields
    /// "operation-timeout".
    /// </summary>
    internal static string GetDiagnosticCode(Exception exception) => exception switch
    {
        ArgumentException => "invalid-arguments",
        UnauthorizedAccessException => "path-denied",
        InvalidDataException or JsonException => "protocol-invalid",
        IOException => "transport-failed",
        OperationCanceledException => "operation-timeout",
        _ => "worker-failed"
    };

    /// <summary>
    /// Errors on a closed or broken stderr are swallowed so that the exit code already chosen is
    /// still returned.
    /// </summary>
    private static void WriteBootstrapDiagnostic(string code)
    {
        try
        {
            Console.Error.WriteLine(code);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
    }
}
