/*
 * Recorder lifecycle states, including Saving and Faulted; Stopped is value zero.
 */
namespace Flashback.Core.Models;

public enum RecordingState
{
    Stopped,
    Starting,
    Recording,
    Saving,
    Stopping,
    Faulted
}
