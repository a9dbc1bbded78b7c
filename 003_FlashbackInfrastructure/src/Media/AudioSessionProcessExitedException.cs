/*
 * Signals that a process exited before its audio session could be inspected, and carries that
 * process ID.
 */
namespace Flashback.Infrastructure.Media;

internal sealed class AudioSessionProcessExitedException(
    int processId,
    Exception? innerException = null)
    : InvalidOperationException($"Audio session process {processId} exited before Flashback could inspect it.", innerException)
{
    internal int ProcessId { get; } = processId;
}
