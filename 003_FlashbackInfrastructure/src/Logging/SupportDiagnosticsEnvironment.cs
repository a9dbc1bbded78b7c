/*
 * Holds the app version, OS, runtime with process architecture, a creation timestamp, and optional
 * recorder and crash lines for support diagnostics.
 */
using System.Runtime.InteropServices;

namespace Flashback.Infrastructure.Logging;

public sealed record SupportDiagnosticsEnvironment(
    string AppVersion,
    string OperatingSystem,
    string Runtime,
    DateTimeOffset CreatedAt,
    IReadOnlyList<string>? Recorder = null,
    IReadOnlyList<string>? Crashes = null)
{
    /// <summary>
    /// Current fills the OS and runtime from RuntimeInformation and stamps the current UTC time.
    /// </summary>
    public static SupportDiagnosticsEnvironment Current(string appVersion, IReadOnlyList<string>? recorder = null, IReadOnlyList<string>? crashes = null) =>
        new(appVersion, RuntimeInformation.OSDescription, $"{RuntimeInformation.FrameworkDescription}, {RuntimeInformation.ProcessArchitecture}", DateTimeOffset.UtcNow, recorder, crashes);
}
