/*
 * Parses the worker's command line, which must be the worker flag followed by exactly five
 * name/value pairs. It rejects every layout or value problem with ArgumentException, which the
 * entrypoint reports as "invalid-arguments".
 */
namespace Flashback.Infrastructure.Media;

/// <summary>Validated command-line identity that a capture worker receives from its parent process.</summary>
internal sealed record CaptureWorkerLaunchOptions(
    string PipeName,
    string SessionId,
    int ParentProcessId,
    long ParentStartTimeUtcTicks,
    int ProtocolVersion)
{
    public static CaptureWorkerLaunchOptions Parse(IReadOnlyList<string> arguments)
    {
        // 11 is the flag plus five pairs of two, which also keeps index + 1 in range in the loop
        // below.
        if (arguments.Count != 11
            || !string.Equals(arguments[0], "--capture-worker", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The capture-worker argument layout is invalid.");
        }

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var knownNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "--pipe",
            "--session-id",
            "--parent-pid",
            "--parent-start-ticks",
            "--protocol"
        };

        for (var index = 1; index < arguments.Count; index += 2)
        {
            var name = arguments[index];
            // Names are compared case-insensitively; an unknown name, or a repeat such as "--pipe"
            // and "--PIPE", throws.
            if (!knownNames.Contains(name) || !values.TryAdd(name, arguments[index + 1]))
            {
                throw new ArgumentException("The capture-worker argument " + name + " is unknown or duplicated.");
            }
        }

        var pipeName = Require("--pipe");
        var sessionId = Require("--session-id");
        // The pipe name must be 16 to 128 characters of letters, digits or dots;
        // char.IsLetterOrDigit also accepts non-ASCII letters.
        if (pipeName.Length is < 16 or > 128
            || pipeName.Any(character => !char.IsLetterOrDigit(character) && character != '.'))
        {
            throw new ArgumentException("The capture-worker pipe name is invalid.");
        }

        // Format "N" requires exactly 32 hex digits with no hyphens or braces.
        if (!Guid.TryParseExact(sessionId, "N", out _))
        {
            throw new ArgumentException("The capture-worker session id is invalid.");
        }

        // The parent id and start ticks must parse and be positive, and only protocol version 1 is
        // accepted.
        if (!int.TryParse(Require("--parent-pid"), out var parentProcessId) || parentProcessId <= 0
            || !long.TryParse(Require("--parent-start-ticks"), out var parentStartTicks) || parentStartTicks <= 0
            || !int.TryParse(Require("--protocol"), out var protocolVersion) || protocolVersion != 1)
        {
            throw new ArgumentException("The capture-worker parent identity or protocol is invalid.");
        }

        return new CaptureWorkerLaunchOptions(pipeName, sessionId, parentProcessId, parentStartTicks, protocolVersion);

        // With eleven arguments and no duplicates all five names are present, so this mainly
        // rejects blank values.
        string Require(string name)
        {
            if (!values.TryGetValue(name, out var value) || string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("Missing capture-worker argument " + name + ".");
            }

            return value;
        }
    }
}
